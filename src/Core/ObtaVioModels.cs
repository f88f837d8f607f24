/*
 * Holds the settings, design inputs and rule results that describe a bar run, plus checks that
 * reject bad values by throwing ArgumentException. BarSetup owns one BarPlacementOptions. Its
 * Validate checks the curtailment style, then runs the placement check, then the colours and text
 * fields, so the first rule that fails decides the message the user sees. ConcreteDesignProfiles
 * maps short names for the two supported regimes onto their full labels and reports which regimes
 * are supported.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObtaVio.Core
{
    public sealed class BarPlacementOptions
    {
        /// <summary>
        /// The defaults pass Validate as they stand: "Single" is an accepted mode, Quantity 5 and
        /// multiplier 1 are in range, and Step 50 is positive.
        /// </summary>
        public string Mode { get; set; } = "Single"; public int Quantity { get; set; } = 5; public int MemberMultiplier { get; set; } = 1;
        public int MainDimension { get; set; } public double Step { get; set; } = 50; public double Stagger { get; set; } = 200;
        public bool ApplyCover { get; set; } = true; public bool LockQuantity { get; set; } public string Display { get; set; } = "Representative";
        /// <summary>
        /// Checks run in order: mode, then numbers, then display. MainDimension must be 0 to 5,
        /// Quantity and MemberMultiplier 1 to 10000, and Step must pass Bar.Finite and be above
        /// zero. Stagger only has to pass Bar.Finite, so zero or negative stagger is accepted. For
        /// example, Step = 0 throws the combined numeric message even if every other value is
        /// valid.
        /// </summary>
        public void Validate() { if (!WorkflowChoices.ContainsValue(new[] { "Single", "Group", "ABR", "Staggered", "Stepped", "Fanned", "Multizone" }, Mode)) throw new ArgumentException("Choose a bar placement mode."); if (MainDimension < 0 || MainDimension > 5 || Quantity < 1 || Quantity > 10000 || MemberMultiplier < 1 || MemberMultiplier > 10000 || !Bar.Finite(Step) || Step <= 0 || !Bar.Finite(Stagger)) throw new ArgumentException("Check the measured dimension, quantity, multiplier, step and stagger."); if (Display != "Representative" && Display != "All") throw new ArgumentException("Choose Representative or All bars."); }
    }
    /// <summary>
    /// Array.IndexOf uses exact string equality, so matching is case-sensitive: "single" is
    /// rejected where "Single" is accepted.
    /// </summary>
    static class WorkflowChoices { public static bool ContainsValue(this string[] choices, string value) { return System.Array.IndexOf(choices, value) >= 0; } }
    public sealed class BarZone { public V3 Start { get; set; } public V3 End { get; set; } public V3? ArcPoint { get; set; } }
    public sealed class BarSetup
    {
        public string Member { get; set; } = "Member 1"; public string Tag { get; set; } = "B1"; public string Grade { get; set; } = ""; public string ShapeCode { get; set; } = "";
        public double? LastBendRadius { get; set; } public List<double> LastDimensions { get; set; } = new List<double>(); public bool CustomAppearance { get; set; }
        public bool DoubleLine { get; set; } public BarPlacementOptions Placement { get; set; } = new BarPlacementOptions();
        public string Font { get; set; } = "Arial"; public short TextColor { get; set; } = 3; public short MarkColor { get; set; } = 6; public short LeaderColor { get; set; } = 1; public short BarColor { get; set; } = 5;
        public bool Underline { get; set; } = true; public bool HighlightMark { get; set; } = true; public string CurtailmentStyle { get; set; } = "Flag"; public string SingleLabel { get; set; } = "#N#D-#M #T"; public string GroupLabel { get; set; } = "#N#D-#M-#S #T";
        /// <summary>
        /// All four colour numbers share one range check, so 0 or 256 in any of them throws. Font
        /// and both label formats must contain a non-whitespace character.
        /// </summary>
        public void Validate() { if (CurtailmentStyle != "Flag" && CurtailmentStyle != "Slash") throw new ArgumentException("Choose Flag or Slash curtailment markers."); Placement.Validate(); foreach (var c in new[] { TextColor, MarkColor, LeaderColor, BarColor }) if (c < 1 || c > 255) throw new ArgumentException("Colour numbers must be between 1 and 255."); if (string.IsNullOrWhiteSpace(Font) || string.IsNullOrWhiteSpace(SingleLabel) || string.IsNullOrWhiteSpace(GroupLabel)) throw new ArgumentException("Enter a font and label formats."); }
    }
    /// <summary>Concrete design regimes that can be selected.</summary>
    public static class ConcreteDesignProfiles
    {
        public const string Sans = "SANS 10100-1:2000";
        public const string British = "BS 8110-1:1997";
        public const string Project = "Project-specific checked requirements";
        public static readonly string[] Choices = { "Unspecified", Sans, British, Project };
        /// <summary>
        /// A null value becomes "" and the result is trimmed. Only the bare and "-1" short forms of
        /// each regime are expanded. For example, " BS 8110 " becomes the full British label, while
        /// "bs 8110" is returned unchanged because the comparison is case-sensitive.
        /// </summary>
        public static string Normalize(string value)
        {
            var v = (value ?? "").Trim();
            if (v == "SANS 10100" || v == "SANS 10100-1") return Sans;
            if (v == "BS 8110" || v == "BS 8110-1") return British;
            return v;
        }
        /// <summary>
        /// Only the two full regime labels count once normalised, so "Unspecified" and the Project
        /// entry in Choices both return false.
        /// </summary>
        public static bool Supported(string value) { var v = Normalize(value); return v == Sans || v == British; }
    }
    public sealed class ConcreteDesignInputs
    {
        /// <summary>
        /// The numeric inputs are nullable, so a value that was never entered stays distinct from
        /// zero. The text inputs start as "Unspecified".
        /// </summary>
        public double? CubeStrength { get; set; }
        public double? YieldStrength { get; set; }
        public double? DesignSteelStress { get; set; }
        public string BarSurface { get; set; } = "Unspecified";
        public string StressState { get; set; } = "Unspecified";
        public string TopCast { get; set; } = "Unspecified";
        public string CornerLap { get; set; } = "Unspecified";
        public string ColumnCasting { get; set; } = "Unspecified";
        public double? AdjacentLapClear { get; set; }
        public string DesignReference { get; set; } = "";
    }
    public sealed class ConcreteRuleResult
    {
        /// <summary>
        /// Every property except Unit stays null until it is set. Unit defaults to "mm".
        /// </summary>
        public string Code { get; set; }
        public string State { get; set; }
        public string Reference { get; set; }
        public string Message { get; set; }
        public double? Required { get; set; }
        public double? Provided { get; set; }
        public string Unit { get; set; } = "mm";
    }
}
