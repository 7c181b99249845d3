/*
 * Groups eight double scores, including an overall one, into one immutable record.
 */
namespace BrileTec.Shared.Procedural;

public sealed record ReviewScores(double Silhouette, double FaceReadability, double Contrast, double Brightness, double Motion, double AccentBalance, double StyleDensity, double Overall);
