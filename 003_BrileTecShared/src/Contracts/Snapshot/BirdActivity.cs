/*
 * Byte-sized bird activity states numbered 0 to 3, from Perched through RestingBody.
 */
using System.Numerics;
using BrileTec.Shared.AI;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Distribution;
using BrileTec.Shared.Diplomacy;

namespace BrileTec.Shared.Contracts.Snapshot
{
    public enum BirdActivity : byte
    {
        Perched = 0,
        Flying = 1,
        Falling = 2,
        RestingBody = 3,
    }
}
