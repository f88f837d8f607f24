// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry: points, vectors and matrices do the real arithmetic.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Tolerance
    {
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        internal double EqualVector, EqualPoint;
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() { double l = Length; return l < 1e-300 ? this : this * (1 / l); }
        public bool IsEqualTo(Vector3d a, Tolerance tolerance) => (this - a).Length <= tolerance.EqualVector;
        public Vector3d TransformBy(Matrix3d leftSide) => leftSide.Apply(X, Y, Z, 0).Vector;
        internal static Vector3d Cross(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        internal static double Dot(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d v, double f) => new Vector3d(v.X * f, v.Y * f, v.Z * f);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d point) => (this - point).Length;
        /// <summary>
        /// Compares within a fixed 1e-10, while AutoCAD compares within Tolerance.Global, whose
        /// point tolerance can be changed.
        /// </summary>
        public bool IsEqualTo(Point3d a) => DistanceTo(a) <= 1e-10;
        public Point3d TransformBy(Matrix3d leftSide) => leftSide.Apply(X, Y, Z, 1).Point;
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        internal Vector3d Vector => new Vector3d(X, Y, Z);
    }

    public struct CoordinateSystem3d
    {
        internal CoordinateSystem3d(Point3d origin, Vector3d x, Vector3d y, Vector3d z) { Origin = origin; Xaxis = x; Yaxis = y; Zaxis = z; }
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis { get; }
    }

    /// <summary>A 4x4 affine matrix acting on column vectors.</summary>
    public struct Matrix3d
    {
        double[] m;
        double[] M => m ?? (m = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        Matrix3d(double[] values) { m = values; }
        static Matrix3d Columns(Vector3d x, Vector3d y, Vector3d z, Vector3d t) => new Matrix3d(new[] { x.X, y.X, z.X, t.X, x.Y, y.Y, z.Y, t.Y, x.Z, y.Z, z.Z, t.Z, 0, 0, 0, 1 });
        public static Matrix3d Identity => new Matrix3d(null);
        internal (Point3d Point, Vector3d Vector) Apply(double x, double y, double z, double w)
        {
            var a = M; double rx = a[0] * x + a[1] * y + a[2] * z + a[3] * w, ry = a[4] * x + a[5] * y + a[6] * z + a[7] * w, rz = a[8] * x + a[9] * y + a[10] * z + a[11] * w;
            return (new Point3d(rx, ry, rz), new Vector3d(rx, ry, rz));
        }
        public CoordinateSystem3d CoordinateSystem3d => new CoordinateSystem3d(Apply(0, 0, 0, 1).Point, Apply(1, 0, 0, 0).Vector, Apply(0, 1, 0, 0).Vector, Apply(0, 0, 1, 0).Vector);
        public static Matrix3d Displacement(Vector3d vector) => Columns(Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, vector);
        /// <summary>The DXF arbitrary-axis rule: the plane's X axis is Wy x N when N is near the world Z axis, else Wz x N.</summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            var n = normal.GetNormal();
            var ax = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.Cross(Vector3d.YAxis, n) : Vector3d.Cross(Vector3d.ZAxis, n)).GetNormal();
            return Columns(ax, Vector3d.Cross(n, ax).GetNormal(), n, new Vector3d(0, 0, 0));
        }
        public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var k = axis.GetNormal(); double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            Func<Vector3d, Vector3d> r = v => v * c + Vector3d.Cross(k, v) * s + k * (Vector3d.Dot(k, v) * t);
            var o = center.Vector;
            return Columns(r(Vector3d.XAxis), r(Vector3d.YAxis), r(Vector3d.ZAxis), o - r(o));
        }
        public static Matrix3d Mirroring(Plane plane)
        {
            var n = plane.Normal.GetNormal(); var o = plane.Origin.Vector;
            Func<Vector3d, Vector3d> r = v => v - n * (2 * Vector3d.Dot(v, n));
            return Columns(r(Vector3d.XAxis), r(Vector3d.YAxis), r(Vector3d.ZAxis), o - r(o));
        }
        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16]; var x = a.M; var y = b.M;
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++) r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
            return new Matrix3d(r);
        }
        public Matrix3d Inverse()
        {
            // Gauss-Jordan elimination with partial pivoting on [M | I].
            var a = (double[])M.Clone(); var inv = (double[])Identity.M.Clone();
            for (int c = 0; c < 4; c++)
            {
                int p = c; for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
                if (Math.Abs(a[p * 4 + c]) < 1e-300) throw new Runtime.Exception("Singular matrix.");
                for (int j = 0; j < 4; j++) { (a[c * 4 + j], a[p * 4 + j]) = (a[p * 4 + j], a[c * 4 + j]); (inv[c * 4 + j], inv[p * 4 + j]) = (inv[p * 4 + j], inv[c * 4 + j]); }
                double d = a[c * 4 + c]; for (int j = 0; j < 4; j++) { a[c * 4 + j] /= d; inv[c * 4 + j] /= d; }
                for (int r = 0; r < 4; r++) if (r != c) { double f = a[r * 4 + c]; for (int j = 0; j < 4; j++) { a[r * 4 + j] -= f * a[c * 4 + j]; inv[r * 4 + j] -= f * inv[c * 4 + j]; } }
            }
            return new Matrix3d(inv);
        }
    }

    public abstract class PlanarEntity
    {
        internal Point3d Origin; internal Vector3d Normal;
    }

    public class Plane : PlanarEntity
    {
        public Plane(Point3d origin, Vector3d normal) { Origin = origin; Normal = normal; }
    }

    public struct Scale3d
    {
        internal Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public sealed class Point3dCollection : DisposableWrapper, IList, IEnumerable<Point3d>
    {
        readonly List<Point3d> items = new List<Point3d>();
        public int Add(Point3d value) { items.Add(value); return items.Count - 1; }
        public Point3d this[int index] { get => items[index]; set => items[index] = value; }
        public int Count => items.Count;
        public IEnumerator<Point3d> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        object IList.this[int index] { get => items[index]; set => items[index] = (Point3d)value; }
        bool IList.IsReadOnly => false; bool IList.IsFixedSize => false; object ICollection.SyncRoot => items; bool ICollection.IsSynchronized => false;
        int IList.Add(object value) => Add((Point3d)value);
        public void Clear() => items.Clear();
        bool IList.Contains(object value) => items.Contains((Point3d)value);
        int IList.IndexOf(object value) => items.IndexOf((Point3d)value);
        void IList.Insert(int index, object value) => items.Insert(index, (Point3d)value);
        void IList.Remove(object value) => items.Remove((Point3d)value);
        public void RemoveAt(int index) => items.RemoveAt(index);
        void ICollection.CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
    }

    public sealed class IntegerCollection : DisposableWrapper, IList
    {
        readonly List<int> items = new List<int>();
        public IntegerCollection() { }
        object IList.this[int index] { get => items[index]; set => items[index] = (int)value; }
        bool IList.IsReadOnly => false; bool IList.IsFixedSize => false; object ICollection.SyncRoot => items; bool ICollection.IsSynchronized => false;
        public int Count => items.Count;
        int IList.Add(object value) { items.Add((int)value); return items.Count - 1; }
        void IList.Clear() => items.Clear();
        bool IList.Contains(object value) => items.Contains((int)value);
        int IList.IndexOf(object value) => items.IndexOf((int)value);
        void IList.Insert(int index, object value) => items.Insert(index, (int)value);
        void IList.Remove(object value) => items.Remove((int)value);
        void IList.RemoveAt(int index) => items.RemoveAt(index);
        void ICollection.CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
