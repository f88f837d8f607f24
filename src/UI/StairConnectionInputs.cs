/*
 * Builds the connection form for one stair flight and applies its answers. Fields shows support
 * beams by name, with None for no beam, and fills each field from the flight's current values.
 * Dialog checks the answers by running Apply on an object read back from Json.Write(flight), so
 * the flight itself is not written while the form is open. Apply parses into another such object,
 * checks it, and copies seven connection members onto the flight only when nothing threw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObtaVio.Core;
using ObtaVio.Geometry;

namespace ObtaVio.UI;

/// <summary>A flight's connection options: support beams, landing ends and their bends.</summary>
public static class StairConnectionInputs
{
    static List<ParameterField> Fields(ExistingStairLayout layout, ExistingStairFlight flight)
    {
        // None is always the first choice, and beams are listed by name; Apply maps a name back to
        // the first beam that has it.
        var beams = new[] { "None" }.Concat(layout.Beams.Select(b => b.Name)).ToArray();
        // An id with no matching beam, the empty id included, shows as None.
        Func<string, string> beam = id => layout.Beams.FirstOrDefault(b => b.Id == id)?.Name ?? "None";
        // A null landing bend radius shows as an empty field, which Apply turns back into null.
        return new List<ParameterField>
        {
            new() { Key = "LowerBeam", Label = "Lower support beam", Kind = "Choice", Choices = beams, Value = beam(flight.LowerBeamId) },
            new() { Key = "UpperBeam", Label = "Upper support beam", Kind = "Choice", Choices = beams, Value = beam(flight.UpperBeamId) },
            new() { Key = "LowerLandingEnd", Label = "Lower flat-landing end", Kind = "Choice", Choices = StairLandingBends.Modes, Value = flight.LowerLandingEnd },
            new() { Key = "UpperLandingEnd", Label = "Upper flat-landing end", Kind = "Choice", Choices = StairLandingBends.Modes, Value = flight.UpperLandingEnd },
            new() { Key = "LandingBentTail", Label = "Landing bent-end straight tail mm", Kind = "Number", Value = flight.LandingBentTail.ToString("R", CultureInfo.InvariantCulture) },
            new() { Key = "LandingBendRadius", Label = "Landing bend radius mm (blank: project bend radius)", Value = flight.LandingBendRadius?.ToString("R", CultureInfo.InvariantCulture) ?? "" },
            new() { Key = "MinimumBentTail", Label = "Beam anchorage minimum bent tail mm", Kind = "Number", Value = flight.MinimumBentTail.ToString("R", CultureInfo.InvariantCulture) }
        };
    }
    public static ParameterDialog Dialog(ExistingStairLayout layout, ExistingStairFlight flight, DogLegStairParameters p)
    {
        var dialog = new ParameterDialog("Connections: " + flight.Name, "Choose how the flight's main bars end at each support. A bent landing end and a beam connection cannot share an end.", Fields(layout, flight), "Apply");
        // Returns null when the trial Apply succeeds, or the ArgumentException's message when it
        // refuses a value.
        dialog.ValidateValues = values => { try { Apply(layout, Json.Read<ExistingStairFlight>(Json.Write(flight)), values); return null; } catch (ArgumentException ex) { return ex.Message; } };
        return dialog;
    }
    /// <summary>Sets the flight's connection options; the flight is left as it was when a value is refused.</summary>
    public static void Apply(ExistingStairLayout layout, ExistingStairFlight flight, Dictionary<string, string> values)
    {
        // All parsing and checking happen on edited, so a throw leaves flight as it was.
        var edited = Json.Read<ExistingStairFlight>(Json.Write(flight));
        // None gives an empty id, and a name matching no beam throws.
        Func<string, string> beam = name => name == "None" ? "" : layout.Beams.FirstOrDefault(b => b.Name == name)?.Id ?? throw new ArgumentException("Choose a support beam.");
        // values[key] throws KeyNotFoundException, not ArgumentException, for a missing key. Any
        // parsable double is accepted here, including 0 and negatives, and the message uses the
        // raw key, for example "LandingBentTail must be numeric."
        Func<string, double> number = key => double.TryParse(values[key], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : throw new ArgumentException(key + " must be numeric.");
        edited.LowerBeamId = beam(values["LowerBeam"]); edited.UpperBeamId = beam(values["UpperBeam"]);
        // Landing-end texts are stored unchecked; only StairLandingBends.Validate below looks at
        // them.
        edited.LowerLandingEnd = values["LowerLandingEnd"]; edited.UpperLandingEnd = values["UpperLandingEnd"];
        edited.LandingBentTail = number("LandingBentTail"); edited.MinimumBentTail = number("MinimumBentTail");
        // A blank or whitespace radius means null.
        edited.LandingBendRadius = string.IsNullOrWhiteSpace(values["LandingBendRadius"]) ? null : number("LandingBendRadius");
        // 0, negatives and values failing Bar.Finite are refused, with the flight's name leading
        // the message.
        if (!Bar.Finite(edited.MinimumBentTail) || edited.MinimumBentTail <= 0) throw new ArgumentException(flight.Name + ": minimum bent tail must be positive.");
        StairLandingBends.Validate(edited);
        // Only these seven members are copied back onto flight; edited is then dropped.
        flight.LowerBeamId = edited.LowerBeamId; flight.UpperBeamId = edited.UpperBeamId; flight.LowerLandingEnd = edited.LowerLandingEnd; flight.UpperLandingEnd = edited.UpperLandingEnd;
        flight.LandingBentTail = edited.LandingBentTail; flight.LandingBendRadius = edited.LandingBendRadius; flight.MinimumBentTail = edited.MinimumBentTail;
    }
}
