/*
 * Small enums for creature review status, issue severity, body-part primitives, scatter kinds and
 * motion style.
 */
namespace BrileTec.Shared.Procedural;

public enum ReviewStatus { Pass, NeedsPatch, Reject, PendingHuman }
public enum IssueSeverity { Info, Warn, Error }
public enum PartPrimitive { Capsule, Sphere, Cube, Cylinder, Cone }
public enum ScatterKind : byte { Tree, Rock, Bush }
public enum CreatureMotionStyle { Humanoid, Creature }
