using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.Standards;

namespace ObtaVio.Scheduling;

/// <summary>
/// The bending schedule: one row per member and mark, and the callout text of a bar.
/// </summary>
public class ScheduleService
{
    public static string[] Headers { get; } =
    {
        "Member", "Mark", "Type / Shape", "Dia (mm)", "Dimensions (mm)", "Cut length (mm)",
        "Quantity", "Total length (m)", "Unit mass (kg/m)", "Total mass (kg)", "Remarks"
    };

    /// <summary>
    /// Rows come out by member, then by mark (B2 before B10). Bars sharing a member and mark make
    /// one row; when their fabrication differs within the mark scope the row is a conflict. Throws
    /// ArgumentException for invalid settings or geometry that has no length.
    /// </summary>
    public List<ScheduleRow> Build(IEnumerable<Bar> bars, Settings settings)
    {
        settings.Validate();
        var included = bars.Where(b => b.IncludeInSchedule).ToList();
        // A mark is checked across the whole schedule or within its member, as MarkScope says.
        Func<Bar, string> scope = b => (settings.MarkScope == "Schedule" ? "" : ScheduleDiagnostics.Name(b.Member)) + "\n" + ScheduleDiagnostics.Name(b.Mark);
        var conflicts = new HashSet<string>(included.GroupBy(scope).Where(g => g.Select(b => ScheduleDiagnostics.FabricationKey(b, settings)).Distinct().Count() > 1).Select(g => g.Key));
        var service = new StandardService();
        return included.GroupBy(b => new { b.Member, b.Mark })
            .OrderBy(g => g.Key.Member, StringComparer.Ordinal).ThenBy(g => g.Key.Mark.Length).ThenBy(g => g.Key.Mark, StringComparer.Ordinal)
            .Select(g =>
            {
                var bar = g.First();
                var length = service.Evaluate(bar, settings);
                bool invalid = length.Review.StartsWith("INVALID");
                double? radius = StandardService.IsSans(bar) && bar.ShapeCode == "51" || StandardService.IsBritish(bar) && (bar.ShapeCode == "12" || bar.ShapeCode == "67")
                    ? bar.BendRadius - bar.Diameter / 2 : null;
                // Quantity counts every physical bar: each bar's count rescaled to its member record.
                int quantity = g.Sum(b => MemberQuantities.Total(b, settings));
                double unitMass = Lengths.UnitMass(bar.Diameter, settings.Density), totalLength = length.CuttingLength * quantity / 1000;
                bool review = !length.RulesApplied || !length.MaterialValid || g.Any(b => b.PlacementWarnings?.Count > 0);
                var findings = g.SelectMany(b => DetailingChecks.Check(b, settings)).ToList();
                return new ScheduleRow
                {
                    Standard = bar.Standard, Member = bar.Member, Mark = bar.Mark, Shape = bar.Shape, ShapeCode = bar.ShapeCode, Grade = bar.Grade, Diameter = bar.Diameter,
                    Dimensions = string.Join(" ", bar.Dimensions.Select((v, i) => (char)('A' + i) + "=" + ScheduleRow.Number(v)).Concat(radius.HasValue ? new[] { "R=" + ScheduleRow.Number(radius.Value) } : new string[0])),
                    BendingDimensions = bar.Dimensions.ToList(), SpecifiedInternalRadius = radius, FreeDimension = bar.Detailing?.FreeDimension ?? "",
                    CuttingLength = length.CuttingLength, GeometryLength = length.GeometryLength, CalculatedLength = length.CalculatedLength, LengthBasis = length.Basis,
                    StandardRulesApplied = length.RulesApplied, StandardInputInvalid = invalid,
                    HasErrors = invalid || length.Review.Contains("ERROR:") || !length.MaterialValid && (StandardService.IsSans(bar) || StandardService.IsBritish(bar)) || findings.Any(f => f.Severity == "Error"),
                    NeedsReview = review || findings.Count > 0, DesignCodeSelectionNeeded = (settings.DesignCode ?? "Unspecified") == "Unspecified",
                    Quantity = quantity, MemberMultiplier = MemberQuantities.Find(bar, settings)?.Quantity ?? bar.MemberMultiplier, TotalLength = totalLength, UnitMass = unitMass, TotalMass = totalLength * unitMass,
                    Remarks = string.Join("; ", g.Select(b => ScheduleNotes.UserNotes(b.Remarks, length.Review)).Concat(review ? new[] { length.Review } : new string[0]).Append(ScheduleNotes.Findings(findings)).Where(r => !string.IsNullOrWhiteSpace(r)).Distinct()),
                    BarIds = g.Select(b => b.Id).ToList(), SketchClosed = bar.Closed, SketchVertices = bar.Vertices.ToList(),
                    Conflict = conflicts.Contains(scope(bar))
                };
            }).ToList();
    }

    /// <summary>
    /// The callout text. Reference drawings and custom appearance use the label templates of the
    /// bar setup (#N quantity, #D type and diameter, #M mark, #S spacing, #T tag, #MEMBER member);
    /// a group or distributed bar takes GroupLabel. Otherwise CountTypeDiameterSpacing gives
    /// "5Y16-B1 @ 150" and TypeAtSpacing "Y16 @ 150 - B1".
    /// </summary>
    public static string Label(Bar bar, Settings settings)
    {
        string type = bar.Grade + ScheduleRow.Number(bar.Diameter), spacing = bar.Spacing.ToString("0", CultureInfo.InvariantCulture);
        bool distributed = !string.IsNullOrEmpty(bar.GroupId) || bar.Spacing > 0;
        if (settings.Notation == "ReferenceDrawing" || settings.BarSetup.CustomAppearance)
            return (distributed ? settings.BarSetup.GroupLabel : settings.BarSetup.SingleLabel)
                .Replace("#MEMBER", bar.Member).Replace("#N", bar.Quantity.ToString(CultureInfo.InvariantCulture)).Replace("#D", type)
                .Replace("#M", bar.Mark).Replace("#S", spacing).Replace("#T", bar.PositionCode).Trim();
        if (settings.Notation == "TypeAtSpacing") return type + (distributed ? " @ " + spacing : "") + " - " + bar.Mark;
        return bar.Quantity + type + "-" + bar.Mark + (distributed ? " @ " + spacing : "");
    }
}
