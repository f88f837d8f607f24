/*
 * Builds the concrete cross-section of an existing stair flight as a 2D polygon and checks that a
 * bar keeps its cover inside it. Polygon either takes a measured section as given or assembles one
 * from the soffit points, landing thicknesses, waist and up to two support beams. It turns their
 * edges into straight pieces over x, splits x at every piece end and crossing, and keeps the
 * lowest and highest boundary in each interval. Samples flattens a bulged bar path into points,
 * and Check tests those points pairwise against the section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;

namespace ObtaVio.Geometry
{
    public static class ExistingStairSection
    {
        /// <summary>
        /// Uses the thickness for that end if it is set, or else the flight's shared
        /// LandingThickness.
        /// </summary>
        public static double Thickness(ExistingStairFlight f, bool upper)
        {
            double? value = upper ? f.UpperLandingThickness : f.LowerLandingThickness;
            return value ?? f.LandingThickness;
        }

        /// <summary>
        /// Returns null when that end has no beam id; SingleOrDefault also throws if two beams
        /// share the id.
        /// </summary>
        public static StairSupportBeam Beam(ExistingStairLayout layout, ExistingStairFlight f, bool upper)
        {
            string id = upper ? f.UpperBeamId : f.LowerBeamId;
            if (string.IsNullOrEmpty(id)) return null;
            StairSupportBeam b = layout.Beams.SingleOrDefault(a => a.Id == id);
            if (b == null) throw new ArgumentException(f.Name + ": the selected support beam is missing. Choose its support again.");
            return b;
        }

        /// <summary>
        /// Intersects the lines a + u·t and b + v·s in the XY plane by solving t = cross(b−a, v).z
        /// / cross(u, v).z. Example: a=(2,0), u=(0,1), b=(0,0), v=(1,1) gives d=−1, t=−2/−1=2 and
        /// the point (2,2). Lines that are parallel, or nearly so, throw.
        /// </summary>
        public static V3 Intersection(V3 a, V3 u, V3 b, V3 v)
        {
            double d = V3.Cross(u, v).Z;
            if (Math.Abs(d) < 1e-9) throw new ArgumentException("The flight must slope between its supports.");
            return a + u * (V3.Cross(b - a, v).Z / d);
        }

        /// <summary>
        /// A straight boundary piece y = M·x + C that applies for A &lt; x &lt; B.
        /// </summary>
        sealed class Piece
        {
            public double A, B, M, C;
            public double At(double x) { return M * x + C; }
        }

        static void Add(List<Piece> pieces, IEnumerable<V3> source)
        {
            var points = source.ToList();
            for (int i = 1; i < points.Count; i++)
            {
                var a = points[i - 1];
                var b = points[i];
                // Vertical steps have no slope over x and are dropped; the pieces on either side
                // still meet at the shared x.
                if (Math.Abs(a.X - b.X) < 1e-7) continue;
                double m = (b.Y - a.Y) / (b.X - a.X);
                pieces.Add(new Piece { A = Math.Min(a.X, b.X), B = Math.Max(a.X, b.X), M = m, C = a.Y - m * a.X });
            }
        }

        static void Append(List<V3> points, V3 q)
        {
            // Skips a point within 1e-6 of the last one, so neighbouring intervals do not repeat
            // their shared end.
            if (points.Count == 0 || (points.Last() - q).Length > 1e-6) points.Add(q);
        }

        public static List<V3> Polygon(ExistingStairLayout layout, ExistingStairFlight f)
        {
            // A measured section takes priority: it is passed to SlabPolygon.Create, whose result
            // is discarded, and an unchanged copy is returned.
            if (f.ConcreteSection.Count > 0)
            {
                SlabPolygon.Create(f.ConcreteSection);
                return f.ConcreteSection.ToList();
            }
            // Soffit[1] to Soffit[2] is the sloped underside. n is its unit normal turned toward
            // positive y, so a + n·waist lies on the line offset by the waist thickness.
            V3 a = f.Soffit[1], c = f.Soffit[2], slope = (c - a).Unit();
            V3 n = new V3(-slope.Y, slope.X, 0);
            if (n.Y < 0) n = n * -1.0;
            // arrival points horizontally in the x direction that the soffit runs.
            V3 arrival = new V3(Math.Sign(slope.X), 0, 0);
            double waist = ExistingStair.Waist(f);
            StairSupportBeam lowerBeam = Beam(layout, f, false);
            StairSupportBeam upperBeam = Beam(layout, f, true);
            Func<double, V3> soffitAt = x => Intersection(new V3(x, 0, 0), new V3(0, 1, 0), a, slope);
            Func<double, V3> cutAt = x => Intersection(new V3(x, 0, 0), new V3(0, 1, 0), a + n * waist, slope);
            // With a beam, the soffit line is carried to the beam's low-x edge when the flight
            // runs toward +x, and to its high-x edge otherwise; without a beam, Soffit[0] is used.
            V3 lowerExit = lowerBeam == null ? f.Soffit[0] : soffitAt(arrival.X > 0 ? lowerBeam.SectionOrigin.X : lowerBeam.SectionOrigin.X + lowerBeam.Width);
            V3 upperExit = upperBeam == null ? f.Soffit[3] : soffitAt(arrival.X > 0 ? upperBeam.SectionOrigin.X + upperBeam.Width : upperBeam.SectionOrigin.X);
            // Where the top of the landing, its thickness above a or c, meets the top line of the
            // waist.
            V3 lowerArrival = Intersection(a + new V3(0, Thickness(f, false), 0), arrival, a + n * waist, slope);
            V3 upperArrival = Intersection(c + new V3(0, Thickness(f, true), 0), arrival, a + n * waist, slope);
            var lines = new List<Piece>(); var cuts = new List<Piece>();
            // lines holds the underside pieces and cuts the top ones. At a beam end the top comes
            // straight from the waist line at the exit x; at a free end it steps from the landing
            // top to the arrival point.
            Add(lines, new[] { lowerExit, a, c, upperExit });
            var cutPath = new List<V3>(); cutPath.Add(lowerBeam == null ? lowerExit + new V3(0, Thickness(f, false), 0) : cutAt(lowerExit.X));
            if (lowerBeam == null) cutPath.Add(lowerArrival);
            if (upperBeam == null) cutPath.Add(upperArrival);
            cutPath.Add(upperBeam == null ? upperExit + new V3(0, Thickness(f, true), 0) : cutAt(upperExit.X));
            Add(cuts, cutPath);
            // Distinct keeps a single beam when both ends name the same one.
            var beams = new[] { lowerBeam, upperBeam }.Where(b => b != null).Distinct().ToList();
            var all = lines.Concat(cuts).ToList();
            // Each beam adds its bottom and top faces as flat pieces across its width.
            foreach (var b in beams) { all.Add(new Piece { A = b.SectionOrigin.X, B = b.SectionOrigin.X + b.Width, M = 0, C = b.SectionOrigin.Y }); all.Add(new Piece { A = b.SectionOrigin.X, B = b.SectionOrigin.X + b.Width, M = 0, C = b.SectionOrigin.Y + b.Depth }); }
            // Breakpoints are every piece end plus every crossing of two non-parallel pieces
            // strictly inside both ranges. Inside each interval, therefore, no other piece becomes
            // the lowest or the highest.
            var xs = all.SelectMany(p => new[] { p.A, p.B }).ToList();
            for (int i = 0; i < all.Count; i++) for (int j = i + 1; j < all.Count; j++)
            {
                if (Math.Abs(all[i].M - all[j].M) < 1e-10) continue;
                double x = (all[j].C - all[i].C) / (all[i].M - all[j].M);
                if (x > Math.Max(all[i].A, all[j].A) + 1e-6 && x < Math.Min(all[i].B, all[j].B) - 1e-6) xs.Add(x);
            }
            // Sorts the breakpoints and merges any that lie within 1e-6 of each other.
            xs = xs.OrderBy(x => x).Aggregate(new List<double>(), (r, x) => { if (r.Count == 0 || x - r.Last() > 1e-6) r.Add(x); return r; });
            var upper = new List<V3>(); var lower = new List<V3>();
            for (int i = 1; i < xs.Count; i++)
            {
                // The midpoint decides which pieces and beams cover the whole interval.
                double x1 = xs[i - 1], x2 = xs[i], mid = (x1 + x2) / 2;
                var available = lines.Where(p => mid > p.A && mid < p.B).ToList();
                var cut = cuts.Where(p => mid > p.A && mid < p.B).ToList();
                var top = new List<Tuple<double, double>>();
                if (available.Count > 0 && cut.Count > 0)
                    top.Add(Tuple.Create(available.Min(p => p.At(mid)), cut.Max(p => p.At(mid))));
                foreach (var b in beams.Where(b => mid > b.SectionOrigin.X && mid < b.SectionOrigin.X + b.Width))
                {
                    top.Add(Tuple.Create(b.SectionOrigin.Y, b.SectionOrigin.Y + b.Depth));
                    available.Add(new Piece { M = 0, C = b.SectionOrigin.Y });
                    cut.Add(new Piece { M = 0, C = b.SectionOrigin.Y + b.Depth });
                }
                // Intervals that nothing covers are skipped.
                if (top.Count == 0) continue;
                // The stair band and any beam bands are sorted by their bottoms. A band that
                // starts more than 1e-5 above the running top leaves a gap, which throws.
                double merged = double.NegativeInfinity;
                foreach (var v in top.OrderBy(v => v.Item1))
                {
                    if (merged != double.NegativeInfinity && v.Item1 > merged + 1e-5)
                        throw new ArgumentException(f.Name + ": the beam and stair concrete do not meet. Check the section picks.");
                    merged = Math.Max(merged, v.Item2);
                }
                // upper takes the piece with the smallest y at mid and lower the one with the
                // largest, each evaluated at both ends of the interval.
                var a1 = available.OrderBy(p => p.At(mid)).First(); var c1 = cut.OrderByDescending(p => p.At(mid)).First();
                Append(upper, new V3(x1, a1.At(x1), 0)); Append(upper, new V3(x2, a1.At(x2), 0));
                Append(lower, new V3(x1, c1.At(x1), 0)); Append(lower, new V3(x2, c1.At(x2), 0));
            }
            // Joining upper forwards and lower backwards closes the outline; repeated vertices and
            // a closing duplicate are removed before validation.
            var polygon = upper.Concat(lower.AsEnumerable().Reverse()).ToList();
            for (int i = polygon.Count - 1; i > 0; i--) if ((polygon[i] - polygon[i - 1]).Length < 1e-6) polygon.RemoveAt(i);
            if ((polygon[0] - polygon.Last()).Length < 1e-6) polygon.RemoveAt(polygon.Count - 1);
            SlabPolygon.Create(polygon);
            return polygon;
        }

        /// <summary>
        /// A vertex's Bulge gives its arc sweep as 4·atan(bulge). Each segment adds its start point
        /// and its intermediate points; the last vertex is added once, at the end.
        /// </summary>
        public static List<V3> Samples(IList<Vertex> path, double step = 5)
        {
            var result = new List<V3>();
            for (int i = 1; i < path.Count; i++)
            {
                var a = path[i - 1]; var b = path[i]; double length = (b.Point - a.Point).Length;
                // A straight segment is split into ceil(length/step) parts, with a minimum of one.
                int count = Math.Max(1, (int)Math.Ceiling(length / step));
                if (Math.Abs(a.Bulge) < 1e-9)
                {
                    for (int j = 0; j < count; j++) result.Add(a.Point + (b.Point - a.Point) * (j / (double)count));
                    continue;
                }
                V3 t = (b.Point - a.Point).Unit(), n = new V3(-t.Y, t.X, 0);
                // The centre lies off the chord midpoint, along the left normal, by
                // chord·(1−bulge²)/(4·bulge). Example: chord 10, bulge 1 and step 5 put the centre
                // at the midpoint with sweep π and radius 5, and count rises from 2 to
                // ceil(15.7/5)=4.
                V3 center = (a.Point + b.Point) * 0.5 + n * (length * (1 - a.Bulge * a.Bulge) / (4 * a.Bulge));
                V3 start = a.Point - center; double sweep = 4 * Math.Atan(a.Bulge);
                count = Math.Max(count, (int)Math.Ceiling(Math.Abs(sweep) * start.Length / step));
                for (int j = 0; j < count; j++)
                {
                    double angle = sweep * j / count;
                    // Rotates the start vector about the centre by angle, counterclockwise for a
                    // positive sweep.
                    result.Add(center + start * Math.Cos(angle) + new V3(-start.Y, start.X, 0) * Math.Sin(angle));
                }
            }
            result.Add(path.Last().Point);
            return result;
        }

        public static void Check(Bar bar, IList<V3> polygon, string name)
        {
            var slab = SlabPolygon.Create(polygon);
            // ContainsSegment receives points relative to the section's minimum x/y corner.
            var origin = new V3(polygon.Min(q => q.X), polygon.Min(q => q.Y), 0);
            // Sampling at 1 unit tests bends as short chords.
            var points = Samples(bar.Vertices, 1);
            // The clearance is measured to the bar centreline: cover plus half the diameter, less
            // a tolerance of 0.005.
            double clear = bar.Cover + bar.Diameter / 2;
            for (int i = 1; i < points.Count; i++)
                if (!slab.ContainsSegment(points[i - 1] - origin, points[i] - origin, clear - .005))
                    throw new ArgumentException(name + ": bar or bend does not maintain cover inside the measured section. Review the support, bend radius or bar end edit.");
        }
    }
}
