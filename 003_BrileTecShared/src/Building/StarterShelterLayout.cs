/*
 * Lists nine fixed grid cells: the row at Z = −2 and the column at X = −2, which share a corner.
 */
using System;
using System.Collections.Generic;

namespace BrileTec.Shared.Building;

public static class StarterShelterLayout
{
    public static IReadOnlyList<(int X, int Z)> Cells { get; } = Array.AsReadOnly(new[]
    {
        (-2, -2), (-1, -2), (0, -2), (1, -2), (2, -2), (-2, -1), (-2, 0), (-2, 1), (-2, 2),
    });
}
