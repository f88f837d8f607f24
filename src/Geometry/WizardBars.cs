/*
 * Applies a drawing standard to a stair scene's bars, and turns per-role edit records into bar
 * sizes, spacings and bent shapes. Edit fetches an edit record and clears its warnings. Diameter,
 * the two distribution methods, the leg-extension helpers and Corners then read that record, and
 * Finish copies it onto the bar with the final corner points. Seal later derives grip positions,
 * tangents and range scales from each wizard bar's detail views. RequireFit either throws or, when
 * member-fit review is switched on, records its message as a warning instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;

namespace ObtaVio.Geometry;

public static class WizardBars
{
    /// <summary>
    /// Lengths.Round is called with 50 and "Up" before the length is compared with 13,000 mm. The
    /// 0.000001 allowance stops an exact 13,000 result from failing on floating-point noise.
    /// </summary>
    public static void CheckStockLength(Bar bar)
    {
        if (Lengths.Round(Lengths.BarLength(bar), 50, "Up") > 13000.000001)
            throw new ArgumentException(bar.DetailRole + ": cutting length exceeds the 13,000 mm maximum. Detail separate bars with project-designed laps or couplers.");
    }

    /// <summary>
    /// For each bar, the order is: stock check, straight-length increment check, British grade and
    /// specification defaults, shape coding, and then adoption of any British code. A custom
    /// checkStock delegate replaces the default 13,000 mm check.
    /// </summary>
    public static void ApplyStandard(StairScene scene, string standard, string britishNotation = "H", string britishSpecification = "", Action<Bar> checkStock = null)
    {
        if (standard != "SANS 282:2011" && standard != "BS 8666:2020") throw new ArgumentException("Select SANS 282:2011 or BS 8666:2020.");
        foreach (Bar b in scene.Bars)
        {
            (checkStock ?? CheckStockLength)(b);
            // The dimension is divided by the step and compared with the nearest whole number of
            // steps. For example, 1235 mm is 247 steps of 5 and passes BS, but it is 123.5 steps
            // of 10 and fails SANS.
            double step = standard == "BS 8666:2020" ? 5 : 10;
            if (b.Shape == "Straight" && b.Dimensions.Any(d => Math.Abs(d / step - Math.Round(d / step)) > 1e-7))
                throw new ArgumentException("Straight bar lengths must be in " + step + " mm increments for " + standard + ".");
            if (standard == "BS 8666:2020")
            {
                // Only the Y and R grade letters are replaced. Any other grade is kept as entered.
                if (b.Grade == "Y" || b.Grade == "R") b.Grade = britishNotation;
                if (string.IsNullOrWhiteSpace(b.Detailing.SteelSpecification))
                    b.Detailing.SteelSpecification = britishSpecification;
            }
            WizardShapeCoding.Apply(b, standard);
            // When shape coding produced a British code, it replaces the bar's code, dimensions
            // and radius. ToList gives the bar its own list, separate from the detailing record's
            // list.
            if (standard == "BS 8666:2020" && !string.IsNullOrEmpty(b.Detailing.BritishShapeCode))
            {
                b.ShapeCode = b.Detailing.BritishShapeCode;
                b.Dimensions = b.Detailing.BritishShapeDimensions.ToList();
                if (b.Detailing.BritishSpecifiedRadius is double radius) b.BendRadius = radius;
            }
        }
    }

    /// <summary>
    /// The stored edit is returned itself, not a copy. A null or unmatched edit list yields a fresh
    /// edit for the role. FitWarnings is reset so that warnings from an earlier pass do not build
    /// up.
    /// </summary>
    public static BarSetEdit Edit(IEnumerable<BarSetEdit> edits, string role)
    {
        var edit = edits?.FirstOrDefault(e => e.Role == role) ?? new BarSetEdit { Role = role };
        edit.FitWarnings = new List<string>();
        return edit;
    }
    /// <summary>
    /// When the condition fails and review is off, this throws. With review on, the message is
    /// recorded once, and a repeated message is ignored.
    /// </summary>
    public static void RequireFit(bool condition, BarSetEdit edit, string message)
    {
        if (condition) return;
        if (!edit.ReviewMemberFit) throw new ArgumentException(message);
        if (!edit.FitWarnings.Contains(message)) edit.FitWarnings.Add(message);
    }

    /// <summary>
    /// This throws when the bar has no wizard info or its review flag is not true.
    /// </summary>
    public static void RequireFit(bool condition, Bar bar, string message)
    {
        if (condition) return;
        if (bar.Wizard?.ReviewMemberFit != true) throw new ArgumentException(message);
        if (!bar.PlacementWarnings.Contains(message)) bar.PlacementWarnings.Add(message);
    }

    /// <summary>
    /// The edited diameter overrides the original. The result must be finite, above zero and at
    /// most 40 mm.
    /// </summary>
    public static double Diameter(BarSetEdit edit, double original)
    {
        double value = edit.Diameter ?? original;
        if (!Bar.Finite(value) || value <= 0 || value > 40)
            throw new ArgumentException("Wizard bar diameters must be greater than zero and no more than 40 mm.");
        return value;
    }
    /// <summary>
    /// Range extensions widen the extent handed to Distribution.Compute, and then FirstOffset is
    /// shifted back so it is measured from the original member start. For example, extent 1000 with
    /// a start extension of 100 is computed over 1100, and a first offset of 50 becomes -50. A set
    /// Quantity locks the bar count.
    /// </summary>
    public static Distribution Distribute(BarSetEdit edit, double extent, double cover, double diameter, double spacing)
    {
        if (!Bar.Finite(edit.RangeStartExtension) || !Bar.Finite(edit.RangeEndExtension)) throw new ArgumentException("Distribution extensions must be finite.");
        var d = Distribution.Compute(extent + edit.RangeStartExtension + edit.RangeEndExtension, cover, diameter, edit.Spacing ?? spacing, edit.Quantity is not null, edit.Quantity ?? 0);
        d.FirstOffset -= edit.RangeStartExtension;
        // The cover test runs only when review is on, so a failure here is always recorded as a
        // warning and never thrown.
        if (edit.ReviewMemberFit)
        {
            RequireFit(d.FirstOffset >= cover + diameter / 2 - 1e-6 && d.FirstOffset + (d.Count - 1) * d.ActualSpacing <= extent - cover - diameter / 2 + 1e-6, edit, "Edited distribution extends beyond the original member cover limits.");
        }
        return d;
    }
    /// <summary>
    /// This works like Distribute, except that Distribution.FitCover lays out the bars.
    /// </summary>
    public static Distribution DistributeCover(BarSetEdit edit, double extent, double cover, double diameter, double spacing)
    {
        if (!Bar.Finite(edit.RangeStartExtension) || !Bar.Finite(edit.RangeEndExtension)) throw new ArgumentException("Distribution extensions must be finite.");
        var d = Distribution.FitCover(extent + edit.RangeStartExtension + edit.RangeEndExtension, cover, diameter, edit.Spacing ?? spacing, edit.Quantity is not null, edit.Quantity ?? 0);
        d.FirstOffset -= edit.RangeStartExtension;
        if (edit.ReviewMemberFit)
        {
            RequireFit(d.FirstOffset >= cover + diameter / 2 - 1e-6 && d.FirstOffset + (d.Count - 1) * d.ActualSpacing <= extent - cover - diameter / 2 + 1e-6, edit, "Edited distribution extends beyond the original member cover limits.");
        }
        return d;
    }
    /// <summary>
    /// The start-side and end-side per-leg amounts for this leg are added together. The whole-bar
    /// StartExtension is also added on leg 0, and EndExtension on the last leg. A missing map or
    /// key contributes 0. A single-leg bar, where leg 0 is also the last leg, receives both end
    /// extensions.
    /// </summary>
    public static double LegExtension(BarSetEdit edit, int leg, int last)
    {
        double start = 0, end = 0;
        edit.StartLegExtensions?.TryGetValue(leg, out start);
        edit.EndLegExtensions?.TryGetValue(leg, out end);
        return start + end + (leg == 0 ? edit.StartExtension : 0) + (leg == last ? edit.EndExtension : 0);
    }
    /// <summary>
    /// A start grip on leg 0 or an end grip on the last leg moves the bar end itself. Other legs
    /// add to a per-leg map, which is created on first use. Repeated calls add up rather than
    /// replace.
    /// </summary>
    public static void ExtendLeg(BarSetEdit edit, bool first, int leg, int last, double amount)
    {
        if (leg < 0 || leg > last || !Bar.Finite(amount)) throw new ArgumentException("Choose an existing bar leg and a finite extension.");
        if (first && leg == 0) { edit.StartExtension += amount; return; }
        if (!first && leg == last) { edit.EndExtension += amount; return; }
        var map = first ? edit.StartLegExtensions ??= new() : edit.EndLegExtensions ??= new();
        map.TryGetValue(leg, out var existing);
        map[leg] = existing + amount;
    }
    /// <summary>
    /// This needs bar.Wizard and its control points to be set. Legs whose projected length is not
    /// zero mark the visible span. The first and last of those legs become the grip legs, and each
    /// scale is projected length divided by true length.
    /// </summary>
    public static void ProjectedEnds(Bar bar, RebarDetailView view, IEnumerable<V3> projection)
    {
        var points = projection.ToList(); var control = bar.Wizard!.ControlPoints!;
        if (points.Count != control.Count) return;
        var changed = Enumerable.Range(0, points.Count - 1).Where(i => (points[i + 1] - points[i]).Length > 1e-6).ToList();
        if (!changed.Any()) return;
        int start = changed.First(), end = changed.Last(); view.StartGripLeg = start; view.EndGripLeg = end;
        view.StartGripScale = (points[start + 1] - points[start]).Length / (control[start + 1] - control[start]).Length;
        view.EndGripScale = (points[end + 1] - points[end]).Length / (control[end + 1] - control[end]).Length;
    }
    /// <summary>
    /// Steps run in a fixed order: leg length overrides, then per-leg end extensions, then
    /// whole-bar end extensions, and finally a direction check. Directions are taken from the
    /// unedited points, so every edit keeps each leg's angle.
    /// </summary>
    public static List<V3> Corners(IEnumerable<V3> source, BarSetEdit edit)
    {
        var p = source.ToList(); if (p.Count < 2) throw new ArgumentException("Two fabrication points are required.");
        var dirs = Enumerable.Range(0, p.Count - 1).Select(i => (p[i + 1] - p[i]).Unit()).ToList();
        if (edit.LegLengths != null)
        {
            if (edit.LegLengths.Count != dirs.Count || edit.LegLengths.Any(n => n is not null && (!Bar.Finite(n.Value) || n.Value <= 0)))
                throw new ArgumentException("Enter a positive centreline length for every edited bar leg.");
            // The old lengths are captured before the loop, because the loop moves every later
            // point.
            var old = Enumerable.Range(0, dirs.Count).Select(i => (p[i + 1] - p[i]).Length).ToList();
            // Points are rebuilt one after another along the original directions, so changing one
            // leg shifts every point after it. A null entry keeps that leg's old length.
            for (int i = 0; i < dirs.Count; i++) p[i + 1] = p[i] + dirs[i] * (edit.LegLengths[i] ?? old[i]);
        }
        if (!Bar.Finite(edit.StartExtension) || !Bar.Finite(edit.EndExtension)) throw new ArgumentException("Bar end extensions must be finite.");
        foreach (bool first in new[] { true, false })
        {
            var extensions = (first ? edit.StartLegExtensions : edit.EndLegExtensions) ?? new Dictionary<int, double>();
            foreach (var item in extensions)
            {
                if (item.Key < 0 || item.Key >= dirs.Count || !Bar.Finite(item.Value)) throw new ArgumentException("Projected end edits require an existing leg and a finite extension.");
                // A start-side extension on leg k moves points 0 to k back along leg k. For
                // example, 50 on leg 1 moves p0 and p1 together, which lengthens leg 1 by 50 and
                // leaves leg 0 unchanged. An end-side extension moves points k+1 onward forward.
                for (int i = first ? 0 : item.Key + 1; i <= (first ? item.Key : p.Count - 1); i++)
                    p[i] += dirs[item.Key] * (first ? -item.Value : item.Value);
            }
        }
        p[0] -= dirs[0] * edit.StartExtension; p[p.Count - 1] += dirs.Last() * edit.EndExtension;
        // A dot product at or below zero means a leg has collapsed or reversed, for example after
        // a negative extension longer than the leg.
        for (int i = 0; i < dirs.Count; i++) if (V3.Dot(p[i + 1] - p[i], dirs[i]) <= 1e-6) throw new ArgumentException("A bar end cannot pass its adjacent bend.");
        return p;
    }

    /// <summary>
    /// Stock length is checked last, after every override and the adjustment remark have been
    /// applied.
    /// </summary>
    public static void Finish(Bar bar, BarSetEdit edit, IEnumerable<V3> corners, double radius, double requestedSpacing, Action<Bar> checkStock = null)
    {
        bar.LeaderTexts = new(edit.LeaderTexts ?? new());
        // The JSON round trip gives the bar its own detailing object, so later changes to the edit
        // do not reach it.
        if (edit.Detailing != null) bar.Detailing = Json.Read<DetailingEvidence>(Json.Write(edit.Detailing));
        bar.Grade = edit.Grade ?? bar.Grade; bar.Cover = edit.Cover ?? bar.Cover; bar.BendRadius = radius;
        if (edit.Mark != null) bar.Mark = edit.Mark;
        if (edit.Member != null) bar.Member = edit.Member;
        if (edit.PositionCode != null) bar.PositionCode = edit.PositionCode;
        if (edit.IncludeInSchedule is bool include) bar.IncludeInSchedule = include;
        if (edit.Remarks != null) bar.Remarks = edit.Remarks;
        if (edit.SpecialEndPreparation != null) bar.SpecialEndPreparation = edit.SpecialEndPreparation;
        var points = corners.ToList();
        // The edit's warning list is assigned by reference, so the bar and the edit share one
        // list.
        bar.PlacementWarnings = edit.FitWarnings;
        bar.Wizard = new WizardBarInfo { ReviewMemberFit = edit.ReviewMemberFit, ControlPoints = points, RequestedSpacing = edit.Spacing ?? requestedSpacing, QuantityLocked = edit.Quantity is not null };
        if (bar.Shape == "Custom") bar.Dimensions = Enumerable.Range(0, points.Count - 1).Select(i => (points[i + 1] - points[i]).Length).ToList();
        // Any geometric or range adjustment adds a review remark. TrimStart removes the leading
        // separator when Remarks was empty.
        if (edit.LegLengths != null || edit.StartExtension != 0 || edit.EndExtension != 0 || (edit.StartLegExtensions?.Any(v => v.Value != 0) == true) ||
            (edit.EndLegExtensions?.Any(v => v.Value != 0) == true) || edit.RangeStartExtension != 0 || edit.RangeEndExtension != 0)
            bar.Remarks = (bar.Remarks + "; Individually adjusted fabrication/distribution; review cover and anchorage.").TrimStart(';', ' ');
        bar.Validate(); (checkStock ?? CheckStockLength)(bar);
    }
    /// <summary>
    /// For each wizard bar, a non-plan view with paths is preferred, and its middle path gives the
    /// end grips. Tangents point outward from the first point distinct from each end.
    /// </summary>
    public static void Seal(StairScene scene)
    {
        foreach (var bar in scene.Bars.Where(b => b.Wizard != null))
        {
            var info = bar.Wizard!;
            var main = bar.DetailViews.FirstOrDefault(v => v.Paths.Count > 0 && !v.IsDistributionPlan)
                ?? bar.DetailViews.FirstOrDefault(v => v.Paths.Count > 0);
            if (main != null)
            {
                var path = main.Paths[main.Paths.Count / 2];
                info.HasEndGrips = bar.Location != "LINKS" && !bar.Closed && bar.Shape != "RectangularLink"; info.StartGrip = path[0].Point; info.EndGrip = path.Last().Point;
                var first = path.Skip(1).First(v => (v.Point - path[0].Point).Length > 1e-8);
                var last = path.Take(path.Count - 1).Last(v => (v.Point - path.Last().Point).Length > 1e-8);
                info.StartTangent = (path[0].Point - first.Point).Unit(); info.EndTangent = (path.Last().Point - last.Point).Unit();
            }
            var dotted = bar.DetailViews.FirstOrDefault(v => v.Dots.Count > 1);
            if (dotted != null) { info.RangeStart = dotted.Dots.First(); info.RangeEnd = dotted.Dots.Last(); }
            else if (bar.DetailViews.FirstOrDefault(v => !v.IsDistributionPlan && v.Paths.Count > 1) is { } verticalLink) { info.RangeStart = verticalLink.Paths.First()[0].Point; info.RangeEnd = verticalLink.Paths.Last()[0].Point; }
            else if (bar.DetailViews.SelectMany(v => v.RangePaths).FirstOrDefault(p => p.Count == 2 && (p[1].Point - p[0].Point).Length > 1e-8) is { } range)
            { info.RangeStart = range[0].Point; info.RangeEnd = range[1].Point; }
            info.HasEndGrips = info.HasEndGrips && !bar.Closed && bar.Shape != "RectangularLink";
            // When no distribution span is set, the span comes from spacing and quantity. For
            // example, spacing 200 and quantity 6 give 1000, and a drawn range 50 long gives a
            // scale of 0.05. A quantity of 1 gives a zero span, so the range scale and range grips
            // are left unchanged.
            double span = info.DistributionSpan > 0 ? info.DistributionSpan : bar.Spacing * (bar.Quantity - 1);
            if (span > 1e-8) { info.RangeScale = (info.RangeEnd - info.RangeStart).Length / span; info.HasRangeGrips = info.RangeScale > 1e-8; }
        }
    }
}
/// <summary>
/// Holds one shape match as a code, a name, its dimensions and a radius.
/// </summary>
public sealed class WizardShapeMatch { public string Code { get; set; } public string Name { get; set; } public List<double> Dimensions { get; set; } public double Radius { get; set; } }
