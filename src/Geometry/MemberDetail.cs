/*
 * Builds reinforcement detail scenes for columns, footings and retaining walls from parameter
 * objects and per-role bar edits. Each public entry point validates its inputs, builds bars with
 * their named detail views, checks that they fit the concrete and each other, and then applies the
 * scheduling standard. Finish is the last step on every path: it sets presentation flags and seals
 * the scene. Rectangular columns are built here, circular ones through CircularColumn, and both
 * pass through AddColumnDetails. Footings are built as a slab scene and then reworked with
 * pedestal, starter and section geometry, while retaining walls place every bar set through
 * WallBar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObtaVio.Core;

namespace ObtaVio.Geometry;

public static partial class MemberDetail
{
    /// <summary>
    /// Straight-segment path: every vertex gets a bulge of 0.
    /// </summary>
    private static List<Vertex> Path(IEnumerable<V3> p) => p.Select(q => new Vertex(q, 0)).ToList();

    /// <summary>
    /// Closed four-corner outline with its lower-left corner at (x, y).
    /// </summary>
    private static void Rect(StairScene scene, double x, double y, double w, double h) =>
        scene.Strokes.Add(new StairStroke { Closed = true, Points = Path(new[] { new V3(x, y, 0), new V3(x + w, y, 0), new V3(x + w, y + h, 0), new V3(x, y + h, 0) }) });

    private static void Note(StairScene scene, string text, V3 at) => scene.Notes.Add(new StairNote { Text = text, Position = at, ColorIndex = 3 });

    /// <summary>
    /// Adds a named view to a bar. The leader goes to the middle vertex of the first path, or to
    /// the middle dot when there are no paths, so a call with neither paths nor dots fails.
    /// </summary>
    private static void View(Bar b, string name, List<List<Vertex>> paths, List<V3> dots, V3 label) =>
        b.DetailViews.Add(new RebarDetailView { Name = name, Paths = paths ?? new(), Dots = dots ?? new(), LabelPosition = label, LeaderPoint = paths != null && paths.Count > 0 ? paths[0][paths[0].Count / 2].Point : dots[dots.Count / 2], ReferencePresentation = true });

    /// <summary>
    /// Checks every public double property of p by reflection. Each must be finite, and any whose
    /// name does not contain "Offset" must be positive. A name listed in zeros may also be zero, so
    /// Positive(p, "Cover") accepts Cover = 0 but rejects Height = 0 with "Height must be positive
    /// and finite".
    /// </summary>
    private static void Positive(object p, params string[] zeros)
    {
        foreach (var i in p.GetType().GetProperties().Where(q => q.PropertyType == typeof(double)))
        {
            double value = (double)i.GetValue(p);
            // && binds tighter than ||, so the sign test applies only to names without "Offset",
            // while the finiteness test applies to all.
            if (!Bar.Finite(value) || !i.Name.Contains("Offset") && (value < 0 || (value == 0 && !zeros.Contains(i.Name))))
                throw new ArgumentException(i.Name + " must be " + (zeros.Contains(i.Name) ? "nonnegative" : "positive") + " and finite.");
        }
    }

    /// <summary>
    /// Public column entry point. It builds the geometry, checks that the links enclose the bars
    /// and that no link set is missing, then records lap lengths and applies the scheduling
    /// standard.
    /// </summary>
    public static StairScene Column(ColumnParameters p, IEnumerable<BarSetEdit> changes = null)
    {
        // Positive lets Cover be zero, so a positive cover is enforced here, before the build.
        if (p.Cover <= 0) throw new ArgumentException("Nominal column cover must be positive.");
        var scene = BuildColumn(p, changes);
        // Each circular hoop view is compared with the longitudinal-bar dots in the view of the
        // same name. Base and top sections are therefore checked against their own copies.
        if (p.Shape == "Circular")
            foreach (var tie in scene.Bars.Where(b => b.Location == "LINKS"))
                foreach (var view in tie.DetailViews.Where(v => v.Name != "Elevation links"))
                {
                    var path = view.Paths[0];
                    // The hoop centre is the midpoint of the first two path vertices, and its
                    // radius is half their distance.
                    var centre = (path[0].Point + path[1].Point) * .5;
                    double radius = (path[1].Point - path[0].Point).Length / 2;
                    foreach (var main in scene.Bars.Where(b => b.Location != "LINKS"))
                        if (main.DetailViews.Where(v => v.Name == view.Name).SelectMany(v => v.Dots).Any(dot => (dot - centre).Length + (main.Diameter + tie.Diameter) / 2 > radius + 1e-6))
                            throw new ArgumentException("Circular column hoops must enclose every longitudinal bar with clearance.");
                }
        // Uniform columns must end up with one link set and dense-end columns with three;
        // suppressing any of them makes the count fall short.
        int expectedLinks = p.Confinement == "Uniform" ? 1 : 3;
        if (scene.Bars.Count(b => b.DetailRole.StartsWith("Links-")) != expectedLinks) throw new ArgumentException("Column links cannot all be omitted.");
        DetailingGeometry.Capture(scene, "column", p.Shape == "Circular" ? p.Diameter : p.Width, p.Shape == "Circular" ? p.Diameter : p.Depth);
        // Project input: lap lengths are applied to longitudinal bars, not hoops.
        foreach (var b in scene.Bars.Where(b => b.Location != "LINKS"))
        {
            // Lap projection is how far the bar's vertices reach above Height or below zero.
            double above = Math.Max(0, b.Vertices.Max(v => v.Point.Y) - p.Height), below = Math.Max(0, -b.Vertices.Min(v => v.Point.Y));
            // When laps are given at both ends the smaller projection is recorded; with one lap
            // that end's projection is recorded, and with none the value is 0.
            b.DetailingMetrics["LAP_LENGTH"] = p.LapAbove > 0 && p.LapBelow > 0 ? Math.Min(above, below) : p.LapAbove > 0 ? above : p.LapBelow > 0 ? below : 0;
        }
        // Only bars that have no positive aggregate size take the column value.
        foreach (var b in scene.Bars) if (b.Detailing.AggregateSize <= 0) b.Detailing.AggregateSize = p.AggregateSize;
        WizardBars.ApplyStandard(scene, p.SchedulingStandard, p.BritishSteelNotation, p.BritishSteelSpecification);
        return scene;
    }

    /// <summary>
    /// Builds the rectangular column scene, or delegates to CircularColumn, which does its own
    /// validation.
    /// </summary>
    private static StairScene BuildColumn(ColumnParameters p, IEnumerable<BarSetEdit> changes)
    {
        if (p.Shape == "Circular") return CircularColumn(p, changes);
        if (p.Shape != "Rectangular") throw new ArgumentException("Choose Rectangular or Circular column shape.");
        if (p.Confinement != "DenseEnds" && p.Confinement != "Uniform") throw new ArgumentException("Choose column confinement zones.");
        if (!new[] { "None", "Width", "Depth", "Both" }.Contains(p.InnerLinks)) throw new ArgumentException("Choose the inner link arrangement.");
        Positive(p, "Cover", "LapAbove", "LapBelow");
        if (string.IsNullOrWhiteSpace(p.Member)) throw new ArgumentException("Enter a column member name.");
        // Each face holds 2 to 30 bars in total, corner bars included.
        if (p.BarsAcrossWidth < 2 || p.BarsAcrossDepth < 2 || p.BarsAcrossWidth > 30 || p.BarsAcrossDepth > 30)
            throw new ArgumentException("Use 2 to 30 bars across each column face.");
        if (p.Confinement == "DenseEnds" && 2 * p.EndZoneLength >= p.Height - 2 * p.Cover - p.LinkDiameter)
            throw new ArgumentException("The dense end zones overlap; reduce their length.");
        var edits = (changes ?? Enumerable.Empty<BarSetEdit>()).ToList();
        Func<string, BarSetEdit> edit = role => WizardBars.Edit(edits, role);
        // Largest active link diameter, used to inset the corner bars.
        double linkD = edits.Where(e => e.Role.StartsWith("Links-") && !e.Suppressed).Select(e => WizardBars.Diameter(e, p.LinkDiameter)).DefaultIfEmpty(p.LinkDiameter).Max();
        var scene = new StairScene();
        Rect(scene, 0, 0, p.Width, p.Height);
        double sectionX = p.Width + 1800;
        Rect(scene, sectionX, 0, p.Width, p.Depth);
        Note(scene, p.Member + " / COLUMN ELEVATION", new V3(0, p.Height + 500, 0));
        Note(scene, "COLUMN SECTION", new V3(sectionX, p.Depth + 500, 0));
        Note(scene, "HEIGHT " + p.Height + " / " + p.Width + " x " + p.Depth + " / COVER " + p.Cover, new V3(0, -700, 0));

        // Adds one face of longitudinal bars. Face 0 is front (y = edge), 1 back, 2 left (x =
        // edge) and 3 right. The front and back faces include the corner bars, while the side
        // faces hold only the bars between corners.
        Action<string, int, int> main = (role, face, count) =>
        {
            var b = edit(role); if (b.Suppressed) return;
            double d = WizardBars.Diameter(b, p.MainDiameter);
            double cover = b.Cover ?? p.Cover;
            double radiusL = edits.Where(v => v.Role.StartsWith("Links-") && !v.Suppressed).Select(v => v.Radius ?? p.LinkRadius).DefaultIfEmpty(p.LinkRadius).Max();
            double covL = edits.Where(v => v.Role.StartsWith("Links-") && !v.Suppressed).Select(v => v.Cover ?? p.Cover).DefaultIfEmpty(p.Cover).Max();
            // Inset of the corner bar centre from each face. It is derived from the larger of bar
            // and link cover plus a 5 or 10 allowance, the link diameter, the larger of the link
            // radius and the standard bend radius, and the bar diameter.
            double edge = CageClearance.CornerInset(Math.Max(cover, covL) + (p.SchedulingStandard == "BS 8666:2020" ? 5 : 10), linkD, Math.Max(radiusL, BeamLinks.Radius(linkD, p.SchedulingStandard)), d);
            int qty = b.Quantity ?? count; if (qty < 1 || qty > 100) throw new ArgumentException("Column bar counts must be 1 to 100 per set.");
            double run = (face < 2 ? p.Width : p.Depth) - 2 * edge;
            // Front and back bars are spaced run/(qty-1) from corner to corner, and side bars
            // run/(qty+1) between corners. With Width 400 and edge 60, run is 280, so 3 bars give
            // a 140 pitch against the 45 needed for 20 mm bars.
            if (run <= 0 || (face < 2 ? qty > 1 && run / (qty - 1) < d + Math.Max(25, Math.Max(d, p.AggregateSize + 5)) : run / (qty + 1) < d + Math.Max(25, Math.Max(d, p.AggregateSize + 5))))
                throw new ArgumentException(role + ": column face cannot fit the bars and 25 mm clear gaps.");
            // A single front or back bar is placed at the middle of the run.
            var points = Enumerable.Range(0, qty).Select(i => face < 2 ? new V3(sectionX + edge + (qty == 1 ? run / 2 : i * run / (qty - 1)), face == 0 ? edge : p.Depth - edge, 0) : new V3(sectionX + (face == 2 ? edge : p.Width - edge), edge + (i + 1) * run / (qty + 1), 0)).ToList();
            double x = points[0].X - sectionX, bottom = p.LapBelow > 0 ? -p.LapBelow : cover;
            // The bar length is rounded down to 10 mm. With Height 3000, cover 40 and LapAbove 600
            // only, the bar runs from 40 to 3600, and the 3560 length is already a multiple of 10.
            double top = p.LapAbove > 0 ? p.Height + p.LapAbove : p.Height - cover, area = Math.Floor((top - bottom) / 10) * 10;
            var corners = WizardBars.Corners(new[] { new V3(x, bottom, 0), new V3(x, bottom + area, 0) }, b);
            // After edits the scheduled length is the straight distance from the first to the last
            // corner.
            area = (corners.Last() - corners[0]).Length;
            var bar = new Bar { Member = p.Member, DetailRole = role, Shape = "Straight", ShapeCode = "20", Standard = "SANS 282:2011", Diameter = d, Cover = cover, Quantity = qty, PositionCode = "VERTICAL", Origin = corners[0], AxisX = new V3(0, 1, 0), AxisY = new V3(-1, 0, 0), Vertices = Path(corners), Dimensions = new() { area } };
            WizardBars.Finish(bar, b, corners, 0, 0);
            bar.Wizard.DistributeBySpacing = false; bar.Wizard.QuantityLocked = true;
            var elevation = points.Select(q => Path(corners.Select(v => v + new V3(q.X - sectionX - x, 0, 0)))).ToList();
            View(bar, "Elevation", elevation, null, new V3(p.Width + 300, p.Height - 350 - face * 350, 0));
            // A bar set gets section dots only if it passes mid-height, so only those dots are
            // checked for enclosure at the end of this method.
            if (corners[0].Y <= p.Height / 2 && corners.Last().Y >= p.Height / 2)
                View(bar, "Section", null, points, new V3(sectionX + p.Width + 300, p.Depth + 150 - face * 260, 0));
            scene.Bars.Add(bar);
        };
        main("Main-Front", 0, p.BarsAcrossWidth); main("Main-Back", 1, p.BarsAcrossWidth);
        // Side faces exist only when more than two bars cross the depth; corners already account
        // for two.
        if (p.BarsAcrossDepth > 2) { main("Main-Left", 2, p.BarsAcrossDepth - 2); main("Main-Right", 3, p.BarsAcrossDepth - 2); }
        double[] zones = { p.Cover + p.LinkDiameter / 2, p.EndZoneLength, p.Height - p.EndZoneLength, p.Height - p.Cover - p.LinkDiameter / 2 };
        for (int i = 0; i < 3; i++)
        {
            if (p.Confinement == "Uniform" && i != 1) continue;
            string role = "Links-" + i; var link = edit(role); if (link.Suppressed) continue;
            double diameter = WizardBars.Diameter(link, p.LinkDiameter), cover = link.Cover ?? p.Cover, side = cover + diameter / 2, radius = link.Radius ?? p.LinkRadius, spacing = i == 1 ? p.LinkSpacing : p.DenseSpacing;
            // Unlike the circular build, the base set starts and the top set ends at this set's
            // own cover and diameter rather than at zones[0] and zones[3].
            double start = (p.Confinement == "Uniform" || i == 0 ? cover + diameter / 2 : zones[i]) - link.RangeStartExtension, end = (p.Confinement == "Uniform" || i == 2 ? p.Height - cover - diameter / 2 : zones[i + 1]) + link.RangeEndExtension;
            if (end <= start) throw new ArgumentException("Column distribution limits cannot cross.");
            WizardBars.RequireFit(start >= cover + diameter / 2 - 1e-6 && end <= p.Height - cover - diameter / 2 + 1e-6, link, "Column link range exceeds end cover.");
            // Dense-mode base and mid sets drop their last station because the next set starts
            // there, so the shared boundary is not linked twice.
            bool complete = p.Confinement != "Uniform" && i < 2;
            // A null edited quantity falls through to the spacing count, the range divided by the
            // spacing, rounded up, plus one.
            int span = link.Quantity + (complete ? 1 : 0) ?? Math.Max(2, (int)Math.Ceiling((end - start) / (link.Spacing ?? spacing)) + 1);
            if (span < 2 || span > 3000) throw new ArgumentException("Column link count is outside the supported range.");
            double drawingSpacing = (end - start) / (span - 1);
            var ys = Enumerable.Range(0, span - (complete ? 1 : 0)).Select(i => start + i * drawingSpacing).ToList();
            // Link corner chain from the origin along the width and then up the depth, inside the
            // side insets; edits may shorten it but not lengthen it.
            var corners = WizardBars.Corners(new[] { new V3(0, 0, 0), new V3(p.Width - 2 * side, 0, 0), new V3(p.Width - 2 * side, p.Depth - 2 * side, 0) }, link);
            double width = (corners[1] - corners[0]).Length, depth = (corners[2] - corners[1]).Length;
            if (width > p.Width - 2 * side + 1e-6 || depth > p.Depth - 2 * side + 1e-6) throw new ArgumentException("Column link exceeds cover.");
            var origin = new V3(sectionX + side, side, 0);
            var path = Shapes.Place(Shapes.Create("RectangularLink", width, depth, 0, radius), origin, new(1, 0, 0), new(0, 1, 0));
            var tie = new Bar { Member = p.Member, DetailRole = role, Shape = "RectangularLink", Closed = true, Grade = "R", Diameter = diameter, Cover = cover, Location = "LINKS", PositionCode = i == 1 ? "MID LINKS" : "END LINKS", Layer = "SB-LINKS", Quantity = ys.Count, Spacing = drawingSpacing, Origin = origin, Vertices = path, Dimensions = new() { width, depth, 0 }, Remarks = "Geometric closed link; project closure, cross-ties and anchorage require detailing" };
            WizardBars.Finish(tie, link, corners.Select(q => q + origin), radius, spacing); if (p.SchedulingStandard == "BS 8666:2020") tie.Grade = link.Grade ?? p.BritishSteelNotation;
            BeamLinks.Configure(tie, new BeamParameters { SchedulingStandard = p.SchedulingStandard }, width, depth);
            path = tie.Vertices;
            var sectionPath = path.Select(v => new Vertex(v.Point, v.Bulge)).ToList();
            // Each set's section label is offset a further 250 lower, so the three sets do not
            // overlap.
            View(tie, "Section", new() { sectionPath }, null, new(sectionX - 800, -250 - i * 250, 0));
            View(tie, "Elevation links", ys.Select(y => Path(new[] { new V3(side, y, 0), new V3(p.Width - side, y, 0) })).ToList(), null, new(-1400, ys[ys.Count / 2], 0));
            scene.Bars.Add(tie);
        }
        // Every link set must enclose every section dot of every longitudinal set, with bend
        // radius and diameters taken into account.
        foreach (var tie in scene.Bars.Where(v => v.Location == "LINKS"))
            foreach (var bar in scene.Bars.Where(v => v.Location != "LINKS"))
                if (bar.DetailViews.Where(v => v.Name == "Section").SelectMany(v => v.Dots).Any(dot => !CageClearance.Encloses(tie.Vertices, tie.BendRadius, tie.Diameter, dot, bar.Diameter)))
                    throw new ArgumentException(tie.DetailRole + ": the link does not enclose the column face bars.");
        // AddColumnDetails later moves this note below the dimensions.
        Note(scene, "Lap projections, confinement zones and reinforcement are project inputs.", new V3(0, -1000, 0));
        AddColumnDetails(scene, p, edits, sectionX);
        Finish(scene, p.DrawingScale);
        return scene;
    }

    /// <summary>
    /// Returns count points around a rectangle inset by edge, counter-clockwise from the lower-left
    /// corner. The four corners come first on their sides, and the extra bars are shared out along
    /// the sides. With count 10, six extras give sides 0 and 1 two interior bars and sides 2 and 3
    /// one each.
    /// </summary>
    private static List<V3> Perimeter(double width, double length, double edge, int count)
    {
        if (count < 4 || count > 100) throw new ArgumentException("Use 4 to 100 footing starter bars.");
        var corners = new[] { new V3(edge, edge, 0), new V3(width - edge, edge, 0), new V3(width - edge, length - edge, 0), new V3(edge, length - edge, 0) };
        if (width <= 2 * edge || length <= 2 * edge) throw new ArgumentException("Pedestal does not clear starter cover.");
        var points = new List<V3>();
        int extra = count - 4;
        for (int side = 0; side < 4; side++)
        {
            points.Add(corners[side]);
            // The first extra % 4 sides take one bar more than the rest.
            int interior = extra / 4 + (side < extra % 4 ? 1 : 0);
            // Interior bars split their side evenly, at fractions i/(interior+1).
            for (int i = 1; i <= interior; i++) points.Add(corners[side] + (corners[(side + 1) % 4] - corners[side]) * (i / (double)(interior + 1)));
        }
        return points;
    }

    /// <summary>
    /// Public footing entry point. It builds the scene, records the footing section for detailing,
    /// fills in missing aggregate sizes and applies the scheduling standard.
    /// </summary>
    public static StairScene Footing(FootingParameters p, IEnumerable<BarSetEdit> changes = null)
    {
        if (p.Cover <= 0) throw new ArgumentException("Nominal footing cover must be positive.");
        var scene = AdvancedFooting(p, changes);
        DetailingGeometry.Capture(scene, "footing", p.Width, p.Thickness);
        foreach (var b in scene.Bars) if (b.Detailing.AggregateSize <= 0) b.Detailing.AggregateSize = p.AggregateSize;
        WizardBars.ApplyStandard(scene, p.SchedulingStandard, p.BritishSteelNotation, p.BritishSteelSpecification);
        return scene;
    }

    /// <summary>
    /// Builds a footing as a slab scene and then adds the pedestal, starters and pedestal links,
    /// rebuilds the two cut sections and lays out the labels.
    /// </summary>
    private static StairScene AdvancedFooting(FootingParameters input, IEnumerable<BarSetEdit> changes)
    {
        // A JSON round trip copies the input, so the changes below, such as Length for circular
        // footings, do not reach the caller's object.
        var p = Json.Read<FootingParameters>(Json.Write(input));
        if (p.Shape != "Rectangular" && p.Shape != "Circular") throw new ArgumentException("Choose Rectangular or Circular footing shape.");
        if (p.Shape == "Circular") p.Length = p.Width;
        Positive(p, "Cover");
        if (!new[] { "Yes", "No" }.Contains(p.Pedestal) || !new[] { "Yes", "No" }.Contains(p.StarterLinks))
            throw new ArgumentException("Choose pedestal and starter link options.");
        if (p.TopMat != "Yes" && p.TopMat != "No")
            throw new ArgumentException("Choose whether to include a top mat.");
        var edits = (changes ?? Enumerable.Empty<BarSetEdit>()).ToList();
        var starter = WizardBars.Edit(edits, "Starters");
        double starterD = WizardBars.Diameter(starter, p.StarterDiameter);
        double barR = starter.Radius ?? p.StarterRadius, barCover = starter.Cover ?? p.StarterCover;
        var pedestalLinks = WizardBars.Edit(edits, "Pedestal-Links");
        double linkD = p.StarterLinks == "Yes" && !pedestalLinks.Suppressed ? WizardBars.Diameter(pedestalLinks, p.StarterLinkDiameter) : 0;
        // The footing's bottom mat, and its top mat when TopMat is "Yes", are produced by the slab
        // builder from these mapped values.
        var sp = new SlabParameters
        {
            SchedulingStandard = p.SchedulingStandard, Member = p.Member, Width = p.Width, Length = p.Length, Thickness = p.Thickness, Cover = p.Cover,
            BottomXDiameter = p.BottomXDiameter, BottomXSpacing = p.BottomXSpacing, BottomYDiameter = p.BottomYDiameter, BottomYSpacing = p.BottomYSpacing,
            TopArrangement = p.TopMat == "Yes" ? "FullMat" : "None", TopXDiameter = p.TopDiameter, TopYDiameter = p.TopDiameter,
            TopXSpacing = p.TopSpacing, TopYSpacing = p.TopSpacing,
            DrawingScale = p.DrawingScale
        };
        // A circular footing becomes a 128-point polygon centred at (W/2, W/2) with radius W/2,
        // one point every π/64. Coordinates use round-trip invariant formatting so they parse back
        // exactly.
        if (p.Shape == "Circular") sp.Boundary = string.Join(";", Enumerable.Range(0, 128).Select(i => (p.Width/2 + p.Width/2*Math.Cos(i*Math.PI/64)).ToString("R", CultureInfo.InvariantCulture) + "," + (p.Width/2 + p.Width/2*Math.Sin(i*Math.PI/64)).ToString("R", CultureInfo.InvariantCulture)));
        var polygon = string.IsNullOrWhiteSpace(sp.Boundary) ? SlabPolygon.Parse("0,0;" + p.Width.ToString(CultureInfo.InvariantCulture) + ",0;" + p.Width.ToString(CultureInfo.InvariantCulture) + "," + p.Length.ToString(CultureInfo.InvariantCulture) + ";0," + p.Length.ToString(CultureInfo.InvariantCulture)) : SlabPolygon.Parse(sp.Boundary);
        // px and py are the pedestal's lower-left corner, centred and then offset. With Width
        // 2000, PedestalWidth 500 and PedestalOffsetX 100, px is 850.
        double shift = SlabPresentation.TopPlanOffset(sp), px = (p.Width - p.PedestalWidth) / 2 + p.PedestalOffsetX, py = (p.Length - p.PedestalLength) / 2 + p.PedestalOffsetY;
        double scale = p.DrawingScale * 2.5;
        if (p.Pedestal == "Yes")
        {
            var pedestal = new[] { new V3(px, py, 0), new V3(px + p.PedestalWidth, py, 0), new V3(px + p.PedestalWidth, py + p.PedestalLength, 0), new V3(px, py + p.PedestalLength, 0) };
            // All four pedestal corners must be inside the outline, and each pedestal edge must
            // stay at least Cover inside it.
            if (pedestal.Any(q => !polygon.Inside(q)) || !polygon.ContainsSegment(pedestal[0], pedestal[1], p.Cover) || !polygon.ContainsSegment(pedestal[1], pedestal[2], p.Cover) || !polygon.ContainsSegment(pedestal[2], pedestal[3], p.Cover) || !polygon.ContainsSegment(pedestal[3], pedestal[0], p.Cover))
                throw new ArgumentException("The offset pedestal must fit within the footing cover.");
        }
        var scene = SlabDetail.Build(sp, edits); foreach (var n in scene.Notes) n.Text = n.Text.Replace("SLAB", "FOOTING");
        // The 128-point circular outlines are replaced by a two-vertex bulged circle covering the
        // same bounding box.
        if (p.Shape == "Circular") foreach (var view in scene.Strokes.Where(s => s.Closed && s.Points.Count == 128)) { double left = view.Points.Min(v => v.Point.X), bottom = view.Points.Min(v => v.Point.Y); view.Points = new() { new(new(left, bottom + p.Width / 2, 0), 1), new(new(left + p.Width, bottom + p.Width / 2, 0), 1) }; }
        double sx = shift;
        // Section outlines are taken as the two closed four-point strokes at or right of the
        // top-plan offset and wholly below y = 0. The higher one becomes index 0, used for section
        // A-A.
        var sections = scene.Strokes.Where(s => s.Closed && s.Points.Count == 4 && s.Points.Min(v => v.Point.X) >= sx - 1e-5 && s.Points.Max(v => v.Point.Y) < 0).OrderByDescending(s => s.Points.Max(v => v.Point.Y)).Take(2).ToList();
        if (sections.Count != 2) throw new ArgumentException("Unable to construct footing sections.");
        var tops = sections.Select(s => s.Points.Max(v => v.Point.Y)).ToArray();
        // Cut A is a y position and cut B an x position. Both pass through the pedestal centre
        // when there is a pedestal, otherwise through the footing centre.
        double cutA = p.Pedestal == "Yes" ? py + p.PedestalLength / 2 : p.Length / 2, cutB = p.Pedestal == "Yes" ? px + p.PedestalWidth / 2 : p.Width / 2;
        RebuildFootingSections(scene, sp, polygon, sx, tops, cutA, cutB);
        // Each section outline is redrawn across the footing's width at the cut. For a circle that
        // width is the chord, and Single throws unless the cut gives exactly one interval.
        for (int s = 0; s < 2; s++) { var iv = polygon.Clip(s, s == 0 ? cutA : cutB, 0).Single(); sections[s].Points = Path(new[] { new V3(sx + iv.Item1, tops[s] - p.Thickness, 0), new V3(sx + iv.Item2, tops[s] - p.Thickness, 0), new V3(sx + iv.Item2, tops[s], 0), new V3(sx + iv.Item1, tops[s], 0) }); }
        if (p.Pedestal == "Yes")
        {
            foreach (var x0 in new[] { 0.0, shift }) Rect(scene, x0 + px, py, p.PedestalWidth, p.PedestalLength);
            // The pedestal is drawn standing on top of each section, using its x extent for A-A
            // and its y extent for B-B.
            for (int s = 0; s < 2; s++) Rect(scene, sx + (s == 0 ? px : py), tops[s], s == 0 ? p.PedestalWidth : p.PedestalLength, p.PedestalHeight);
            // With links, the starters are inset to clear the link corner; without links they sit
            // at cover plus half a bar.
            double edgePedestal = p.PedestalWidth, edgeLength = p.PedestalLength, edge = linkD > 0 ? CageClearance.CornerInset(Math.Max(barCover, pedestalLinks.Cover ?? p.StarterCover) + (p.SchedulingStandard == "BS 8666:2020" ? 5 : 10), linkD, Math.Max(pedestalLinks.Radius ?? p.StarterLinkRadius, BeamLinks.Radius(linkD, p.SchedulingStandard)), starterD) : barCover + starterD / 2;
            // Perimeter points are in pedestal-local coordinates, relative to (px, py).
            var perim = Perimeter(edgePedestal, edgeLength, edge, starter.Quantity ?? p.StarterCount);
            // Every pair of starters must keep at least one bar diameter plus the clear gap
            // between centres.
            for (int i = 0; i < perim.Count; i++) for (int j = i + 1; j < perim.Count; j++) if ((perim[i] - perim[j]).Length < starterD + Math.Max(25, Math.Max(starterD, p.AggregateSize + 5)) - 1e-8) throw new ArgumentException("Starter bars do not have 25 mm clear gaps inside the pedestal links.");
            if (!starter.Suppressed)
            {
                // The starter is modelled at the first perimeter bar's x in section A-A, with its
                // toe pointing toward +x.
                double top = tops[0], barX = sx + px + perim[0].X;
                var control = WizardBars.Corners(new[] { new V3(barX + p.StarterToe, top - p.StarterEmbed, 0), new V3(barX, top - p.StarterEmbed, 0), new V3(barX, top + p.StarterProjection, 0) }, starter);
                // Depth taken by the bottom mat: the largest bottom-bar diameter of each position
                // code, summed. Two 12 mm layers give 24.
                double otherTop = scene.Bars.Where(b => b.Location == "BOTTOM").GroupBy(b => b.PositionCode).Sum(g => g.Max(b => b.Diameter));
                // The lowest starter point must clear the bottom cover, the bottom mat and half a
                // starter.
                WizardBars.RequireFit(control.Min(q => q.Y) >= top - p.Thickness + p.Cover + otherTop + starterD / 2 - 1e-6, starter, "Starter embedment clashes with the actual bottom reinforcement or footing cover.");
                var sketch = DogLegStair.Fillet(control, barR);
                var bar = new Bar { Member = p.Member, DetailRole = "Starters", Shape = "Custom", Diameter = starterD, Cover = barCover, Quantity = perim.Count, PositionCode = "STARTERS", Origin = sketch[0].Point, Vertices = sketch.Select(v => new Vertex(v.Point, v.Bulge)).ToList(), Remarks = "Project starter bends and anchorage; measured geometric bend" };
                WizardBars.Finish(bar, starter, control, barR, 0, null);
                bar.Wizard.DistributeBySpacing = false; bar.Wizard.QuantityLocked = true; scene.Bars.Add(bar);
                double horizontal = Math.Abs(control[0].X - control[1].X);
                foreach (var q in perim)
                {
                    // Toes point toward the pedestal centre. Bars past the middle turn in the
                    // negative direction, and each toe is checked along both plan axes because
                    // each section shows it along a different one.
                    var abs = q + new V3(px, py, 0); double sign = q.X > p.PedestalWidth / 2 ? -1 : 1;
                    WizardBars.RequireFit(polygon.ContainsSegment(abs, abs + new V3(sign * horizontal, 0, 0), p.Cover + starterD / 2), bar, "A starter toe exceeds footing cover; review the edited end.");
                    sign = q.Y > p.PedestalLength / 2 ? -1 : 1;
                    WizardBars.RequireFit(polygon.ContainsSegment(abs, abs + new V3(0, sign * horizontal, 0), p.Cover + starterD / 2), bar, "A starter toe exceeds footing cover in section B-B.");
                }
                for (int axis = 0; axis < 2; axis++)
                {
                    double offset = axis == 0 ? px : py, size = axis == 0 ? p.PedestalWidth : p.PedestalLength;
                    double x(V3 q) => axis == 0 ? q.X : q.Y;
                    // One drawn starter per distinct position across the section. Each is mirrored
                    // to face the centre and moved from section A-A's level to this section's
                    // level.
                    var views = perim.Select(x).Distinct().ToList().Select(position =>
                    {
                        double sign = position > size / 2 ? -1 : 1;
                        return DogLegStair.Fillet(control.Select(q => new V3(sx + offset + position + sign * (q.X - barX), q.Y - top + tops[axis], 0)).ToList(), barR);
                    }).ToList();
                    View(bar, axis == 0 ? "Section A-A" : "Section B-B", views, null, new(sx + p.Width + 500, tops[axis] + p.StarterProjection, 0));
                }
                // Starter dots are drawn in the bottom plan at the footing origin and in the top
                // plan shifted by the top-plan offset.
                for (int axis = 0; axis < 2; axis++) View(bar, axis == 0 ? "Bottom plan" : "Top plan", null, perim.Select(q => q + new V3(px + axis * shift, py, 0)).ToList(), new V3(px + axis * shift, py + p.PedestalLength + 350, 0));
            }
            if (p.StarterLinks == "Yes" && !pedestalLinks.Suppressed)
            {
                double linkCover = pedestalLinks.Cover ?? p.StarterCover, side = linkCover + linkD / 2, radius = pedestalLinks.Radius ?? p.StarterLinkRadius;
                var linkCorners = WizardBars.Corners(new[] { new V3(0, 0, 0), new V3(p.PedestalWidth - 2 * side, 0, 0), new V3(p.PedestalWidth - 2 * side, p.PedestalLength - 2 * side, 0) }, pedestalLinks);
                double width = (linkCorners[1] - linkCorners[0]).Length, length = (linkCorners[2] - linkCorners[1]).Length;
                if (width > p.PedestalWidth - 2 * side + 1e-6 || length > p.PedestalLength - 2 * side + 1e-6) throw new ArgumentException("Pedestal link exceeds cover.");
                // Links are distributed over the pedestal height, measured up from the footing
                // top.
                var stations = WizardBars.Distribute(pedestalLinks, p.PedestalHeight, linkCover, linkD, p.StarterLinkSpacing);
                var ys = Enumerable.Range(0, stations.Count).Select(i => stations.FirstOffset + i * stations.ActualSpacing).ToList();
                // The first and last link must stay inside the pedestal end insets.
                if (ys.First() < side - 1e-6 || ys.Last() > p.PedestalHeight - side + 1e-6) throw new ArgumentException("Pedestal link distribution exceeds pedestal cover.");
                var at = new V3(px + side, py + side, 0);
                var path = Shapes.Place(Shapes.Create("RectangularLink", width, length, 0, radius), at, new(1, 0, 0), new(0, 1, 0));
                var link = new Bar { Member = p.Member, DetailRole = "Pedestal-Links", Shape = "RectangularLink", Closed = true, Grade = "R", Diameter = linkD, Cover = linkCover, Location = "LINKS", Layer = "SB-LINKS", PositionCode = "PEDESTAL LINKS", Quantity = stations.Count, Spacing = stations.ActualSpacing, Origin = at, Vertices = path, Dimensions = new() { width, length, 0 }, Remarks = "Geometric pedestal link; project hook/closure required" };
                WizardBars.Finish(link, pedestalLinks, linkCorners.Select(q => q + at), radius, p.StarterLinkSpacing); if (p.SchedulingStandard == "BS 8666:2020") link.Grade = pedestalLinks.Grade ?? p.BritishSteelNotation;
                BeamLinks.Configure(link, new BeamParameters { SchedulingStandard = p.SchedulingStandard }, width, length);
                path = link.Vertices; WizardBars.CheckStockLength(link); scene.Bars.Add(link);
                var tiePath = path.Select(v => new Vertex(v.Point, v.Bulge)).ToList();
                // The link outline is drawn in both plans; the top-plan copy is shifted by the
                // same offset as the starter dots.
                View(link, "Bottom plan", new() { tiePath }, null, new V3(px, py - 3 * scale, 0));
                View(link, "Top plan", new() { path.Select(v => new Vertex(v.Point + new V3(shift, 0, 0), v.Bulge)).ToList() }, null, new V3(px + shift, py - 3 * scale, 0));
                for (int axis = 0; axis < 2; axis++)
                {
                    double x = sx + (axis == 0 ? px : py) + side, size = axis == 0 ? width : length;
                    // Each link shows as a horizontal line in both sections, at its height above
                    // that section's footing top.
                    View(link, axis == 0 ? "Section A-A" : "Section B-B", ys.Select(y => Path(new[] { new V3(x, tops[axis] + y, 0), new V3(x + size, tops[axis] + y, 0) })).ToList(), null, new(sx + p.Width + 500, tops[axis] + p.PedestalHeight, 0));
                }
            }
            Note(scene, "PEDESTAL " + p.PedestalWidth + " x " + p.PedestalLength + " / HEIGHT " + p.PedestalHeight + " / OFFSET " + p.PedestalOffsetX + ", " + p.PedestalOffsetY, new(0, p.Length + 1900, 0));
        }
        foreach (var n in scene.Notes.Where(n => n.Text == "TOP REINFORCEMENT PLAN")) n.Text = p.TopMat == "Yes" ? "TOP REINFORCEMENT / STARTER PLAN" : "STARTER / TOP PLAN";
        Dimension(scene, new V3(0, -6 * scale, 0), new V3(p.Width, -6 * scale, 0), (p.Shape == "Circular" ? "DIAMETER " : "WIDTH ") + p.Width, scale);
        Dimension(scene, new V3(-6 * scale, 0, 0), new V3(-6 * scale, p.Length, 0), "LENGTH " + p.Length, scale);
        var starterSet = scene.Bars.FirstOrDefault(b => b.DetailRole == "Starters");
        var pedestalTie = scene.Bars.FirstOrDefault(b => b.DetailRole == "Pedestal-Links");
        // Both the starter dots and the link vertices are in bottom-plan coordinates, so the
        // enclosure can be checked directly.
        if (starterSet is not null && pedestalTie is not null)
        {
            var view = starterSet.DetailViews.Single(v => v.Name == "Bottom plan");
            if (view.Dots.Any(dot => !CageClearance.Encloses(pedestalTie.Vertices, pedestalTie.BendRadius, pedestalTie.Diameter, dot, starterSet.Diameter)))
                throw new ArgumentException("Pedestal links must enclose every starter bar with clearance, including rounded corners.");
        }
        FootingLayout(scene, p, sx, tops);
        Finish(scene, p.DrawingScale);
        return scene;
    }

    /// <summary>
    /// Replaces the slab builder's section views for the mat bars with views cut at cutA and cutB.
    /// Bars crossing a cut become dots, and bars in the cut plane become lines clipped to the
    /// outline.
    /// </summary>
    private static void RebuildFootingSections(StairScene scene, SlabParameters p, SlabPolygon polygon, double sx, double[] tops, double cutA, double cutB)
    {
        var bars = scene.Bars.Where(b => b.PositionCode is "B1" or "B2" or "T1" or "T2").ToList();
        double shift = SlabPresentation.TopPlanOffset(p);
        double offsetB1 = bars.Where(b => b.PositionCode == "B1").Select(b => b.Diameter).DefaultIfEmpty().Max();
        double offsetT1 = bars.Where(b => b.PositionCode == "T1").Select(b => b.Diameter).DefaultIfEmpty().Max();
        // Each plan path of each mat bar becomes an item. Top-plan paths have the plan offset
        // removed, so all items share footing coordinates, and position codes ending in "1" are
        // axis 0 while the others are axis 1.
        var items = bars.SelectMany(b => b.DetailViews.Single(v => v.Name == (b.Location == "TOP" ? "Top plan" : "Bottom plan")).Paths
            .Select(path => new { Bar = b, Points = path.Select(v => v.Point - new V3(b.Location == "TOP" ? shift : 0, 0, 0)).ToList(), Axis = b.PositionCode.EndsWith("1") ? 0 : 1 })).ToList();
        foreach (var b in bars) b.DetailViews.RemoveAll(v => v.Name == "Section A-A" || v.Name == "Section B-B");
        for (int section = 0; section < 2; section++)
        {
            double cut = section == 0 ? cutA : cutB; string name = section == 0 ? "Section A-A" : "Section B-B";
            foreach (var g in items.GroupBy(v => v.Bar))
            {
                var b = g.Key;
                int axis = g.First().Axis;
                double cover = b.Cover + b.Diameter / 2;
                // Top bars hang cover plus half a bar below the top surface, and bottom bars sit
                // that far above the underside. Second-layer bars are moved inward by the largest
                // first-layer diameter: with thickness 500, cover 50 and 12 mm bars, B1 sits at
                // -444 and B2 at -432.
                double level = b.Location == "TOP" ? -(cover + (axis == 1 ? offsetT1 : 0)) : -p.Thickness + cover + (axis == 1 ? offsetB1 : 0);
                if (axis != section)
                {
                    // Only bar paths whose extent spans the cut appear as dots; for section A-A
                    // that means paths running across y through cutA.
                    var pathsAtCut = g.Where(v => (section == 0 ? v.Points.First().Y : v.Points.First().X) <= cut && (section == 0 ? v.Points.Last().Y : v.Points.Last().X) >= cut)
                        .Select(v => new V3(sx + (section == 0 ? v.Points[0].X : v.Points[0].Y), tops[section] + level, 0)).ToList();
                    if (pathsAtCut.Count > 0) View(b, name, null, pathsAtCut, new V3(sx + p.Width + 300, tops[section] + level, 0));
                }
            }
            foreach (var g in items.Where(v => v.Axis == section).GroupBy(v => v.Bar.PositionCode))
            {
                // Per position code, the bar line nearest the cut is drawn, so stations at 75, 275
                // and 475 with a cut at 500 give 475, and any bars at that same station are drawn
                // too.
                double station = g.OrderBy(v => Math.Abs((section == 0 ? v.Points[0].Y : v.Points[0].X) - cut)).Select(v => section == 0 ? v.Points[0].Y : v.Points[0].X).First();
                foreach (var v in g.Where(v => Math.Abs((section == 0 ? v.Points[0].Y : v.Points[0].X) - station) < 1e-6))
                {
                    var b = v.Bar; double cover = b.Cover + b.Diameter / 2; double level = b.Location == "TOP" ? -(cover + (section == 1 ? offsetT1 : 0)) : -p.Thickness + cover + (section == 1 ? offsetB1 : 0);
                    var paths = new List<List<Vertex>>();
                    // Bars flagged for member-fit review are drawn at their own extent. Other bars
                    // are clipped to each interval of the outline at the cut, inset by cover, and
                    // to their own ends.
                    if (b.Wizard?.ReviewMemberFit == true)
                    {
                        double min = section == 0 ? v.Points[0].X : v.Points[0].Y, max = section == 0 ? v.Points.Last().X : v.Points.Last().Y;
                        paths.Add(Path(new[] { new V3(sx + min, tops[section] + level, 0), new V3(sx + max, tops[section] + level, 0) }));
                    }
                    else foreach (var iv in polygon.Clip(section, cut, cover))
                    {
                        double min = Math.Max(iv.Item1, section == 0 ? v.Points[0].X : v.Points[0].Y), max = Math.Min(iv.Item2, section == 0 ? v.Points.Last().X : v.Points.Last().Y);
                        if (max > min) paths.Add(Path(new[] { new V3(sx + min, tops[section] + level, 0), new V3(sx + max, tops[section] + level, 0) }));
                    }
                    if (paths.Count > 0) View(b, name, paths, null, new V3(sx + p.Width + 300, tops[section] + level, 0));
                }
            }
        }
    }

    /// <summary>
    /// Stacks the section labels, retitles the section notes and moves section B-B down when
    /// section A-A's labels would reach it.
    /// </summary>
    private static void FootingLayout(StairScene scene, FootingParameters p, double sx, double[] tops)
    {
        double scale = p.DrawingScale * 2.5;
        for (int i = 0; i < 2; i++)
        {
            string name = i == 0 ? "Section A-A" : "Section B-B";
            int bottom = 0;
            foreach (var bar in scene.Bars)
                foreach (var v in bar.DetailViews.Where(v => v.Name == name))
                {
                    v.LeaderPoint = v.Dots.Count > 0 ? v.Dots.Last() : v.Paths[0].Last().Point;
                    // Labels start level with the pedestal top or the starter projection,
                    // whichever is higher, and step down 2.5·scale each.
                    v.LabelPosition = new V3(sx + p.Width + 3 * scale, tops[i] + (p.Pedestal == "Yes" ? Math.Max(p.PedestalHeight, p.StarterProjection) : 0) - (bottom++ * 2.5 * scale), 0);
                }
            var note = scene.Notes.FirstOrDefault(n => n.Text.StartsWith(i == 0 ? "SECTION A" : "SECTION B"));
            if (note is not null)
            {
                note.Text = (i == 0 ? "SECTION A-A" : "SECTION B-B") + (p.Pedestal == "Yes" ? " / THROUGH PEDESTAL" : " / THROUGH FOOTING");
                note.Position = new V3(sx, tops[i] + (p.Pedestal == "Yes" ? Math.Max(p.PedestalHeight, p.StarterProjection) : 0) + 4 * scale, 0);
            }
        }
        double minimumLabel = scene.Bars.SelectMany(b => b.DetailViews.Where(v => v.Name == "Section A-A")).Select(v => v.LabelPosition.Y).DefaultIfEmpty(tops[0] - p.Thickness).Min();
        double topLow = tops[1] + (p.Pedestal == "Yes" ? Math.Max(p.PedestalHeight, p.StarterProjection) : 0) + 4 * scale;
        // dy is negative only when the lowest A-A label comes within 5·scale of section B-B's
        // title line.
        double dy = Math.Min(0, minimumLabel - 5 * scale - topLow);
        if (dy < 0)
        {
            foreach (var v in scene.Bars.SelectMany(b => b.DetailViews).Where(v => v.Name == "Section B-B")) MoveMemberView(v, new(0, dy, 0));
            // Only closed outlines right of sx that lie within section B-B's height band move, so
            // section A-A and the plans stay put.
            foreach (var n in scene.Strokes.Where(s => s.Closed && s.Points.All(v => v.Point.X >= sx - 1e-6 && v.Point.Y >= tops[1] - p.Thickness - 1e-6 && v.Point.Y <= tops[1] + p.PedestalHeight + 1e-6))) n.Points = n.Points.Select(v => new Vertex(v.Point + new V3(0, dy, 0), v.Bulge)).ToList();
            foreach (var n in scene.Notes.Where(n => n.Text.StartsWith("SECTION B"))) n.Position.Y += dy;
        }
    }

    /// <summary>
    /// Applies the shared presentation flags to every view and seals the scene. Link end grips are
    /// turned off after sealing.
    /// </summary>
    private static void Finish(StairScene scene, double scale)
    {
        foreach (var b in scene.Bars)
            foreach (var view in b.DetailViews)
            {
                view.ReferencePresentation = true;
                view.AnnotationScale = scale;
                view.ThinLines = true;
                view.OrthogonalLeader = true;
            }
        WizardBars.Seal(scene);
        foreach (var b in scene.Bars.Where(b => b.Location == "LINKS")) b.Wizard.HasEndGrips = false;
    }

    /// <summary>
    /// Builds a cantilever retaining wall: section A-A, elevations of both faces and a base plan.
    /// It also checks that stem and base layers fit their covers and clear each other before
    /// applying the standard and the wall presentation.
    /// </summary>
    public static StairScene RetainingWall(RetainingWallParameters p, IEnumerable<BarSetEdit> changes = null)
    {
        // Any property whose name contains "Offset", such as KeyOffset, is only checked for being
        // finite, so naming it here changes only the wording of its error message.
        Positive(p, "KeyOffset");
        if (string.IsNullOrWhiteSpace(p.Member)) throw new ArgumentException("Enter a retaining wall member name.");
        if (p.ShearKey != "Yes" && p.ShearKey != "No") throw new ArgumentException("Choose Yes or No for the shear key.");
        if (p.SchedulingStandard != "SANS 282:2011" && p.SchedulingStandard != "BS 8666:2020") throw new ArgumentException("Select the drawing scheduling code.");
        var scene = new StairScene();
        var edits = (changes ?? Enumerable.Empty<BarSetEdit>()).ToList();
        double width = p.Toe + p.StemThickness + p.Heel, top = p.BaseThickness + p.StemHeight;
        double scale = p.DrawingScale * 2.5, gap = Math.Max(1800, 16 * scale);
        // Elevations sit to the right of the section; the exposed elevation and the plan sit
        // below, each one gap away. RetainingWallPresentation moves each view back by these
        // offsets before laying the views out.
        double elevationX = width + gap, exposedY = -top - gap, planY = -width - gap;
        // The base and the stem form section A-A. The retained and exposed elevations are Length
        // wide, and the plan is drawn Length by width, with lines at the stem faces.
        Rect(scene, 0, 0, width, p.BaseThickness);
        Rect(scene, p.Toe, p.BaseThickness, p.StemThickness, p.StemHeight);
        Rect(scene, elevationX, 0, p.Length, top);
        Rect(scene, elevationX, exposedY, p.Length, top);
        Rect(scene, 0, planY, p.Length, width);
        scene.Strokes.Add(new StairStroke { Layer = "SB-CONCRETE", Points = Path(new[] { new V3(0, planY + p.Toe, 0), new V3(p.Length, planY + p.Toe, 0) }) });
        scene.Strokes.Add(new StairStroke { Layer = "SB-CONCRETE", Points = Path(new[] { new V3(0, planY + p.Toe + p.StemThickness, 0), new V3(p.Length, planY + p.Toe + p.StemThickness, 0) }) });
        Note(scene, p.Member + " / SECTION A-A", new(0, top + 4 * scale, 0));
        Note(scene, "RETAINED FACE ELEVATION", new(elevationX, top + 4 * scale, 0));
        Note(scene, "EXPOSED FACE ELEVATION", new(elevationX, exposedY + top + 4 * scale, 0));
        Note(scene, "BASE REINFORCEMENT PLAN", new(0, planY + width + 4 * scale, 0));
        Note(scene, "TOE / EXPOSED", new(0, p.BaseThickness + 4 * scale, 0));
        Note(scene, "HEEL / RETAINED SOIL", new(p.Toe + p.StemThickness + 2 * scale, p.BaseThickness + 4 * scale, 0));
        Func<string, double, double> dia = (r, fallback) => WizardBars.Diameter(WizardBars.Edit(edits, r), fallback);
        double rearD = dia("Stem-Rear-Vertical", p.RearVerticalDiameter), frontD = dia("Stem-Front-Vertical", p.FrontVerticalDiameter);
        double rearHD = dia("Stem-Rear-Horizontal", p.HorizontalDiameter), frontHD = dia("Stem-Front-Horizontal", p.HorizontalDiameter);
        double rearCover = WizardBars.Edit(edits, "Stem-Rear-Vertical").Cover ?? p.StemCover, frontCover = WizardBars.Edit(edits, "Stem-Front-Vertical").Cover ?? p.StemCover;
        // Vertical bar centres sit cover plus half a bar inside the rear (heel-side) and front
        // (toe-side) stem faces.
        double rearX = p.Toe + p.StemThickness - rearCover - rearD / 2, frontX = p.Toe + frontCover + frontD / 2;
        double rearHCover = WizardBars.Edit(edits, "Stem-Rear-Horizontal").Cover ?? p.StemCover, frontHCover = WizardBars.Edit(edits, "Stem-Front-Horizontal").Cover ?? p.StemCover;
        // Rear horizontal bars lie inside the rear verticals, at whichever is further inward:
        // touching the vertical, or at their own cover. With toe 600, stem 300, cover 50, 16 mm
        // verticals and 12 mm horizontals this gives min(828, 844) = 828.
        double rearHX = Math.Min(rearX - (rearD + rearHD) / 2, p.Toe + p.StemThickness - rearHCover - rearHD / 2);
        double frontHX = Math.Max(frontX + (frontD + frontHD) / 2, p.Toe + frontHCover + frontHD / 2);
        // The two horizontal layers need a clear gap of at least max(25, aggregate + 5) between
        // bar surfaces.
        if (rearHX - frontHX < (rearHD + frontHD) / 2 + Math.Max(25, p.AggregateSize + 5))
            throw new ArgumentException("Stem thickness cannot fit both reinforcement faces and their horizontal bars with clear spacing.");
        double bottomD = dia("Base-Bottom-Transverse", p.BottomBaseDiameter), topD = dia("Base-Top-Transverse", p.TopBaseDiameter);
        double longD = Math.Max(dia("Base-Bottom-Longitudinal", p.BaseLongitudinalDiameter), dia("Base-Top-Longitudinal", p.BaseLongitudinalDiameter));
        // The rear bar's foot rests on the bottom mat: base cover, transverse bar, longitudinal
        // bar, a 25 gap and half the rear bar.
        double anchorY = p.BaseCover + bottomD + longD + 25 + rearD / 2;
        // Rear L bar running from the stem top down to the foot, then toward the heel by
        // RearAnchorage.
        var rear = WallBar(scene, p, edits, "Stem-Rear-Vertical", rearD, p.RearVerticalSpacing, p.StemCover, p.Length, new[] { new V3(rearX, top - rearCover - rearD / 2, 0), new V3(rearX, anchorY, 0), new V3(rearX + p.RearAnchorage, anchorY, 0) }, "L", "R1");
        // Front straight bar running from FrontEmbedment below the base top to the stem top cover.
        var front = WallBar(scene, p, edits, "Stem-Front-Vertical", frontD, p.FrontVerticalSpacing, p.StemCover, p.Length, new[] { new V3(frontX, p.BaseThickness - p.FrontEmbedment, 0), new V3(frontX, top - frontCover - frontD / 2, 0) }, "Straight", "F1");
        foreach (var b in new[] { rear, front }.Where(b => b != null))
        {
            bool isRear = ReferenceEquals(b, rear);
            WallSection(b, new() { b.Vertices }, null, new(isRear ? width + 2 * scale : -36 * scale, top - (isRear ? 2 : 8) * scale, 0));
            string elevation = isRear ? "Retained face elevation" : "Exposed face elevation";
            double offsetY = isRear ? 0 : exposedY;
            double min = b.Vertices.Min(v => v.Point.Y), max = b.Vertices.Max(v => v.Point.Y);
            // Each station along the wall draws a vertical line spanning the bar's height in its
            // face elevation.
            View(b, elevation, WallStations(b, p.Length).Select(s => Path(new[] { new V3(elevationX + s, offsetY + min, 0), new V3(elevationX + s, offsetY + max, 0) })).ToList(), null, new(elevationX + p.Length + 3 * scale, offsetY + max, 0));
            View(b, "Base plan", null, WallStations(b, p.Length).Select(s => new V3(s, planY + (isRear ? rearX : frontX), 0)).ToList(), new(p.Length + 3 * scale, planY + (isRear ? rearX : frontX), 0));
            // The bar must stay within the base width and the base cover, and below the stem top
            // cover.
            WizardBars.RequireFit(!b.Vertices.Any(v => v.Point.X < p.BaseCover + b.Diameter / 2 || v.Point.X > width - p.BaseCover - b.Diameter / 2 || v.Point.Y < p.BaseCover + b.Diameter / 2 || v.Point.Y > top - b.Cover - b.Diameter / 2 + 1e-6), b, b.DetailRole + ": anchorage or embedment exceeds concrete cover.");
            var first = b.Vertices.First().Point;
            bool inStem = first.Y > p.BaseThickness;
            // A bar that starts in the stem must also keep side cover from both stem faces.
            WizardBars.RequireFit(!(inStem && first.X < p.Toe + b.Cover + b.Diameter / 2 - 1e-6) && !(inStem && first.X > p.Toe + p.StemThickness - b.Cover - b.Diameter / 2 + 1e-6), b, "Stem reinforcement exceeds side cover.");
        }
        // The rear foot must lie below the top base layers with a 25 gap.
        if (rear != null && rear.Vertices.Min(v => v.Point.Y) > p.BaseThickness - p.BaseCover - topD - longD - 25 - rear.Diameter / 2)
            throw new ArgumentException("Rear anchorage must remain below the top base reinforcement; increase the vertical leg or base thickness.");
        // The front bar's lower end must stay above the bottom base layers with a 25 gap.
        if (front != null && front.Vertices.Min(v => v.Point.Y) < p.BaseCover + bottomD + longD + front.Diameter / 2 + 25)
            throw new ArgumentException("Front embedment clashes with the bottom base reinforcement; reduce embedment or increase base thickness.");
        for (int face = 0; face < 2; face++)
        {
            bool rearFace = face == 0;
            string role = rearFace ? "Stem-Rear-Horizontal" : "Stem-Front-Horizontal";
            double d = rearFace ? rearHD : frontHD, x = rearFace ? rearHX : frontHX, offsetY = rearFace ? 0 : exposedY, cover = rearFace ? rearHCover : frontHCover;
            // Horizontal stem bars run along the wall in elevation coordinates and are distributed
            // up the stem height.
            var b = WallBar(scene, p, edits, role, d, p.HorizontalSpacing, p.StemCover, p.StemHeight, new[] { new V3(elevationX + cover + d / 2, p.BaseThickness, 0), new V3(elevationX + p.Length - cover - d / 2, p.BaseThickness, 0) }, "Straight", rearFace ? "R2" : "F2");
            if (b != null)
            {
                var ys = WallStations(b, p.StemHeight).Select(v => p.BaseThickness + v).ToList();
                // The length after edits may not exceed the wall length less both end covers and
                // one diameter.
                WizardBars.RequireFit(!((b.Vertices.Last().Point - b.Vertices.First().Point).Length > p.Length - 2 * b.Cover - b.Diameter + 1e-6), b, role + ": horizontal bar exceeds end cover.");
                View(b, rearFace ? "Retained face elevation" : "Exposed face elevation", ys.Select(y => Path(new[] { new V3(b.Vertices.First().Point.X, offsetY + y, 0), new V3(b.Vertices.Last().Point.X, offsetY + y, 0) })).ToList(), null, new(elevationX + p.Length + 3 * scale, offsetY + p.BaseThickness + p.StemHeight / 2, 0));
                WallSection(b, null, ys.Select(y => new V3(x, y, 0)).ToList(), new(rearFace ? width + 2 * scale : -36 * scale, p.BaseThickness + p.StemHeight / 2, 0));
            }
        }
        for (int layer = 0; layer < 2; layer++)
        {
            bool topLayer = layer == 0;
            string prefix = topLayer ? "Base-Top" : "Base-Bottom";
            double d = topLayer ? topD : bottomD, spacing = topLayer ? p.TopBaseSpacing : p.BottomBaseSpacing;
            double cover = WizardBars.Edit(edits, prefix + "-Transverse").Cover ?? p.BaseCover;
            // Transverse bars are the outer layer: the top layer sits just under the top cover and
            // the bottom layer just above the bottom cover.
            double y = topLayer ? p.BaseThickness - cover - d / 2 : cover + d / 2;
            // The bottom layer's label drops below the shear key when one exists.
            double labelY = topLayer ? p.BaseThickness + 4 * scale : -(p.ShearKey == "Yes" ? p.KeyDepth : 0) - 4 * scale;
            var b = WallBar(scene, p, edits, prefix + "-Transverse", d, spacing, p.BaseCover, p.Length, new[] { new V3(cover + d / 2, y, 0), new V3(width - cover - d / 2, y, 0) }, "Straight", topLayer ? "T1" : "B1");
            if (b != null)
            {
                WallCheckBase(b, p, width);
                WallSection(b, new() { b.Vertices }, null, new(width + 2 * scale, labelY, 0));
                Lengths.BarLength(b);
                View(b, "Base plan", WallStations(b, p.Length).Select(s => Path(new[] { new V3(s, planY + b.Vertices.First().Point.X, 0), new V3(s, planY + b.Vertices.Last().Point.X, 0) })).ToList(), null, new(p.Length + 3 * scale, planY + (topLayer ? width * .75 : width * .25), 0));
            }
            string role = prefix + "-Longitudinal";
            var edit = WizardBars.Edit(edits, role);
            double longDiameter = dia(role, p.BaseLongitudinalDiameter), longCover = edit.Cover ?? p.BaseCover;
            // Longitudinal bars lie inside their transverse layer, one transverse diameter further
            // from the face.
            double longY = topLayer ? p.BaseThickness - longCover - d - longDiameter / 2 : longCover + d + longDiameter / 2;
            // Longitudinal bars run along the wall and are distributed across the base width.
            var longitudinal = WallBar(scene, p, edits, role, longDiameter, p.BaseLongitudinalSpacing, p.BaseCover, width, new[] { new V3(longCover + longDiameter / 2, longY, 0), new V3(p.Length - longCover - longDiameter / 2, longY, 0) }, "Straight", topLayer ? "T2" : "B2");
            if (longitudinal != null)
            {
                WizardBars.RequireFit(Lengths.BarLength(longitudinal) <= p.Length - 2 * longCover - longDiameter + 1e-6, longitudinal, role + ": bar exceeds wall end cover.");
                var stations = WallStations(longitudinal, width);
                WallSection(longitudinal, null, stations.Select(v => new V3(v, longY, 0)).ToList(), new(-36 * scale, labelY, 0));
                View(longitudinal, "Base plan", stations.Select(v => Path(new[] { new V3(longitudinal.Vertices.First().Point.X, planY + v, 0), new V3(longitudinal.Vertices.Last().Point.X, planY + v, 0) })).ToList(), null, new(p.Length + 3 * scale, planY + (topLayer ? width * .6 : width * .4), 0));
            }
        }
        // The clear gap between the top and bottom layers is measured between the inner faces of
        // the longitudinal bars. A suppressed layer counts at its cover line.
        double topLong = scene.Bars.Where(b => b.DetailRole == "Base-Top-Longitudinal").Select(b => b.Vertices[0].Point.Y - b.Diameter / 2).DefaultIfEmpty(p.BaseThickness - p.BaseCover).Min();
        double bottomLong = scene.Bars.Where(b => b.DetailRole == "Base-Bottom-Longitudinal").Select(b => b.Vertices[0].Point.Y + b.Diameter / 2).DefaultIfEmpty(p.BaseCover).Max();
        if (topLong - bottomLong < Math.Max(25, p.AggregateSize + 5))
            throw new ArgumentException("Base thickness cannot fit the top and bottom reinforcement layers with clear spacing.");
        if (p.ShearKey == "Yes")
        {
            // The key is centred under the stem, moved by KeyOffset, and must lie within the base
            // width.
            double keyX = p.Toe + p.StemThickness / 2 + p.KeyOffset - p.KeyWidth / 2;
            if (keyX < 0 || keyX + p.KeyWidth > width) throw new ArgumentException("The shear key must fit below the base.");
            Rect(scene, keyX, -p.KeyDepth, p.KeyWidth, p.KeyDepth);
            double keyD = dia("Key-U", p.KeyDiameter), keyCover = WizardBars.Edit(edits, "Key-U").Cover ?? p.BaseCover;
            // The U legs rise to just below the top base layers, and the bottom of the U sits at
            // cover above the key's underside.
            double bottom = -p.KeyDepth + keyCover + keyD / 2, keyTop = p.BaseThickness - p.BaseCover - topD - longD - keyD / 2;
            double left = keyX + keyCover + keyD / 2, right = keyX + p.KeyWidth - keyCover - keyD / 2;
            var key = WallBar(scene, p, edits, "Key-U", keyD, p.KeySpacing, p.BaseCover, p.Length, new[] { new V3(left, keyTop, 0), new V3(left, bottom, 0), new V3(right, bottom, 0), new V3(right, keyTop, 0) }, "U", "KEY");
            if (key != null)
            {
                WizardBars.RequireFit(!key.Vertices.Any(v => v.Point.X < left - 1e-6 || v.Point.X > right + 1e-6 || v.Point.Y < bottom - 1e-6 || v.Point.Y > keyTop + 1e-6), key, "Shear key reinforcement exceeds cover.");
                WallSection(key, new() { key.Vertices }, null, new(width + 2 * scale, -p.KeyDepth / 2, 0));
                View(key, "Base plan", WallStations(key, p.Length).Select(s => Path(new[] { new V3(s, planY + left, 0), new V3(s, planY + right, 0) })).ToList(), null, new(p.Length + 3 * scale, planY + keyX, 0));
            }
        }
        double keyDepth = p.ShearKey == "Yes" ? p.KeyDepth : 0;
        Dimension(scene, new(0, -keyDepth - 8 * scale, 0), new(width, -keyDepth - 8 * scale, 0), "BASE WIDTH " + width, scale);
        Dimension(scene, new(-5 * scale, p.BaseThickness, 0), new(-5 * scale, top, 0), "STEM HEIGHT " + p.StemHeight, scale);
        Note(scene, "PROJECT ANCHORAGE: REAR TOE " + p.RearAnchorage + " / FRONT EMBEDMENT " + p.FrontEmbedment, new(0, top + 8 * scale, 0));
        Note(scene, "DETAILING INPUTS ONLY: confirm earth/water loads, stability, bearing, concrete design and anchorage separately.", new(0, exposedY - 8 * scale, 0));
        foreach (var b in scene.Bars)
        {
            b.MemberKind = "retaining wall";
            b.Detailing.AggregateSize = p.AggregateSize;
            b.DetailingMetrics["COVER"] = b.Cover;
            // Clear spacing is the pitch less the bar diameter, never below zero.
            b.DetailingMetrics["CLEAR_SPACING"] = Math.Max(0, b.Spacing - b.Diameter);
        }
        WizardBars.ApplyStandard(scene, p.SchedulingStandard, p.BritishSteelNotation, p.BritishSteelSpecification);
        // Wall presentation runs before Finish, so the layout it applies is in place when the
        // scene is sealed.
        RetainingWallPresentation.Apply(scene, p);
        Finish(scene, p.DrawingScale);
        return scene;
    }

    private static void WallSection(Bar b, List<List<Vertex>> paths, List<V3> dots, V3 label) => View(b, "Section A-A", paths, dots, label);

    /// <summary>
    /// Bar positions along a distribution: Quantity stations Spacing apart, starting at the stored
    /// first station or at cover plus half a bar.
    /// </summary>
    private static List<double> WallStations(Bar b, double extent)
    {
        double first = b.DetailingMetrics.ContainsKey("DISTRIBUTION_FIRST") ? b.DetailingMetrics["DISTRIBUTION_FIRST"] : b.Cover + b.Diameter / 2;
        return Enumerable.Range(0, b.Quantity).Select(i => first + i * b.Spacing).ToList();
    }

    /// <summary>
    /// Throws through RequireFit when any vertex lies outside the base width or thickness inset by
    /// the bar's cover plus half its diameter.
    /// </summary>
    private static void WallCheckBase(Bar b, RetainingWallParameters p, double width) =>
        WizardBars.RequireFit(!b.Vertices.Any(v => v.Point.X < b.Cover + b.Diameter / 2 - 1e-6 || v.Point.X > width - b.Cover - b.Diameter / 2 + 1e-6 || v.Point.Y < b.Cover + b.Diameter / 2 - 1e-6 || v.Point.Y > p.BaseThickness - b.Cover - b.Diameter / 2 + 1e-6), b, b.DetailRole + ": reinforcement exceeds base cover.");

    /// <summary>
    /// Creates one wall bar set from its raw centreline points, or returns null when the role is
    /// suppressed. It rounds dimensions to the standard's step, distributes the set along extent
    /// and adds it to the scene.
    /// </summary>
    private static Bar WallBar(StairScene scene, RetainingWallParameters p, List<BarSetEdit> edits, string role, double diameter, double spacing, double cover, double extent, IEnumerable<V3> raw, string shape, string tag)
    {
        var edit = WizardBars.Edit(edits, role);
        if (edit.Suppressed) return null;
        // Wall distributions may be shortened by edits but never extended beyond their original
        // limits.
        WizardBars.RequireFit(edit.RangeStartExtension <= 1e-6 && edit.RangeEndExtension <= 1e-6, edit, "Edited wall distribution exceeds its original limits.");
        double d = WizardBars.Diameter(edit, diameter), c = edit.Cover ?? cover;
        var points = WizardBars.Corners(raw, edit);
        bool british = p.SchedulingStandard == "BS 8666:2020";
        double round = british ? 5 : 10;
        // Centreline bend radius. The British standard takes it from BeamLinks; otherwise it is 2d
        // for grade R or 3d for other grades, plus d/2, so a 16 mm non-R bar gets 56.
        double radius = british ? BeamLinks.Radius(d, p.SchedulingStandard) : (edit.Grade == "R" ? 2 : 3) * d + d / 2;
        // A radius edit is accepted only when it equals the coded radius.
        if (edit.Radius.HasValue && Math.Abs(edit.Radius.Value - radius) > 1e-6)
            throw new ArgumentException(role + ": coded bends use the scheduling standard radius.");
        var dims = new List<double>();
        if (shape == "Straight")
        {
            // A straight bar is cut down to a whole 10 mm, and its end point is pulled back to
            // match. 2873.4 becomes 2870.
            double length = Math.Floor((points[1] - points[0]).Length / 10 + 1e-8) * 10;
            points[1] = points[0] + (points[1] - points[0]).Unit() * length;
            dims.Add(length);
            radius = 0;
        }
        else
        {
            // Unit directions and lengths are taken from the points before rounding, while each
            // corrected point starts from the previous corrected one.
            var units = Enumerable.Range(0, points.Count - 1).Select(i => (points[i + 1] - points[i]).Unit()).ToList();
            var lengths = Enumerable.Range(0, points.Count - 1).Select(i => (points[i + 1] - points[i]).Length).ToList();
            for (int i = 0; i < points.Count - 1; i++)
            {
                // Scheduled dimensions are outside dimensions: a leg gains half a bar, and the
                // middle leg of a U gains a full bar because both its ends are outer faces.
                double allowance = i == 1 && shape == "U" ? d : d / 2;
                // With 16 mm bars and 10 mm rounding, a 1495 leg plus 8 rounds down to 1500, and
                // the corner point moves back to 1492.
                double dim = Math.Floor((lengths[i] + allowance) / round + 1e-8) * round;
                dims.Add(dim);
                points[i + 1] = points[i] + units[i] * (dim - allowance);
            }
        }
        double pitch = edit.Spacing ?? spacing;
        // The distribution runs over extent, with any extensions, less both covers and one
        // diameter. Extent 10000, cover 50 and 16 mm bars give 9884.
        double range = extent + edit.RangeStartExtension + edit.RangeEndExtension - 2 * c - d;
        if (pitch <= 0 || !Bar.Finite(pitch) || range <= 0) throw new ArgumentException(role + ": invalid distribution dimensions.");
        // At a 200 pitch the default count is ceil(49.42) + 1 = 51 bars.
        int count = edit.Quantity ?? Math.Max(2, (int)Math.Ceiling(range / pitch) + 1);
        if (pitch <= 0 || !Bar.Finite(pitch) || range <= 0 || count < 2 || count > 3000)
            throw new ArgumentException(role + ": invalid distribution; use at least two bars and a positive spacing.");
        // The actual pitch spreads the bars evenly from end to end; in the example 9884 / 50 =
        // 197.68.
        double actual = range / (count - 1);
        // The clear gap between bars must be at least max(25, d, aggregate + 5).
        if (actual - d < Math.Max(25, Math.Max(d, p.AggregateSize + 5)) - 1e-6) throw new ArgumentException(role + ": clear spacing is too small.");
        // Stem bars are placed at "NEAR", and base roles are "TOP" when the role contains "Top",
        // otherwise "BOTTOM".
        var bar = new Bar { Member = p.Member, DetailRole = role, Shape = shape, Standard = "SANS 282:2011", ShapeCode = shape == "Straight" ? "20" : shape == "L" ? "37" : "38", Diameter = d, Cover = c, Quantity = count, Spacing = actual, Location = role.StartsWith("Stem") ? "NEAR" : role.Contains("Top") ? "TOP" : "BOTTOM", PositionCode = tag, Origin = points[0], Dimensions = dims, Vertices = shape == "Straight" ? Path(points) : DogLegStair.Fillet(points, radius) };
        WizardBars.Finish(bar, edit, points, radius, pitch);
        // The first station is stored so WallStations can place the views from the same origin as
        // the distribution.
        bar.DetailingMetrics["DISTRIBUTION_FIRST"] = c + d / 2 - edit.RangeStartExtension;
        // The rounded segment dimensions are assigned again after Finish, so these are the values
        // the bar keeps.
        bar.Dimensions = dims;
        if (british && shape != "Straight")
        {
            // Under the British standard, L bars get shape code 11 and U bars 21, with the rounded
            // segment dimensions.
            bar.Detailing.BritishShapeCode = shape == "L" ? "11" : "21";
            bar.Detailing.BritishShapeDimensions = dims.ToList();
            bar.Detailing.FreeDimension = "";
        }
        scene.Bars.Add(bar);
        return bar;
    }
}
