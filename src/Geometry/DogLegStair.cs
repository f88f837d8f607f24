/*
 * Builds the reinforcement detail for a dog-leg stair as a scene of concrete strokes, notes and
 * bar sets, placed across two plans and three sections. Build validates the parameters and
 * computes the view origins. It then runs the flight, landing and optional edge builders. Each
 * builder creates its bars through a shared add helper, draws them in section and plan, and bumps
 * a shared label counter so labels stack. Bent bars get tangent arcs from Fillet. Per-role edits
 * can change diameter, cover, radius and suppression. Suppressed sets are built and checked, then
 * removed before the standard is applied and the scene is sealed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;

namespace ObtaVio.Geometry;

public static class DogLegStair
{
    /// <summary>
    /// Rounds each interior corner with a tangent arc of the given centreline radius. The setback
    /// is radius * tan(angle/2) and the arc's bulge tan(angle/4), so a 90 degree corner at radius
    /// 40 starts its arc 40 before the corner with bulge tan(pi/8).
    /// </summary>
    public static List<Vertex> Fillet(List<V3> corners, double radius)
    {
        // A radius of zero or less leaves every corner sharp, with zero bulge.
        if (radius <= 0) return corners.Select(q => new Vertex(q, 0)).ToList();
        // The two end points keep setback 0, so the first and last legs only need room for one
        // arc.
        var setback = new double[corners.Count];
        // Angle is the deflection between the legs, so a 60 degree turn at radius 40 sets back
        // 40·tan 30° ≈ 23.1 on each side.
        for (int i = 1; i < corners.Count - 1; i++) setback[i] = radius * Math.Tan(Angle(corners, i) / 2);
        // Each leg must hold the setbacks of both its ends, or the arcs would overlap.
        for (int i = 0; i < corners.Count - 1; i++)
            if ((corners[i + 1] - corners[i]).Length < setback[i] + setback[i + 1] - 1e-6) throw new ArgumentException("The bar legs are too short for the bend radius.");
        var vertices = new List<Vertex> { new Vertex(corners[0], 0) };
        for (int i = 1; i < corners.Count - 1; i++)
        {
            // A corner with no deflection has zero setback and stays a plain vertex.
            if (setback[i] < 1e-9) { vertices.Add(new Vertex(corners[i], 0)); continue; }
            var inU = (corners[i] - corners[i - 1]).Unit(); var outU = (corners[i + 1] - corners[i]).Unit();
            // The bulge sits on the arc's start point, and its sign follows the Z of the legs'
            // cross product: a counter-clockwise turn gives a positive bulge.
            vertices.Add(new Vertex(corners[i] - inU * setback[i], Math.Sign(V3.Cross(inU, outU).Z) * Math.Tan(Angle(corners, i) / 4)));
            vertices.Add(new Vertex(corners[i] + outU * setback[i], 0));
        }
        vertices.Add(new Vertex(corners.Last(), 0));
        return vertices;
    }

    /// <summary>
    /// The dog-leg stair detail. The lower flight rises along +X from the bottom landing to the
    /// half landing; the upper flight returns along -X beside it, past the well, to the top
    /// landing. Views: bottom and top plans, sections A-A (lower flight) and B-B (upper flight),
    /// both drawn rising to the right, and the half-landing section C-C across the stair.
    /// Roles are Lower-/Upper- flight sets (Bottom, Top or SupportStart/SupportEnd, and their
    /// DistributionBottom/DistributionTop...), BottomLanding-/HalfLanding-/TopLanding- X and Y
    /// meshes, and Edge-... free-edge U-bars.
    /// </summary>
    public static StairScene Build(DogLegStairParameters p, List<BarSetEdit> edits = null)
    {
        // A null edit list is treated as no edits.
        edits ??= new List<BarSetEdit>();
        if (string.IsNullOrWhiteSpace(p.Member)) throw new ArgumentException("Enter the stair member name.");
        // Every double property of the parameters is checked by reflection, so a new length
        // property is validated without further code.
        foreach (var v in typeof(DogLegStairParameters).GetProperties().Where(v => v.PropertyType == typeof(double)))
        {
            // Every length must be finite and positive; the well gap and cover may be zero.
            var n = (double)v.GetValue(p); if (!Bar.Finite(n) || n < 0 || n == 0 && v.Name != "WellGap" && v.Name != "Cover") throw new ArgumentException(v.Name + " must be positive and finite.");
        }
        if (p.SchedulingStandard != "SANS 282:2011" && p.SchedulingStandard != "BS 8666:2020") throw new ArgumentException("Select the drawing scheduling standard.");
        if (p.TopArrangement != "Continuous" && p.TopArrangement != "SupportZones") throw new ArgumentException("Choose Continuous or SupportZones top reinforcement.");
        if (p.EdgeBars != "Yes" && p.EdgeBars != "No") throw new ArgumentException("Choose whether to include free-edge U-bars.");
        // Two risers is the minimum, so each flight has at least one going of run.
        if (p.LowerRisers < 2 || p.UpperRisers < 2) throw new ArgumentException("Each flight needs at least two risers.");
        if (p.HalfLandingLevel >= p.TotalRise) throw new ArgumentException("The half landing must lie below the top landing.");
        // The views are placed ViewGap apart, so a gap under 500 is rejected.
        if (p.ViewGap < 500) throw new ArgumentException("Use at least 500 mm separation between views.");
        Func<string, BarSetEdit> edit = role => WizardBars.Edit(edits, role);
        Func<string, double, double> diameter = (role, d) => WizardBars.Diameter(edit(role), d);
        // The stair is two flight widths plus the well wide; flights of 1200 with a 100 well give
        // 2500.
        double t = p.LandingThickness, w = p.FlightWidth, g = p.Going, h = p.HalfLandingLevel, width = 2 * w + p.WellGap;
        // A run covers risers - 1 goings, because the last riser lands on the landing; 9 risers at
        // 250 give 2000.
        double lowerRun = (p.LowerRisers - 1) * g, upperRun = (p.UpperRisers - 1) * g;
        string[] landings = { "BottomLanding", "HalfLanding", "TopLanding" };
        // Landing mesh depth uses the largest X and Y diameter over all three landings, so one
        // pair of values sets the mesh levels everywhere.
        double landingX = landings.Max(l => diameter(l + "-X", p.LandingMainDiameter)), landingY = landings.Max(l => diameter(l + "-Y", p.LandingSecondaryDiameter));
        // With cover 25, a 12 X bar, a 10 Y bar and 12 flight bars, the landing must be thicker
        // than 84.
        if (t <= 2 * p.Cover + landingX + landingY + Math.Max(p.MainDiameter, p.TopDiameter)) throw new ArgumentException("Landing thickness does not clear cover, the landing mesh and the flight bars.");
        if (p.Waist <= 2 * p.Cover + 2 * Math.Max(p.MainDiameter, p.TopDiameter) + 2 * p.DistributionDiameter) throw new ArgumentException("Waist does not clear cover and the flight reinforcement layers.");

        // Plan X runs along the lower flight from its first riser; plan Y across, lower flight first.
        double xMin = Math.Min(-p.BottomLanding, lowerRun - upperRun - p.TopLanding), xMax = lowerRun + p.HalfLanding, planWidth = xMax - xMin;
        // The bottom plan is shifted by -xMin so its leftmost edge lands on the origin; the top
        // plan follows one plan width plus ViewGap to the right.
        var bottomPlan = new V3(-xMin, 0); var topPlan = new V3(-xMin + planWidth + p.ViewGap, 0);
        // The sections sit below the plans by ViewGap plus the full rise and a landing thickness,
        // so even the top landing stays clear of the plans.
        double sectionY = -p.ViewGap - p.TotalRise - t, sectionAWidth = p.BottomLanding + lowerRun + p.HalfLanding;
        // Each section origin is its flight's first riser, with its landings to either side, and
        // each section is ViewGap from the previous one.
        var sectionA = new V3(p.BottomLanding, sectionY); var sectionB = new V3(sectionAWidth + p.ViewGap + p.HalfLanding, sectionY);
        var sectionC = new V3(sectionAWidth + p.ViewGap + p.HalfLanding + upperRun + p.TopLanding + p.ViewGap, sectionY);
        var scene = new StairScene();
        // Strokes carry unbulged vertices only.
        Action<List<V3>, bool, string> stroke = (points, closed, layer) => scene.Strokes.Add(new StairStroke { Closed = closed, Layer = layer, Points = points.Select(q => new Vertex(q, 0)).ToList() });
        Action<string, V3> note = (text, at) => scene.Notes.Add(new StairNote { Text = text, Position = at });
        // rect lists its four corners counter-clockwise from (x0, y0).
        Func<double, double, double, double, List<V3>> rect = (x0, y0, x1, y1) => new List<V3> { new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1) };
        // Both plans get the same concrete outline, cut lines and cut labels; only the bars differ
        // between them.
        foreach (var plan in new[] { bottomPlan, topPlan })
        {
            stroke(rect(-p.BottomLanding, 0, 0, w).Select(q => q + plan).ToList(), true, "SB-CONCRETE");
            stroke(rect(0, 0, lowerRun, w).Select(q => q + plan).ToList(), true, "SB-CONCRETE");
            // The half landing spans the full stair width beyond the lower flight.
            stroke(rect(lowerRun, 0, xMax, width).Select(q => q + plan).ToList(), true, "SB-CONCRETE");
            stroke(rect(lowerRun - upperRun, w + p.WellGap, lowerRun, width).Select(q => q + plan).ToList(), true, "SB-CONCRETE");
            stroke(rect(lowerRun - upperRun - p.TopLanding, w + p.WellGap, lowerRun - upperRun, width).Select(q => q + plan).ToList(), true, "SB-CONCRETE");
            // Only the inner nosings are drawn; the first and last ones are edges of the flight
            // and landing rectangles.
            for (int i = 1; i < p.LowerRisers - 1; i++) stroke(new List<V3> { new(i * g, 0), new(i * g, w) }.Select(q => q + plan).ToList(), false, "SB-CONCRETE");
            for (int i = 1; i < p.UpperRisers - 1; i++) stroke(new List<V3> { new(lowerRun - i * g, w + p.WellGap), new(lowerRun - i * g, width) }.Select(q => q + plan).ToList(), false, "SB-CONCRETE");
            // Cut lines: A-A along the lower flight, B-B along the upper flight, C-C across the half landing.
            stroke(new List<V3> { new(-p.BottomLanding - 150, w / 2), new(xMax + 150, w / 2) }.Select(q => q + plan).ToList(), false, "SB-DIMENSIONS");
            stroke(new List<V3> { new(lowerRun - upperRun - p.TopLanding - 150, w + p.WellGap + w / 2), new(xMax + 150, w + p.WellGap + w / 2) }.Select(q => q + plan).ToList(), false, "SB-DIMENSIONS");
            // C-C crosses the half landing at its middle, extending 150 beyond both sides.
            stroke(new List<V3> { new(lowerRun + p.HalfLanding / 2, -150), new(lowerRun + p.HalfLanding / 2, width + 150) }.Select(q => q + plan).ToList(), false, "SB-DIMENSIONS");
            note("A", plan + new V3(xMax + 250, w / 2)); note("B", plan + new V3(xMax + 250, w + p.WellGap + w / 2)); note("C", plan + new V3(lowerRun + p.HalfLanding / 2, width + 250));
        }
        note("BOTTOM REINFORCEMENT PLAN", bottomPlan + new V3(xMin, width + 650)); note("TOP REINFORCEMENT PLAN", topPlan + new V3(xMin, width + 650));
        note("SECTION A-A / LOWER FLIGHT", sectionA + new V3(-p.BottomLanding, p.HalfLandingLevel + 650)); note("SECTION B-B / UPPER FLIGHT", sectionB + new V3(-p.HalfLanding, p.TotalRise + 650));
        note("SECTION C-C / HALF LANDING", sectionC + new V3(0, h + 650));
        note($"{p.Member} / RISE {p.TotalRise} / HALF LANDING {p.HalfLandingLevel} / WAIST {p.Waist} / COVER {p.Cover}", bottomPlan + new V3(xMin, width + 1050));
        // C-C shows the half landing slab across the full width, from h - t up to h.
        stroke(rect(0, h - t, width, h).Select(q => q + sectionC).ToList(), true, "SB-CONCRETE");

        // Each label placement takes labels++ and moves 150 further out, so labels in one view do
        // not sit on top of each other.
        int labels = 0;
        // A straight bar from its fabrication points, a bent one filleted at the radius.
        Func<string, BarSetEdit, double, Distribution, string, List<V3>, double, Bar> add = (role, e, d, stations, position, control, radius) =>
        {
            // Two corners mean a straight bar; anything else is filleted and given a custom shape.
            var corners = WizardBars.Corners(control, e); bool straight = corners.Count == 2;
            var bar = new Bar
            {
                Member = p.Member, DetailRole = role, Mark = "1", Diameter = d, Quantity = stations.Count, Spacing = stations.ActualSpacing, Cover = e.Cover ?? p.Cover, PositionCode = position,
                Location = position.StartsWith("T") ? "TOP" : "BOTTOM", Layer = position.StartsWith("T") ? "SB-REBAR-TOP" : "SB-REBAR-BOTTOM", Shape = straight ? "Straight" : "Custom",
                Vertices = straight ? corners.Select(q => new Vertex(q, 0)).ToList() : Fillet(corners, radius), Origin = corners[0], AxisX = (corners[1] - corners[0]).Unit(), BendRadius = radius
            };
            bar.AxisY = V3.Cross(bar.PlaneNormal, bar.AxisX);
            // Straight bars get shape code 20, with the bar length as their only dimension.
            if (straight) { bar.Standard = "SANS 282:2011"; bar.ShapeCode = "20"; bar.Dimensions = new List<double> { (corners[1] - corners[0]).Length }; }
            WizardBars.Finish(bar, e, corners, radius, stations.ActualSpacing);
            // For example, Lower-DistributionBottom becomes "Lower - Distribution Bottom" and
            // Upper-SupportStart becomes "Upper - Support Start".
            bar.Wizard.DisplayName = role.Replace("-", " - ").Replace("Distribution", "Distribution ").Replace("Support", "Support ");
            scene.Bars.Add(bar);
            return bar;
        };
        // Lengths are rounded down to 10 with a small tolerance, so 1155 becomes 1150 and
        // 1149.99999999 stays 1150.
        Func<double, double> cut = n => Math.Floor((n + 1e-8) / 10) * 10;

        // One flight: its section in local X (from the first riser, rising to the right) and
        // levels; planX maps local X to plan X and y0 is the flight's first plan Y.
        Action<string, string, V3, double, double, int, double, double, Func<double, double>, double> flight = (prefix, section, at, level, rise, risers, before, after, planX, y0) =>
        {
            // soffit is the soffit line's level at local X 0, where the waist measured square to
            // the slope is Waist/c deep vertically. For a 175 riser, a 250 going and a 150 waist:
            // tan 0.7, c ≈ 0.819, depth ≈ 183.
            double run = (risers - 1) * g, riser = rise / risers, tan = riser / g, c = Math.Cos(Math.Atan(tan)), soffit = level - p.Waist / c;
            // u runs up the slope and normal is u turned a quarter turn, pointing up out of the
            // soffit.
            var u = new V3(c, tan * c); var normal = new V3(-u.Y, u.X);
            // The point at X on the line parallel to the soffit, offset above it, where it meets level Y.
            Func<double, double, V3> meet = (offset, y) => new V3((y - soffit - offset / c) / tan, y);
            // xa and xb are where the soffit line meets the underside of the lower and upper
            // landing: y = soffit + tan·x solved at level - t and at level + rise - t.
            double xa = (p.Waist / c - t) / tan, xb = (rise - t + p.Waist / c) / tan;
            // Both junctions must lie inside their landings less cover, or the outline and bars
            // would run past the landing ends.
            if (xa < -before + p.Cover || xb > run + after - p.Cover) throw new ArgumentException(section + ": the landings are too short for the flight soffit.");
            var outline = new List<V3> { new(-before, level - t), new(-before, level) };
            for (int i = 0; i < risers; i++) { outline.Add(new V3(i * g, level + i * riser)); outline.Add(new V3(i * g, level + (i + 1) * riser)); }
            // The outline goes from the lower landing over each riser and tread to the upper
            // landing, then back along its underside and the soffit.
            outline.AddRange(new[] { new V3(run + after, level + rise), new V3(run + after, level + rise - t), new V3(xb, level + rise - t), new V3(xa, level - t) });
            stroke(outline.Select(q => q + at).ToList(), true, "SB-CONCRETE");
            // mains records, for each main bar, whether it is top and where its sloping leg starts
            // and ends; distribution bars are spaced along those legs.
            double maxMain = 0; var mains = new List<Tuple<bool, V3, V3>>();
            foreach (var zone in p.TopArrangement == "Continuous" ? new[] { "Bottom", "Top" } : new[] { "Bottom", "SupportStart", "SupportEnd" })
            {
                bool top = zone != "Bottom"; string role = prefix + "-" + zone; var e = edit(role);
                // offset is measured from the soffit: cover + d/2 for bottom bars and Waist -
                // cover - d/2 for top bars.
                double d = diameter(role, top ? p.TopDiameter : p.MainDiameter), cover = e.Cover ?? p.Cover, radius = e.Radius ?? p.BendRadius, offset = top ? p.Waist - cover - d / 2 : cover + d / 2;
                // Bottom bars turn level below the landing mesh, top bars just under the landing top.
                double gap = cover + landingX + landingY + d / 2;
                // k1 and k2 are where the bar's sloping leg meets its horizontal legs, at heights
                // set from the lower and upper landing levels.
                var k1 = meet(offset, top ? level - cover - d / 2 : level - t + gap); var k2 = meet(offset, top ? level + rise - cover - d / 2 : level + rise - t + gap);
                var anchor = new V3(p.LandingAnchorage, 0);
                // Each support zone runs SupportExtension up the slope from its own kink, so the
                // two together must be shorter than the sloping length.
                if (top && zone != "Top" && 2 * p.SupportExtension >= (k2 - k1).Length) throw new ArgumentException(section + ": top support zones overlap; reduce their extent or choose continuous top bars.");
                // SupportStart keeps only the lower anchor and a stub up the slope, SupportEnd
                // mirrors it, and the other zones run anchor to anchor.
                var control = zone == "SupportStart" ? new List<V3> { k1 - anchor, k1, k1 + u * p.SupportExtension } : zone == "SupportEnd" ? new List<V3> { k2 - u * p.SupportExtension, k2, k2 + anchor } : new List<V3> { k1 - anchor, k1, k2, k2 + anchor };
                // The horizontal anchors must end inside the landings less cover.
                WizardBars.RequireFit(control[0].X >= -before + cover - 1e-6 && control.Last().X <= run + after - cover + 1e-6, e, role + ": the landing anchorage does not fit the landing length.");
                var stations = WizardBars.DistributeCover(e, w, cover, d, top ? p.TopSpacing : p.MainSpacing);
                var bar = add(role, e, d, stations, top ? "T1" : "B1", control, radius);
                // For SupportEnd the sloping leg starts at point 0, and for SupportStart it ends
                // at point 2; the other zones use point 1 and the second-last point.
                maxMain = Math.Max(maxMain, d); mains.Add(Tuple.Create(top, bar.Wizard.ControlPoints[zone == "SupportEnd" ? 0 : 1], bar.Wizard.ControlPoints[zone == "SupportStart" ? 2 : bar.Wizard.ControlPoints.Count - 2]));
                ExistingStair.View(bar, section, new List<List<Vertex>> { bar.Vertices.Select(v => new Vertex(v.Point + at, v.Bulge)).ToList() }, null, at + new V3(zone == "SupportEnd" ? run + 250 : 100, level + (top ? 900 : -700) - labels++ * 150), bar.Vertices[bar.Vertices.Count / 2].Point + at);
                // project maps a section point to plan by dropping its height and using planX and
                // the across-flight offset.
                Func<V3, double, V3> project = (q, across) => (top ? topPlan : bottomPlan) + new V3(planX(q.X), y0 + across);
                // One plan path is drawn per bar station; consecutive points that meet in plan are
                // merged.
                var paths = Enumerable.Range(0, stations.Count).Select(i => bar.Wizard.ControlPoints.Select(q => new Vertex(project(q, stations.FirstOffset + i * stations.ActualSpacing), 0)).Aggregate(new List<Vertex>(), (path, v) => { if (path.Count == 0 || (path.Last().Point - v.Point).Length > 1e-6) path.Add(v); return path; })).ToList();
                ExistingStair.PlanView(bar, top ? "Top plan" : "Bottom plan", paths, (top ? topPlan : bottomPlan) + new V3(planX(run * (top ? .75 : .25)), y0 - 400 - labels++ * 150), false, top ? .8 : .2, bar.Wizard.ControlPoints.Select(q => project(q, 0)));
            }
            // Distribution bars lie across the flight inside the main bars, spaced along the sloping leg.
            foreach (var main in mains)
            {
                // With support zones, a top distribution set is named by the main bar's start:
                // before mid-run it is TopStart, otherwise TopEnd.
                bool top = main.Item1; string role = prefix + "-Distribution" + (!top ? "Bottom" : p.TopArrangement == "Continuous" ? "Top" : main.Item2.X < run / 2 ? "TopStart" : "TopEnd");
                // rank puts the distribution bars just inside the deepest main bar layer, on the
                // soffit side for bottom bars and the top side for top bars.
                var e = edit(role); double d = diameter(role, p.DistributionDiameter), cover = e.Cover ?? p.Cover, rank = top ? p.Waist - cover - maxMain - d / 2 : cover + maxMain + d / 2;
                // from is the start of the main bar's sloping leg along u from the soffit origin;
                // stations are spread over that leg's length.
                double from = V3.Dot(main.Item2 - new V3(0, soffit), u), length = (main.Item3 - main.Item2).Length;
                var stations = WizardBars.DistributeCover(e, length, cover, d, p.DistributionSpacing);
                var dots = Enumerable.Range(0, stations.Count).Select(i => new V3(0, soffit) + normal * rank + u * (from + stations.FirstOffset + i * stations.ActualSpacing)).ToList();
                // The bars span the flight width less both covers, rounded down; a 1200 flight at
                // cover 25 gives 1150.
                double barLength = cut(w - 2 * cover);
                var plan = top ? topPlan : bottomPlan;
                // The stored bar is a straight plan line across the flight at the first station's
                // plan X.
                var bar = add(role, e, d, stations, top ? "T2" : "B2", new List<V3> { plan + new V3(planX(dots[0].X), y0 + cover), plan + new V3(planX(dots[0].X), y0 + cover + barLength) }, 0);
                ExistingStair.View(bar, section, null, dots.Select(q => q + at).ToList(), at + new V3(run / 2, level + (top ? 1200 : -1000) - labels++ * 150), dots[dots.Count / 2] + at);
                ExistingStair.PlanView(bar, top ? "Top plan" : "Bottom plan", dots.Select(q => new List<Vertex> { new(plan + new V3(planX(q.X), y0 + cover), 0), new(plan + new V3(planX(q.X), y0 + cover + barLength), 0) }).ToList(), plan + new V3(planX(run / 2), y0 + w + 300 + labels++ * 150), false, .5);
            }
        };
        // The lower flight starts at level 0 and runs along +X from plan Y 0.
        flight("Lower", "Section A-A", sectionA, 0, h, p.LowerRisers, p.BottomLanding, p.HalfLanding, x => x, 0);
        // The upper flight starts at the half landing and maps local X to lowerRun - x, so it runs
        // back along -X beside the well.
        flight("Upper", "Section B-B", sectionB, h, p.TotalRise - h, p.UpperRisers, p.HalfLanding, p.TopLanding, x => lowerRun - x, w + p.WellGap);

        // Landing bottom meshes: X bars along plan X, Y bars above them across; shown in the plan,
        // in the flight section that cuts the landing and, for the half landing, in C-C.
        Action<string, double, double, double, double, double, string, V3, Func<double, double>, double> landing = (prefix, x0, x1, y0, y1, level, section, at, sectionX, cutY) =>
        {
            foreach (bool alongX in new[] { true, false })
            {
                string role = prefix + (alongX ? "-X" : "-Y"); var e = edit(role);
                // X bars lie lowest above cover, and Y bars sit on top of the deepest X bar.
                double d = diameter(role, alongX ? p.LandingMainDiameter : p.LandingSecondaryDiameter), cover = e.Cover ?? p.Cover, y = level - t + cover + (alongX ? d / 2 : landingX + d / 2);
                // span is the bar direction and across is the spacing direction; bar length is
                // span less both covers, rounded down to 10.
                double span = alongX ? x1 - x0 : y1 - y0, across = alongX ? y1 - y0 : x1 - x0, barLength = cut(span - 2 * cover);
                var stations = WizardBars.DistributeCover(e, across, cover, d, alongX ? p.LandingMainSpacing : p.LandingSecondarySpacing);
                // plan takes a distance along the bar and a station across it to a bottom-plan
                // point.
                Func<double, double, V3> plan = (along, station) => bottomPlan + (alongX ? new V3(x0 + along, y0 + station) : new V3(x0 + station, y0 + along));
                var bar = add(role, e, d, stations, alongX ? "B1" : "B2", new List<V3> { plan(cover, stations.FirstOffset), plan(cover + barLength, stations.FirstOffset) }, 0);
                var sectionAt = Enumerable.Range(0, stations.Count).Select(i => stations.FirstOffset + i * stations.ActualSpacing).ToList();
                // In the flight section, X bars run along the cut and show as a line; Y bars are
                // cut and show as dots.
                if (alongX) ExistingStair.View(bar, section, new List<List<Vertex>> { new() { new(at + new V3(sectionX(x0 + cover), y), 0), new(at + new V3(sectionX(x0 + cover + barLength), y), 0) } }, null, at + new V3(sectionX((x0 + x1) / 2), level - t - 500 - labels++ * 150), at + new V3(sectionX((x0 + x1) / 2), y));
                else ExistingStair.View(bar, section, null, sectionAt.Select(s => at + new V3(sectionX(x0 + s), y)).ToList(), at + new V3(sectionX((x0 + x1) / 2), level - t - 500 - labels++ * 150), at + new V3(sectionX(x0 + sectionAt[sectionAt.Count / 2]), y));
                // C-C runs across the stair, so there the roles swap: X bars show as dots at their
                // plan Y and Y bars as a line.
                if (prefix == "HalfLanding")
                {
                    if (alongX) ExistingStair.View(bar, "Section C-C", null, sectionAt.Select(s => sectionC + new V3(y0 + s, y)).ToList(), sectionC + new V3(width / 2, level - t - 500 - labels++ * 150), sectionC + new V3(y0 + sectionAt[sectionAt.Count / 2], y));
                    else ExistingStair.View(bar, "Section C-C", new List<List<Vertex>> { new() { new(sectionC + new V3(y0 + cover, y), 0), new(sectionC + new V3(y0 + cover + barLength, y), 0) } }, null, sectionC + new V3(width / 2, level - t - 800 - labels++ * 150), sectionC + new V3(width / 2, y));
                }
                // Every station is drawn in the bottom plan; the label fraction differs for X and
                // Y so the two labels do not meet.
                ExistingStair.PlanView(bar, "Bottom plan", sectionAt.Select(s => new List<Vertex> { new(plan(cover, s), 0), new(plan(cover + barLength, s), 0) }).ToList(), bottomPlan + new V3((x0 + x1) / 2, -400 - labels++ * 150), false, alongX ? .3 : .7);
            }
        };
        landing("BottomLanding", -p.BottomLanding, 0, 0, w, 0, "Section A-A", sectionA, x => x, 0);
        // The half landing spans the full width beyond the lower flight at level h and is shown in
        // Section A-A.
        landing("HalfLanding", lowerRun, xMax, 0, width, h, "Section A-A", sectionA, x => x, 0);
        // The top landing lies beside the upper flight's end, and its section coordinates use the
        // same lowerRun - x mapping as the upper flight.
        landing("TopLanding", lowerRun - upperRun - p.TopLanding, lowerRun - upperRun, w + p.WellGap, width, p.TotalRise, "Section B-B", sectionB, x => lowerRun - x, 0);

        if (p.EdgeBars == "Yes")
        {
            // U-bars close each landing's outer free edge: legs EdgeLeg long, drawn in the section
            // that cuts the landing and distributed along the edge in the bottom plan.
            Action<string, double, double, double, double, int, double, string, V3, Func<double, double>> edge = (role, x, y0, y1, level, inward, available, section, at, sectionX) =>
            {
                // height is the distance between the two horizontal leg centrelines: t less both
                // covers and one diameter.
                var e = edit(role); double d = diameter(role, p.EdgeDiameter), cover = e.Cover ?? p.Cover, radius = e.Radius ?? p.EdgeBendRadius, height = t - 2 * cover - d;
                // The legs must fit the landing length less cover and one diameter.
                if (p.EdgeLeg > available - 2 * cover - d) throw new ArgumentException(role + ": edge U-bar legs do not fit the landing.");
                // inward is +1 or -1: the U's vertical leg stands cover + d/2 inside the free
                // edge, and the legs point back into the landing.
                double outer = x - inward * (cover + d / 2);
                // The control runs along the top leg to the edge, down the vertical leg and back
                // along the bottom leg.
                var control = new List<V3> { new(outer + inward * p.EdgeLeg, level - cover - d / 2), new(outer, level - cover - d / 2), new(outer, level - cover - d / 2 - height), new(outer + inward * p.EdgeLeg, level - cover - d / 2 - height) };
                var stations = WizardBars.DistributeCover(e, y1 - y0, cover, d, p.EdgeSpacing);
                var bar = add(role, e, d, stations, "EDGE", control.Select(q => new V3(sectionX(q.X), q.Y)).ToList(), radius);
                bar.Location = "EDGE";
                ExistingStair.View(bar, section, new List<List<Vertex>> { bar.Vertices.Select(v => new Vertex(v.Point + at, v.Bulge)).ToList() }, null, at + new V3(sectionX(x), level + 600 + labels++ * 150), at + bar.Vertices[1].Point);
                // In plan each U shows as its leg, from the edge inward, at every station along
                // the edge.
                ExistingStair.PlanView(bar, "Bottom plan", Enumerable.Range(0, stations.Count).Select(i => new List<Vertex> { new(bottomPlan + new V3(outer, y0 + stations.FirstOffset + i * stations.ActualSpacing), 0), new(bottomPlan + new V3(outer + inward * p.EdgeLeg, y0 + stations.FirstOffset + i * stations.ActualSpacing), 0) }).ToList(), bottomPlan + new V3(x, -700 - labels++ * 150), false, .5);
            };
            // The bottom landing's free edge is its -X end, so the legs point +X.
            edge("Edge-BottomLanding", -p.BottomLanding, 0, w, 0, 1, p.BottomLanding, "Section A-A", sectionA, q => q);
            // The half landing's free edge is at xMax, so inward is -1.
            edge("Edge-HalfLanding", xMax, 0, width, h, -1, p.HalfLanding, "Section A-A", sectionA, q => q);
            edge("Edge-TopLanding", lowerRun - upperRun - p.TopLanding, w + p.WellGap, width, p.TotalRise, 1, p.TopLanding, "Section B-B", sectionB, q => lowerRun - q);
        }
        // Suppressed sets are built and checked, then left out.
        scene.Bars.RemoveAll(b => edit(b.DetailRole).Suppressed);
        // The scheduling standard is applied only after suppression, so it sees only the sets that
        // remain.
        WizardBars.ApplyStandard(scene, p.SchedulingStandard, "H");
        DetailingGeometry.Capture(scene, "stair");
        WizardBars.Seal(scene);
        return scene;
    }

    /// <summary>
    /// Deflection between the incoming and outgoing legs: 0 for a straight run and π/2 for a right
    /// angle. The dot product is clamped to [-1, 1] so rounding cannot make Acos return NaN.
    /// </summary>
    static double Angle(List<V3> p, int i) => Math.Acos(Math.Max(-1, Math.Min(1, V3.Dot((p[i] - p[i - 1]).Unit(), (p[i + 1] - p[i]).Unit()))));
}
