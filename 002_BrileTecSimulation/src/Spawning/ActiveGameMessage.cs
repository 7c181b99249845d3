/*
 * Pairs a game message event with the tick at which it expires.
 */
using BrileTec.Shared.Events;

namespace BrileTec.Simulation.Spawning;

internal readonly record struct ActiveGameMessage(
    GameMessageEvent Message,
    int ExpireTick);
