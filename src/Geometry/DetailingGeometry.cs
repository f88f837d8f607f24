/*
 * Derives numeric detailing facts for every bar in a scene and stores them in each bar's
 * DetailingMetrics under upper-case keys. Capture first walks each bar alone, recording cover,
 * steel areas, section sizes and column or beam values. Three later passes then compare dots
 * within each view: one lowers CLEAR_SPACING across bars, one records horizontal and vertical
 * clear spacing, and one raises CRACK_CONTROL to the widest neighbour gap along a row. Bars
 * located as LINKS take no part in those dot passes.
 */
using ObtaVio.Core;
using System;
using System.Linq;

namespace ObtaVio.Geometry;

public static class DetailingGeometry
{
    // Semantic facts only; no geometry recomputation or drawing updates.
    public static void Capture(StairScene scene, string kind, double width = 0, double depth = 0)
    {
        // Main bars are all bars not located as LINKS; the column and beam metrics read this list.
        var main = scene.Bars.Where(b => b.Location != "LINKS").ToList();
        bool circularMain = main.Any(b => b.DetailRole == "Main-Circular");
        // One Main-Circular bar makes the whole section circular: width 300 and depth 300 give
        // about 70686 instead of 90000.
        double sectionArea = width * depth * (circularMain ? Math.PI / 4 : 1);
        foreach (var b in scene.Bars)
        {
            b.MemberKind = kind; b.DetailingMetrics["COVER"] = b.Cover;
            // Links record spacing and diameter; other bars record Quantity·π·d²/4, so 4 bars of
            // diameter 16 give about 804.2.
            if (b.Location == "LINKS") { b.DetailingMetrics["LINK_SPACING"] = b.Spacing; b.DetailingMetrics["LINK_DIAMETER"] = b.Diameter; }
            else b.DetailingMetrics["STEEL_AREA"] = b.Quantity * Math.PI * b.Diameter * b.Diameter / 4;
            double minOpening = double.PositiveInfinity;
            foreach (var v in b.DetailViews.Where(v => v.Dots.Count > 1))
                for (int i = 0; i < v.Dots.Count; i++) for (int j = i + 1; j < v.Dots.Count; j++)
                {
                    var d = v.Dots[i] - v.Dots[j]; double gap = d.Length;
                    // Coincident dots are skipped; dots 100 apart on a diameter 16 bar leave an
                    // opening of 84.
                    if (gap > 1e-6) minOpening = Math.Min(minOpening, gap - b.Diameter);
                }
            if (!double.IsPositiveInfinity(minOpening)) b.DetailingMetrics["CLEAR_SPACING"] = minOpening;
            // This is only a starting value; the last pass can raise it.
            if (b.Spacing > 0 && b.Location != "LINKS")
                b.DetailingMetrics["CRACK_CONTROL"] = b.Spacing;
            if (depth > 0)
                b.DetailingMetrics["OVERALL_DEPTH"] = depth;
            if (width > 0 && depth > 0)
            {
                b.DetailingMetrics["SECTION_AREA"] = sectionArea;
                b.DetailingMetrics["SECTION_WIDTH"] = width;
                b.DetailingMetrics["OVERALL_DEPTH"] = depth;
            }
            if (kind == "column" && main.Count > 0)
            {
                b.DetailingMetrics["LARGEST_MAIN_DIAMETER"] = main.Max(v => v.Diameter);
                b.DetailingMetrics["SMALLEST_MAIN_DIAMETER"] = main.Min(v => v.Diameter);
                b.DetailingMetrics["LONGITUDINAL_COUNT"] = main.Sum(v => v.Quantity);
                b.DetailingMetrics["LONGITUDINAL_AREA"] = main.Sum(v => v.Quantity * Math.PI * v.Diameter * v.Diameter / 4);
                b.DetailingMetrics["CIRCULAR_SECTION"] = circularMain ? 1 : 0;
            }
            if (kind == "beam")
            {
                var topBars = main.Where(v => v.Location == "TOP").ToList();
                var bottomBars = main.Where(v => v.Location == "BOTTOM").ToList();
                double effectiveDepth = depth;
                // Bar Y is the height above the soffit: a top bar's Y is its lever arm from the
                // soffit, a bottom bar's is depth less Y from the top face; the smaller lever arm
                // wins and depth is the upper bound.
                if (topBars.Count > 0) effectiveDepth = Math.Min(effectiveDepth, topBars.Min(v => v.Vertices[0].Point.Y));
                if (bottomBars.Count > 0) effectiveDepth = Math.Min(effectiveDepth, depth - bottomBars.Max(v => v.Vertices[0].Point.Y));
                // With depth 500, a top bar at Y 450 and a bottom bar at Y 50 both give 450; a
                // non-positive result is not stored.
                if (effectiveDepth > 0) b.DetailingMetrics["EFFECTIVE_DEPTH"] = effectiveDepth;
                if (b.Location == "LINKS" && b.Dimensions.Count > 0)
                    b.DetailingMetrics["LINK_LEG_SPACING"] = b.Dimensions[0];
                if (b.Location == "TOP" || b.Location == "BOTTOM")
                {
                    // Each main bar on the same face, this bar included, becomes an X interval
                    // carrying its steel area.
                    var face = main.Where(v => v.Location == b.Location)
                        .Select(v => (Start: v.Vertices.Min(p => p.Point.X), End: v.Vertices.Max(p => p.Point.X),
                            Area: v.Quantity * Math.PI * v.Diameter * v.Diameter / 4)).ToList();
                    double start = b.Vertices.Min(p => p.Point.X), end = b.Vertices.Max(p => p.Point.X);
                    var breaks = face.SelectMany(v => new[] { v.Start, v.End }).Concat(new[] { start, end })
                        .Where(x => x >= start && x <= end).Distinct().OrderBy(x => x).ToList();
                    // Each span between breaks is sampled at its midpoint and covering areas are
                    // summed: this bar over 0..5000 with area 804 and another over 1000..2000 with
                    // area 402 give coverage 804, 1206, 804.
                    var coverage = breaks.Zip(breaks.Skip(1), (a, z) => (a + z) / 2)
                        .Select(x => face.Where(v => v.Start <= x && v.End >= x).Sum(v => v.Area)).ToList();
                    // A bar of zero length leaves one break and no spans, so nothing is stored.
                    if (coverage.Count > 0)
                    {
                        b.DetailingMetrics["FACE_STEEL_AREA"] = coverage.Max();
                        b.DetailingMetrics["MINIMUM_FACE_STEEL_AREA"] = coverage.Min();
                    }
                }
                if (b.DetailRole == "Side-Faces")
                {
                    var dots = b.DetailViews.FirstOrDefault(v => v.Dots.Count > 0);
                    if (dots != null)
                    {
                        var ys = dots.Dots.Select(p => p.Y).Distinct().OrderBy(y => y).ToList();
                        // Heights 100, 250 and 450 give a spacing of 200, the largest step.
                        if (ys.Count > 1) b.DetailingMetrics["SIDE_FACE_SPACING"] = ys.Zip(ys.Skip(1), (a, z) => z - a).Max();
                    }
                }
            }
        }
        // Pairs from different bars in one view reduce CLEAR_SPACING for both, subtracting half of
        // each diameter: centres 100 apart with diameters 16 and 20 give 82.
        foreach (var g in scene.Bars.Where(b => b.Location != "LINKS")
            .SelectMany(b => b.DetailViews.SelectMany(v => v.Dots.Select(p => new { Bar = b, View = v.Name, Point = p }))).GroupBy(x => x.View))
        {
            var dots = g.ToList();
            for (int i = 0; i < dots.Count; i++) for (int j = i + 1; j < dots.Count; j++)
                if (!ReferenceEquals(dots[i].Bar, dots[j].Bar))
                {
                    var delta = dots[i].Point - dots[j].Point;
                    double gap = delta.Length - (dots[i].Bar.Diameter + dots[j].Bar.Diameter) / 2;
                    foreach (var b in new[] { dots[i].Bar, dots[j].Bar })
                        if (!b.DetailingMetrics.TryGetValue("CLEAR_SPACING", out var old) || gap < old) b.DetailingMetrics["CLEAR_SPACING"] = gap;
                }
        }
        // Pairs of the same bar count here too; a pair is horizontal when Y agrees within 1e-6 and
        // X differs, vertical in the reverse case, and diagonal pairs are ignored.
        foreach (var g in scene.Bars.Where(b => b.Location != "LINKS")
            .SelectMany(b => b.DetailViews.SelectMany(v => v.Dots.Select(p => new { Bar = b, View = v.Name, Point = p }))).GroupBy(x => x.View))
        {
            var dots = g.ToList();
            for (int i = 0; i < dots.Count; i++) for (int j = i + 1; j < dots.Count; j++)
            {
                double dx = Math.Abs(dots[i].Point.X - dots[j].Point.X), dy = Math.Abs(dots[i].Point.Y - dots[j].Point.Y);
                var delta = dots[i].Point - dots[j].Point;
                double gap = delta.Length - (dots[i].Bar.Diameter + dots[j].Bar.Diameter) / 2;
                var key = dy < 1e-6 && dx > 1e-6 ? "HORIZONTAL_CLEAR_SPACING"
                    : dx < 1e-6 && dy > 1e-6 ? "VERTICAL_CLEAR_SPACING" : null;
                if (key == null) continue;
                foreach (var b in new[] { dots[i].Bar, dots[j].Bar })
                    if (!b.DetailingMetrics.TryGetValue(key, out var old) || gap < old) b.DetailingMetrics[key] = gap;
            }
        }
        // Dots are grouped per view and bar location, then into rows of equal rounded Y and
        // columns of equal rounded X.
        foreach (var g in scene.Bars.Where(b => b.Location != "LINKS")
            .SelectMany(b => b.DetailViews.SelectMany(v => v.Dots.Select(p => new { Bar = b, View = v.Name, Point = p })))
            .GroupBy(x => new { x.View, Layer = x.Bar.Location }))
        {
            foreach (bool horizontal in new[] { true, false })
                foreach (var row in g.GroupBy(x => Math.Round(horizontal ? x.Point.Y : x.Point.X, 6)))
                {
                    // Only sorted neighbours are measured and the largest step wins: dots at X 0,
                    // 150 and 350 give 200.
                    var points = row.OrderBy(x => horizontal ? x.Point.X : x.Point.Y).ToList();
                    for (int i = 1; i < points.Count; i++)
                    {
                        var delta = points[i].Point - points[i - 1].Point;
                        double distance = delta.Length;
                        if (distance < 1e-6) continue;
                        foreach (var b in new[] { points[i].Bar, points[i - 1].Bar })
                            if (!b.DetailingMetrics.TryGetValue("CRACK_CONTROL", out var old) || distance > old)
                                b.DetailingMetrics["CRACK_CONTROL"] = distance;
                    }
                }
        }
    }
}
