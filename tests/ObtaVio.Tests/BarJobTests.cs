/*
 * These tests drive the bar-creation commands through Host. Each test opens a fresh drawing,
 * answers every prompt of a command with one script line, reads the bars back with Host.Bars and
 * checks their stored data and what the command printed. Host fails a run that leaves any answer
 * unread, so each answer list has to match the command's prompts exactly. Two tests call a private
 * workflow or a named lambda of the command class directly, because the command itself would stop
 * at the licence gate.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using ObtaVio.Core;
using ObtaVio.UI;
using Xunit;

namespace ObtaVio.Tests;

/// <summary>
/// Host keeps the prompt reader, the output writer and the active drawing in static state, so these
/// tests share the non-parallel Host collection.
/// </summary>
[Collection("Host")]
public class BarJobTests
{
    /// <summary>Answers to the bar input prompts: member, mark, diameter, grade, quantity, location.</summary>
    static string[] Input(string diameter = "", string quantity = "", string location = "") => new[] { "", "", diameter, "", quantity, location };

    [Fact]
    public void StraightBarFromTheCommandLine()
    {
        Host.Open();
        // The answers run member, mark, diameter, grade, quantity and location, then the two end
        // points; the empty mark comes back as "1" and the location TOP picks the layer.
        Host.Run("SBAR", new[] { "Slab 1", "", "12", "", "4", "TOP", "0,0", "2000,0" });
        var bar = Host.Bars().Single().Data;
        Assert.Equal(("Slab 1", "1", 12.0, 4, "SB-REBAR-TOP"), (bar.Member, bar.Mark, bar.Diameter, bar.Quantity, bar.Layer));
        Assert.Equal(2000, (bar.Vertices[1].Point - bar.Vertices[0].Point).Length, 6);
        // The callout is a separate entity, found in the current space by the handle the bar
        // stores.
        Assert.Contains(Host.Entities<Entity>(), e => e.Handle.ToString() == bar.LabelHandle);
    }

    [Fact]
    public void DrawnBarTakesItsKeywordsThenTwoPoints()
    {
        Host.Open();
        // The keyword answers are each followed by their value, so "Diameter" takes "20" and
        // "Quantity" takes "3" before the two points.
        var output = Host.Call("SBARDRAW", () => Host.Commands("DrawInteractive"), "Diameter", "20", "Quantity", "3", "0,0", "1500,500");
        var bar = Host.Bars().Single().Data;
        Assert.Equal((20.0, 3), (bar.Diameter, bar.Quantity));
        Assert.Contains("Point-drawn bar created", output);
    }

    [Fact]
    public void SansCodedShapeIsPlacedWithItsCutLength()
    {
        Host.Open();
        // The answers are the shape code, the six bar inputs with diameter 12, dimensions A and B,
        // the insertion point and a rotation of 90.
        var output = Host.Run("SBARSANS", new[] { "37" }.Concat(Input("12")).Concat(new[] { "1000", "500", "100,100", "90" }).ToArray());
        var bar = Host.Bars().Single().Data;
        Assert.Equal(("37", "SANS 282:2011"), (bar.ShapeCode, bar.Standard));
        // A rotation of 90 turns the bar's X axis from (1,0) to (0,1).
        Assert.Equal(0, bar.AxisX.X, 6); Assert.Equal(1, bar.AxisX.Y, 6);
        // A + B - r/2 - d = 1000 + 500 - 18 - 12 = 1470, cut up to 1500.
        Assert.Contains("cut 1500 mm", output);
    }

    [Fact]
    public void BritishRegularShapeIsInsertedWithItsReview()
    {
        Host.Open();
        // SBARBS hands on to SBARBSREVIEW, whose own licence check ends it here, silently.
        Assert.Empty(Host.Run("SBARBS"));
        // The field list comes from a sample shape 11 bar, and one answer is given per field in
        // list order, so the command must prompt in that same order.
        var fields = BritishShapeInputs.Fields(new Bar { Standard = "BS 8666:2020", Grade = "H", ShapeCode = "11", Diameter = 16, Dimensions = new() { 500, 500 } }, "11");
        var values = new System.Collections.Generic.Dictionary<string, string> { ["Specification"] = "BS4449:2005 B500B", ["Fabrication"] = "DWG-101", ["Review"] = "Checked", ["Reference"] = "Checked by AB" };
        // A field with no entry in the values map is answered with an empty line.
        var output = Host.RunVia("SBARBSREVIEW", "ReviewBritishShape", new[] { "Insert regular shape", "11" }.Concat(fields.Select(f => values.TryGetValue(f.Key, out var v) ? v : "")).Concat(new[] { "0,0", "" }).ToArray());
        var bar = Host.Bars().Single().Data;
        Assert.Equal(("11", "BS 8666:2020", "Checked by AB"), (bar.ShapeCode, bar.Standard, bar.Detailing.BritishShapeReviewReference));
        Assert.True(ObtaVio.Standards.BritishShapes.Reviewed(bar));
        // A + B - 0.5r - d = 500 + 500 - 12 - 16 = 972, cut up to 975.
        Assert.Contains("cut 975 mm", output);
    }

    [Fact]
    public void GenericShapesAndLinksArePlacedFromTheirDimensions()
    {
        Host.Open();
        Host.Run("SBARSHAPE", new[] { "U" }.Concat(Input()).Concat(new[] { "600", "300", "600", "", "0,0", "" }).ToArray());
        // The circular link takes diameter 10 and the single dimension 400.
        Host.Run("SBARLINK", new[] { "CircularLink" }.Concat(Input("10")).Concat(new[] { "400", "2000,0", "" }).ToArray());
        var bars = Host.Bars().Select(b => b.Data).ToList();
        // Host.Bars returns the bars in the order they were created.
        Assert.Equal(new[] { "U", "CircularLink" }, bars.Select(b => b.Shape));
        Assert.True(bars[1].Closed);
        // A closed circular link of 400 is measured as the circumference π × 400 ≈ 1256.637.
        Assert.Equal(Math.PI * 400, ObtaVio.Geometry.Lengths.BarLength(bars[1]), 3);
    }

    [Fact]
    public void SansAllowancesAreReported()
    {
        Host.Open();
        Assert.Contains("internal r=48 mm; end bend n=120 mm; hook h=200 mm", Host.Run("SBARSANSINFO", "Y", "16"));
        // Diameter 14 is not in the SANS list, so the ArgumentException reaches the test through
        // Host.Run, whose Invoke rethrows the inner exception of the reflection call.
        Assert.StartsWith("SANS figures 2/3: diameter must be 6, 8, 10", Assert.Throws<ArgumentException>(() => Host.Run("SBARSANSINFO", "Y", "14")).Message);
    }
}
