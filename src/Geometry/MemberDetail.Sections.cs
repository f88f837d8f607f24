/*
 * Builds the circular column drawing and adds the column detail layout that both column shapes
 * use. CircularColumn validates the inputs, draws the elevation outline and a circular section,
 * places the longitudinal bars on a ring and creates one or three link sets. It then hands the
 * scene to AddColumnDetails and Finish. AddColumnDetails adds rectangular inner links, splits
 * dense-end links into base and top sections, slides every section to a new x position, and stacks
 * labels and dimensions. MoveMemberView and Dimension are the geometry helpers it relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;

namespace ObtaVio.Geometry;

public static partial class MemberDetail
{
    /// <summary>
    /// Returns a complete scene for a circular column. Sections are drawn at sectionX, the diameter
    /// plus 1800 to the right of the elevation, until AddColumnDetails moves them.
    /// </summary>
    private static StairScene CircularColumn(ColumnParameters p, IEnumerable<BarSetEdit> changes)
    {
        // Cover and both laps may be zero, but every other double input must be positive and
        // finite; Column itself then rejects a zero cover.
        Positive(p, "Cover", "LapAbove", "LapBelow");
        if (string.IsNullOrWhiteSpace(p.Member)) throw new ArgumentException("Enter a column member name.");
        if (p.Confinement != "DenseEnds" && p.Confinement != "Uniform") throw new ArgumentException("Choose column confinement zones.");
        // Both end zones must leave room for a mid zone between the end covers. With Height 3000,
        // Cover 40 and LinkDiameter 10 the usable height is 2910, so an EndZoneLength of 1455 or
        // more is rejected.
        if (p.Confinement == "DenseEnds" && 2 * p.EndZoneLength >= p.Height - 2 * p.Cover - p.LinkDiameter) throw new ArgumentException("Dense column end zones overlap.");
        if (p.DenseSpacing > p.LinkSpacing && p.Confinement == "DenseEnds") throw new ArgumentException("Dense spacing cannot exceed mid-height link spacing.");
        var edits = (changes ?? Enumerable.Empty<BarSetEdit>()).ToList();
        var scene = new StairScene();
        Rect(scene, 0, 0, p.Diameter, p.Height);
        double sectionX = p.Diameter + 1800;
        // The section circle is two opposite points, each with bulge 1. A bulge of 1 is a
        // half-circle arc, so the closed two-vertex stroke draws a full circle.
        scene.Strokes.Add(new StairStroke { Closed = true, Points = new() { new(new(sectionX, p.Diameter / 2, 0), 1), new(new(sectionX + p.Diameter, p.Diameter / 2, 0), 1) } });
        Note(scene, p.Member + " / CIRCULAR COLUMN ELEVATION", new(0, p.Height + p.LapAbove + 500, 0));
        Note(scene, "COLUMN SECTION", new(sectionX, p.Diameter + 500, 0));
        var main = WizardBars.Edit(edits, "Main-Circular");
        double d = WizardBars.Diameter(main, p.MainDiameter);
        double cover = main.Cover ?? p.Cover;
        // The ring radius must clear the thickest active link. The largest diameter among
        // non-suppressed link edits is used, falling back to p.LinkDiameter.
        double linkD = edits.Where(v => v.Role.StartsWith("Links-") && !v.Suppressed).Select(v => WizardBars.Diameter(v, p.LinkDiameter)).DefaultIfEmpty(p.LinkDiameter).Max();
        int qty = main.Quantity ?? p.CircularBarCount;
        // Radius of the ring of bar centres. Diameter 400, cover 40, link 10, bar 20 under the
        // non-British rule gives 200 - 40 - 10 - 10 - 5 = 135.
        double radius = p.Diameter / 2 - cover - linkD - d / 2 - (p.SchedulingStandard == "BS 8666:2020" ? 2.5 : 5);
        // The chord between neighbouring bars, 2r·sin(π/n), must be at least one bar plus the
        // clear gap max(25, d, aggregate + 5). For r = 135 and n = 8 the chord is about 103.3,
        // which passes the 45 needed for 20 mm bars with 20 mm aggregate.
        if (qty < 4 || qty > 100 || radius <= 0 || 2 * radius * Math.Sin(Math.PI / qty) < d + Math.Max(25, Math.Max(d, p.AggregateSize + 5)))
            throw new ArgumentException("Circular column cannot fit the selected bars with 25 mm clear gaps.");
        if (!main.Suppressed)
        {
            // Bars sit at equal angles around the section centre, starting at the rightmost point
            // of the ring.
            var points = Enumerable.Range(0, qty).Select(i => new V3(sectionX + p.Diameter / 2 + radius * Math.Cos(i * 2 * Math.PI / qty), p.Diameter / 2 + radius * Math.Sin(i * 2 * Math.PI / qty), 0)).ToList();
            // Without a lap the bar stops at cover; with a lap it projects past the column end by
            // the lap length.
            double bottom = p.LapBelow > 0 ? -p.LapBelow : cover;
            double top = p.LapAbove > 0 ? p.Height + p.LapAbove : p.Height - cover;
            // The bar line is placed at the first bar's offset within the section, and its length
            // is rounded down to a whole 10 mm before edits reshape it.
            var control = WizardBars.Corners(new[] { new V3(points[0].X - sectionX, bottom, 0), new V3(points[0].X - sectionX, bottom + Math.Floor((top - bottom) / 10) * 10, 0) }, main);
            var bar = new Bar { Member = p.Member, DetailRole = "Main-Circular", Diameter = d, Cover = cover, Quantity = qty, Shape = "Straight", ShapeCode = "20", Standard = "SANS 282:2011", PositionCode = "VERTICAL", Origin = control[0], AxisX = new V3(0, 1, 0), AxisY = new V3(-1, 0, 0), Vertices = Path(control), Dimensions = new() { (control[1] - control[0]).Length } };
            WizardBars.Finish(bar, main, control, 0, 0);
            // The count comes from the ring, not from a spacing, so the wizard must not
            // redistribute it.
            bar.Wizard.DistributeBySpacing = false; bar.Wizard.QuantityLocked = true;
            View(bar, "Section", null, points, new(sectionX + p.Diameter + 300, p.Diameter, 0));
            // One elevation line per ring bar, each shifted sideways by that bar's offset from the
            // first bar.
            View(bar, "Elevation", points.Select(q => Path(control.Select(v => v + new V3(q.X - sectionX - control[0].X, 0, 0)))).ToList(), null, new(p.Diameter + 300, p.Height, 0));
            scene.Bars.Add(bar);
        }
        // Zone boundaries from bottom to top. Link set i runs from zones[i] to zones[i+1]: 0 is
        // the base zone, 1 the mid-height zone and 2 the top zone.
        double[] zones = { p.Cover + p.LinkDiameter / 2, p.EndZoneLength, p.Height - p.EndZoneLength, p.Height - p.Cover - p.LinkDiameter / 2 };
        for (int i = 0; i < 3; i++)
        {
            // With uniform confinement only the mid set Links-1 exists, and it spans the whole
            // height.
            if (p.Confinement == "Uniform" && i != 1) continue;
            string role = "Links-" + i; var link = WizardBars.Edit(edits, role); if (link.Suppressed) continue;
            double diameter = WizardBars.Diameter(link, p.LinkDiameter), cL = link.Cover ?? p.Cover, spacingL = i == 1 ? p.LinkSpacing : p.DenseSpacing;
            // Range extensions from an edit widen the range beyond its zone limits, and RequireFit
            // below still holds it inside the end covers.
            double start = (p.Confinement == "Uniform" ? cL + diameter / 2 : zones[i]) - link.RangeStartExtension, end = (p.Confinement == "Uniform" ? p.Height - cL - diameter / 2 : zones[i + 1]) + link.RangeEndExtension;
            if (end <= start) throw new ArgumentException("Column distribution limits cannot cross.");
            WizardBars.RequireFit(start >= cL + diameter / 2 - 1e-6 && end <= p.Height - cL - diameter / 2 + 1e-6, link, "Circular link range exceeds column end cover.");
            // In dense mode the base and mid sets share their upper boundary with the next set.
            // They compute one extra station and then drop it, so the boundary link is placed only
            // once.
            bool complete = p.Confinement != "Uniform" && i < 2;
            // A nullable Quantity plus an int stays null when no quantity was edited, which falls
            // through to the spacing-based count. For a 900 range at 100 spacing that gives
            // ceil(9) + 1 = 10 stations.
            int count = link.Quantity + (complete ? 1 : 0) ?? Math.Max(2, (int)Math.Ceiling((end - start) / (link.Spacing ?? spacingL)) + 1); if (count < 2 || count > 3000) throw new ArgumentException("Invalid circular link count.");
            // The spacing is recomputed so the first and last stations land exactly on the range
            // ends; in the example 900 / 9 = 100.
            double spacing = (end - start) / (count - 1);
            // d is reused here as the hoop's centreline diameter: the section diameter less both
            // covers and one link diameter.
            d = p.Diameter - 2 * cL - diameter;
            var control = WizardBars.Corners(new[] { new V3(0, 0, 0), new V3(d, 0, 0) }, link);
            // The measured distance after edits becomes the hoop diameter, and it may only shrink,
            // never grow past the cover limit.
            d = (control[1] - control[0]).Length;
            if (d > p.Diameter - 2 * cL - diameter + 1e-6 || d <= 0) throw new ArgumentException("Circular link exceeds cover.");
            // The hoop origin is its leftmost point, level with the section centre.
            var origin = new V3(sectionX + (p.Diameter - d) / 2, p.Diameter / 2, 0);
            var path = Shapes.Place(Shapes.Create("CircularLink", d, 0, 0, 0), origin, new(1, 0, 0), new(0, 1, 0));
            var tie = new Bar { Member = p.Member, DetailRole = role, Diameter = diameter, Grade = "R", Cover = cL, Shape = "CircularLink", Closed = true, Quantity = count - (complete ? 1 : 0), Spacing = spacing, Location = "LINKS", Layer = "SB-LINKS", PositionCode = i == 1 ? "MID LINKS" : "END LINKS", Origin = origin, Vertices = path, Dimensions = new() { d }, Remarks = "Circular closed link; project closure and anchorage required" };
            WizardBars.Finish(tie, link, control.Select(q => q + origin), 0, spacingL);
            CircularColumnLinks.Configure(tie, p, d, new(sectionX + p.Diameter / 2, p.Diameter / 2, 0));
            // The path is read back from tie.Vertices after Configure, so the section view uses
            // the bar's final vertices.
            path = tie.Vertices;
            var sectionPath = path.Select(v => new Vertex(v.Point, v.Bulge)).ToList();
            View(tie, "Section", new() { sectionPath }, null, origin);
            // One horizontal elevation line per placed link. Only tie.Quantity lines are drawn, so
            // the dropped boundary station does not appear.
            View(tie, "Elevation links", Enumerable.Range(0, tie.Quantity).Select(n => Path(new[] { new V3(cL + diameter / 2, start + n * spacing, 0), new V3(p.Diameter - cL - diameter / 2, start + n * spacing, 0) })).ToList(), null, new(-1200, (start + end) / 2, 0));
            scene.Bars.Add(tie);
        }
        Note(scene, "CIRCULAR LINK LAP " + p.CircularLinkLap + " mm (PROJECT REQUIREMENT)", new(0, p.Height + p.LapAbove + 1100, 0));
        AddColumnDetails(scene, p, edits, sectionX);
        Finish(scene, p.DrawingScale);
        return scene;
    }

    /// <summary>
    /// Adds the shared column presentation. oldX is the x position where the sections were first
    /// drawn, and everything at or right of it is later shifted to a new section column. The method
    /// also throws if dense spacing exceeds mid spacing.
    /// </summary>
    private static void AddColumnDetails(StairScene scene, ColumnParameters p, List<BarSetEdit> edits, double oldX)
    {
        // A circular column uses its diameter for both section sizes.
        double w = p.Shape == "Circular" ? p.Diameter : p.Width, d = p.Shape == "Circular" ? p.Diameter : p.Depth;
        double scale = p.DrawingScale * 2.5;
        if (p.Confinement == "DenseEnds" && p.DenseSpacing > p.LinkSpacing) throw new ArgumentException("Dense end spacing cannot exceed mid-height spacing.");
        // Inner links are generated in each rectangular section.
        if (p.Shape == "Rectangular" && p.InnerLinks != "None")
            foreach (string axis in new[] { "Width", "Depth" }.Where(v => p.InnerLinks == v || p.InnerLinks == "Both"))
            {
                string role = "Inner-" + axis;
                var link = WizardBars.Edit(edits, role);
                if (link.Suppressed) continue;
                double diameter = WizardBars.Diameter(link, p.LinkDiameter);
                double cover = link.Cover ?? p.Cover;
                double radius = link.Radius ?? p.LinkRadius;
                // An inner link takes InnerLinkWidth along its named axis and spans the full width
                // between covers along the other axis.
                double geometricWidth = axis == "Width" ? p.InnerLinkWidth : w - 2 * cover - diameter;
                double geometricDepth = axis == "Depth" ? p.InnerLinkWidth : d - 2 * cover - diameter;
                if (geometricWidth > w - 2 * cover - diameter || geometricDepth > d - 2 * cover - diameter) throw new ArgumentException("Inner links do not fit inside the column cover.");
                // The inner link is centred in the section on both axes.
                var origin = new V3(oldX + (w - geometricWidth) / 2, (d - geometricDepth) / 2, 0);
                var corners = WizardBars.Corners(new[] { origin, origin + new V3(geometricWidth, 0, 0), origin + new V3(geometricWidth, geometricDepth, 0) }, link);
                geometricWidth = (corners[1] - corners[0]).Length;
                geometricDepth = (corners[2] - corners[1]).Length;
                if (geometricWidth > w - 2 * cover - diameter || geometricDepth > d - 2 * cover - diameter)
                    throw new ArgumentException("Edited inner link exceeds column cover.");
                // Inner links reuse every level where a main link set draws an elevation line, so
                // they sit at the same heights as the main links.
                var stations = scene.Bars
                    .Where(b => b.Location == "LINKS")
                    .SelectMany(b => b.DetailViews.Where(v => v.Name == "Elevation links").SelectMany(v => v.Paths.Select(path => path[0].Point.Y)))
                    .Distinct()
                    .OrderBy(v => v)
                    .ToList();
                // An edited quantity replaces those levels with a fresh distribution over the full
                // column height.
                if (link.Quantity is int quantityL) { var distL = Distribution.Compute(p.Height, cover, diameter, p.LinkSpacing, true, quantityL); stations = Enumerable.Range(0, distL.Count).Select(i => distL.FirstOffset + i * distL.ActualSpacing).ToList(); }
                var path = Shapes.Place(Shapes.Create("RectangularLink", geometricWidth, geometricDepth, 0, radius), origin, new(1, 0, 0), new(0, 1, 0));
                var inner = new Bar { Member = p.Member, DetailRole = role, Diameter = diameter, Grade = "R", Cover = cover, Shape = "RectangularLink", Closed = true, Quantity = stations.Count, Location = "LINKS", Layer = "SB-LINKS", PositionCode = "INNER LINKS", Origin = origin, Vertices = path, Dimensions = new() { geometricWidth, geometricDepth, 0 }, Remarks = "Geometric inner hoop; verify restraint and closure for the project" };
                WizardBars.Finish(inner, link, corners, radius, p.LinkSpacing);
                if (p.SchedulingStandard == "BS 8666:2020") inner.Grade = link.Grade ?? p.BritishSteelNotation;
                BeamLinks.Configure(inner, new BeamParameters { SchedulingStandard = p.SchedulingStandard }, geometricWidth, geometricDepth);
                path = inner.Vertices;
                inner.Wizard.DistributeBySpacing = false; inner.Wizard.QuantityLocked = true;
                var sectionPath = path.Select(v => new Vertex(v.Point, v.Bulge)).ToList();
                View(inner, "Section", new() { sectionPath }, null, origin);
                View(inner, "Elevation links", stations.Select(y => Path(new[] { new V3(cover + diameter / 2, y, 0), new V3(w - cover - diameter / 2, y, 0) })).ToList(), null, new(-1200, p.Height / 2, 0));
                scene.Bars.Add(inner);
            }
        // Vertical step between stacked sections. At DrawingScale 50, scale is 125 and 18·scale is
        // 2250, so a 400 deep section steps by 2650.
        double gap = d + Math.Max(2000, 18 * scale);
        string[] names = { "Section", "Base section", "Top section" };
        // The mid-height section stays in place; the base section sits one gap below it and the
        // top section two gaps below.
        var offsets = new[] { 0, -gap, -2 * gap };
        if (p.Confinement == "DenseEnds")
        {
            foreach (var b in scene.Bars)
            {
                var primary = b.DetailViews.FirstOrDefault(v => v.Name == "Section"); if (primary is null) continue;
                // End link sets exist only in their own zone, so their single Section view is
                // renamed and moved instead of copied.
                if (b.DetailRole == "Links-0" || b.DetailRole == "Links-2")
                {
                    int target = b.DetailRole == "Links-0" ? 1 : 2;
                    primary.Name = names[target];
                    MoveMemberView(primary, new(0, offsets[target], 0));
                }
                else if (b.Location != "LINKS" || b.DetailRole.StartsWith("Inner-"))
                    for (int target = 1; target < 3; target++)
                    {
                        // A JSON round trip produces an independent copy, so moving the copy
                        // leaves the original view where it is.
                        var copy = Json.Read<RebarDetailView>(Json.Write(primary));
                        copy.Name = names[target];
                        MoveMemberView(copy, new(0, offsets[target], 0));
                        b.DetailViews.Add(copy);
                    }
            }
            for (int n = 1; n < 3; n++)
            {
                // Shape fidelity: circular confinement is drawn circular.
                if (p.Shape == "Circular") scene.Strokes.Add(new StairStroke { Closed = true, Points = new() { new(new(oldX, offsets[n] + d / 2, 0), 1), new(new(oldX + w, offsets[n] + d / 2, 0), 1) } });
                else Rect(scene, oldX, offsets[n], w, d);
                Note(scene, n == 1 ? "BASE CONFINEMENT SECTION" : "TOP CONFINEMENT SECTION", new(oldX, offsets[n] + d + 3 * scale, 0));
            }
        }
        // New x position of the section column. The shift moves every section stroke, note and
        // view by the same amount.
        double sectionX = w + Math.Max(2200, 20 * scale);
        double shift = sectionX - oldX;
        // Only strokes lying wholly at or right of oldX move; the elevation outline, which ends at
        // the column width, stays put.
        foreach (var s in scene.Strokes.Where(s => s.Points.All(v => v.Point.X >= oldX - 1e-6))) s.Points = s.Points.Select(v => new Vertex(v.Point + new V3(shift, 0, 0), v.Bulge)).ToList();
        foreach (var n in scene.Notes.Where(n => n.Text.Contains("SECTION")))
        {
            // In dense mode the original section becomes the mid-height section, so its title is
            // changed to match.
            n.Position.X += shift; if (n.Text == "COLUMN SECTION") n.Text = p.Confinement == "DenseEnds" ? "MID-HEIGHT SECTION" : "COLUMN SECTION";
        }
        for (int i = 0; i < 3; i++)
        {
            int b1 = 0, b2 = 0;
            foreach (var bar in scene.Bars)
                foreach (var view in bar.DetailViews.Where(v => v.Name == names[i]))
                {
                    MoveMemberView(view, new(shift, 0, 0));
                    // The leader points at the rightmost bar dot, or at the first path point for
                    // link outlines.
                    view.LeaderPoint = view.Dots.Count > 0 ? view.Dots.OrderByDescending(q => q.X).First() : view.Paths[0][0].Point;
                    // Link labels stack downward below each section; other bar labels stack
                    // downward from the top, to the right of the section, 2.4·scale apart.
                    view.LabelPosition = bar.Location == "LINKS" ? new(sectionX, offsets[i] - (3 + b2++ * 2.4) * scale, 0) : new(sectionX + w + 2 * scale, offsets[i] + d - b1++ * 2.4 * scale, 0);
                }
        }
        foreach (var v in scene.Bars.SelectMany(b => b.DetailViews).Where(v => v.Name == "Elevation links"))
            v.LabelPosition = new(-Math.Max(2500, 25 * scale), v.LabelPosition.Y, 0);
        Dimension(scene, new(-4 * scale, 0, 0), new(-4 * scale, p.Height, 0), "HEIGHT " + p.Height, scale);
        Dimension(scene, new(0, -3 * scale, 0), new(w, -3 * scale, 0), (p.Shape == "Circular" ? "DIA " : "WIDTH ") + w, scale);
        Note(scene, "BAR LAPS: ABOVE " + p.LapAbove + " / BELOW " + p.LapBelow, new(0, p.Height + p.LapAbove + 8 * scale, 0));
        if (p.Confinement == "DenseEnds") Note(scene, "BASE ZONE " + p.EndZoneLength + " / TOP ZONE " + p.EndZoneLength, new(0, -8 * scale, 0));
        // The rectangular build's general note is moved to sit under the dimensions.
        foreach (var n in scene.Notes.Where(n => n.Text.StartsWith("Lap projections"))) n.Position = new(0, -10 * scale, 0);
    }

    /// <summary>
    /// Translates every geometric part of a view by delta, keeping arc bulges. It builds new vertex
    /// lists rather than changing the ones it is given.
    /// </summary>
    private static void MoveMemberView(RebarDetailView view, V3 delta)
    {
        view.Paths = view.Paths.Select(path => path.Select(v => new Vertex(v.Point + delta, v.Bulge)).ToList()).ToList();
        view.Dots = view.Dots.Select(q => q + delta).ToList();
        view.LabelPosition += delta;
        view.LeaderPoint += delta;
    }

    /// <summary>
    /// Draws a dimension line from a to b, a chevron at each end and the text offset by h to the
    /// left of the direction a to b. For a horizontal dimension drawn left to right the text sits
    /// above the line.
    /// </summary>
    private static void Dimension(StairScene scene, V3 a, V3 b, string text, double h)
    {
        var unit = (b - a).Unit(); var perp = new V3(-unit.Y, unit.X, 0);
        scene.Strokes.Add(new StairStroke { Layer = "SB-DIMENSIONS", ColorIndex = 1, Points = Path(new[] { a, b }) });
        // At a the chevron opens toward b, and at b it opens back toward a. Each arm reaches 0.65h
        // along the line and 0.2h to either side.
        foreach (var p in new[] { a, b }) { var marker = (p - a).Length < 1e-6 ? unit : unit * -1; scene.Strokes.Add(new StairStroke { Layer = "SB-DIMENSIONS", ColorIndex = 1, Points = Path(new[] { p + marker * h * .65 + perp * h * .2, p, p + marker * h * .65 - perp * h * .2 }) }); }
        Note(scene, text, (a + b) * .5 + perp * h);
    }
}
