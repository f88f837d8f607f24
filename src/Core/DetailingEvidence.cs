/*
 * Resolves the detailing evidence of a bar against project settings, and finds the value a bar
 * provides for a named check code. Resolve works on the object that Json.Read returns from the
 * written JSON of the bar's evidence. It then fills in the steel specification, blank concrete
 * inputs and the aggregate size from the settings. Provided tries its sources in a fixed order:
 * direct bar fields, computed steel area per metre, stored detailing metrics, bar gaps measured in
 * detail views, supplied values, then requirement rows. Signature hashes the resolved context
 * values in a fixed array order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ObtaVio.Core;

public static class DetailingContext {
    /// <summary>
    /// A bar scheduled to BS 8666:2020 with a blank specification falls back to the settings
    /// default. Any other standard keeps the bar's own value, even when it is blank. Null settings
    /// or null values give an empty string, never null.
    /// </summary>
    public static string SteelSpecification(Bar b, Settings settings) {
        var value = b.Detailing?.SteelSpecification;
        return b.Standard == "BS 8666:2020" && string.IsNullOrWhiteSpace(value)
            ? settings?.DefaultSteelSpecification ?? ""
            : value ?? "";
    }

    public static DetailingEvidence Resolve(Bar b, Settings settings) {
        // A bar with no evidence starts from a fresh DetailingEvidence. The assignments below act
        // on the returned object, not on b.Detailing.
        var resolved = Json.Read<DetailingEvidence>(Json.Write(b.Detailing ?? new DetailingEvidence()));
        // The specification is always overwritten with the fallback-aware value.
        resolved.SteelSpecification = SteelSpecification(b, settings);
        var d = settings?.DetailingDefaults ?? new DetailingDefaults();
        resolved.Concrete ??= new ConcreteDesignInputs();
        var defaults = d.Concrete ?? new ConcreteDesignInputs();
        // Each public property except DesignReference takes the default when it is null, blank, or
        // the text "Unspecified". A non-null value that is not a string, such as a number, is kept
        // as it is.
        foreach (var property in typeof(ConcreteDesignInputs).GetProperties()
            .Where(property => property.Name != nameof(ConcreteDesignInputs.DesignReference))) {
            var value = property.GetValue(resolved.Concrete);
            if (value == null || value is string text && (text == "Unspecified" || string.IsNullOrWhiteSpace(text)))
                property.SetValue(resolved.Concrete, property.GetValue(defaults));
        }
        // An aggregate size of zero or less counts as unset. It is replaced only when the defaults
        // carry a value.
        if (resolved.AggregateSize <= 0 && d.AggregateSize.HasValue)
            resolved.AggregateSize = d.AggregateSize.Value;
        return resolved;
    }

    /// <summary>
    /// Returns the value the bar offers for a check code, or null when none is known. The first
    /// matching branch wins, so the order of the branches decides which source is used.
    /// </summary>
    public static double? Provided(Bar b, string code, string unit = "mm") {
        if (code == "COVER") return b.Cover;
        if (code == "LINK_DIAMETER" && b.Location == "LINKS") return b.Diameter;
        if (code == "LINK_SPACING" && b.Location == "LINKS") return b.Spacing;
        // Area per metre width is bar area times 1000 over spacing. For example, diameter 12 at
        // spacing 200 gives π·144/4·1000/200 ≈ 565.5. Links, and spacing that is zero, negative or
        // NaN, give null.
        if ((code == "MINIMUM_STEEL" || code == "MAXIMUM_STEEL") && unit == "mm2/m")
            return !(b.Spacing > 0) || b.Location == "LINKS" ? null :
                Math.PI * b.Diameter * b.Diameter / 4 * 1000 / b.Spacing;
        if (code == "MINIMUM_STEEL" || code == "MAXIMUM_STEEL") {
            // The key depends on member kind: columns use LONGITUDINAL_AREA, and beams use
            // MINIMUM_FACE_STEEL_AREA for the minimum and FACE_STEEL_AREA for the maximum. Any
            // other kind uses STEEL_AREA. A missing key returns null without trying the later
            // sources.
            var key = b.MemberKind == "column" ? "LONGITUDINAL_AREA" :
                b.MemberKind == "beam" ? (code == "MINIMUM_STEEL" ? "MINIMUM_FACE_STEEL_AREA" : "FACE_STEEL_AREA") : "STEEL_AREA";
            return b.DetailingMetrics.TryGetValue(key, out var area) ? area : (double?)null;
        }
        if (b.DetailingMetrics.TryGetValue(code, out var metric)) return metric;
        // Beam crack control takes views whose dots share one Y within 1e-6 and sorts their
        // distinct X values. It returns the largest gap between neighbours, so X values 40, 100,
        // 100 and 180 give gaps 60 and 80, and the result is 80. With no gap found, it falls
        // through to the next source.
        if (code == "CRACK_CONTROL" && b.MemberKind == "beam") {
            var gaps = b.DetailViews.Where(v => v.Dots.Count > 1 && v.Dots.Max(p => p.Y) - v.Dots.Min(p => p.Y) < 1e-6)
                .SelectMany(v => {
                    var xs = v.Dots.Select(p => p.X).Distinct().OrderBy(x => x).ToArray();
                    return xs.Zip(xs.Skip(1), (a, z) => z - a);
                })
                .ToList();
            if (gaps.Count > 0) return gaps.Max();
        }
        if (b.Detailing?.ProvidedValues != null && b.Detailing.ProvidedValues.TryGetValue(code, out var supplied))
            return supplied;
        // Only anchorage and lap length use requirement rows: the Provided value of the first row
        // with that code in mm. Every other code ends with null.
        return (code == "ANCHORAGE" || code == "LAP_LENGTH")
            ? b.Detailing?.Requirements.FirstOrDefault(v => v.Code == code && v.Unit == "mm")?.Provided
            : null;
    }

    /// <summary>
    /// Calls Resolve, so defaults filled in from the settings also shape the hash. The concrete
    /// inputs except DesignReference are included in reflection order.
    /// </summary>
    public static string Signature(Bar b, Settings settings) {
        var resolved = Resolve(b, settings);
        return PortableHash.Text(Json.Write(new object[] { settings?.DesignCode, settings?.NationalAnnex, resolved.SteelSpecification,
            settings?.DetailingDefaults?.RequiredCover, resolved.AggregateSize,
            typeof(ConcreteDesignInputs).GetProperties().Where(property => property.Name != nameof(ConcreteDesignInputs.DesignReference))
                .Select(property => property.GetValue(resolved.Concrete)).ToArray() }));
    }
}

/// <summary>
/// Per-bar detailing record. Strings and collections start empty rather than null, and Provided
/// reads Requirements without a null check.
/// </summary>
public sealed class DetailingEvidence {
    public ConcreteDesignInputs Concrete { get; set; } = new();
    public double? BritishSpecifiedRadius { get; set; }
    public string DesignReference { get; set; } = "";
    public string RuleBasis { get; set; } = "";
    public string VerifiedSignature { get; set; } = "";
    public string VerifiedContextSignature { get; set; } = "";
    public string FabricationReference { get; set; } = "";
    public string BritishShapeReviewReference { get; set; } = "";
    public string BritishShapeReviewSignature { get; set; } = "";
    public string BritishShapeCode { get; set; } = "";
    public List<double> BritishShapeDimensions { get; set; } = new();
    public double AggregateSize { get; set; }
    public string SteelSpecification { get; set; } = "";
    public string FreeDimension { get; set; } = "";
    public List<DetailingRequirement> Requirements { get; set; } = new();
    public Dictionary<string, double> ProvidedValues { get; set; } = new();
}
public sealed class DetailingDefaults {
    public ConcreteDesignInputs Concrete { get; set; } = new();
    public double? RequiredCover { get; set; }
    public double? AggregateSize { get; set; }
    /// <summary>
    /// True when cover or aggregate is set, or when any concrete input except DesignReference is
    /// non-null and not "" or "Unspecified". Non-string values count as set whenever they are
    /// non-null.
    /// </summary>
    public bool Active => RequiredCover.HasValue || AggregateSize.HasValue ||
        typeof(ConcreteDesignInputs).GetProperties().Where(property => property.Name != nameof(ConcreteDesignInputs.DesignReference))
            .Any(property => property.GetValue(Concrete ?? new()) is { } text &&
                (text is not string s || s != "Unspecified" && s != ""));

        /// <summary>
        /// Null values pass. Set double? inputs must be finite and nonnegative, and CubeStrength
        /// and YieldStrength must be above zero. Cover and aggregate must be positive, so a cover
        /// of 0 throws.
        /// </summary>
        public void Validate() {
            foreach (var property in typeof(ConcreteDesignInputs).GetProperties().Where(p => p.PropertyType == typeof(double?)))
            if (property.GetValue(Concrete ?? new()) is double value &&
                    (!Bar.Finite(value) || value < 0 || property.Name is "CubeStrength" or "YieldStrength" && value <= 0))
                throw new ArgumentException(property.Name + " must be finite and nonnegative.");
            foreach (var value in new[] { RequiredCover, AggregateSize })
                if (value.HasValue && (!Bar.Finite(value.Value) || value <= 0)) throw new ArgumentException("Drawing cover and aggregate size must be positive or blank.");
        }
}
/// <summary>
/// One check row. Provided can be read back by DetailingContext.Provided for anchorage and lap
/// codes in mm.
/// </summary>
public sealed class DetailingRequirement {
    public string Code { get; set; } = "";
    public string Description { get; set; } = "";
    public string Relation { get; set; } = "Minimum";
    public string Unit { get; set; } = "mm";
    public string Reference { get; set; } = "";
    public double? Required { get; set; }
    public double? Provided { get; set; }
}
