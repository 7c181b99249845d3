/*
 * Declares the enumerations for procedural part shapes, creature motion styles, review outcomes,
 * issue severities and byte-sized scatter kinds.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrileTec.Shared.Procedural
{
    public enum PartPrimitive { Capsule, Sphere, Cube, Cylinder, Cone }
    public enum CreatureMotionStyle { Humanoid, Creature }
    public enum ReviewStatus { Pass, NeedsPatch, Reject, PendingHuman }
    public enum IssueSeverity { Info, Warn, Error }
    public enum ScatterKind : byte { Tree = 0, Rock = 1, Bush = 2 }
}
