/*
 * Turns the drawing-wide detailing settings into keyed text fields for a parameter form, and
 * parses the edited texts back. ConcreteInputFields reflects over each public property of
 * ConcreteDesignInputs except DesignReference. Properties listed in choices become choice fields,
 * and the rest become nullable numbers. ProjectDetailingInputs puts three project fields ahead of
 * the concrete ones. Its Parse writes only to the Settings object that Json.Read builds from
 * Json.Write(old), and throws ArgumentException on the first refused value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObtaVio.Core;

namespace ObtaVio.UI;

/// <summary>
/// Concrete design inputs keyed "Concrete." + property. Numbers are optional; choices default to
/// Unspecified.
/// </summary>
public static class ConcreteInputFields
{
    /// <summary>
    /// Properties named here become Choice fields. Parse checks the text with Contains, so it must
    /// match an entry exactly, case included. The first entry, Unspecified, is what a blank or null
    /// value turns into.
    /// </summary>
    static readonly Dictionary<string, string[]> choices = new()
    {
        ["BarSurface"] = new[] { "Unspecified", "Deformed", "Plain" }, ["StressState"] = new[] { "Unspecified", "Tension", "Compression" },
        ["TopCast"] = new[] { "Unspecified", "Yes", "No" }, ["CornerLap"] = new[] { "Unspecified", "Yes", "No" }, ["ColumnCasting"] = new[] { "Unspecified", "Vertical", "Horizontal" }
    };
    /// <summary>
    /// Fields and Parse both index this dictionary directly, so a reflected property with no entry
    /// here throws KeyNotFoundException.
    /// </summary>
    static readonly Dictionary<string, string> labels = new()
    {
        ["CubeStrength"] = "Concrete cube strength MPa", ["YieldStrength"] = "Steel yield strength MPa", ["DesignSteelStress"] = "Design steel stress MPa",
        ["BarSurface"] = "Bar surface", ["StressState"] = "Bar stress state", ["TopCast"] = "Top-cast bar", ["CornerLap"] = "Lap at a corner",
        ["ColumnCasting"] = "Column casting", ["AdjacentLapClear"] = "Clear gap to adjacent lap mm"
    };
    /// <summary>
    /// Field order follows GetProperties, which .NET does not promise to be declaration order.
    /// </summary>
    static IEnumerable<System.Reflection.PropertyInfo> Properties => typeof(ConcreteDesignInputs).GetProperties().Where(p => p.Name != nameof(ConcreteDesignInputs.DesignReference));
    /// <summary>
    /// Choice properties are cast to string and all others to double?. Numbers use the round-trip
    /// "R" format in the invariant culture, so 2.5 shows as "2.5" and null shows as an empty field.
    /// </summary>
    public static List<ParameterField> Fields(ConcreteDesignInputs c) => Properties.Select(p => choices.TryGetValue(p.Name, out var options)
        ? new ParameterField { Key = "Concrete." + p.Name, PropertyName = p.Name, Label = labels[p.Name], Kind = "Choice", Choices = options, Value = (string)p.GetValue(c) ?? "Unspecified" }
        : new ParameterField { Key = "Concrete." + p.Name, PropertyName = p.Name, Label = labels[p.Name], Value = ((double?)p.GetValue(c))?.ToString("R", CultureInfo.InvariantCulture) ?? "" }).ToList();
    public static ConcreteDesignInputs Parse(Dictionary<string, string> values)
    {
        var c = new ConcreteDesignInputs();
        // A blank number is skipped and keeps the value the new object was built with. Otherwise
        // the text must parse in the invariant culture, pass Bar.Finite and be at least 0. So "0"
        // is accepted, while "-1" and "1,5" throw, since NumberStyles.Float allows no thousands
        // separator.
        foreach (var p in Properties)
        {
            // A missing key, a null value and whitespace are all treated as blank.
            var text = values.TryGetValue("Concrete." + p.Name, out var v) ? (v ?? "").Trim() : "";
            // A blank choice becomes Unspecified. Any text not in the list, such as "yes" in
            // lowercase, is refused with the field's label in the message.
            if (choices.TryGetValue(p.Name, out var options)) { if (text == "") text = "Unspecified"; if (!options.Contains(text)) throw new ArgumentException("Choose " + labels[p.Name] + "."); p.SetValue(c, text); }
            else if (text != "") p.SetValue(c, double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && Bar.Finite(d) && d >= 0 ? d : throw new ArgumentException(labels[p.Name] + " must be a number of at least 0."));
        }
        return c;
    }
}

/// <summary>The drawing-wide detailing inputs of SBARDETAILINPUTS: steel, cover, aggregate and concrete defaults.</summary>
public static class ProjectDetailingInputs
{
    /// <summary>
    /// Null gives an empty field; any other value gives its round-trip invariant form.
    /// </summary>
    static string N(double? v) => v?.ToString("R", CultureInfo.InvariantCulture) ?? "";
    public static List<ParameterField> Fields(Settings s)
    {
        // A null DetailingDefaults or Concrete is shown with the values of freshly constructed
        // objects.
        var d = s.DetailingDefaults ?? new DetailingDefaults();
        var f = new List<ParameterField>
        {
            new() { Key = "SteelSpecification", Label = "Steel product standard and grade", Value = s.DefaultSteelSpecification ?? "" },
            new() { Key = "RequiredCover", Label = "Minimum cover mm", Value = N(d.RequiredCover) },
            new() { Key = "AggregateSize", Label = "Maximum aggregate size mm", Value = N(d.AggregateSize) }
        };
        f.AddRange(ConcreteInputFields.Fields(d.Concrete ?? new()));
        return f;
    }
    public static Settings Parse(Settings old, Dictionary<string, string> values)
    {
        // All edits below go onto s and never onto old.
        var s = Json.Read<Settings>(Json.Write(old));
        // Unlike the concrete numbers, cover and aggregate size must be strictly positive: blank
        // gives null and "0" throws. The message names aggregate size for any key other than
        // RequiredCover.
        Func<string, double?> number = key => { var t = (values.TryGetValue(key, out var v) ? v : "").Trim(); return t == "" ? null : double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && Bar.Finite(d) && d > 0 ? d : throw new ArgumentException((key == "RequiredCover" ? "Minimum cover" : "Maximum aggregate size") + " must be positive or blank."); };
        // The steel specification is stored as trimmed text with no check, and a missing key
        // stores an empty string.
        s.DefaultSteelSpecification = (values.TryGetValue("SteelSpecification", out var spec) ? spec : "").Trim();
        // DesignReference has no form field, so it is read from the old defaults before they are
        // replaced and put back on the new Concrete object.
        var reference = s.DetailingDefaults?.Concrete?.DesignReference ?? "";
        // The whole DetailingDefaults object is rebuilt, so any member not set here takes the
        // value a new DetailingDefaults gives it.
        s.DetailingDefaults = new DetailingDefaults { RequiredCover = number("RequiredCover"), AggregateSize = number("AggregateSize"), Concrete = ConcreteInputFields.Parse(values) };
        s.DetailingDefaults.Concrete.DesignReference = reference;
        // Validate runs only after every field has parsed and DesignReference has been restored.
        s.DetailingDefaults.Validate();
        return s;
    }
}
