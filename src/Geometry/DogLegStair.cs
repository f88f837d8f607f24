using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;

namespace ObtaVio.Geometry;

public static class DogLegStair
{
    /// <summary>
    /// Rounds each interior corner with a tangent arc of the given centreline radius. The setback
    /// is radius * tan(angle/2) and the arc's bulge tan(angle/4), so a 90 degree corner at radius
    /// 40 starts its arc 40 before the corner with bulge tan(pi/8).
    /// </summary>
    public static List<Vertex> Fillet(List<V3> corners, double radius)
    {
        if (radius <= 0) return corners.Select(q => new Vertex(q, 0)).ToList();
        var setback = new double[corners.Count];
        for (int i = 1; i < corners.Count - 1; i++) setback[i] = radius * Math.Tan(Angle(corners, i) / 2);
        // Each leg must hold the setbacks of both its ends, or the arcs would overlap.
        for (int i = 0; i < corners.Count - 1; i++)
            if ((corners[i + 1] - corners[i]).Length < setback[i] + setback[i + 1] - 1e-6) throw new ArgumentException("The bar legs are too short for the bend radius.");
        var vertices = new List<Vertex> { new Vertex(corners[0], 0) };
        for (int i = 1; i < corners.Count - 1; i++)
        {
            if (setback[i] < 1e-9) { vertices.Add(new Vertex(corners[i], 0)); continue; }
            var inU = (corners[i] - corners[i - 1]).Unit(); var outU = (corners[i + 1] - corners[i]).Unit();
            vertices.Add(new Vertex(corners[i] - inU * setback[i], Math.Sign(V3.Cross(inU, outU).Z) * Math.Tan(Angle(corners, i) / 4)));
            vertices.Add(new Vertex(corners[i] + outU * setback[i], 0));
        }
        vertices.Add(new Vertex(corners.Last(), 0));
        return vertices;
    }

    static double Angle(List<V3> p, int i) => Math.Acos(Math.Max(-1, Math.Min(1, V3.Dot((p[i] - p[i - 1]).Unit(), (p[i + 1] - p[i]).Unit()))));
}
