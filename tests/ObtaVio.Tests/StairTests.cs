/*
 * Unit tests of DogLegStair.Build and StairInputs.Validate on default and altered
 * DogLegStairParameters, with no drawing. They check the Lower-Bottom set's count, spacing and
 * path against worked cover and slope figures. They also check that a BarSetEdit changes or
 * removes only its own role, and they check the messages for refused inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.UI;
using Xunit;

namespace ObtaVio.Tests;

public class StairTests
{
    [Fact]
    public void DefaultStairPlacesTheFlightBarsAtTheSpacingAndCover()
    {
        var p = new DogLegStairParameters();
        StairInputs.Validate(p);
        var scene = DogLegStair.Build(p);
        var bottom = scene.Bars.Single(b => b.DetailRole == "Lower-Bottom");
        // 1200 wide less 2 x (25 + 6) is 1138: 9 bars at 1138 / 8.
        Assert.Equal(9, bottom.Quantity);
        Assert.Equal(142.25, bottom.Spacing, 6);
        // The bar turns level in the bottom landing under its 12 + 10 mesh: -200 + 25 + 12 + 10 + 6.
        var control = bottom.Wizard.ControlPoints;
        Assert.Equal(-147, control[1].Y, 6);
        Assert.Equal(600, (control[1] - control[0]).Length, 6);
        // Along the flight it lies cover + d/2 = 31 above the soffit, whose slope is 175 / 300.
        double c = Math.Cos(Math.Atan(175.0 / 300)), soffitAtK1 = -180 / c + control[1].X * 175 / 300;
        Assert.Equal(31, (control[1].Y - soffitAtK1) * c, 6);
        Assert.Contains(bottom.DetailViews, v => v.Name == "Section A-A");
        Assert.Contains(scene.Bars, b => b.DetailViews.Any(v => v.Name == "Section C-C"));
    }

    [Fact]
    public void AnEditChangesItsOwnSetOnly()
    {
        var p = new DogLegStairParameters();
        var before = DogLegStair.Build(p);
        // A spacing of 100 instead of 142.25 over the same 1138 needs 12 gaps, so 13 bars.
        var after = DogLegStair.Build(p, new List<BarSetEdit> { new() { Role = "Lower-Bottom", Spacing = 100 } });
        Assert.Equal(13, after.Bars.Single(b => b.DetailRole == "Lower-Bottom").Quantity);
        foreach (var bar in before.Bars.Where(b => b.DetailRole != "Lower-Bottom"))
        {
            var same = after.Bars.Single(b => b.DetailRole == bar.DetailRole);
            Assert.Equal(bar.Quantity, same.Quantity);
            // Vertices are compared as JSON, so every untouched set must keep exactly the same
            // path.
            Assert.Equal(Json.Write(bar.Vertices), Json.Write(same.Vertices));
        }
        // A suppressed role is left out of the built bars entirely.
        Assert.DoesNotContain(DogLegStair.Build(p, new List<BarSetEdit> { new() { Role = "Upper-DistributionBottom", Suppressed = true } }).Bars, b => b.DetailRole == "Upper-DistributionBottom");
    }

    [Fact]
    public void InvalidStairsAreRefused()
    {
        // Bend radius 40 is refused by Validate. The thin waist and the long support extension are
        // refused by Build itself.
        Assert.Equal("Lower-Bottom: increase the centreline radius for the selected diameter.", Assert.Throws<ArgumentException>(() => StairInputs.Validate(new DogLegStairParameters { BendRadius = 40 })).Message);
        Assert.Equal("Waist does not clear cover and the flight reinforcement layers.", Assert.Throws<ArgumentException>(() => DogLegStair.Build(new DogLegStairParameters { Waist = 90 })).Message);
        Assert.Equal("Section A-A: top support zones overlap; reduce their extent or choose continuous top bars.", Assert.Throws<ArgumentException>(() => DogLegStair.Build(new DogLegStairParameters { SupportExtension = 1800 })).Message);
    }
}
