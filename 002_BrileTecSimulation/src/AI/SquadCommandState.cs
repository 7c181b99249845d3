using BrileTec.Shared.AI;

namespace BrileTec.Simulation.AI;

/// <summary>
/// 한 소속(스쿼드)에 거는 지휘관 명령 상태.
/// 스탠스, 위치 모드, 배회 중심, 임시 스탠스와 그 만료 틱을 담고,
/// <see cref="ApplyTo"/>로 같은 소속 에이전트에 실행 상태로 풀어 준다.
/// </summary>
public sealed class SquadCommandState
{
    public SquadStance Stance { get; set; }

    public SquadPositionMode PositionMode { get; set; }

    /// <summary>배회 대형의 중심(X).</summary>
    public float HomeX { get; set; }

    /// <summary>배회 대형 중심(Z) — <see cref="HomeX"/> 참고.</summary>
    public float HomeZ { get; set; }

    public SquadStance TempStance { get; set; }

    /// <summary>임시 스탠스 만료 틱.</summary>
    public int TempStanceExpiryTick { get; set; }

    /// <summary>
    /// 이 상태를 소속 에이전트에 푼다(스탠스/대형/배회 중심 + 임시 스탠스).
    /// 배회 모드에서는 배회 중심을 적용 직전의 에이전트 위치로 맞춘다.
    /// </summary>
    public void ApplyTo(AIAgentState minion)
    {
        minion.SquadStance = Stance;
        minion.SquadPositionMode = PositionMode;
        // In roaming mode HomeX/HomeZ are ignored and each member's home becomes its own current
        // position, so members roam from where they stand.
        if (PositionMode == SquadPositionMode.Free)
        {
            minion.SquadHomeX = minion.X;
            minion.SquadHomeZ = minion.Z;
        }
        else
        {
            minion.SquadHomeX = HomeX;
            minion.SquadHomeZ = HomeZ;
        }

        // The temporary stance and its expiry tick are copied unchanged, and no expiry check is
        // made here.
        minion.TempSquadStance = TempStance;
        minion.TempSquadStanceExpiryTick = TempStanceExpiryTick;
    }
}
