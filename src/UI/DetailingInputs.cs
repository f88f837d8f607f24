/*
 * Turns a bar's detailing evidence into an ordered list of parameter fields, and reads edited
 * values back into a new DetailingEvidence. Fields and Parse share string keys: Fields sets each
 * key once and later changes only labels, and Parse looks values up by those keys. The dictionary
 * given to Parse must therefore hold the keys Fields produced for the same bar. Automatic rule
 * rows are display-only and never parsed, and anchorage or lap lengths measured on the drawing are
 * shown locked and not written back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using ObtaVio.Core;
using ObtaVio.Scheduling;
using ObtaVio.Standards;

namespace ObtaVio.UI;

/// <summary>Captures drawing-row facts; deterministic rules decide every acceptance state.</summary>
public static class DetailingInputs {
    /// <summary>
    /// Key and Label start equal; later code may rewrite Label, but Key stays the lookup name Parse
    /// uses, and a null value shows as an empty box.
    /// </summary>
    private static ParameterField Text(string key, string? value) =>
        new() { Key = key, Label = key, Value = value ?? "" };

    public static List<ParameterField> Fields(Bar b, Settings? settings = null) {
        settings ??= new();
        // resolved holds the drawing-level values the bar falls back to; they appear only as label
        // hints, never as field values.
        var d = b.Detailing ?? new(); var resolved = DetailingContext.Resolve(b, settings);
        var f = new List<ParameterField> {
            Text("Fabrication detail reference", d.FabricationReference),
            Text("Steel product standard and grade", d.SteelSpecification), Text("Steel notation", b.Grade),
            Text("Tolerance dimension (project shape)", d.FreeDimension),
            Text("Maximum aggregate size mm", d.AggregateSize > 0 ? d.AggregateSize.ToString("R", CultureInfo.InvariantCulture) : "")
        };
        // With no per-bar specification but a settings default, the label marks the field as an
        // override and names that default, while the key stays unchanged for Parse.
        if (string.IsNullOrWhiteSpace(d.SteelSpecification) && !string.IsNullOrWhiteSpace(settings.DefaultSteelSpecification))
            f.Single(v => v.Key == "Steel product standard and grade").Label = "Steel specification override (drawing: " + settings.DefaultSteelSpecification + ")";
        var concreteFields = ConcreteInputFields.Fields(d.Concrete ?? new());
        foreach (var field in concreteFields) { field.Section = "Per-set material overrides";
            if (field.Value == "" || field.Value == "Unspecified") {
                // A concrete field keyed Concrete.<Name> reads property <Name> of the resolved
                // concrete inputs, so every such key must name an existing ConcreteDesignInputs
                // property.
                var value = typeof(ConcreteDesignInputs).GetProperty(field.Key.Substring("Concrete.".Length))!.GetValue(resolved.Concrete);
                if (value is not null && Convert.ToString(value) != "Unspecified") field.Label += " (drawing default: " + Convert.ToString(value, CultureInfo.InvariantCulture) + ")";
            }
        }
        f.AddRange(concreteFields);
        if (d.AggregateSize <= 0 && resolved.AggregateSize > 0) f.Single(v => v.Key == "Maximum aggregate size mm").Label += " (drawing default: " + resolved.AggregateSize + ")";
        var automatic = ConcreteDesignRules.Evaluate(b, settings);
        foreach (var row in automatic) f.Add(new() { Key = "Automatic." + row.Code, Label = row.Code.Replace('_', ' ') + " — automatic", Kind = "ReadOnly", Value = row.State + ": " + row.Message });
        // Available-length fields exist only for ANCHORAGE and LAP_LENGTH codes that the automatic
        // rules reported; a drawing metric locks the field, and Parse then skips it.
        foreach (var code in new[] { "ANCHORAGE", "LAP_LENGTH" }.Where(code => automatic.Any(r => r.Code == code))) {
            var measured = DetailingContext.Provided(b, code, "mm");
            var available = Text("Available." + code, measured?.ToString("R", CultureInfo.InvariantCulture));
            available.Label = code == "ANCHORAGE" ? "Available anchorage beyond critical section mm" : "Actual lap overlap mm";
            if (b.DetailingMetrics.ContainsKey(code)) { available.Kind = "ReadOnly"; available.Label += " (from drawing)"; }
            f.Add(available);
        }
        // The bar's required checks come first, then extra stored codes, each once; Parse walks
        // the same union.
        var required = DetailingChecks.RequiredChecks(b).Concat(d.Requirements.Select(r => r.Code)).Distinct();
        foreach (var code in required) {
            var existing = d.Requirements.FirstOrDefault(v => v.Code == code);
            // A check other than COVER is hidden when nothing is stored as required and an
            // automatic rule with its own required value covers it for this member kind; Parse
            // then finds no required key and drops it.
            if (code != "COVER" && existing?.Required is null && automatic.Any(a => a.Required is not null && ConcreteDesignRules.Covers(a.Code, code, b.MemberKind))) continue;
            f.Add(Text(code + " required", existing?.Required?.ToString("R", CultureInfo.InvariantCulture)));
            // Unit fallback by code: MINIMUM_STEEL gives mm2 through the STEEL match,
            // SPLICE_PERCENT gives %, LINK_SPACING gives mm.
            string unit = existing?.Unit ?? (code.Contains("STEEL") || code.Contains("AREA") ? "mm2" : code == "SPLICE_PERCENT" ? "%" : "mm");
            double? provided = DetailingContext.Provided(b, code, unit);
            // A drawing measurement wins over the stored value and shows at most three decimals,
            // so 1234.5678 appears as 1234.568.
            var providedField = Text(code + " provided", provided?.ToString("0.###", CultureInfo.InvariantCulture) ?? existing?.Provided?.ToString("R", CultureInfo.InvariantCulture));
            if (provided is not null) { providedField.Kind = "ReadOnly"; providedField.Label += " (from drawing)"; }
            f.Add(providedField);
            f.Add(new() { Key = code + " comparison", Label = code + " comparison", Kind = "Choice", Choices = ["Minimum", "Maximum"], Value = existing?.Relation ?? (MaxChecks.Contains(code) ? "Maximum" : "Minimum") });
            var units = Text(code + " units", unit);
            // Each change on the units field asks the drawing again in the new unit: a hit locks
            // and fills the provided field, a miss makes it editable and clears it, discarding any
            // typed value.
            units.PropertyChanged += (sender, args) => {
                var measuredProvision = DetailingContext.Provided(b, code, units.Value);
                providedField.Kind = measuredProvision is null ? "Text" : "ReadOnly";
                providedField.Value = measuredProvision?.ToString("0.###", CultureInfo.InvariantCulture) ?? "";
            };
            f.Add(units);
        }
        return f;
    }
    /// <summary>
    /// Only used to pick the default comparison when none is stored.
    /// </summary>
    private static readonly string[] MaxChecks = ["LINK_SPACING", "MAXIMUM_STEEL", "CRACK_CONTROL", "RESTRAINT", "SPLICE_PERCENT"];
    /// <summary>
    /// Blank means not checked; otherwise invariant-culture text must be finite and not negative,
    /// so -5 or 1,5 throw.
    /// </summary>
    private static double? Number(string text) {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || !Bar.Finite(v) || v < 0)
            throw new ArgumentException("Enter a finite nonnegative number or leave an unchecked requirement blank.");
        return v;
    }
    public static DetailingEvidence Parse(Bar b, Dictionary<string, string> values, Settings? settings = null) {
        // Edits go to an object read back from the JSON of the stored detailing instead of to
        // b.Detailing, and members without a field keep their stored values.
        var d = Json.Read<DetailingEvidence>(Json.Write(b.Detailing ?? new()));
        d.FabricationReference = values["Fabrication detail reference"];
        d.SteelSpecification = values["Steel product standard and grade"]; d.FreeDimension = values["Tolerance dimension (project shape)"];
        // A blank size becomes 0, which Fields shows as blank again.
        d.AggregateSize = Number(values["Maximum aggregate size mm"]) ?? 0;
        d.Requirements.Clear();
        // The design reference has no field, so it is saved before the concrete inputs are
        // replaced and restored after.
        var reference = d.Concrete?.DesignReference;
        d.Concrete = ConcreteInputFields.Parse(values); d.Concrete.DesignReference = reference ?? "";
        // Stored codes come from b.Detailing because d's list was just cleared; TryGetValue skips
        // codes Fields hid.
        foreach (var code in DetailingChecks.RequiredChecks(b).Concat(b.Detailing?.Requirements.Select(r => r.Code) ?? []).Distinct()) if (values.TryGetValue(code + " required", out var requiredText)) {
            var required = Number(requiredText); var provided = Number(values[code + " provided"]);
            if (required is null && provided is null) continue;
            // With no required value, a provided number that the drawing supplies in the chosen
            // unit is only a display, so nothing is kept.
            if (required is null && DetailingContext.Provided(b, code, values[code + " units"]) is not null) continue;
            // Beams and columns accept only mm2; other members also accept mm2/m, so a slab in
            // mm2/m passes and a beam in mm2/m throws.
            if (new[] { "MINIMUM_STEEL", "MAXIMUM_STEEL" }.Contains(code) &&
                (values[code + " units"] is not ("mm2" or "mm2/m") || ((b.MemberKind == "beam" || b.MemberKind == "column") && values[code + " units"] != "mm2")))
                    throw new ArgumentException("Use mm2 for beam/column section steel; mesh steel may use mm2/m.");
            // The reference of a stored requirement with the same code is carried over, as the
            // form has no field for it.
            d.Requirements.Add(new() { Code = code, Required = required, Provided = provided, Relation = values[code + " comparison"], Unit = values[code + " units"], Reference = b.Detailing?.Requirements.FirstOrDefault(r => r.Code == code)?.Reference ?? "" });
        }
        d.ProvidedValues = d.ProvidedValues ?? new Dictionary<string, double>();
        foreach (string code in new[] { "ANCHORAGE", "LAP_LENGTH" }) {
            if (!values.TryGetValue("Available." + code, out var text) || b.DetailingMetrics.ContainsKey(code)) continue;
            double? available = Number(text);
            // A blank entry removes an earlier override rather than storing zero.
            if (available.HasValue) d.ProvidedValues[code] = available.Value; else d.ProvidedValues.Remove(code);
        }
        return d;
    }
}
