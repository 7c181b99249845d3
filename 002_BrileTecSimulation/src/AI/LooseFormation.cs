using System.Numerics;

namespace BrileTec.Simulation.AI;

/// <summary>
/// Renders a spot's occupancy slot as a deterministic local slot position.
/// </summary>
public static class LooseFormation
{
    public const float CalmSpacingPadding = 1.5f;
    public const float MarchingSpacingPadding = 1.2f;

    /// <summary>
    /// Places a slot in a grid of roughly square width (or a single file when
    /// <paramref name="column"/> is set), centred on the group and turned to
    /// face <paramref name="heading"/>. A zero heading faces +Y.
    /// </summary>
    public static Vector2 OrganizedOffset(int slot, int count, float spacing, Vector2 heading, bool column)
    {
        // A negative slot or an empty group stays at the centre.
        if (slot < 0 || count < 1)
            return Vector2.Zero;

        // Example: five members give three columns, with slots 0-2 in row 0 and slots 3-4 in row
        // 1.
        int columns = column ? 1 : Math.Max(1, (int)MathF.Ceiling(MathF.Sqrt(count)));
        int row = slot / columns;
        int width = Math.Min(columns, count - row * columns);
        // Centring uses the row's own width, so a short last row sits in the middle.
        float lateral = (slot % columns) - ((width - 1) * 0.5f);
        int full = count / columns;
        int extra = count % columns;
        // This is the mean row index. Subtracting the row puts the group's centre at zero, with
        // row 0 ahead: for five members that is +0.4, and row 1 gets -0.6.
        float averageRow = (columns * full * (full - 1) * 0.5f + extra * full) / count;
        float progressive = averageRow - row;

        if (!column)
        {
            // Odd rows shift sideways by a quarter cell; the shift is
            // recentred over the whole group.
            float forwardCentroid = 0.25f * (columns * (full / 2) + ((full & 1) != 0 ? extra : 0)) / count;
            lateral += ((row & 1) != 0 ? 0.25f : 0f) - forwardCentroid;
        }

        if (heading.LengthSquared() < 0.001f)
            heading = Vector2.UnitY;
        else
            heading = Vector2.Normalize(heading);
        // When facing +Y, the lateral axis points along +X.
        Vector2 lateralAxis = new(heading.Y, -heading.X);
        return (lateralAxis * lateral + heading * progressive) * spacing;
    }

    /// <summary>
    /// Spiral offset: each slot turns by the golden angle and its radius grows
    /// with the square root of the slot number.
    /// </summary>
    public static Vector2 Offset(int slot, float spacing)
    {
        if (slot < 0)
            return Vector2.Zero;
        const float goldenAngle = 2.3999631f;
        // Slot 0 sits one spacing out, not at the centre. The square root keeps slot density
        // roughly even as the spiral grows.
        float radius = spacing * MathF.Sqrt(slot + 1);
        return new Vector2(MathF.Cos(slot * goldenAngle) * radius, MathF.Sin(slot * goldenAngle) * radius);
    }

    /// <summary>
    /// A quantized, stable idle facing derived from actor identity and the
    /// current authoritative epoch. No random number generator or presentation
    /// clock participates, so every client remains deterministic.
    /// </summary>
    public static float IdleYaw(int entityId, int tick)
    {
        // Dwell runs from 150 to 400 ticks by id, so neighbours do not turn in unison.
        int dwell = 150 + (int)((uint)entityId % 251u);
        // A negative tick counts as epoch 0.
        uint epoch = (uint)Math.Max(0, tick / dwell);
        uint hash = (uint)(entityId * -1640531535) + epoch * 2246822519u;
        hash ^= hash >> 16;
        // Sixteen bits give 65536 steps from 0 up to about 6.283.
        return (hash & 65535u) * 9.58738e-05f;
    }
}
