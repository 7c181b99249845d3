namespace BrileTec.Simulation.Input;

using BrileTec.Simulation.Settlement;
using BrileTec.Shared.Settlement;
using BrileTec.Simulation.Systems;

internal sealed class BindSettlerIdentityCommandHandler :
    ISimulationCommandHandler<BindSettlerIdentityCommand>
{
    /// <summary>
    /// Binds the settler key to the connecting player. If this id carried a
    /// different settler, or the settler was live on a different id, that old
    /// binding goes offline first. Towers then follow the keys: a displaced
    /// settler's towers fall back to its offline slot, the bound settler's towers
    /// move to this id, and legacy towers owned by this id adopt the key.
    /// </summary>
    public void Apply(BindSettlerIdentityCommand command, SimulationCommandContext context)
    {
        // A blank key or a non-positive id is dropped without any reply.
        if (string.IsNullOrWhiteSpace(command.SettlerKey) || command.PlayerId <= 0)
            return;

        SettlementService settlements = context.Context.Settlements;
        // This id was backing a different settler, so its party state is ended before the new key
        // takes it.
        if (settlements.TryResolveSettlerKey(command.PlayerId, out string? previousKey)
            && !string.Equals(previousKey, command.SettlerKey, StringComparison.Ordinal))
        {
            context.Context.PartyService.OnPlayerDisconnected(command.PlayerId, context.CurrentTick);
        }

        // The settler was live on another id, so that id is disconnected from parties before the
        // key moves here.
        if (settlements.TryResolveLivePlayer(command.SettlerKey, out int priorPlayerId)
            && priorPlayerId != command.PlayerId)
        {
            context.Context.PartyService.OnPlayerDisconnected(priorPlayerId, context.CurrentTick);
        }

        string? displacedKey = settlements.BindLiveAndGetDisplacedKey(
            command.SettlerKey, command.PlayerId, command.DisplayName);

        // When nothing was displaced, the value 0 goes unused.
        int freedOffline = displacedKey is not null
            ? settlements.ResolveOfflineOwnerSlot(displacedKey)
            : 0;

        foreach (BrileTec.Simulation.Building.TowerState tower in context.Context.GetAllTowers())
        {
            // Displaced towers are checked first, so they go back to the offline slot even if
            // later checks would also match.
            if (displacedKey is not null
                && string.Equals(tower.OwnerSettlerKey, displacedKey, StringComparison.Ordinal))
            {
                tower.OwnerPlayerId = freedOffline;
            }
            else if (string.Equals(tower.OwnerSettlerKey, command.SettlerKey, StringComparison.Ordinal))
            {
                tower.OwnerPlayerId = command.PlayerId;
            }
            else if (tower.OwnerSettlerKey is null && tower.OwnerPlayerId == command.PlayerId)
            {
                // Adopt a legacy tower owned by this id into the settler key.
                tower.OwnerSettlerKey = command.SettlerKey;
            }
        }
    }
}

internal sealed class UnbindSettlerIdentityCommandHandler :
    ISimulationCommandHandler<UnbindSettlerIdentityCommand>
{
    /// <summary>
    /// Releases a settler key: its towers fall back to the offline owner slot and
    /// its live player, if any, is disconnected. A declared player id that does not
    /// hold the key leaves the binding untouched.
    /// </summary>
    public void Apply(UnbindSettlerIdentityCommand command, SimulationCommandContext context)
    {
        if (string.IsNullOrWhiteSpace(command.SettlerKey))
            return;

        SettlementService settlements = context.Context.Settlements;
        // A PlayerId of 0 skips the holder check. A declared id that does not hold the key returns
        // with nothing changed.
        if (command.PlayerId > 0
            && settlements.TryResolveLivePlayer(command.SettlerKey, out int boundPlayerId)
            && boundPlayerId != command.PlayerId)
        {
            return;
        }

        // The offline slot is resolved while the key is still bound.
        int freedOffline = settlements.ResolveOfflineOwnerSlot(command.SettlerKey);
        foreach (BrileTec.Simulation.Building.TowerState tower in context.Context.GetAllTowers())
        {
            if (string.Equals(tower.OwnerSettlerKey, command.SettlerKey, StringComparison.Ordinal))
                tower.OwnerPlayerId = freedOffline;
        }

        // The live player is looked up before UnbindLive, because the binding it resolves from is
        // removed there.
        if (settlements.TryResolveLivePlayer(command.SettlerKey, out int playerId))
            context.Context.PartyService.OnPlayerDisconnected(playerId, context.CurrentTick);

        settlements.UnbindLive(command.SettlerKey);
    }
}
