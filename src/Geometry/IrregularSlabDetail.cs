/*
 * Builds a reinforcement scene for a slab with a polygon outline. It draws bottom and top plans
 * side by side plus two mid-span sections, and generates straight mesh bars for each family by
 * clipping every distribution station against the polygon. Adjacent stations whose clipped pieces
 * share piece index, start and cut length merge into one bar set, which a per-set edit keyed by
 * its role string can re-space. Optional perimeter U-bars are added per polygon edge, and then
 * each bar gets a combined distribution plan view and a sequential mark. Lambdas inside Build
 * append all geometry to one StairScene, which is then captured, sealed and passed to
 * presentation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObtaVio.Core;

namespace ObtaVio.Geometry
{
    public static class IrregularSlabDetail
    {
        /// <summary>
        /// One clipped piece at one distribution station: Index is the station number, Piece the
        /// position of the run in the clip result, A the run start and B the start plus the length
        /// rounded down to 10.
        /// </summary>
        sealed class Row
        {
            public int Index, Piece;
            public double Station, A, B;
        }

        /// <summary>
        /// Holds the two-point plan paths of one generated bar set, with the family and axis used
        /// later to pick section rows, and the Bar it produced.
        /// </summary>
        sealed class Set
        {
            public string Family;
            public int Axis;
            public Bar Bar;
            public List<List<V3>> Paths = new List<List<V3>>();
        }

        static List<Vertex> Path(IEnumerable<V3> points)
        {
            return points.Select(q => new Vertex(q, 0)).ToList();
        }

        /// <summary>
        /// Rounds a length down to a multiple of 10; the 1e-7 nudge keeps a clip result such as
        /// 1239.99999999 at 1240 instead of 1230.
        /// </summary>
        static double Cut(double length)
        {
            return Math.Floor((length + 1e-7) / 10.0) * 10.0;
        }

        /// <summary>
        /// Adds a named view to the bar unless it has neither paths nor dots; the leader sits at
        /// the middle vertex of the first path, or at the middle dot when there are no paths.
        /// </summary>
        static void View(Bar bar, string name, List<List<Vertex>> paths, List<V3> dots, V3 label)
        {
            if ((paths == null || paths.Count == 0) && (dots == null || dots.Count == 0)) return;
            bar.DetailViews.Add(new RebarDetailView
            {
                Name = name,
                Paths = paths ?? new List<List<Vertex>>(),
                Dots = dots ?? new List<V3>(),
                LeaderPoint = paths != null && paths.Count > 0
                    ? paths[0][paths[0].Count / 2].Point
                    : dots[dots.Count / 2],
                LabelPosition = label
            });
        }

        public static StairScene Build(SlabParameters input,
                                       IEnumerable<BarSetEdit> changes = null)
        {
            var edits = (changes ?? Enumerable.Empty<BarSetEdit>()).ToList();
            var polygon = SlabPolygon.Parse(input.Boundary);
            // p is a separate copy made by a JSON round trip, so overwriting its width and length
            // with the polygon's extents leaves the caller's parameters unchanged.
            var p = Json.Read<SlabParameters>(Json.Write(input));
            p.Width = polygon.Width; p.Length = polygon.Height;
            Func<string, BarSetEdit> edit = role => WizardBars.Edit(edits, role);
            // D returns the largest WizardBars.Diameter result among unsuppressed edits whose role
            // starts with the prefix, or the default when none match; edits giving 12 and 16 on
            // Bottom-X rows with default 10 yield 16.
            Func<string, double, double> D = (role, d) => edits.Where(e =>
                e.Role.StartsWith(role, StringComparison.Ordinal) && !e.Suppressed)
                .Select(e => WizardBars.Diameter(e, d)).DefaultIfEmpty(d).Max();
            // edgeD stays zero without edge bars; otherwise it is added to the cover of every mesh
            // distribution and clip below.
            double edgeD = p.EdgeBars == "Yes" ? D("Edge-", p.EdgeDiameter) : 0;
            double bx = D("Bottom-X", p.BottomXDiameter);
            double by = p.BottomArrangement == "TwoWay" ? D("Bottom-Y", p.BottomYDiameter) : 0;
            double tx = p.TopArrangement == "None" ? 0 : D("Top-X", p.TopXDiameter);
            double ty = p.TopArrangement == "None" ? 0 : D("Top-Y", p.TopYDiameter);
            // supportInput is a copy with an empty boundary that carries the largest diameters and
            // cover found among the edits, with SupportStrips mapped to FullMat, and it goes to
            // SlabDetail.Build before any polygon geometry is drawn.
            var supportInput = Json.Read<SlabParameters>(Json.Write(p));
            supportInput.Boundary = "";
            // The support copy's cover is the largest cover among unsuppressed edits, never below
            // the slab cover.
            supportInput.Cover = Math.Max(p.Cover, edits.Where(e => !e.Suppressed)
                .Select(e => e.Cover ?? p.Cover).DefaultIfEmpty(p.Cover).Max());
            supportInput.BottomXDiameter = bx;
            if (by > 0) supportInput.BottomYDiameter = by;
            if (tx > 0) supportInput.TopXDiameter = tx;
            if (ty > 0) supportInput.TopYDiameter = ty;
            if (edgeD > 0) supportInput.EdgeDiameter = edgeD;
            if (supportInput.TopArrangement == "SupportStrips")
                supportInput.TopArrangement = "FullMat";
            SlabDetail.Build(supportInput);

            var scene = new StairScene();
            var sets = new List<Set>();
            // The top plan starts one slab width plus a gap right of the bottom plan, and the
            // sections one more gap beyond it; with Width 5000 and ViewGap 1000, shift is 6000 and
            // sectionX 13000.
            double shift = p.Width + p.ViewGap, sectionX = 2 * shift + p.ViewGap;
            // Section B-B is drawn above section A-A, two thicknesses plus a gap higher, because
            // each section rectangle hangs one thickness below its baseline.
            double sectionBY = 2 * p.Thickness + p.ViewGap;
            Action<string, V3> cap = (text, at) => scene.Notes.Add(new StairNote { Text = text, Position = at });
            Action<double, double> outline = (x, y) => scene.Strokes.Add(new StairStroke {
                Closed = true, Points = Path(polygon.Points.Select(q => q + new V3(x, y, 0))) });
            Action<double, double, double, double> rect = (x, y, w, h) => scene.Strokes.Add(new StairStroke {
                Closed = true, Points = Path(new[] {
                    new V3(x, y, 0), new V3(x + w, y, 0), new V3(x + w, y + h, 0), new V3(x, y + h, 0) }) });
            outline(0, 0); outline(shift, 0);
            // Clipping along axis 0 at mid-length gives the intervals the polygon covers on that
            // line, one rectangle each, so a notched outline shows as separate blocks.
            foreach (var s in polygon.Clip(0, p.Length / 2, 0))
                rect(sectionX + s.Item1, -p.Thickness, s.Item2 - s.Item1, p.Thickness);
            foreach (var s in polygon.Clip(1, p.Width / 2, 0))
                rect(sectionX + s.Item1, sectionBY - p.Thickness, s.Item2 - s.Item1, p.Thickness);
            cap(p.Member + " / POLYGON SLAB / THICKNESS " + p.Thickness + " / COVER " + p.Cover,
                new V3(0, p.Length + 1050, 0));
            cap("BOTTOM REINFORCEMENT PLAN", new V3(0, p.Length + 650, 0));
            cap("TOP REINFORCEMENT PLAN", new V3(shift, p.Length + 650, 0));
            cap("SECTION A-A / MID Y", new V3(sectionX, 650, 0));
            cap("SECTION B-B / MID X", new V3(sectionX, sectionBY + 650, 0));
            // Both plans get the two cut lines, extended 100 beyond the outline, and their A and B
            // labels.
            foreach (double origin in new[] { 0, shift })
            {
                scene.Strokes.Add(new StairStroke { Layer = "SB-DIMENSIONS", Points = Path(new[] {
                    new V3(origin - 100, p.Length / 2, 0), new V3(origin + p.Width + 100, p.Length / 2, 0) }) });
                scene.Strokes.Add(new StairStroke { Layer = "SB-DIMENSIONS", Points = Path(new[] {
                    new V3(origin + p.Width / 2, -100, 0), new V3(origin + p.Width / 2, p.Length + 100, 0) }) });
                cap("A", new V3(origin - 220, p.Length / 2, 0));
                cap("A", new V3(origin + p.Width + 140, p.Length / 2, 0));
                cap("B", new V3(origin + p.Width / 2, p.Length + 180, 0));
                cap("B", new V3(origin + p.Width / 2, -220, 0));
            }

            // runs clips the polygon at a station with a clear inset; for support strips each run
            // longer than two support widths is replaced by its two end pieces. With SupportWidth
            // 1200, a run 0..5000 becomes 0..1200 and 3800..5000, while a 2000-long run stays
            // whole. Splitting changes the piece count that the Piece index depends on.
            Func<int, double, double, bool, List<Tuple<double, double>>> runs =
                (axis, station, clear, strips) =>
            {
                var raw = polygon.Clip(axis, station, clear);
                if (!strips) return raw;
                var output = new List<Tuple<double, double>>();
                foreach (var part in raw)
                {
                    if (part.Item2 - part.Item1 <= 2 * p.SupportWidth) output.Add(part);
                    else
                    {
                        output.Add(Tuple.Create(part.Item1, part.Item1 + p.SupportWidth));
                        output.Add(Tuple.Create(part.Item2 - p.SupportWidth, part.Item2));
                    }
                }
                return output;
            };

            // reinforce lays one family of straight bars (axis 0 runs along x with stations spread
            // along y), splits them into sets of equal cut length, applies per-set edits and adds
            // each set's bar and views to the scene; it throws rather than produce an empty
            // family.
            Action<string, bool, int, double, double> reinforce = (family, top, axis,
                                                                  defaultD,
                                                                  defaultSpacing) =>
            {
                var setting = edit(family);
                if (setting.Suppressed) return;
                double d = WizardBars.Diameter(setting, defaultD);
                double cover = setting.Cover ?? p.Cover;
                // crossLength is the extent over which stations are distributed: the slab length
                // for x bars, the width for y bars.
                double crossLength = axis == 0 ? p.Length : p.Width;
                var dist = WizardBars.DistributeCover(
                    setting, crossLength, cover + edgeD, d, defaultSpacing);
                if (dist.Count > 3000) throw new ArgumentException(
                    "The polygon mesh exceeds 3000 stations per direction; increase spacing.");

                // Support strips apply only to top families.
                bool strips = top && p.TopArrangement == "SupportStrips";
                var paths = new List<List<Row>>();
                var groups = new Dictionary<string, List<Row>>();
                for (int i = 0; i < dist.Count; i++)
                {
                    double station = dist.FirstOffset + i * dist.ActualSpacing;
                    // Clearance at each station is cover plus edgeD plus half the bar diameter.
                    var parts = runs(axis, station, cover + edgeD + d / 2, strips);
                    for (int k = 0; k < parts.Count; k++)
                    {
                        // Runs shorter than 10 after rounding down give no bar, and B keeps the
                        // rounded end so every piece in a set shares one length.
                        double cut = Cut(parts[k].Item2 - parts[k].Item1);
                        if (cut < 10) continue;
                        var row = new Row { Index = i, Piece = k, Station = station,
                            A = parts[k].Item1, B = parts[k].Item1 + cut };
                        // The key joins piece index, start rounded to 6 decimals and cut length as
                        // invariant round-trip text, so rows merge only when all three agree.
                        string key = k + ":" + Math.Round(row.A, 6).ToString("R", CultureInfo.InvariantCulture)
                            + ":" + cut.ToString("R", CultureInfo.InvariantCulture);
                        List<Row> current;
                        // A row joins its key's group only if that group's last row is the
                        // preceding station; otherwise a new group starts and groups[key] moves to
                        // it. Stations 3, 4 and 5 with one key form one set, and a recurrence at
                        // station 8 starts another.
                        if (!groups.TryGetValue(key, out current) ||
                            current.Last().Index != i - 1)
                        {
                            current = new List<Row>();
                            groups[key] = current;
                            paths.Add(current);
                        }
                        current.Add(row);
                    }
                }
                if (paths.Count == 0) throw new ArgumentException(
                    family + ": no reinforcement fits inside this boundary at the selected spacing and cover.");
                foreach (var group in paths)
                {
                    // The role names the set by its first station and piece; station 7, piece 1 of
                    // Bottom-X gives Bottom-X-Row0007-Part01. Edits match by this exact string, so
                    // it shifts whenever spacing or outline changes move the grouping.
                    string role = family + "-Row" + group[0].Index.ToString("D4") + "-Part" + group[0].Piece.ToString("D2");
                    var row = edits.FirstOrDefault(v => v.Role == role);
                    // Without a matching edit the family setting is cloned with quantity cleared
                    // and range extensions zeroed, so the clone carries no per-set count or range.
                    if (row == null)
                    {
                        row = Json.Read<BarSetEdit>(Json.Write(setting));
                        row.Role = role; row.Quantity = null;
                        row.RangeStartExtension = row.RangeEndExtension = 0;
                    }
                    if (row.Suppressed) continue;
                    double realD = WizardBars.Diameter(row, defaultD);
                    double realCover = row.Cover ?? p.Cover;
                    if (!Bar.Finite(realCover) || realCover < 0) throw new ArgumentException(
                        "Cover must be finite and nonnegative.");
                    // clear uses this set's own cover and diameter, which can differ from the
                    // family values the grouping was made with.
                    double clear = realCover + edgeD + realD / 2;
                    var stations = group.Select(r => r.Station).ToList();
                    // Redistribution runs only for a set with its own edit that changes quantity,
                    // spacing, range, diameter or cover against the family; otherwise the grouped
                    // stations are kept as generated.
                    if (edits.Any(v => v.Role == role) && (row.Quantity != null || row.Spacing != null ||
                        row.RangeStartExtension != 0 || row.RangeEndExtension != 0 ||
                        Math.Abs(realD - d) > 1e-7 || Math.Abs(realCover - cover) > 1e-7))
                    {
                        // The range is the first and last stations widened by the extensions and
                        // held inside the clear limits of the cross length; crossing or non-finite
                        // limits throw.
                        double lo = Math.Max(clear, stations.First() - row.RangeStartExtension);
                        double hi = Math.Min(crossLength - clear, stations.Last() + row.RangeEndExtension);
                        if (hi < lo || !Bar.Finite(lo) || !Bar.Finite(hi)) throw new ArgumentException(
                            "The polygon distribution limits cannot cross.");
                        if (stations.Count == 1 && (row.Quantity ?? 1) > 1) throw new ArgumentException(
                            "This varying-length set contains one bar. Change slab spacing to generate additional clipped bars.");
                        // FitCover receives the range widened by clear at both ends, and its
                        // offsets are shifted back by lo - clear, so the new stations lie on the
                        // same cross axis as the originals.
                        var count = Distribution.FitCover(hi - lo + 2 * clear, realCover + edgeD,
                            realD, row.Spacing ?? defaultSpacing, row.Quantity.HasValue,
                            row.Quantity ?? 0);
                        if (count.Count > 3000) throw new ArgumentException(
                            "Too many bars in the edited polygon distribution.");
                        stations = Enumerable.Range(0, count.Count)
                            .Select(i => lo - clear + count.FirstOffset + i * count.ActualSpacing).ToList();
                    }

                    var set = new Set { Axis = axis, Family = family };
                    double previous = -1;
                    foreach (double station in stations)
                    {
                        // Each station is re-clipped with this set's clearance and the set's piece
                        // index reused; if the outline at a moved station yields fewer runs, the
                        // edit is rejected.
                        var local = runs(axis, station, clear, strips);
                        int k = group[0].Piece;
                        if (k >= local.Count) throw new ArgumentException(
                            role + ": the edited distribution crosses a slab notch; reduce its range.");
                        // The run is rounded down from its start, then WizardBars.Corners applies
                        // the set's edit to the one-dimensional segment; only its X values are
                        // mapped back onto the station line.
                        double a = local[k].Item1, b = a + Cut(local[k].Item2 - a);
                        var raw = WizardBars.Corners(new[] { new V3(a, 0, 0), new V3(b, 0, 0) }, row);
                        // Axis 0 bars run along x at y = station; axis 1 bars run along y at x =
                        // station.
                        V3 x = axis == 0 ? new V3(raw[0].X, station, 0) : new V3(station, raw[0].X, 0);
                        V3 y = axis == 0 ? new V3(raw[1].X, station, 0) : new V3(station, raw[1].X, 0);
                        WizardBars.RequireFit(polygon.ContainsSegment(x, y, clear),
                            row, role + ": edited bar exceeds the slab boundary or cover.");
                        double length = (y - x).Length;
                        // All bars of a set must share one length within 1e-5; previous ends as
                        // that length and becomes the single shape dimension.
                        if (previous >= 0 && Math.Abs(previous - length) > 1e-5)
                            throw new ArgumentException(role + ": this edit creates different cut lengths; change slab spacing instead.");
                        previous = length;
                        set.Paths.Add(new List<V3> { x, y });
                    }
                    // Levels are measured down from the top face at zero, and Y bars sit one X-bar
                    // diameter further inside than X bars on the same face: with thickness 200,
                    // clear 31 and bx 12, bottom Y bars lie at -200 + 31 + 12 = -157.
                    double level = top ? -(clear + (axis == 1 ? tx : 0)) :
                        -p.Thickness + clear + (axis == 1 ? bx : 0);
                    var start = set.Paths[0][0]; var end = set.Paths[0][1];
                    // Spacing is the mean gap over the set, so stations 100, 300 and 500 give 200;
                    // a single bar gets zero.
                    double spacing = stations.Count > 1 ? (stations.Last() - stations.First()) / (stations.Count - 1) : 0;
                    // Origin and axes come from the first path; AxisY is the plan perpendicular to
                    // the bar direction.
                    var bar = new Bar {
                        Member = p.Member, Mark = "1", DetailRole = role,
                        Diameter = realD, Quantity = set.Paths.Count, Spacing = spacing,
                        Cover = realCover,
                        Location = top ? "TOP" : "BOTTOM",
                        PositionCode = (top ? "T" : "B") + (axis + 1),
                        Layer = top ? "SB-REBAR-TOP" : "SB-REBAR-BOTTOM",
                        Shape = "Straight", Standard = "SANS 282:2011", ShapeCode = "20",
                        Dimensions = new List<double> { previous }, Origin = start,
                        AxisX = (end - start).Unit(), AxisY = V3.Cross(new V3(0, 0, 1), (end - start).Unit()),
                        Vertices = Path(new[] { start, end })
                    };
                    WizardBars.Finish(bar, row, new[] { start, end }, 0, defaultSpacing);
                    set.Bar = bar;
                    scene.Bars.Add(bar); sets.Add(set);

                    // The top plan is drawn shifted beside the bottom plan.
                    Func<List<V3>, List<Vertex>> pathOffset = (List<V3> path) =>
                        Path(path.Select(q => q + new V3(top ? shift : 0, 0, 0)));
                    List<List<Vertex>> planPaths = set.Paths.Select(pathOffset).ToList();
                    // Plan labels step down 180 per bar through six positions, cycling with the
                    // scene's bar count.
                    View(bar, top ? "Top plan" : "Bottom plan", planPaths, null,
                        new V3(top ? shift : 0, -450 - (scene.Bars.Count % 6) * 180, 0));
                    // X bars appear as dots in section B-B at mid-width, and y bars in section A-A
                    // at mid-length; only paths spanning the cut within 1e-6 are dotted, placed at
                    // their station coordinate.
                    double crossing = axis == 0 ? p.Width / 2 : p.Length / 2;
                    double sy = axis == 0 ? sectionBY : 0;
                    List<V3> dots = set.Paths.Where(path => (axis == 0 ? path[0].X : path[0].Y) <= crossing + 1e-6
                        && (axis == 0 ? path[1].X : path[1].Y) >= crossing - 1e-6).Select(path =>
                        new V3(sectionX + (axis == 0 ? path[0].Y : path[0].X), sy + level, 0)).ToList();
                    View(bar, axis == 0 ? "Section B-B" : "Section A-A", null, dots,
                        new V3(sectionX + (axis == 0 ? p.Length : p.Width) + 200, sy + level + (top ? 350 : -350), 0));
                }
            };

            reinforce("Bottom-X", false, 0, p.BottomXDiameter, p.BottomXSpacing);
            if (p.BottomArrangement == "TwoWay")
                reinforce("Bottom-Y", false, 1, p.BottomYDiameter, p.BottomYSpacing);
            if (p.TopArrangement != "None")
            {
                reinforce("Top-X", true, 0, p.TopXDiameter, p.TopXSpacing);
                reinforce("Top-Y", true, 1, p.TopYDiameter, p.TopYSpacing);
            }
            // Each family shows the mesh row nearest the section cut as
            // longitudinal steel, clipped to the slab outline at that cut.
            foreach (var group in sets.GroupBy(s => s.Family))
            {
                // Each family is created with a single axis, so the first set's axis stands for
                // the group.
                int prior = group.First().Axis;
                double cut = prior == 0 ? p.Length / 2 : p.Width / 2;
                var candidates = group.SelectMany(s => s.Paths.Select(path => new { Set = s, Path = path, Station = prior == 0 ? path[0].Y : path[0].X }))
                    .ToList();
                // The representative is the station nearest the cut, and every path on it, which
                // may be several pieces from several sets, is drawn as a line in the matching
                // section.
                double representative = candidates.OrderBy(v => Math.Abs(v.Station - cut)).First().Station;
                foreach (var cachedLine in candidates.Where(v => Math.Abs(v.Station - representative) < 1e-6))
                {
                    var bar = cachedLine.Set.Bar;
                    // Clearance and level are recomputed from the bar's own cover and diameter
                    // with the same formula as inside reinforce.
                    double inset = bar.Cover + edgeD + (bar.Diameter / 2);
                    double level = bar.Location == "TOP" ? -(inset + (prior == 1 ? tx : 0)) :
                        -p.Thickness + inset + (prior == 1 ? bx : 0);
                    double sy = prior == 0 ? 0 : sectionBY;
                    var sectionPaths = new List<List<Vertex>>();
                    // Each outline span at the cut is intersected with the bar's extent along its
                    // row, and overlaps of 1e-5 or less are dropped, so a bar crossing a notch
                    // draws as separate lines.
                    foreach (var span in polygon.Clip(prior, cut, inset))
                    {
                        double lo = Math.Max(span.Item1, prior == 0 ? cachedLine.Path[0].X : cachedLine.Path[0].Y);
                        double hi = Math.Min(span.Item2, prior == 0 ? cachedLine.Path[1].X : cachedLine.Path[1].Y);
                        if (hi > lo + 1e-5)
                            sectionPaths.Add(Path(new[] {
                                new V3(sectionX + lo, sy + level, 0), new V3(sectionX + hi, sy + level, 0) }));
                    }
                    View(bar, prior == 0 ? "Section A-A" : "Section B-B", sectionPaths, null,
                        new V3(sectionX, sy + level + (bar.Location == "TOP" ? 350 : -350), 0));
                }
            }
            if (p.EdgeBars == "Yes")
            {
                // One U-bar set per polygon edge, from vertex e to the next, with the last edge
                // closing back to vertex 0; roles count edges from zero.
                for (int e = 0; e < polygon.Points.Count; e++)
                {
                    var a = polygon.Points[e]; var b = polygon.Points[(e + 1) % polygon.Points.Count];
                    // outward is the edge direction turned a quarter turn counter-clockwise; bar
                    // legs start cover + d/2 from the edge along it.
                    var unit = (b - a).Unit(); var outward = new V3(-unit.Y, unit.X, 0);
                    string role = "Edge-Polygon-" + e;
                    var setting = edit(role);
                    if (setting.Suppressed) continue;
                    double d = WizardBars.Diameter(setting, p.EdgeDiameter);
                    double cover = setting.Cover ?? p.Cover; double radius = setting.Radius ?? p.EdgeRadius;
                    // Each edge's section shape is drawn below the sections, 1000 further right
                    // per edge.
                    V3 o = new V3(sectionX + e * 1000, -p.Thickness - 1800, 0);
                    // height is the centre distance between the legs: thickness 250, cover 25 and
                    // d 12 give 188.
                    double height = p.Thickness - 2 * cover - d;
                    var raw = WizardBars.Corners(new[] { new V3(p.EdgeLeg, height, 0),
                        new V3(0, height, 0), new V3(0, 0, 0), new V3(p.EdgeLeg, 0, 0) }, setting);
                    // cut is the plan reach of the edited U shape and the length of each plan
                    // line.
                    double cut = raw.Max(q => q.X) - raw.Min(q => q.X);
                    var rows = WizardBars.DistributeCover(setting, (b - a).Length,
                        cover, d, p.EdgeSpacing);
                    if (rows.Count > 3000) throw new ArgumentException(
                        "Too many perimeter bars; increase edge spacing.");
                    var paths = new List<List<Vertex>>();
                    for (int i = 0; i < rows.Count; i++)
                    {
                        // Positions run along the edge from a; a leg that would leave the polygon
                        // or its cover is skipped, and only an edge where none fit throws.
                        V3 s = a + unit * (rows.FirstOffset + i * rows.ActualSpacing) + outward * (cover + d / 2);
                        V3 t = s + outward * cut;
                        if (polygon.ContainsSegment(s, t, cover + d / 2))
                            paths.Add(Path(new[] { s, t }));
                    }
                    if (paths.Count == 0) throw new ArgumentException(
                        "Perimeter U-bars do not fit edge " + (e + 1) + "; reduce their leg length or cover.");
                    // The section shape is filleted at the radius and moved to o, while Finish
                    // receives the unfilleted corners moved the same way.
                    var path = DogLegStair.Fillet(raw, radius).Select(v => new Vertex(v.Point + o, v.Bulge)).ToList();
                    var bar = new Bar {
                        Member = p.Member, Mark = "1", DetailRole = role,
                        Diameter = d, Cover = cover, Quantity = paths.Count,
                        Spacing = rows.ActualSpacing, Shape = "Custom", PositionCode = "EDGE",
                        Origin = path[0].Point,
                        Vertices = path.Select(v => new Vertex(v.Point, v.Bulge)).ToList()
                    };
                    WizardBars.Finish(bar, setting, raw.Select(q => q + o), radius, p.EdgeSpacing);
                    scene.Bars.Add(bar);
                    View(bar, "Edge section", new List<List<Vertex>> { path },
                        null, o + new V3(0, -250, 0));
                    // The perimeter set appears in both plans, the top copy shifted by shift, with
                    // labels stepping down 180 per edge.
                    View(bar, "Bottom plan", paths, null, new V3(0, -1500 - e * 180, 0));
                    View(bar, "Top plan", paths.Select(plan => plan.Select(v =>
                        new Vertex(v.Point + new V3(shift, 0, 0), v.Bulge)).ToList()).ToList(), null,
                        new V3(shift, -1500 - e * 180, 0));
                }
            }
            if (scene.Bars.Count > 5000) throw new ArgumentException(
                "This polygon needs more than 5000 bar sets; increase spacing or simplify the boundary.");

            // The combined distribution plan sits below the plans by the slab length, one gap and
            // 3000 more, on its own outline copy.
            V3 offset = new V3(0, -p.Length - p.ViewGap - 3000, 0);
            outline(offset.X, offset.Y);
            int j = 0;
            foreach (Bar bar in scene.Bars)
            {
                // The plan view is chosen by Location, so any bar not marked TOP uses its
                // bottom-plan paths.
                RebarDetailView view = bar.DetailViews
                    .First(v => v.Name == (bar.Location == "TOP" ? "Top plan" : "Bottom plan"));
                bool top = view.Name == "Top plan";
                List<Vertex> path = view.Paths[view.Paths.Count / 2];
                // move undoes the top-plan shift and applies the offset, so top and bottom bars
                // share one outline copy; the leader is the midpoint of the middle path.
                Func<V3, V3> move = q => q - new V3(top ? shift : 0, 0, 0) + offset;
                V3 leaderPoint = move((path[0].Point + path.Last().Point) * .5);
                // The leader/callout belongs on the material face. A separate
                // range and distribution dimension provides the plan spacing.
                var distributionView = new RebarDetailView
                {
                    Name = "Reinforcement detail plan",
                    IsDistributionPlan = true,
                    Paths = new List<List<Vertex>> { path.Select(v => new Vertex(move(v.Point), v.Bulge)).ToList() },
                    LeaderPoint = leaderPoint,
                    LabelPosition = new V3(j % 2 == 0 ? -1400 : p.Width + 300,
                        offset.Y + p.Length - (j / 2) * 220, 0)
                };
                // The range line joins the midpoints of the first and last paths, with 45-unit
                // ticks at both ends perpendicular to it; a single bar gives zero length and no
                // range.
                V3 left = move((view.Paths[0][0].Point + view.Paths[0].Last().Point) * .5);
                V3 right = move((view.Paths[view.Paths.Count - 1][0].Point
                    + view.Paths[view.Paths.Count - 1].Last().Point) * .5);
                if ((right - left).Length > 1e-6)
                {
                    distributionView.RangePaths.Add(Path(new[] { left, right }));
                    V3 unit = (right - left).Unit(); V3 normal = new V3(-unit.Y, unit.X, 0) * 45;
                    distributionView.RangePaths.Add(Path(new[] { left - normal, left + normal }));
                    distributionView.RangePaths.Add(Path(new[] { right - normal, right + normal }));
                }
                // Labels alternate left at -1400 and right at width + 300, dropping 220 per pair:
                // j 0 goes left at the top, j 1 right, j 2 left 220 lower.
                bar.DetailViews.Add(distributionView);
                // Marks become 1, 2, 3 and so on in scene order, replacing the mark "1" set when
                // each bar was created.
                bar.Mark = (++j).ToString();
            }
            cap("IRREGULAR SLAB REINFORCEMENT DETAILS - PLAN", offset + new V3(0, -650, 0));
            cap("Section longitudinal steel represents the nearest mesh row.",
                new V3(sectionX, sectionBY + p.Thickness + 1000, 0));
            // Capture, Seal and SlabPresentation.Apply run in this order on the finished scene,
            // and Apply's result is returned.
            DetailingGeometry.Capture(scene, "slab", 0, p.Thickness);
            WizardBars.Seal(scene);
            return SlabPresentation.Apply(scene, p);
        }
    }
}
