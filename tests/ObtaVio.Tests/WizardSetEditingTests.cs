/*
 * Exercises edits made to the bar sets of a beam or slab built by a wizard command in a fresh
 * drawing. Each test opens a drawing through Host and answers the command's prompts from script
 * lines. It then either edits a set directly, erases a bar entity or runs SBARDETAILCHECKS.
 * Results are read back from the bars, from the stored definition and, for a beam, again after
 * BeamService.Generate rebuilds it, so a change has to persist in the definition to pass.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using ObtaVio.AutoCAD;
using ObtaVio.Core;
using ObtaVio.UI;
using Xunit;

namespace ObtaVio.Tests;

/// <summary>
/// These tests run one at a time because Host keeps static output and opens a new active document
/// for each test.
/// </summary>
[Collection("Host")]
public class WizardSetEditingTests
{
    static BeamDefinition Beam()
    {
        Host.Open();
        // Every beam field except SchedulingStandard gets an empty line, which takes its default,
        // and "0,0" answers the last prompt; Host.Run fails if any answer is left unread.
        Host.Run("SBARBEAM", BeamInputs.Fields(new BeamParameters()).Where(f => f.PropertyName != "SchedulingStandard").Select(_ => "").Append("0,0").ToArray());
        var db = Host.Document.Database; using var tr = db.TransactionManager.StartTransaction();
        // Single fails unless the new drawing holds exactly one beam definition.
        return BeamService.Definitions(tr, db).Single();
    }

    [Fact]
    public void AnEditChangesItsSetAndSurvivesRegeneration()
    {
        var definition = Beam();
        var db = Host.Document.Database;
        // Sets are keyed by DetailRole, so ToDictionary throws if two bars share a role.
        var before = Host.Bars().ToDictionary(b => b.Data.DetailRole, b => b.Data);
        // Only a set distributed by spacing will gain bars when its spacing is halved, which is
        // what the check expects.
        var target = before.Values.First(b => b.Wizard.DistributeBySpacing && b.Spacing > 0);
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var binding = Store.Bars(tr, db).Single(b => b.Data.Id == target.Id);
            // The edit is read for the target's role from the definition behind its bar and is
            // applied inside the same transaction.
            var edit = WizardSetEditing.Current(WizardSetEditing.Definition(tr, db, binding.Data), target.DetailRole);
            edit.Spacing = target.Spacing / 2;
            WizardSetEditing.Apply(tr, db, binding, edit);
            tr.Commit();
        }
        // The set with the halved spacing must gain bars, and every other set must keep its
        // quantity.
        Action check = () =>
        {
            var after = Host.Bars().ToDictionary(b => b.Data.DetailRole, b => b.Data);
            Assert.True(after[target.DetailRole].Quantity > target.Quantity);
            foreach (var other in before.Values.Where(b => b.DetailRole != target.DetailRole)) Assert.Equal(other.Quantity, after[other.DetailRole].Quantity);
        };
        check();
        // Regenerating from the stored definition shows whether the edit was kept there and not
        // only on the bars.
        using (var tr = db.TransactionManager.StartTransaction()) { BeamService.Generate(tr, db, BeamService.Definitions(tr, db).Single()); tr.Commit(); }
        check();
    }

    [Fact]
    public void AnErasedSetStaysErased()
    {
        Beam();
        var db = Host.Document.Database;
        var erased = Host.Bars().First().Data;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // The entity is erased directly, outside any wizard edit.
            tr.GetObject(Store.Bars(tr, db).Single(b => b.Data.Id == erased.Id).EntityId, OpenMode.ForWrite).Erase();
            tr.Commit();
        }
        using (var tr = db.TransactionManager.StartTransaction()) { BeamService.Generate(tr, db, BeamService.Definitions(tr, db).Single()); tr.Commit(); }
        Assert.DoesNotContain(Host.Bars(), b => b.Data.DetailRole == erased.DetailRole);
        // The erasure must show both as a missing bar and as a suppressed edit for that role in
        // the definition.
        using (var tr = db.TransactionManager.StartTransaction()) Assert.True(BeamService.Definitions(tr, db).Single().BarEdits.Single(e => e.Role == erased.DetailRole).Suppressed);
    }

    [Fact]
    public void DetailingChecksOfAWizardSetGoThroughItsDefinition()
    {
        Host.Open();
        Host.Run("SBARSLAB", SlabInputs.Fields(new SlabParameters()).Where(f => f.PropertyName != "SchedulingStandard").Select(_ => "").Append("0,0").ToArray());
        var bar = Host.Bars().First(b => b.Data.DetailRole == "Bottom-X").Data;
        Settings settings; var db = Host.Document.Database;
        using (var tr = db.TransactionManager.StartTransaction()) settings = Store.Settings(tr, db);
        // A typed provided value survives Enter at its units prompt; a failing COVER requirement reaches the schedule's remarks.
        var fields = DetailingInputs.Fields(bar, settings).Where(f => f.Kind != "ReadOnly").ToList(); var provided = fields.First(f => f.Key.EndsWith(" provided")).Key;
        // The fabrication reference, the first provided value and the COVER requirement are set;
        // every other field takes its default.
        var answers = fields.Select(f => f.Key == "Fabrication detail reference" ? "DWG-7" : f.Key == provided ? "120" : f.Key == "COVER required" ? "100" : "").ToArray();
        var at = bar.DetailViews.First(v => v.Paths.Count > 0).Paths[0][0].Point;
        // The first answer picks the bar by the first point of its first non-empty detail path.
        Host.Run("SBARDETAILCHECKS", new[] { at.X + "," + at.Y }.Concat(answers).ToArray());
        Assert.Equal("DWG-7", Host.Bars().Single(b => b.Data.DetailRole == "Bottom-X").Data.Detailing.FabricationReference);
        Assert.Equal(120, Host.Bars().Single(b => b.Data.DetailRole == "Bottom-X").Data.Detailing.Requirements.Single(r => r.Code + " provided" == provided).Provided);
        using (var tr = db.TransactionManager.StartTransaction()) Assert.Contains("Error: COVER: provided " + bar.Cover + " mm, required minimum 100 mm.", Store.Reconcile(tr, db).Single(r => r.Mark == bar.Mark).Remarks);
        using (var tr = db.TransactionManager.StartTransaction()) Assert.Equal("DWG-7", SlabService.Definitions(tr, db).Single().BarEdits.Single(e => e.Role == "Bottom-X").Detailing.FabricationReference);
    }

    [Fact]
    public void ADeclaredAggregateFailsBarsCloserThanItAllows()
    {
        Host.Open();
        Host.Run("SBARCODE", "SANS");
        // BottomCount is 4, so four bars share the bottom layer; all other fields keep their
        // defaults.
        Host.Run("SBARBEAM", BeamInputs.Fields(new BeamParameters()).Where(f => f.PropertyName != "SchedulingStandard").Select(f => f.PropertyName == "BottomCount" ? "4" : "").Append("0,0").ToArray());
        var bar = Host.Bars().Single(b => b.Data.DetailRole == "Bottom-Continuous").Data;
        Settings settings; var db = Host.Document.Database;
        using (var tr = db.TransactionManager.StartTransaction()) settings = Store.Settings(tr, db);
        var answers = DetailingInputs.Fields(bar, settings).Where(f => f.Kind != "ReadOnly").Select(f => f.Key == "Maximum aggregate size mm" ? "40" : "").ToArray();
        var at = bar.DetailViews.First(v => v.Paths.Count > 0).Paths[0][0].Point;
        Host.Run("SBARDETAILCHECKS", new[] { at.X + "," + at.Y }.Concat(answers).ToArray());
        // The set's own checks show the 36 mm gap between the four bottom bars against max(20, 40 + 5).
        Assert.StartsWith("Fail: Provided 36.257 mm; minimum 45 mm", DetailingInputs.Fields(Host.Bars().Single(b => b.Data.DetailRole == "Bottom-Continuous").Data, settings).Single(f => f.Key == "Automatic.CLEAR_SPACING").Value);
    }
}
