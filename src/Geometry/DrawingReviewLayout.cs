/*
 * Finds reviewed text callouts that overlap other text or cross drawing strokes, and looks for a
 * clear offset to move each one. Analyze takes owned labels in ordinal handle order and uses
 * Clashes to find what each one hits at rest. Clashes is built on Overlap, a rectangle
 * separating-axis test, and Crosses, a segment clip against a rectangle. For a movable label it
 * then tries a grid of offsets around the label. An accepted offset is reserved as a moved
 * rectangle plus rebuilt leader strokes, so later labels avoid both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObtaVio.Core;

// A reviewed label is moved as a whole together with its leader. The label's own annotation strokes
// are not obstacles to it; other labels and drawing strokes are.
namespace ObtaVio.Geometry;
    /// <summary>One reviewed MText label, its leader endpoints, and plane.</summary>
    public sealed class ReviewLabel
    {
        public string Handle { get; set; }
        public string Owner { get; set; }
        public string Space { get; set; }
        public string Member { get; set; }
        public string Mark { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Shifted by the move delta; it is the end of a direct leader and the point the leader
        /// elbow hangs below.
        /// </summary>
        public V3 Position { get; set; }
        public V3 Normal { get; set; }
        /// <summary>
        /// Corners[0] is the local origin and the edge to Corners[1] fixes the text x direction, so
        /// at least two distinct corners are required; every corner is projected to get extents.
        /// </summary>
        public V3[] Corners { get; set; }
        public List<V3> LeaderTips { get; set; } = [];
        /// <summary>
        /// Scales the candidate step, the required clearance and the elbow drop.
        /// </summary>
        public double Height { get; set; }
        /// <summary>
        /// Walked in reverse right after the tip when a leader is rebuilt.
        /// </summary>
        public List<V3> LeaderRoute { get; set; } = [];
        public List<string> AnnotationHandles { get; set; } = [];
        public bool CanMove { get; set; }
        /// <summary>
        /// DirectLeader wins over a stored LeaderRoute, which wins over this flag.
        /// </summary>
        public bool OrthogonalLeader { get; set; }
        public bool DirectLeader { get; set; }
    }

    /// <summary>A drawing primitive that may obstruct reviewed text.</summary>
    public sealed class ReviewStroke
    {
        public string Handle { get; set; }
        public string Owner { get; set; }
        public string Space { get; set; }
        /// <summary>
        /// An annotation stroke whose handle is in a label's AnnotationHandles is not an obstacle
        /// to that label.
        /// </summary>
        public bool Annotation { get; set; }
        /// <summary>
        /// Half the width is added to the clearance around a label when testing a crossing.
        /// </summary>
        public double Width { get; set; }
        public V3 Start { get; set; }
        public V3 End { get; set; }
    }

    /// <summary>A reviewed drawing finding and, when possible, a validated repair vector.</summary>
    public sealed class DrawingReviewFinding
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Code { get; set; }
        public string Level { get; set; } = "Review";
        public string Member { get; set; }
        public string Mark { get; set; }
        public string Message { get; set; }
        public string Action { get; set; }
        public string Owner { get; set; }
        public string TargetKey { get; set; }
        public string Handle { get; set; }
        public List<string> Handles { get; set; } = [];
        /// <summary>
        /// Offset that Analyze found clear; CanFix is set exactly when this has a value.
        /// </summary>
        public V3? Delta { get; set; }
        public bool CanFix { get; set; }
        public bool Selected { get; set; }
    }

    /// <summary>Result of one review scan.</summary>
    public sealed class DrawingReviewReport
    {
        public string Fingerprint { get; set; }
        public string Space { get; set; }
        public List<ReviewLabel> Labels { get; set; } = [];
        public List<ReviewStroke> Strokes { get; set; } = [];
        public List<DrawingReviewFinding> Findings { get; set; } = [];
        public List<string> Limitations { get; set; } = [];
        public int FixCount => Findings.Count(f => f.CanFix);
    }

    public static class DrawingReviewLayout
    {
        /// <summary>
        /// Contact within this tolerance counts as separated, and direction components below it are
        /// treated as parallel.
        /// </summary>
        const double Epsilon = 1e-7;
        static V3 X(ReviewLabel label) => (label.Corners[1] - label.Corners[0]).Unit();
        static V3 Y(ReviewLabel label) => V3.Cross(label.Normal.Unit(), X(label)).Unit();
        /// <summary>
        /// Normals may point either way; b's first corner must lie within 0.01 of a's plane.
        /// </summary>
        static bool SamePlane(ReviewLabel a, ReviewLabel b) =>
            a.Space == b.Space && Math.Abs(V3.Dot(a.Normal.Unit(), b.Normal.Unit())) > .999999
            && Math.Abs(V3.Dot(b.Corners[0] - a.Corners[0], a.Normal.Unit())) < .01;

        public static V3[] Moved(ReviewLabel label, V3 delta) =>
            label.Corners.Select(p => p + delta).ToArray();

        /// <summary>
        /// Both rectangles are shifted, then projected on the four edge directions; any projection
        /// that leaves a gap of at least `gap` separates them. With gap 0.5, extents 0..2 and
        /// 2.4..3 are separated, since 2 + 0.5 &lt;= 2.4 is false, so they count as overlapping on
        /// that axis.
        /// </summary>
        public static bool Overlap(ReviewLabel a, V3 da, ReviewLabel b, V3 db, double gap = 0)
        {
            if (!SamePlane(a, b)) return false;
            var pa = Moved(a, da); var pb = Moved(b, db);
            foreach (var axis in new[] { X(a), Y(a), X(b), Y(b) })
            {
                double amin = pa.Min(p => V3.Dot(p, axis)), amax = pa.Max(p => V3.Dot(p, axis));
                double bmin = pb.Min(p => V3.Dot(p, axis)), bmax = pb.Max(p => V3.Dot(p, axis));
                if (amax + gap <= bmin + Epsilon || bmax + gap <= amin + Epsilon) return false;
            }
            return true;
        }

        /// <summary>Does a moved label's rectangle meet a drawing primitive? The stroke is clipped
        /// against the label rectangle grown by the gap and half the stroke width.</summary>
        public static bool Crosses(ReviewLabel label, V3 delta, ReviewStroke line, double gap = 0)
        {
            if (label.Space != line.Space) return false;
            var origin = label.Corners[0] + delta;
            var normal = label.Normal.Unit();
            // A stroke counts only if both endpoints lie within 0.01 of the label's plane.
            if (Math.Abs(V3.Dot(line.Start - origin, normal)) > .01
                || Math.Abs(V3.Dot(line.End - origin, normal)) > .01) return false;
            var x = X(label); var y = Y(label);
            // Extents come from the unmoved corners relative to Corners[0]; adding the delta to
            // the origin places them correctly.
            var local = label.Corners.Select(p => p - label.Corners[0]).ToArray();
            double rh = gap + line.Width * .5;
            double xmin = local.Min(p => V3.Dot(p, x)) - rh, xmax = local.Max(p => V3.Dot(p, x)) + rh;
            double ymin = local.Min(p => V3.Dot(p, y)) - rh, ymax = local.Max(p => V3.Dot(p, y)) + rh;
            var start = line.Start - origin; var d = line.End - line.Start;
            // The stroke is clipped by its parameter t from 0 at Start to 1 at End, narrowing the
            // interval on each axis.
            double enter = 0, exit = 1;
            foreach (var c in new[]
            {
                new[] { V3.Dot(start, x), V3.Dot(d, x), xmin, xmax },
                new[] { V3.Dot(start, y), V3.Dot(d, y), ymin, ymax }
            })
            {
                // A stroke parallel to this axis either lies inside the slab for its whole length
                // or misses it.
                if (Math.Abs(c[1]) < Epsilon) { if (c[0] < c[2] || c[0] > c[3]) return false; continue; }
                // Example: local x from -5 to 5 against slab 0..2 gives a = 0.5 and b = 0.7.
                double a = (c[2] - c[0]) / c[1], b = (c[3] - c[0]) / c[1];
                if (a > b) { var tmp = a; a = b; b = tmp; }
                enter = Math.Max(enter, a); exit = Math.Min(exit, b);
                if (enter > exit) return false;
            }
            return true;
        }

        static bool Obstacle(ReviewLabel label, ReviewStroke stroke) =>
            !stroke.Annotation || !label.AnnotationHandles.Contains(stroke.Handle);

        /// <summary>The leader route for a proposed move, used to protect it from later moves.</summary>
        public static IEnumerable<ReviewStroke> ProposedLeaders(ReviewLabel label, V3 delta)
        {
            foreach (var tip in label.LeaderTips)
            {
                var x = X(label); var y = Y(label);
                var position = label.Position + delta;
                // The shelf runs along x under the text, 0.12 of the text height below the moved
                // position.
                var elbow = position - y * label.Height * .12;
                // The moved callout is left-aligned, so its text always extends in x from this elbow.
                double width = label.Corners.Max(p => V3.Dot(p - label.Corners[0], x));
                var shelfEnd = elbow + x * width;
                // The leader docks at whichever shelf end lies on the tip's side of the shelf
                // midpoint.
                var dock = V3.Dot(tip - (elbow + shelfEnd) * .5, x) > 0 ? shelfEnd : elbow;
                var route = new List<V3> { tip };
                if (label.DirectLeader) route.Add(position);
                else if (label.LeaderRoute.Count > 0) { route.AddRange(label.LeaderRoute.AsEnumerable().Reverse()); route.Add(dock); }
                else if (label.OrthogonalLeader)
                {
                    var d = dock - tip;
                    // One elbow is placed along whichever of x or y carries the larger share of
                    // the distance to the dock, then the route continues to the dock.
                    route.Add(Math.Abs(V3.Dot(d, x)) > Math.Abs(V3.Dot(d, y))
                        ? tip + x * V3.Dot(d, x) : tip + y * V3.Dot(d, y));
                    route.Add(dock);
                }
                else route.Add(dock);
                // Each consecutive pair of route points becomes a handle-less stroke.
                for (int j = 1; j < route.Count; j++)
                    yield return new ReviewStroke { Space = label.Space, Start = route[j - 1], End = route[j] };
            }
        }

        /// <summary>Other labels and strokes, apart from the label's own annotation strokes, that the moved callout hits.</summary>
        public static List<string> Clashes(ReviewLabel label, V3 delta,
            IList<ReviewLabel> labels, IList<ReviewStroke> strokes, double gap = 0) =>
            labels.Where(b => b.Handle != label.Handle && Overlap(label, delta, b, default, gap))
                .Select(b => b.Handle)
                .Concat(strokes.Where(s => Obstacle(label, s) && Crosses(label, delta, s, gap))
                    .Select(s => s.Handle)).Distinct().ToList();

        /// <summary>Assign review findings deterministically. A callout is moved only as a unit; leader
        /// endpoints are recalculated from its chosen position.</summary>
        public static void Analyze(DrawingReviewReport report)
        {
            var reservations = new List<ReviewLabel>();
            var proposedStrokes = new List<ReviewStroke>();
            // Ordinal handle order makes the results and reservations independent of input order;
            // labels without an owner are never reported.
            foreach (var label in report.Labels.Where(l => l.Owner != null).OrderBy(l => l.Handle, StringComparer.Ordinal))
            {
                // The at-rest test uses no gap, so only real contact produces a finding.
                var clashes = Clashes(label, default, report.Labels, report.Strokes);
                if (clashes.Count == 0) continue;
                V3? chosen = null;
                if (label.CanMove)
                {
                    var x = X(label); var y = Y(label);
                    // Example: height 2.5 gives a step of 4 and a clearance of 0.5; the step never
                    // drops below 1.
                    double step = Math.Max(1, label.Height * 1.6);
                    var gap = label.Height * .2;
                    var vectors = new List<V3>();
                    // 25 rows by 13 columns minus the zero offset gives 324 candidates, reaching
                    // twelve steps vertically and six horizontally.
                    for (int r = -12; r <= 12; r++)
                        for (int c = -6; c <= 6; c++)
                            if (r != 0 || c != 0) vectors.Add(y * (r * step) + x * (c * step));
                    // Prefer the shortest move; among equal lengths prefer upward, then leftward.
                    foreach (var delta in vectors.OrderBy(d => d.Length).ThenByDescending(d => V3.Dot(d, y)).ThenBy(d => V3.Dot(d, x)))
                    {
                        // Other labels are tested at their original positions, with the clearance.
                        if (Clashes(label, delta, report.Labels, report.Strokes, gap).Count > 0) continue;
                        // The candidate must also keep clear of leaders and rectangles already
                        // reserved by earlier labels in this pass.
                        if (proposedStrokes.Any(s => Crosses(label, delta, s, gap))
                            || reservations.Any(b => Overlap(label, delta, b, default, gap))) continue;
                        // The rebuilt leaders must not cross any other label, whether at rest or
                        // reserved.
                        if (!ProposedLeaders(label, delta).Any(line =>
                            report.Labels.Concat(reservations).Any(b => b.Handle != label.Handle
                                && Crosses(b, default, line, gap)))) { chosen = delta; break; }
                    }
                }
                // The message says "other text" if any clashing handle belongs to a label,
                // otherwise "drawing lines".
                report.Findings.Add(new DrawingReviewFinding {
                    Code = "ANNOTATION_CLASH", Level = "Warning", Owner = label.Owner,
                    Handle = label.Handle, Handles = clashes.Concat([label.Handle]).Distinct().ToList(),
                    Member = label.Member, Mark = label.Mark,
                    Message = "Callout overlaps " + (clashes.Any(h => report.Labels.Any(l => l.Handle == h)) ? "other text" : "drawing lines") + ".",
                    Action = chosen is { } p ? $"Move callout {p.Length.ToString("0.#", CultureInfo.InvariantCulture)} drawing units to a clear position; reconnect leader." :
                        label.CanMove ? "Reposition manually: no nearby clear position found." : "Unlock this reinforcement's layers, or reposition manually.",
                    Delta = chosen, CanFix = chosen.HasValue });
                if (chosen is { } move)
                {
                    // The reservation carries only the fields that Overlap and Crosses read, so
                    // later labels see the moved rectangle.
                    reservations.Add(new ReviewLabel { Handle = label.Handle, Space = label.Space, Normal = label.Normal, Corners = Moved(label, move), Height = label.Height });
                    proposedStrokes.AddRange(ProposedLeaders(label, move));
                }
            }
        }
}
