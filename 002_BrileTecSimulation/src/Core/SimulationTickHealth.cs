namespace BrileTec.Simulation.Core;

/// <summary>
/// Snapshot of the SimulationLoop's tick health — 权威 tick 计数、
/// 上一次"干净"的权威提交、连续 dirty 计数以及累积 slow-tick 统计 ——
/// 用于给运维端点暴露"游戏玩得顺不顺"以及"出问题的时候长
/// 什么样"的真相。
///
/// 这些字段只读访问,完全跳过业务逻辑。该快照不随墙钟时间推进;读取方
/// 需要自行根据 LastTickAdvanceUtcTicks 判断是否陈旧。
/// </summary>
public readonly record struct SimulationTickHealth(
    int CurrentTick,
    int TickRate,
    long TotalTicks,
    double AvgMs,
    double MaxMs,
    long SlowTicks,
    double P50Ms = 0,
    double P95Ms = 0,
    double P99Ms = 0,
    bool WorldDegraded = false,
    int LastCleanTick = 0,
    long DirtyTickCount = 0,
    // 最近遥测窗口内的平均值 ——
    // 区分"中途才开始饿死"和"启动期就帧烧"。与全局 AvgMs 必须并列呈现。
    double RecentAvgMs = 0,
    // SimulationLoop 自启动以来累计经过主命令重放边界路由的 Command 总数。
    // 采到值后 /telemetry 速率派生字段才可用;它是观察计数，不是每条命令耗时。
    long TotalCommandsProcessed = 0,
    // 最近窗口内 tick 体内 GC.GetAllocatedBytesForCurrentThread()
    // 的均值与最近一次增量。这个口径只统计运行 tick 的 Loop 线程，不是全进程 GC Gen0/Gen2 计数。
    long AllocBytesPerTickMean = 0,
    long LastTickAllocBytes = 0,
    // 真实墙钟 now 与上次推进时间的间隔分布(ms)、有效节奏(EffectiveTps)
    // 以及因调度延迟而丢失的 tick 等效数。
    double IntervalP50Ms = 0,
    double IntervalP95Ms = 0,
    double IntervalP99Ms = 0,
    double IntervalMaxMs = 0,
    double EffectiveTps = 0,
    long LostTickEquivalents = 0,
    // 权威提交抽干窗口与权威命令内容锁等待。Drain 是四个命令队列的完整循环；
    // ContentLock 只裹住权威命令内容真正触碰内容目录/背包写的那段。
    double AuthorityDrainP95Ms = 0,
    double AuthorityDrainMaxMs = 0,
    double ContentLockWaitP95Ms = 0,
    double ContentLockWaitMaxMs = 0,
    // 最近一次权威 tick 推进的 UTC 墙钟时间点；0 表示尚未推进。这个值是原始事实，
    // 绝不额外塞任何可能已陈旧的判断字段。
    long LastTickAdvanceUtcTicks = 0,
    // 诊断计数：启动后批量/Tower 脏区重建次数。
    // 主路径验收看 SpatialDynamicRebuilds;Tower 计数单独暴露。
    long SpatialDynamicRebuilds = 0,
    long SpatialTowerRebuilds = 0);
