namespace BrileTec.Shared.Testing;

/// <summary>
/// Scenario Lab 给被测 DLL 的临时出生点标记。
/// 标记属于"运行时现场"，不属于版本源码。
/// </summary>
/// <param name="SchemaVersion">标记 schema 版本</param>
/// <param name="Id">标记唯一 id</param>
/// <param name="GroupId">同一自定义实验共享的 group id</param>
/// <param name="Operator">创建标记的运行时身份</param>
public sealed record ScenarioLabMarker(
    int SchemaVersion,
    Guid Id,
    Guid GroupId,
    string Operator);
