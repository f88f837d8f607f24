/*
 * Host-driven tests of the settings commands. Each opens a fresh drawing, runs a command with its
 * answers, and reads the stored Settings back through Store.Settings in an uncommitted
 * transaction. They cover the drawing code, the detailing inputs and rules, a cover check, and
 * highlighting a member's bars.
 */
using System;
using System.Linq;
using ObtaVio.AutoCAD;
using ObtaVio.Core;
using ObtaVio.UI;
using Xunit;

namespace ObtaVio.Tests;

[Collection("Host")]
public class SettingsJobTests
{
    static Settings Settings() { var db = Host.Document.Database; using var tr = db.TransactionManager.StartTransaction(); return Store.Settings(tr, db); }

    [Fact]
    public void DrawingCodeIsChosen()
    {
        Host.Open();
        Assert.Contains("Drawing code: British. New reinforcement uses BS 8666:2020.", Host.Run("SBARCODE", "British"));
        // After British is chosen, the bar that the drawing workflow starts from takes grade H.
        Assert.Equal("H", BarDrawingWorkflow.Initial(Settings(), "1").Grade);
    }

    [Fact]
    public void DetailingInputsAndRulesAreStored()
    {
        Host.Open();
        int fields = ProjectDetailingInputs.Fields(new Settings()).Count;
        // One blank per detailing field keeps the defaults. The second and third answers, in the
        // order Fields lists them, set cover 40 and aggregate size 20.
        var answers = Enumerable.Repeat("", fields).ToArray(); answers[1] = "40"; answers[2] = "20";
        Host.Run("SBARDETAILINPUTS", answers);
        Host.Run("SBARDETAILRULES", "Project spec 12", "Schedule");
        var settings = Settings();
        Assert.Equal((40.0, 20.0, "Project spec 12", "Schedule"), (settings.DetailingDefaults.RequiredCover.Value, settings.DetailingDefaults.AggregateSize.Value, settings.NationalAnnex, settings.MarkScope));
    }

    [Fact]
    public void ChecksCompareRequiredWithProvided()
    {
        Host.Open();
        Host.Straight("0,0", "2000,0", "4");
        // The same drawn bar passes a required cover of 20 and fails a required cover of 40.
        Assert.Contains("Pass", Host.Run("SBARCHECK", "1000,0", "Cover", "20"));
        Assert.Contains("Fail", Host.Run("SBARCHECK", "1000,0", "Cover", "40"));
    }

    [Fact]
    public void MemberHighlightSelectsItsBars()
    {
        Host.Open();
        var a = Host.Straight("0,0", "2000,0"); var b = Host.Straight("0,500", "2000,500"); Host.Straight("0,1000", "2000,1000");
        var db = Host.Document.Database;
        // Assigns the first two bars to a member of quantity 2. The third bar stays unassigned, so
        // picking it below is refused.
        using (var tr = db.TransactionManager.StartTransaction()) { MemberAssignment.Apply(tr, db, new[] { a.Data.Id, b.Data.Id }, new MemberRecord { Name = "Beam B1", Quantity = 2 }, false); tr.Commit(); }
        Assert.Contains("Highlighted 2 bar sets", Host.Run("SBARHIGHLIGHTMEMBER", "1000,0"));
        Assert.Equal(2, Host.Document.Editor.SelectImplied().Value.Count);
        Assert.Throws<ArgumentException>(() => Host.Run("SBARHIGHLIGHTMEMBER", "1000,1000"));
    }
}
