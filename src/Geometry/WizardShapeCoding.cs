/*
 * Recognises whether a bar drawn as straight legs joined by arcs matches a standard bending shape
 * code, then stores the result on the bar. Corners reduces the vertices to the first point, one
 * intersection point per bend and the last point, and recovers a single shared bend radius.
 * MatchForward classifies by the number of legs and the signs and sizes of the turns between them,
 * and gives a code with dimensions rounded for the chosen standard. Match retries with the bar
 * reversed. Matches checks a bar's stored values against a fresh match, and Apply writes a match
 * or falls back to shape 99 with remark text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;
namespace ObtaVio.Geometry
{
    public static class WizardShapeCoding
    {
        /// <summary>
        /// This tolerance is shared by point distances, unit-vector differences, radii and angles.
        /// </summary>
        const double Epsilon = 1e-5;
        static bool Near(double a, double b) => Math.Abs(a - b) < Epsilon;
        /// <summary>
        /// Rotates v about n by angle, assuming v lies in the bar plane and so is perpendicular to
        /// n.
        /// </summary>
        static V3 Rotate(V3 v, V3 n, double angle) => v * Math.Cos(angle) + V3.Cross(n, v) * Math.Sin(angle);
        /// <summary>
        /// Returns null unless the bar is open and every arc sits between two straight segments
        /// with a common radius; radius stays 0 for a bar with no arcs.
        /// </summary>
        public static List<V3> Corners(Bar bar, out double radius)
        {
            radius = 0; if (bar.Closed || bar.Vertices.Count < 2) return null;
            var vertices = bar.Vertices; var normal = bar.PlaneNormal.Unit();
            var corners = new List<V3> { vertices[0].Point };
            for (int i = 0; i < vertices.Count - 1; i++)
            {
                double bulge = vertices[i].Bulge; if (Math.Abs(bulge) < 1e-9) continue;
                // An arc may not be the first or last segment, and it may not border another arc.
                if (i == 0 || i + 2 >= vertices.Count || Math.Abs(vertices[i - 1].Bulge) > 1e-9 || Math.Abs(vertices[i + 1].Bulge) > 1e-9) return null;
                // The bulge is the tangent of a quarter of the arc's angle; for example, a bulge
                // of 0.4142 gives a 90 degree turn, and arcs of a half turn or more are rejected.
                double angle = 4 * Math.Atan(bulge); if (Math.Abs(angle) >= Math.PI - Epsilon) return null;
                var chord = vertices[i + 1].Point - vertices[i].Point;
                // For a 90 degree arc of radius 10 the chord is 14.142 and the bulge is 0.4142, so
                // r = 14.142 × 1.1716 / 1.6569 = 10.
                double r = chord.Length * (1 + bulge * bulge) / (4 * Math.Abs(bulge));
                if (radius != 0 && !Near(radius, r)) return null; radius = r;
                // Rotating the chord back by half the angle gives the tangent at the arc start;
                // rotating that by the full angle gives the tangent at the arc end.
                var bisector = Rotate(chord.Unit(), normal, -angle / 2); var end = Rotate(bisector, normal, angle);
                var inward = bisector;
                // The incoming and outgoing straights must run along these tangents, so the arc
                // joins both smoothly.
                if (((vertices[i].Point - vertices[i - 1].Point).Unit() - inward).Length > Epsilon ||
                    (end - (vertices[i + 2].Point - vertices[i + 1].Point).Unit()).Length > Epsilon) return null;
                // The bend's intersection point lies r·tan(θ/2) along the start tangent, which is
                // 10 for r = 10 and a right angle.
                var corner = vertices[i].Point + bisector * (r * Math.Tan(Math.Abs(angle) / 2));
                // Going the same distance along the end tangent must reach the arc end, which
                // confirms the geometry.
                if (((corner + end * (r * Math.Tan(Math.Abs(angle) / 2))) - vertices[i + 1].Point).Length > Epsilon) return null;
                corners.Add(corner);
            }
            corners.Add(vertices.Last().Point);
            // With no arcs, every vertex must be collinear and strictly advancing from first to
            // last.
            if (radius == 0)
            {
                var direction = (corners.Last() - corners[0]).Unit();
                if (vertices.Any(q => V3.Cross(q.Point - corners[0], direction).Length > Epsilon) ||
                    vertices.Zip(vertices.Skip(1), (a, b) => V3.Dot(b.Point - a.Point, direction)).Any(l => l <= 0)) return null;
            }
            else if (vertices.Count != 2 + 2 * (corners.Count - 2)) return null;
            return corners;
        }
        /// <summary>
        /// The reversed copy takes each segment's bulge from the matching original segment and
        /// negates it, because the arc now runs the other way.
        /// </summary>
        public static WizardShapeMatch Match(Bar bar, string standard)
        {
            var match = MatchForward(bar, standard); if (match != null) return match;
            var copy = bar.Copy();
            copy.Vertices = Enumerable.Range(0, bar.Vertices.Count).Select(i => new Vertex(bar.Vertices[bar.Vertices.Count - 1 - i].Point,
                i == bar.Vertices.Count - 1 ? 0 : -bar.Vertices[bar.Vertices.Count - 2 - i].Bulge)).ToList();
            return MatchForward(copy, standard);
        }
        static WizardShapeMatch MatchForward(Bar bar, string standard)
        {
            double radius; var corners = Corners(bar, out radius); if (corners == null) return null;
            // The stricter branches apply only when the standard is exactly "BS 8666:2020", which
            // also rounds to 5 instead of 10.
            bool cem = standard == "BS 8666:2020"; double rBar = bar.Diameter / 2; double step = cem ? 5 : 10;
            var legs = corners.Zip(corners.Skip(1), (a, b) => (b - a).Unit()).ToArray();
            var lengths = corners.Zip(corners.Skip(1), (a, b) => (b - a).Length).ToArray();
            // Each turn is a signed angle whose sign comes from the plane normal, so equal signs
            // mean two bends in the same rotational sense.
            var turns = Enumerable.Range(0, legs.Length - 1).Select(i => Math.Atan2(V3.Dot(V3.Cross(legs[i], legs[i + 1]), bar.PlaneNormal.Unit()), V3.Dot(legs[i], legs[i + 1]))).ToArray();
            // Each bent end adds rBar·tan(|turn|/2); for example, 300 between corners with one
            // right-angle bend and rBar 6 gives 306.
            var dimensions = lengths.Select((l, i) => l + rBar * ((i > 0 ? Math.Tan(Math.Abs(turns[i - 1]) / 2) : 0) + (i < turns.Length ? Math.Tan(Math.Abs(turns[i]) / 2) : 0))).ToArray();
            Func<string, string, IEnumerable<double>, WizardShapeMatch> make = (code, name, dims) => new WizardShapeMatch
            { Code = code, Name = name, Radius = radius, Dimensions = dims.Select(x => Math.Round(x / step, MidpointRounding.AwayFromZero) * step).ToList() };
            // A straight bar has no bends, so its raw lengths are used.
            if (legs.Length == 1) return make(cem ? "00" : "20", "Straight", lengths);
            if (turns.All(t => Near(Math.Abs(t), Math.PI / 2)))
            {
                if (legs.Length == 2)
                {
                    // The reference inner radius comes from the diameter table, or from 2 or 3
                    // diameters depending on grade; a different inner radius selects the
                    // alternative code.
                    double british = cem ? BritishRadius(bar.Diameter) : (bar.Grade == "R" ? 2 : 3) * bar.Diameter;
                    bool offsetChanged = !Near(radius - rBar, british);
                    return make(cem ? (offsetChanged ? "12" : "11") : (offsetChanged ? "51" : "37"), "Right-angle bar", dimensions);
                }
                // Same-sense turns make a U bar and opposite turns make a Z bar.
                if (legs.Length == 3) return make(cem ? (turns[0] * turns[1] > 0 ? "21" : "23") : (turns[0] * turns[1] > 0 ? "38" : "54"),
                    turns[0] * turns[1] > 0 ? "U bar" : "Z bar", dimensions);
                if (legs.Length == 4 && turns[0] * turns[1] > 0 && turns[1] * turns[2] > 0)
                    return make(cem ? "31" : "52", "Three-bend bar", dimensions);
                // It is reached only when the previous check failed, so here the second and third
                // turns differ in sense.
                if (legs.Length == 4 && turns[0] * turns[1] > 0 && cem) return make("32", "Three-bend bar", dimensions);
                if (legs.Length == 5 && turns.All(t => t * turns[0] > 0)) return make(cem ? "41" : "55", "Four-bend bar", dimensions);
                if (legs.Length == 5 && turns[0] * turns[1] < 0 && turns[1] * turns[2] > 0 && turns[2] * turns[3] < 0)
                    return make(cem ? "44" : "53", "Four-bend bar", dimensions);
                // Other right-angle patterns have no code.
                return null;
            }
            // A single bend that is not a right angle; under the other standard only turns under
            // 90 degrees are accepted.
            if (legs.Length == 2 && (cem || Math.Abs(turns[0]) < Math.PI / 2 - Epsilon))
            {
                if (cem)
                {
                    // This is the distance from the first corner to the second leg's line plus
                    // rBar(1 + cos turn); a turn over 90 degrees counts as acute.
                    var normalLength = Math.Abs(V3.Dot(corners[0] - corners[1], V3.Cross(bar.PlaneNormal.Unit(), legs[1]))) + rBar * (1 + Math.Cos(turns[0]));
                    var parallelLength = Math.Abs(V3.Dot(corners[0] - corners[1], legs[1]));
                    bool acute = Math.Abs(turns[0]) > Math.PI / 2;
                    return make(acute ? "14" : "15", acute ? "Acute return" : "Obtuse bend", new[] { dimensions[0], normalLength, dimensions[1], parallelLength });
                }
                var british = Math.Abs(V3.Dot(corners[2] - corners[1], V3.Cross(bar.PlaneNormal.Unit(), legs[0]))) + rBar * (1 + Math.Cos(turns[0]));
                return make("62", "Obtuse bend", new[] { dimensions[1], british, dimensions[0] });
            }
            // First and last legs run the same way with opposite, less-than-right turns; the
            // offset subtracts diameter·tan(half turn).
            if (legs.Length == 3 && V3.Dot(legs[0], legs[2]) > .99999 && turns[0] * turns[1] < 0
                && Math.Abs(turns[0]) < Math.PI / 2 - Epsilon)
            {
                var normal = bar.PlaneNormal.Unit();
                var length = Math.Abs(V3.Dot(corners[2] - corners[1], V3.Cross(normal, legs[0]))) + bar.Diameter;
                var offset = Math.Abs(V3.Dot(corners[2] - corners[1], legs[0])) - bar.Diameter * Math.Tan(Math.Abs(turns[0]) / 2);
                return make(cem ? "26" : "41", "Cranked bar", cem ? new[] { dimensions[0], dimensions[1], dimensions[2], length, offset }
                    : new[] { dimensions[0], dimensions[1], dimensions[2], length });
            }
            if (legs.Length == 3 && Math.Abs(turns[0]) < Math.PI / 2 - Epsilon
                && Near(Math.Abs(turns[1]), Math.PI / 2))
            {
                // The other standard codes only sloped-then-right bends that turn the same way.
                bool sameWay = turns[0] * turns[1] > 0; if (!cem && !sameWay) return null;
                var normal = bar.PlaneNormal.Unit();
                var length = Math.Abs(V3.Dot(corners[0] - corners[1], V3.Cross(normal, legs[1]))) + rBar * (1 + Math.Cos(turns[0]));
                var extension = Math.Abs(V3.Dot(corners[0] - corners[1], legs[1]));
                return make(cem ? (sameWay ? "27" : "28") : "45", cem ? "Sloping bar with end bob" : "Sloping bar with end bob",
                    cem ? new[] { dimensions[0], dimensions[1], dimensions[2], length, extension }
                        : new[] { dimensions[0], dimensions[1], dimensions[2], length });
            }
            // Two same-sense sloped turns whose end legs are perpendicular.
            if (legs.Length == 3 && Math.Abs(turns[0]) < Math.PI / 2 - Epsilon
                && Math.Abs(turns[1]) < Math.PI / 2 - Epsilon && turns[0] * turns[1] > 0
                && Near(V3.Dot(legs[0], legs[2]), 0))
            {
                var normal = bar.PlaneNormal.Unit();
                var length = Math.Abs(V3.Dot(corners[2] - corners[1], V3.Cross(normal, legs[0]))) + bar.Diameter;
                var offset = Math.Abs(V3.Dot(corners[2] - corners[1], legs[0]));
                return make(cem ? "24" : "48", "Crank with perpendicular ends", cem ? new[] { dimensions[0], dimensions[1], dimensions[2], length, offset }
                    : new[] { dimensions[0], dimensions[1], dimensions[2], length });
            }
            // The perpendicular-end case has already been taken above, and outer and inner are
            // each end corner's distance to the middle leg's line plus a diameter.
            if (legs.Length == 3 && turns[0] * turns[1] > 0 && turns.All(t => Math.Abs(t) < Math.PI / 2 - Epsilon))
            {
                var normal = bar.PlaneNormal.Unit();
                var outer = Math.Abs(V3.Dot(corners[0] - corners[1], V3.Cross(normal, legs[1]))) + bar.Diameter;
                var inner = Math.Abs(V3.Dot(corners[3] - corners[2], V3.Cross(normal, legs[1]))) + bar.Diameter;
                return make(cem ? "25" : "49", "Two sloping ends", cem ? new[] { dimensions[0], dimensions[2], outer, inner, dimensions[1] }
                    : new[] { dimensions[0], dimensions[2], dimensions[1], outer, inner });
            }
            // Only for the flagged standard: a crank followed by a right-angle return, coded by
            // whether the last two turns share a sense.
            if (cem && legs.Length == 4 && V3.Dot(legs[0], legs[2]) > .99999
                && turns[0] * turns[1] < 0 && Math.Abs(turns[0]) < Math.PI / 2 - Epsilon
                && Near(Math.Abs(turns[2]), Math.PI / 2))
            {
                var normal = bar.PlaneNormal.Unit();
                var length = Math.Abs(V3.Dot(corners[2] - corners[1], V3.Cross(normal, legs[0]))) + bar.Diameter;
                var offset = Math.Abs(V3.Dot(corners[2] - corners[1], legs[0]));
                return make(turns[1] * turns[2] > 0 ? "34" : "35", "Crank with end return",
                    new[] { dimensions[0], dimensions[1], dimensions[2], length, dimensions[3], offset });
            }
            return null;
        }
        /// <summary>
        /// The value is found by exact diameter; an unlisted diameter gives NaN, and every
        /// comparison with NaN is false.
        /// </summary>
        static double BritishRadius(double d)
        { int i = Array.IndexOf(new double[] { 6, 8, 10, 12, 16, 20, 25, 32, 40, 50 }, d);
          return i < 0 ? double.NaN : new[] { 12, 16, 20, 24, 32, 70, 87, 112, 140, 175 }[i]; }
        public static bool Matches(Bar bar, out WizardShapeMatch match)
        {
            // A bar without a Wizard never matches, and its match is left null.
            match = null; if (bar.Wizard == null) return false;
            match = Match(bar, bar.Standard);
            // Code, radius, dimension count and every dimension must agree within Epsilon.
            return match != null && match.Code == bar.ShapeCode && Near(match.Radius, bar.BendRadius)
                && bar.Dimensions.Count == match.Dimensions.Count
                && bar.Dimensions.Zip(match.Dimensions, (a, b) => Near(a, b)).All(v => v);
        }
        public static void Apply(Bar bar, string standard)
        {
            bar.Standard = standard;
            // These shapes keep their current code unless it is "UNVERIFIED".
            if (new[] { "Link90", "HookedU", "BS51", "BS75", "CircularLink" }.Contains(bar.Shape) && bar.ShapeCode != "UNVERIFIED") return;
            var match = Match(bar, standard);
            // For standards starting "BS", any code except "12" fails when the inner radius
            // exceeds the table value plus half a diameter; a NaN table value leaves this false.
            bool unsupportedBritish = match != null && standard.StartsWith("BS") && match.Code != "12"
                && match.Radius - bar.Diameter / 2 > BritishRadius(bar.Diameter) + bar.Diameter / 2 + Epsilon;
            // Code 51 outside BS standards needs an inner radius that is a multiple of 10; for
            // example, 35 gives 3.5, which rounds to 4, so it falls back.
            if (match != null && !unsupportedBritish && (standard.StartsWith("BS") || match.Code != "51" ||
                Near((match.Radius - bar.Diameter / 2) / 10, Math.Round((match.Radius - bar.Diameter / 2) / 10))))
            {
                bar.ShapeCode = match.Code; bar.Dimensions = match.Dimensions; bar.BendRadius = match.Radius;
                // Removing the fallback remarks clears notes from an earlier shape 99 result, and
                // the trim removes separators left behind.
                foreach (var suffix in new[] { "BS shape 99: see dimensioned fabrication sketch and schedule review status.",
                    "Shape 99: see the dimensioned shape detail; retain the shown bends and end treatment.",
                    "Non-standard mandrel: BS 8666:2020 clause 7.6 requires shape 99; the actual radius is retained." })
                    bar.Remarks = bar.Remarks.Replace(suffix, "");
                bar.Remarks = bar.Remarks.Trim(';', ' ');
                return;
            }
            bar.ShapeCode = "99";
            // The remark is added only once, and TrimStart drops the leading separator when
            // Remarks was empty.
            if (!bar.Remarks.Contains("Shape 99: see the dimensioned shape detail"))
                bar.Remarks = (bar.Remarks + "; Shape 99: see the dimensioned shape detail; retain the shown bends and end treatment.").TrimStart(';', ' ');
            if (unsupportedBritish && !bar.Remarks.Contains("Non-standard mandrel"))
                bar.Remarks += "; Non-standard mandrel: BS 8666:2020 clause 7.6 requires shape 99; the actual radius is retained.";
        }
    }
}
