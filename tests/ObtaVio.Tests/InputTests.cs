/*
 * Unit tests for the project detailing and stair connection input parsers. Each builds field
 * values as a key-to-text dictionary, passes it to Parse or Apply, and checks the resulting
 * objects or the ArgumentException messages. The detailing test first round-trips Settings through
 * Fields and Normalize, then edits the same dictionary to trigger each refusal in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;
using ObtaVio.UI;
using Xunit;

namespace ObtaVio.Tests;

public class InputTests
{
    [Fact]
    public void ProjectDetailingInputsRoundTripAndRefuseBadValues()
    {
        var settings = new Settings { DefaultSteelSpecification = "SANS 920 450 MPa" };
        settings.DetailingDefaults.RequiredCover = 40; settings.DetailingDefaults.Concrete.CubeStrength = 30; settings.DetailingDefaults.Concrete.BarSurface = "Deformed";
        // Fields gives one entry per input, keyed by its key, and Normalize gives the text that
        // Parse reads back, so this dictionary is the form as filled from these settings.
        var values = ProjectDetailingInputs.Fields(settings).ToDictionary(f => f.Key, f => f.Normalize());
        // Parsing into a fresh Settings shows the values come from the dictionary and not from the
        // target object. The unset aggregate size comes back null and the unset top-cast choice
        // comes back as Unspecified.
        var parsed = ProjectDetailingInputs.Parse(new Settings(), values);
        Assert.Equal("SANS 920 450 MPa", parsed.DefaultSteelSpecification);
        Assert.Equal(40, parsed.DetailingDefaults.RequiredCover);
        Assert.Null(parsed.DetailingDefaults.AggregateSize);
        Assert.Equal(30, parsed.DetailingDefaults.Concrete.CubeStrength);
        Assert.Equal("Deformed", parsed.DetailingDefaults.Concrete.BarSurface);
        Assert.Equal("Unspecified", parsed.DetailingDefaults.Concrete.TopCast);
        values["RequiredCover"] = "-5";
        Assert.Equal("Minimum cover must be positive or blank.", Assert.Throws<ArgumentException>(() => ProjectDetailingInputs.Parse(settings, values)).Message);
        // Blanking the cover clears the earlier error, so the top-cast answer is the one refused.
        values["RequiredCover"] = ""; values["Concrete.TopCast"] = "Maybe";
        Assert.Equal("Choose Top-cast bar.", Assert.Throws<ArgumentException>(() => ProjectDetailingInputs.Parse(settings, values)).Message);
    }

    [Fact]
    public void StairConnectionsApplyAndRefuseABendWithABeam()
    {
        var layout = new ExistingStairLayout(); layout.Beams.Add(new StairSupportBeam { Name = "Ground beam" });
        var flight = new ExistingStairFlight();
        // One beam, named Ground beam, exists. The lower end connects to it while the upper end is
        // bent, and that mix is accepted.
        var values = new Dictionary<string, string> { ["LowerBeam"] = "Ground beam", ["UpperBeam"] = "None", ["LowerLandingEnd"] = "Straight", ["UpperLandingEnd"] = "Bent top", ["LandingBentTail"] = "120", ["LandingBendRadius"] = "", ["MinimumBentTail"] = "100" };
        StairConnectionInputs.Apply(layout, flight, values);
        Assert.Equal(layout.Beams[0].Id, flight.LowerBeamId);
        Assert.Equal("Bent top", flight.UpperLandingEnd);
        Assert.Equal(120, flight.LandingBentTail);
        // The lower end now has both a beam and a bend, so Apply throws. The next assertion shows
        // the flight keeps its earlier Straight value, so a refused Apply leaves the flight
        // unchanged.
        values["LowerLandingEnd"] = "Bent bottom";
        Assert.Contains("either a flat-landing bend or a beam connection", Assert.Throws<ArgumentException>(() => StairConnectionInputs.Apply(layout, flight, values)).Message);
        Assert.Equal("Straight", flight.LowerLandingEnd);
    }
}
