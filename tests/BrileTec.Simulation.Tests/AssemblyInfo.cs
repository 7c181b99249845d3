// Tests share process-wide state: GameDataCatalog.Shared, DecisionPointCatalog.Shared,
// SettlementAreaCatalog and the gameplay tuning statics. They run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
