/*
 * These tests cover commands that place bars as distributed groups: zone, stepped, reversed,
 * fanned and section groups, plus workflow groups whose ranges are edited afterwards. Each test
 * draws into a fresh drawing through Host. It then tells the groups apart by the GroupId stored on
 * each bar, or reads the group records with Store.Groups in a new transaction. The range points of
 * the multizone group are answered in pairs, so the group starts with the ranges 0–1000 and
 * 2000–3000 on Y, and the range edits below are traced from those values.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using ObtaVio.AutoCAD;
using ObtaVio.Core;
using Xunit;

namespace ObtaVio.Tests;

[Collection("Host")]
public class DistributionJobTests
{
    /// <summary>
    /// These are the six bar-input answers, all empty.
    /// </summary>
    static readonly string[] Input = { "", "", "", "", "", "" };

    /// <summary>A multizone workflow group as the add-bar dialog hands it on: two ranges across a 2000 mm bar.</summary>
    static void Multizone()
    {
        Host.Call("SBARMULTIZONE", () =>
        {
            // The spacing of 200 is set on the template before it is placed.
            var template = BarDrawingWorkflow.Initial(Commands.DrawingSettings(), "1"); template.Spacing = 200;
            BarDrawingWorkflow.Place(template, new BarPlacementOptions { Mode = "Multizone" });
        }, "0,0", "2000,0", "0,0", "0,1000", "0,2000", "0,3000", "", "-500,500", "");
    }

    [Fact]
    public void ZoneGroupDistributesBarsAtTheSpacing()
    {
        Host.Open();
        var output = Host.Run("SBARGROUP", Input.Concat(new[] { "0,0", "1000,0", "0,2000", "", "150", "", "" }).ToArray());
        // 1000 - 2 x (25 + 8) = 934 usable at 150: 7 bars.
        Assert.Contains("7 bars; actual spacing 150 mm.", output);
        var bars = Host.Bars();
        Assert.Equal(7, bars.Count);
        // All seven bars carry the same GroupId.
        Assert.Single(bars.Select(b => b.Data.GroupId).Distinct());
        // Only one line on the ranges layer is longer than 500, and it is the drawn range line.
        Assert.Single(Host.Entities<Line>(), l => l.Layer == "SB-RANGES" && l.StartPoint.DistanceTo(l.EndPoint) > 500);
        // The extra answer 3000 is the far length, so the group's bars step from 2000 to 3000.
        Host.Run("SBARSTEP", Input.Concat(new[] { "0,5000", "1000,5000", "0,7000", "", "150", "", "3000", "" }).ToArray());
        // Bars from the first group are left out by their GroupId.
        var stepped = Host.Bars().Where(b => b.Data.GroupId != bars[0].Data.GroupId).Select(b => b.Data).ToList();
        Assert.Equal(7, stepped.Count);
        // Each bar stops cover + d/2 = 33 short of both ends: 2000 to 3000 becomes 1934 to 2934.
        Assert.Equal(1934, stepped.Min(b => ObtaVio.Geometry.Lengths.BarLength(b)), 3);
        Assert.Equal(2934, stepped.Max(b => ObtaVio.Geometry.Lengths.BarLength(b)), 3);
    }

    [Fact]
    public void ReversedAndFannedGroupsShapeTheirBars()
    {
        Host.Open();
        Host.Run("SBARREVERSE", Input.Concat(new[] { "0,0", "1000,0", "0,2000", "", "150", "", "300", "", "" }).ToArray());
        var reversed = Host.Bars().Select(b => b.Data).ToList();
        Assert.All(reversed, b => Assert.Equal("L", b.Shape));
        // Alternate bars turn their return at opposite ends.
        Assert.NotEqual(reversed[0].Vertices[0].Point.Y > 1000, reversed[1].Vertices[0].Point.Y > 1000);
        Host.Run("SBARFAN", Input.Concat(new[] { "0,5000", "1000,5000", "0,7000", "", "150", "", "" }).ToArray());
        var fanned = Host.Bars().Select(b => b.Data).Where(b => b.GroupId != reversed[0].GroupId).ToList();
        Assert.True(fanned.Count > 1);
        // Every fanned bar must point a different way. Rounding to 6 places keeps floating-point
        // noise from counting nearly equal directions as different.
        Assert.Equal(fanned.Count, fanned.Select(b => Math.Round(b.AxisX.X, 6)).Distinct().Count());
    }

    [Fact]
    public void SectionDotsRepresentTheBarsCut()
    {
        Host.Open();
        Host.Run("SBARSECTION", Input.Concat(new[] { "1500", "", "200", "", "T1", "0,0", "1000,0", "500,-300" }).ToArray());
        var bar = Host.Bars().Single().Data;
        // The position code T1 comes from the fifth answer after the six bar inputs.
        Assert.Equal(("Section", 5, "T1"), (bar.Representation, bar.Quantity, bar.PositionCode));
    }

    [Fact]
    public void RangesOfAWorkflowGroupAreAddedMovedRemovedAndSplit()
    {
        Host.Open();
        Multizone();
        // The group is read in a new transaction on each call, so it reflects the last command.
        Func<BarGroup> group = () => { var db = Host.Document.Database; using var tr = db.TransactionManager.StartTransaction(); return Store.Groups(tr, db).Single(); };
        Assert.Equal(2, group().Zones.Count);
        // The point 0,500 picks the group, and the new range runs from 4000 to 5000.
        Host.Run("SBARZONEADD", "0,500", "0,4000", "0,5000");
        Assert.Equal(3, group().Zones.Count);
        // This edits range 3, moving it to 4000–6000.
        Host.Run("SBARZONERANGE", "0,500", "3", "0,4000", "0,6000");
        Assert.Equal(6000, group().Zones[2].End.Y, 6);
        // Removing range 2 (2000–3000) leaves the ranges starting at 0 and 4000.
        Host.Run("SBARZONEREMOVE", "0,500", "2");
        Assert.Equal(new[] { 0.0, 4000 }, group().Zones.Select(z => z.Start.Y));
        Host.Run("SBARZONEEXPLODE", "0,500");
        var db2 = Host.Document.Database; using var t2 = db2.TransactionManager.StartTransaction();
        // Exploding splits the two remaining ranges into two groups.
        Assert.Equal(2, Store.Groups(t2, db2).Count);
    }

    [Fact]
    public void RepresentativeGroupExpandsToAllBars()
    {
        Host.Open();
        Multizone();
        Host.Run("SBAREXPANDBARS", "0,500");
        var db = Host.Document.Database; using var tr = db.TransactionManager.StartTransaction();
        Assert.Equal("All", Store.Groups(tr, db).Single().Template.Representation);
        // After the expansion every bar entity must be visible, not only the representative.
        Assert.All(Store.Bars(tr, db), b => Assert.True(((Entity)tr.GetObject(b.EntityId, OpenMode.ForRead)).Visible));
    }
}
