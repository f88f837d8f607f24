/*
 * Unit tests of shape geometry and length rules, each built in memory and checked against worked
 * numbers. SANS and British shape codes are evaluated for formula and cutting length. Distribution
 * counts bars across a width inside the cover. DogLegStair.Fillet rounds a corner with an arc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.Standards;
using Xunit;

namespace ObtaVio.Tests;

public class ShapeTests
{
    [Fact]
    public void SansCode37IsCutFromTheTable1FormulaRoundedUpTo50()
    {
        // Shape 37 with A 500, B 300, diameter 12 and bend radius 42. Its geometry is created
        // before Evaluate is called.
        var bar = new Bar { Standard = StandardService.Sans, ShapeCode = "37", Shape = "L", Grade = "Y", Diameter = 12, BendRadius = 42, Dimensions = new() { 500, 300 } };
        var service = new StandardService();
        bar.Vertices = service.CreateGeometry(bar);
        var length = service.Evaluate(bar, new Settings());
        // A + B - r/2 - d = 500 + 300 - 18 - 12.
        Assert.True(length.RulesApplied, length.Review);
        Assert.Equal(770, length.CalculatedLength, 6);
        // The calculated 770 rounds up to the next 50, giving 800.
        Assert.Equal(800, length.CuttingLength, 6);
        // Unit mass for 12 mm is the area pi x 36 mm2 times 7850 kg/m3, divided by 1e6 to give kg
        // per metre.
        Assert.Equal(Math.PI * 36 * 7850 / 1e6, Lengths.UnitMass(12, new Settings().Density), 9);
        // 505 is not a multiple of 10, so Evaluate returns the invalid-input review.
        bar.Dimensions[0] = 505;
        Assert.StartsWith("INVALID SANS INPUT: Use bending dimensions in multiples of 10 mm", service.Evaluate(bar, new Settings()).Review);
    }

    [Fact]
    public void SansCode54RunsBBetweenItsBends()
    {
        var bar = new Bar { Standard = StandardService.Sans, ShapeCode = "54", Shape = "Z", Grade = "Y", Diameter = 12, BendRadius = 42, Dimensions = new() { 300, 600, 200 } };
        // With B 600, C 200 and d 12, the end point is 600 - 12 = 588 along X and -(200 - 6) =
        // -194 in Y.
        var end = new StandardService().CreateGeometry(bar).Last().Point;
        // The far leg starts B - d along and drops C - d/2.
        Assert.Equal((588.0, -194.0), (end.X, end.Y));
    }

    [Fact]
    public void BritishShape11IsCutUpTo25()
    {
        var bar = new Bar { Standard = StandardService.British, ShapeCode = "11", Grade = "H", Diameter = 12, Dimensions = new() { 400, 300 } };
        // Configure fills in the shape and detailing fields from the code before the length is
        // evaluated.
        BritishShapes.Configure(bar);
        var length = new StandardService().Evaluate(bar, new Settings());
        // A + B - 0.5r - d = 400 + 300 - 12 - 12.
        Assert.True(length.RulesApplied, length.Review);
        Assert.Equal(676, BritishShapes.FormulaLength(bar), 6);
        // The formula length of 676 rounds up to 700, the next multiple of 25.
        Assert.Equal(700, length.CuttingLength, 6);
        // Recoded as a U bar, its free dimension follows the new code.
        bar.ShapeCode = "21"; bar.Dimensions = new() { 300, 400, 300 };
        // Configure is run again after the code changes, so Shape becomes BS21 and the free
        // dimension moves to C.
        BritishShapes.Configure(bar);
        Assert.Equal(("BS21", "C"), (bar.Shape, bar.Detailing.FreeDimension));
    }

    [Fact]
    public void DistributionCountsBarsInsideTheCover()
    {
        // 1000 - 2 * (25 + 8) = 934 usable; at 150 that is 7 bars.
        var distribution = Distribution.Compute(1000, 25, 16, 150);
        Assert.Equal(7, distribution.Count);
        // The first offset is cover plus half the bar diameter: 25 + 8 = 33.
        Assert.Equal(33, distribution.FirstOffset, 6);
        // FitCover keeps the cover fixed and adds one bar: 8 bars over 934 give a spacing of 934 /
        // 7, about 133.4.
        var fitted = Distribution.FitCover(1000, 25, 16, 150);
        Assert.Equal(8, fitted.Count);
        Assert.Equal(934 / 7.0, fitted.ActualSpacing, 6);
        // A width of 40 is less than twice 33, so Compute throws.
        Assert.Throws<ArgumentException>(() => Distribution.Compute(40, 25, 16, 150));
        // 80 - 66 = 14 usable, narrower than a bar: one bar fits.
        Assert.Equal(1, Distribution.FitCover(80, 25, 16, 150).Count);
    }

    [Fact]
    public void FilletRoundsARightAngleWithAQuarterArc()
    {
        // The corner at the origin joins a leg running up and a leg running along X. With radius
        // 40 it becomes two points, each 40 along its leg.
        var path = DogLegStair.Fillet(new List<V3> { new(0, 100, 0), new(0, 0, 0), new(100, 0, 0) }, 40);
        Assert.Equal(4, path.Count);
        Assert.Equal(40, path[1].Point.Y, 6);
        // The bulge is tan of a quarter of the 90-degree sweep: tan(pi/8), about 0.414.
        Assert.Equal(Math.Tan(Math.PI / 8), path[1].Bulge, 9);
        Assert.Equal(40, path[2].Point.X, 6);
        // A leg of 30 is shorter than the 40 radius, so the fillet is refused.
        Assert.Throws<ArgumentException>(() => DogLegStair.Fillet(new List<V3> { new(0, 30, 0), new(0, 0, 0), new(100, 0, 0) }, 40));
    }
}
