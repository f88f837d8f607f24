/*
 * Holds the wizard input parameters for columns, footings and retaining walls, and the records of
 * named members with a count of identical copies. MemberQuantities links a bar to its member
 * record through MemberId. It then turns the bar's per-member quantity into the total for all
 * copies. Find must resolve to exactly one valid record. Total relies on the stored bar quantity
 * already including the bar's MemberMultiplier.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObtaVio.Core;

public sealed class MemberDefinition : WizardDefinition {
    public int OutputVersion { get; set; }
    public string Kind { get; set; } = "column";
    public ColumnParameters Column { get; set; } = new();
    public FootingParameters Footing { get; set; } = new();
    public RetainingWallParameters Wall { get; set; } = new();
    public int WallLayoutVersion { get; set; }
}

public sealed class ColumnParameters {
    public string BritishSteelNotation { get; set; } = "H";
    public string BritishSteelSpecification { get; set; } = "";
    public double AggregateSize { get; set; } = 20;
    public string SchedulingStandard { get; set; } = "SANS 282:2011";
    public string Member { get; set; } = "Column 1"; public string Shape { get; set; } = "Rectangular";
    public double Diameter { get; set; } = 400; public int CircularBarCount { get; set; } = 8;
    public double CircularLinkLap { get; set; } = 300; public string Confinement { get; set; } = "DenseEnds";
    public string InnerLinks { get; set; } = "None"; public double InnerLinkWidth { get; set; } = 150;
    public double Width { get; set; } = 400; public double Depth { get; set; } = 400;
    public double Height { get; set; } = 3000; public double Cover { get; set; } = 30;
    public double MainDiameter { get; set; } = 20; public int BarsAcrossWidth { get; set; } = 3; public int BarsAcrossDepth { get; set; } = 3;
    public double LapAbove { get; set; } = 500; public double LapBelow { get; set; }
    public double LinkDiameter { get; set; } = 8; public double LinkSpacing { get; set; } = 200;
    public double DenseSpacing { get; set; } = 100; public double EndZoneLength { get; set; } = 600; public double LinkRadius { get; set; } = 30;
    public double DrawingScale { get; set; } = 50;
}

public sealed class FootingParameters {
    public string BritishSteelNotation { get; set; } = "H";
    public string BritishSteelSpecification { get; set; } = "";
    public double AggregateSize { get; set; } = 20;
    public string SchedulingStandard { get; set; } = "SANS 282:2011";
    public string Member { get; set; } = "Footing 1"; public string Shape { get; set; } = "Rectangular";
    public string Pedestal { get; set; } = "Yes"; public double Width { get; set; } = 2400; public double Length { get; set; } = 2400;
    public double Thickness { get; set; } = 600; public double Cover { get; set; } = 75;
    public double BottomXDiameter { get; set; } = 16; public double BottomXSpacing { get; set; } = 150;
    public double BottomYDiameter { get; set; } = 16; public double BottomYSpacing { get; set; } = 150;
    public string TopMat { get; set; } = "No"; public double TopDiameter { get; set; } = 12; public double TopSpacing { get; set; } = 200;
    public double PedestalWidth { get; set; } = 400; public double PedestalLength { get; set; } = 400; public double PedestalHeight { get; set; } = 600;
    public double PedestalOffsetX { get; set; } public double PedestalOffsetY { get; set; }
    public string StarterLinks { get; set; } = "Yes";
    public double StarterDiameter { get; set; } = 20; public double StarterCover { get; set; } = 40; public double StarterLinkDiameter { get; set; } = 8;
    public double StarterLinkSpacing { get; set; } = 150; public double StarterLinkRadius { get; set; } = 30;
    public int StarterCount { get; set; } = 8;
    public double StarterEmbed { get; set; } = 400; public double StarterProjection { get; set; } = 800; public double StarterToe { get; set; } = 300; public double StarterRadius { get; set; } = 70;
    public double DrawingScale { get; set; } = 50;
}

public sealed class MemberRecord {
    /// <summary>
    /// A new GUID in "N" format, 32 hex digits with no hyphens, so DisplayName normally has eight
    /// characters to show.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public int Quantity { get; set; } = 1;
    /// <summary>
    /// Shows at most the first eight characters of Id. A null Id shows as empty brackets and a
    /// shorter Id in full, so "ab12" gives [ab12].
    /// </summary>
    public string DisplayName => Name + " — " + Quantity + " member(s) [" + (Id ?? "").Substring(0, Math.Min(8, (Id ?? "").Length)) + "]";

    /// <summary>
    /// Requires a non-blank Id and Name and a Quantity from 1 to 10,000 inclusive.
    /// </summary>
    public void Validate() {
        if (string.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(Name) || Quantity < 1 || Quantity > 10000)
            throw new ArgumentException("Enter a member name and 1 to 10,000 identical members.");
    }

    public override string ToString() => DisplayName;
}

public static class MemberQuantities {
    /// <summary>
    /// Returns null for an unassigned bar, so callers fall back to the bar's own quantity.
    /// Otherwise exactly one record must share the id: none or several throw. A null Members list
    /// counts as empty. The match is validated before it is returned.
    /// </summary>
    public static MemberRecord Find(Bar bar, Settings settings) {
        if (string.IsNullOrWhiteSpace(bar.MemberId)) return null;
        var matches = (settings.Members ?? new List<MemberRecord>()).Where(m => m.Id == bar.MemberId).ToList();
        if (matches.Count != 1) throw new ArgumentException("Member assignment for " + bar.Member + " is missing or duplicated. Reassign this reinforcement before scheduling.");
        matches[0].Validate();
        return matches[0];
    }

    /// <summary>
    /// Divides out the stored multiplier and multiplies by the member's current quantity. Quantity
    /// 12, multiplier 3 and member quantity 5 give 12/3·5 = 20. A quantity that is not a multiple
    /// of the multiplier throws instead of rounding.
    /// </summary>
    public static int Total(Bar bar, Settings settings) {
        var member = Find(bar, settings);
        if (member == null) return bar.Quantity;
        if (bar.Quantity % bar.MemberMultiplier != 0)
            throw new ArgumentException("The existing member multiplier cannot be separated from the bar quantity. Review " + bar.Member + " / " + bar.Mark + " before assignment.");
        // The product is taken in long, so results above int.MaxValue are caught rather than
        // wrapping.
        var total = (long)(bar.Quantity / bar.MemberMultiplier) * member.Quantity;
        if (total > int.MaxValue) throw new ArgumentException("The total bar quantity is too large to schedule.");
        return (int)total;
    }
}
