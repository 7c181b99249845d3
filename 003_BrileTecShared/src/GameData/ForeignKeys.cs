namespace BrileTec.Shared.GameData;

/// <summary>
/// 跨模板引用边的声明式描述：
///   "源模板 <see cref="Src"/> 的字段 <see cref="FieldPath"/> 保存了目标模板 <see cref="Target"/> 的 idx"。
/// </summary>
public sealed record ForeignKeyEdge(
    string Src,
    string FieldPath,
    ForeignKeyTarget? Target = null,
    string? Debt = null,
    IReadOnlyDictionary<string, ForeignKeyTarget>? ByKey = null,
    bool EnforcedAlways = false);

/// <summary>外键目标模板的形状：名字与边界。</summary>
public sealed record ForeignKeyTarget(
    string? TargetName = null,
    (int Min, int Max)? CustomMembership = null,
    bool ReachLevelStyle = false,
    bool NullDebtIfZero = false,
    bool Enforced = true);
