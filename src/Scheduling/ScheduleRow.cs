/*
 * Holds one calculated bar schedule row and turns it into display text. Flags and strings set
 * elsewhere drive the derived shape name, shape code text, status and next-action hint. Numbers
 * are formatted with the invariant culture and at most three decimals.
 */
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Standards;

namespace ObtaVio.Scheduling;

/// <summary>
/// One calculated schedule row.  Cutting length, quantity and masses are
/// deliberately separate.
/// </summary>
public class ScheduleRow
{
    public string Standard { get; set; } = "";
    public bool HasErrors { get; set; }
    public bool NeedsReview { get; set; }
    public bool DesignCodeSelectionNeeded { get; set; }
    public string Member { get; set; }
    public string Mark { get; set; }
    public string Shape { get; set; }
    public string Grade { get; set; }
    public double Diameter { get; set; }
    public string Dimensions { get; set; }
    public double CuttingLength { get; set; }
    public double GeometryLength { get; set; }
    public double CalculatedLength { get; set; }
    public string LengthBasis { get; set; }
    public bool StandardRulesApplied { get; set; }
    public bool StandardInputInvalid { get; set; }
    public int Quantity { get; set; }
    public int MemberMultiplier { get; set; } = 1;
    /// <summary>
    /// Integer division drops any remainder: a Quantity of 10 with a MemberMultiplier of 3 gives 3.
    /// </summary>
    public int QuantityPerMember => Quantity / MemberMultiplier;
    public double TotalLength { get; set; }
    public double UnitMass { get; set; }
    public double TotalMass { get; set; }
    public string Remarks { get; set; }
    public List<string> BarIds { get; set; } = new();
    public List<double> BendingDimensions { get; set; } = new();
    public string ShapeCode { get; set; }
    public double? SpecifiedInternalRadius { get; set; }
    public bool SketchClosed { get; set; }
    public List<ObtaVio.Core.Vertex> SketchVertices { get; set; } = new();
    public string FreeDimension { get; set; } = "";
    public bool Conflict { get; set; }

    public string ShapeDisplay
    {
        get
        {
            if (Standard == "BS 8666:2020")
            {
                // Under BS 8666:2020, a ShapeCode found in the catalogue shows the catalogue name;
                // any other case falls through to the Shape text.
                var british = BritishShapes.Catalogue.FirstOrDefault(r => r.Code == ShapeCode);
                if (british != null)
                    return british.Name;
            }

            // Only the text before the first '[' is used, so "RectangularLink [x]" becomes
            // "Rectangular link". A null Shape gives "".
            string code = (Shape ?? "").Split('[')[0].Trim();
            return code switch
            {
                "RectangularLink" => "Rectangular link",
                "CircularLink" => "Circular link",
                _ => code
            };
        }
    }

    /// <summary>
    /// An em dash stands in when ShapeCode is "UNVERIFIED", null, empty or whitespace.
    /// </summary>
    public string ShapeCodeDisplay =>
        ShapeCode == "UNVERIFIED" || string.IsNullOrWhiteSpace(ShapeCode) ? "—" : ShapeCode;

    /// <summary>
    /// Errors and mark conflicts outrank review, so a row with both HasErrors and NeedsReview shows
    /// "Needs correction".
    /// </summary>
    public string StatusText =>
        HasErrors || Conflict ? "Needs correction"
        : NeedsReview ? "Review needed"
        : "Length checked";

    /// <summary>
    /// Design code selection comes first. Link shapes, matched anywhere in Shape, get a
    /// hook/closure prompt. A row with no flags gets "".
    /// </summary>
    public string NextAction =>
        DesignCodeSelectionNeeded ? "Choose Design code"
        : NeedsReview || HasErrors || Conflict
            ? (((Shape ?? "").Contains("RectangularLink") || (Shape ?? "").Contains("CircularLink"))
                ? "Add hook/closure detail; open checks"
                : "Open schedule checks")
        : "";

    public string DimensionCell(int index)
    {
        // An index past the end of the list gives an empty cell.
        if (index >= BendingDimensions.Count)
            return "";

        // BS 8666:2020 shape 77 shows dimension C with round-trip formatting, so 12.34567 stays
        // whole instead of becoming 12.346.
        string value = Standard == "BS 8666:2020"
                && ShapeCode == "77"
                && index == 2
            ? BendingDimensions[index].ToString("R", System.Globalization.CultureInfo.InvariantCulture)
            : Number(BendingDimensions[index]);

        // Each index maps to a letter (0 is A). With FreeDimension "B/C", index 1 shows 250 as
        // "(250)".
        return (FreeDimension ?? "").Split('/').Contains(((char)('A' + index)).ToString())
            ? "(" + value + ")" : value;
    }

    /// <summary>
    /// Eleven columns in a fixed order. Conflicting rows get "MARK CONFLICT; " in front of the
    /// remarks.
    /// </summary>
    public string[] Cells() => new[]
    {
        Member, Mark, Grade + " / " + Shape,
        Number(Diameter), Dimensions, Number(CuttingLength),
        Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture), Number(TotalLength),
        Number(UnitMass), Number(TotalMass),
        (Conflict ? "MARK CONFLICT; " : "") + Remarks
    };

    /// <summary>
    /// The value is rounded to at most three decimals with trailing zeros dropped: 1.23456 gives
    /// "1.235", and 12.5 gives "12.5".
    /// </summary>
    public static string Number(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
