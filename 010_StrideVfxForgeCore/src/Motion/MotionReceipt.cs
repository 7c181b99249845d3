/*
 * An immutable pairing of a motion handle with the event it reported, compared by value.
 */
namespace StrideVfxForge.Core.Motion;

public readonly record struct MotionReceipt(MotionHandle Handle, MotionEvent Event);
