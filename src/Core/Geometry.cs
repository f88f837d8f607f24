/*
 * A small 3D vector value type and a polyline vertex with a bulge, used for bar geometry.
 */
using System;

namespace ObtaVio.Core;

/// <summary>Pure 3D vector mathematics.</summary>
public struct V3 {
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    /// <summary>
    /// Z defaults to 0, so planar points need only two values.
    /// </summary>
    public V3(double x, double y, double z = 0) {
        X = x; Y = y; Z = z;
    }

    public static V3 operator +(V3 a, V3 b) => new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static V3 operator -(V3 a, V3 b) => new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static V3 operator *(V3 a, double s) => new V3(a.X * s, a.Y * s, a.Z * s);
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    /// <summary>
    /// Throws for lengths below 1e-9 rather than dividing by near zero. Otherwise it scales to
    /// length 1, so (3,4,0) becomes (0.6,0.8,0).
    /// </summary>
    public V3 Unit() {
        if (Length < 1e-9) throw new ArgumentException("Direction has zero length.");
        return this * (1 / Length);
    }
    public static double Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    /// <summary>
    /// Right-handed cross product: Cross((1,0,0),(0,1,0)) is (0,0,1).
    /// </summary>
    public static V3 Cross(V3 a, V3 b) =>
        new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}

/// <summary>Polyline vertex.</summary>
public class Vertex {
    public V3 Point { get; set; }
    public double Bulge { get; set; }
    public Vertex() { }
    public Vertex(V3 point, double bulge = 0) {
        Point = point; Bulge = bulge;
    }
}
