/*
 * Host-driven tests of the detailing wizards. Each test runs a wizard command with a blank answer
 * for every prompted field plus the insertion point. It then checks the bars that carry a DetailId
 * and the stored definitions or the drawn entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using ObtaVio.AutoCAD;
using ObtaVio.Core;
using ObtaVio.UI;
using Xunit;

namespace ObtaVio.Tests;

[Collection("Host")]
public class WizardJobTests
{
    /// <summary>Enter for every prompted field: the project defaults.</summary>
    static string[] Defaults(IEnumerable<ParameterField> fields) => fields.Where(f => f.PropertyName != "SchedulingStandard" && f.Kind != "ReadOnly").Select(_ => "").ToArray();

    /// <summary>
    /// Wizard bars carry a non-empty DetailId, which separates them from bars drawn by hand.
    /// </summary>
    static List<Binding> Detail()
    {
        var db = Host.Document.Database; using var tr = db.TransactionManager.StartTransaction();
        return Store.Bars(tr, db).Where(b => !string.IsNullOrEmpty(b.Data.DetailId)).ToList();
    }

    [Fact]
    public void BeamDetailIsGeneratedWithItsSets()
    {
        Host.Open();
        Host.Run("SBARBEAM", Defaults(BeamInputs.Fields(new BeamParameters())).Append("0,0").ToArray());
        var bars = Detail();
        Assert.NotEmpty(bars);
        // Each bar set in the beam detail has its own role, so the roles are all distinct.
        Assert.Equal(bars.Count, bars.Select(b => b.Data.DetailRole).Distinct().Count());
        var db = Host.Document.Database; using var tr = db.TransactionManager.StartTransaction();
        // One beam definition is stored, and the concrete outline is drawn on the SB-CONCRETE
        // layer.
        Assert.Single(BeamService.Definitions(tr, db));
        Assert.Contains(Host.Entities<Polyline>(), p => p.Layer == "SB-CONCRETE");
    }

    [Fact]
    public void SlabDetailIsGenerated()
    {
        Host.Open();
        Host.Run("SBARSLAB", Defaults(SlabInputs.Fields(new SlabParameters())).Append("0,0").ToArray());
        Assert.Contains(Detail(), b => b.Data.DetailRole == "Bottom-X");
    }

    [Fact]
    public void ColumnFootingAndWallDetailsAreGenerated()
    {
        Host.Open();
        Host.Run("SBARCOLUMN", Defaults(MemberInputs.Fields(new ColumnParameters())).Append("0,0").ToArray());
        // Three wizards placed at separate points must give three definitions, listed in the order
        // they were run, and three distinct DetailIds.
        Host.Run("SBARFOOTING", Defaults(MemberInputs.Fields(new FootingParameters())).Append("20000,0").ToArray());
        Host.Run("SBARWALL", Defaults(MemberInputs.Fields(new RetainingWallParameters())).Append("40000,0").ToArray());
        var db = Host.Document.Database; using var tr = db.TransactionManager.StartTransaction();
        Assert.Equal(new[] { "column", "footing", "wall" }, MemberService.Definitions(tr, db).Select(d => d.Kind));
        Assert.Equal(3, Detail().Select(b => b.Data.DetailId).Distinct().Count());
    }

    [Fact]
    public void DogLegStairIsDrawnFromItsInputs()
    {
        Host.Open();
        // The stair takes its insertion point before its fields. With default inputs its
        // Lower-Bottom set has 9 bars.
        Host.Run("SBARSTAIR", new[] { "0,0" }.Concat(Defaults(StairInputs.Fields(new DogLegStairParameters()))).ToArray());
        var bars = Detail();
        Assert.Contains(bars, b => b.Data.DetailRole == "Lower-Bottom" && b.Data.Quantity == 9);
        Assert.Contains(Host.Entities<MText>(), t => t.Contents.Contains("SECTION C-C"));
    }

    [Fact]
    public void StandardizeRecodesWizardSets()
    {
        Host.Open();
        Host.Run("SBARSLAB", Defaults(SlabInputs.Fields(new SlabParameters())).Append("0,0").ToArray());
        var output = Host.Run("SBARSTANDARDIZE");
        // The reported count must equal the number of wizard bars in the drawing after the
        // command.
        Assert.Matches($"Updated {Detail().Count} wizard bar sets", output);
    }
}
