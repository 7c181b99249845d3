namespace BrileTec.Simulation.AI;

/// <summary>
/// 배치(아레나) 하나의 요약 상황.
///
/// 라운드(웨이브) 번호, 남은 적 수, 스쿼드 수, 플레이어 수, 아군 HP 비율의 최솟값과 평균을 한 줄에 담는다.
/// 직렬화 순서가 이 위치인자 순서다.
/// </summary>
public readonly record struct SquadArenaSummary(
    int ArenaIndex,
    int WaveNumber,
    int AliveEnemies,
    int SquadCount,
    int PlayerCount,
    float MinPlayerHpRatio,
    float AvgPlayerHpRatio);
