/*
 * Immutable value records describing a clan war's tick schedule and a monarch decree applied at a
 * set tick.
 */
using System;

namespace BrileTec.Simulation.Social;

public readonly record struct WarDeclaration(
    Guid WarId,
    int AttackerClanId,
    int DefenderClanId,
    int DeclareTick,
    int SiegeStartTick,
    int SiegeEndTick);

public readonly record struct MonarchDecree(
    Guid DecreeId,
    int SeasonId,
    int IssuerClanId,
    string Title,
    string Payload,
    int ApplyAtTick);
