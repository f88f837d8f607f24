/*
 * Works out, from one detail view of a wizard bar, where its hook-end grips and distribution-range
 * grip sit and how the drawn view scales against the wizard's control points. Read picks one path,
 * reduces it to corners, and sets Ends either from grip legs and scales stored on the view or from
 * a one-to-one match between corners and control points. It then sets Range by measuring dots,
 * paths or range lines against the distribution span. Complete copies stored legs and scales from
 * a rebuilt typical bar when a distribution plan view gives no ends, so later Read calls take the
 * stored-value branch.
 */
using ObtaVio.Core;
using ObtaVio.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObtaVio.AutoCAD
{
    /// <summary>
    /// Grip features (hook ends and distribution range) read from one detail view of a
    /// wizard-generated bar.
    /// </summary>
    public sealed class WizardGripProjection
    {
        /// <summary>
        /// Ends and Range report whether each grip kind was found; the other fields matter only
        /// when the matching flag is set.
        /// </summary>
        public bool Ends, Range;
        public V3 Start, End, StartTangent, EndTangent, RangeStart, RangeEnd;
        /// <summary>
        /// Each scale is drawn length per model length; 1 means unscaled.
        /// </summary>
        public double StartScale = 1, EndScale = 1, RangeScale = 1;
        /// <summary>
        /// Legs index control-point segments; EndLeg defaults to the last one.
        /// </summary>
        public int StartLeg, EndLeg;

        /// <summary>
        /// Copies grip legs and scales from the matching typical bar of the rebuilt wizard
        /// definition into the bar's views when a distribution plan view has no readable ends.
        /// </summary>
        public static void Complete(Bar bar, Func<WizardDefinition> definition)
        {
            // Nothing is done for closed bars, LINKS bars, non-wizard bars, or when every
            // distribution plan view that has paths already reads ends.
            if (bar.Closed || bar.Location == "LINKS" || bar.Wizard == null || !bar.DetailViews.Any(v =>
                    v.IsDistributionPlan && v.Paths.Count > 0 && !Read(bar, v).Ends)) return;
            // The definition callback runs only after these checks pass; a null definition leaves
            // the bar unchanged.
            var wizard = definition();
            if (wizard == null) return;
            var typical = WizardSetEditing.Build(wizard).Bars.FirstOrDefault(b => b.DetailRole == bar.DetailRole);
            if (typical == null) return;
            foreach (var view in bar.DetailViews)
            {
                // Views are matched by name, and a source view without a stored start leg leaves
                // the target view untouched.
                var source = typical.DetailViews.FirstOrDefault(v => v.Name == view.Name);
                if (source?.StartGripLeg == null) continue;
                view.StartGripLeg = source.StartGripLeg; view.EndGripLeg = source.EndGripLeg;
                view.StartGripScale = source.StartGripScale; view.EndGripScale = source.EndGripScale;
            }
        }

        /// <summary>Reads grip features from one view of a generated wizard bar.</summary>
        public static WizardGripProjection Read(Bar b, RebarDetailView view, int pathIndex = -1)
        {
            var projection = new WizardGripProjection();
            if (view == null || b.Wizard == null) return projection;
            if (!b.Closed && b.Location != "LINKS" && view.Paths.Count > 0)
            {
                // An out-of-range pathIndex, including the default -1, picks the middle path: 5
                // paths give index 2, 4 paths give 2.
                var path = view.Paths[pathIndex >= 0 && pathIndex < view.Paths.Count ? pathIndex : view.Paths.Count / 2];
                List<V3> corners;
                // All-straight paths use their vertices as corners directly; if Corners throws
                // ArgumentException, corners stays null and no ends are found.
                try { corners = path.All(v => Math.Abs(v.Bulge) < 1e-9) ? path.Select(v => v.Point).ToList() : WizardShapeCoding.Corners(new Bar { Vertices = path, PlaneNormal = view.Normal }, out _); }
                catch (ArgumentException) { corners = null; }
                var source = b.Wizard.ControlPoints;
                // With 4 control points, the default end leg is 2, the last segment.
                projection.EndLeg = source.Count - 2;
                if (corners != null && corners.Count >= 2)
                {
                    // Indexes of segments longer than 1e-7, which skips zero-length ones.
                    var corner = Enumerable.Range(0, corners.Count - 1).Where(i => (corners[i + 1] - corners[i]).Length > 1e-7).ToList();
                    if (corner.Count > 0)
                    {
                        // Explicit grip legs and scales stored on the view take precedence.
                        if (view.StartGripLeg.HasValue && view.EndGripLeg.HasValue &&
                            view.StartGripLeg.Value >= 0 && view.EndGripLeg.Value < source.Count - 1 &&
                            view.StartGripScale > 1e-7 && view.EndGripScale > 1e-7)
                        { projection.Ends = true; projection.StartLeg = view.StartGripLeg.Value; projection.EndLeg = view.EndGripLeg.Value; projection.StartScale = view.StartGripScale; projection.EndScale = view.EndGripScale; }
                        // Otherwise derive the end scales when the corners match the control
                        // points one to one.
                        else if (corners.Count == source.Count && corner.Count == corners.Count - 1)
                        { projection.Ends = true; projection.StartScale = (corners[1] - corners[0]).Length / (source[1] - source[0]).Length; projection.EndScale = (corners.Last() - corners[corners.Count - 2]).Length / (source.Last() - source[source.Count - 2]).Length; }
                    }
                    if (projection.Ends)
                    {
                        projection.Start = path.First().Point; projection.End = path.Last().Point;
                        int firstCorner = corner.First(), lastCorner = corner.Last();
                        // Both tangents point outward along the first and last non-degenerate
                        // segments: the start tangent runs from the second corner toward the
                        // first.
                        projection.StartTangent = (corners[firstCorner] - corners[firstCorner + 1]).Unit(); projection.EndTangent = (corners[lastCorner + 1] - corners[lastCorner]).Unit();
                    }
                }
            }
            // Without a stored span, spacing 200 with 6 bars gives 200 × 5 = 1000.
            var span = b.Wizard.DistributionSpan > 0 ? b.Wizard.DistributionSpan : b.Spacing * (b.Quantity - 1);
            if (b.Wizard.DistributeBySpacing && span > 1e-7)
            {
                // The range runs from the first to the last dot, path, or range line.
                if (view.Dots.Count > 1) { projection.RangeStart = view.Dots.First(); projection.RangeEnd = view.Dots.Last(); }
                else if (view.Paths.Count > 1) { projection.RangeStart = view.Paths[0][0].Point; projection.RangeEnd = view.Paths.Last()[0].Point; }
                else if (view.RangePaths.FirstOrDefault(p => p.Count == 2 && (p[1].Point - p[0].Point).Length > 1e-7) is { } range)
                { projection.RangeStart = range[0].Point; projection.RangeEnd = range[1].Point; }
                // Range ends 500 apart over a span of 1000 give RangeScale 0.5; a zero-length
                // range leaves Range false.
                var length = (projection.RangeEnd - projection.RangeStart).Length;
                if (length > 1e-7) { projection.Range = true; projection.RangeScale = length / span; }
            }
            return projection;
        }
    }
}
