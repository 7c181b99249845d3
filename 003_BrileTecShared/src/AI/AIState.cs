/*
 * Byte-sized AI states numbered by declaration order, from Idle at 0 through Flee at 10.
 */
using System.Numerics;

namespace BrileTec.Shared.AI
{
    public enum AIState : byte
    {
        Idle,
        Chase,
        Attack,
        Wander,
        Dead,
        Retreat,
        Orbit,
        Calm,
        Alert,
        Searching,
        Flee
    }
}
