namespace BrileTec.Shared.Commands;

/// <summary>
/// One placement in a batched build request.
/// </summary>
public readonly record struct BuildBatchItem(
  long RequestId,
  int TemplateId,
  bool IsLine,
  float X,
  float Z,
  int GridX,
  int GridZ,
  int EndGridX,
  int EndGridZ,
  int Rotation);

/// <summary>Outcome of a batched build request.</summary>
public readonly record struct BuildBatchResult(long RequestId, bool Accepted, string Reason);
