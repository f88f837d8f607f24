/*
 * Host-driven tests for the schedule commands. Each test opens a fresh drawing through Host and
 * draws bars with Host.Straight or a wizard command. It then runs a command with its answers and
 * reads back the drawing's entities or the rows rebuilt by Store.Reconcile. The tests cover the
 * schedule table, member quantities after a member record changes, the Standard style rebuild, CSV
 * export, refusal of an issue, and the title, validate and audit reports. Host state is shared, so
 * the class sits in the Host collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using ObtaVio.AutoCAD;
using ObtaVio.Scheduling;
using Xunit;

namespace ObtaVio.Tests;

[Collection("Host")]
public class ScheduleJobTests
{
    [Fact]
    public void ScheduleTableListsTheMarks()
    {
        Host.Open();
        Host.Straight("0,0", "2000,0", "4");
        // With two straight bars drawn, the table must then hold marks 1 and 2 and a TOTAL row.
        Host.Straight("0,500", "3000,500", "2");
        Host.Run("SBARSCHEDULE", "5000,0");
        var table = Host.Entities<Table>().Single();
        Assert.Equal("SB-SCHEDULES", table.Layer);
        // Flattens every cell to text, row by row, so the assertions can find a value anywhere in
        // the table.
        var text = Enumerable.Range(0, table.Rows.Count).SelectMany(r => Enumerable.Range(0, table.Columns.Count).Select(c => table.Cells[r, c].TextString)).ToList();
        Assert.Contains("TOTAL", text);
        Assert.Contains("1", text); Assert.Contains("2", text);
    }

    /// <summary>
    /// Rows are rebuilt inside a transaction that is disposed without a commit.
    /// </summary>
    static List<ScheduleRow> Rows() { var db = Host.Document.Database; using var tr = db.TransactionManager.StartTransaction(); return Store.Reconcile(tr, db); }

    [Fact]
    public void MemberRecordQuantityReachesTheRows()
    {
        Host.Open();
        // Answers every prompted beam field with a blank except Number of identical members, which
        // gets 2, then gives the insertion point. SchedulingStandard and read-only fields are left
        // out, matching the prompts the command asks.
        Host.Run("SBARBEAM", ObtaVio.UI.BeamInputs.Fields(new ObtaVio.Core.BeamParameters()).Where(f => f.PropertyName != "SchedulingStandard" && f.Kind != "ReadOnly")
            .Select(f => f.Key == "Number of identical members" ? "2" : "").Append("0,0").ToArray());
        // Sums the drawn quantity per member and mark, keyed by the two joined with a newline, so
        // each schedule row can be matched to its drawn total.
        var perMember = Host.Bars().GroupBy(b => b.Data.Member + "\n" + b.Data.Mark).ToDictionary(g => g.Key, g => g.Sum(b => b.Data.Quantity));
        // Every row must carry multiplier 2 and twice the drawn quantity; for example, a mark
        // drawn 4 times is scheduled as 8.
        Assert.All(Rows(), r => Assert.Equal((2, 2 * perMember[r.Member + "\n" + r.Mark]), (r.MemberMultiplier, r.Quantity)));
        // SBAREDITMEMBER's apply step: the record now counts 3 members.
        var db = Host.Document.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // The drawing holds a single member record. Its quantity is raised to 3 and applied
            // with no bar ids, and the change is committed before the rows are read again.
            var record = Store.Settings(tr, db).Members.Single(); record.Quantity = 3;
            MemberAssignment.Apply(tr, db, new string[0], record, true); tr.Commit();
        }
        // The same rows now show multiplier 3 and three times the drawn quantity.
        Assert.All(Rows(), r => Assert.Equal((3, 3 * perMember[r.Member + "\n" + r.Mark]), (r.MemberMultiplier, r.Quantity)));
    }

    [Fact]
    public void StandardRebuildOfAReferenceGridKeepsOnlyTheTitleMerge()
    {
        Host.Open();
        Host.Straight("0,0", "2000,0", "4");
        Host.Run("SBARSCHEDULE", "5000,0");
        Host.Run("SBARSTYLE", "Standard");
        var table = Host.Entities<Table>().Single();
        Assert.Equal(ScheduleService.Headers.Length, table.Columns.Count);
        // Table keeps its merges in a private field, which is read here by reflection. After the
        // Standard restyle exactly one merge, the title, is left.
        var merges = (System.Collections.IList)typeof(Table).GetField("merges", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(table);
        Assert.Single(merges);
    }

    [Fact]
    public void ExportWritesTheScheduleAndItsShapeSketches()
    {
        Host.Open();
        Host.Straight("0,0", "2000,0", "4");
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        // RunVia is given the Export dialog name, its options with the csv extension, and the
        // target path. Its output reports the row count.
        var output = Host.RunVia("SBAREXPORT", "Export", new Dictionary<string, object> { ["extension"] = "csv" }, file);
        Assert.Contains("Exported 1 rows.", output);
        Assert.Contains("\"TOTAL\"", File.ReadAllText(file));
        // Besides the CSV, the export writes a sibling file with the extension .shapes.html.
        Assert.True(File.Exists(Path.ChangeExtension(file, ".shapes.html")));
    }

    [Fact]
    public void IssueIsRefusedWhileFindingsRemain()
    {
        Host.Open();
        Host.Straight("0,0", "2000,0", "4");
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
        // Issuing an xlsx while findings remain throws, and the following assertion shows the
        // target file was never created.
        var error = Assert.Throws<InvalidOperationException>(() => Host.RunVia("SBARISSUE", "Export", new Dictionary<string, object> { ["extension"] = "xlsx", ["issue"] = true }, file));
        Assert.StartsWith("Cannot issue schedule:", error.Message);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void TitleValidateAndAuditReportOnTheSchedule()
    {
        Host.Open();
        Host.Straight("0,0", "2000,0", "4");
        // Answers the title prompts in order. The test reads back the first answer as ProjectName
        // and the ninth as PreparedDate.
        Host.Run("SBARTITLE", "Tower", "P-7", "Slab", "Level 2", "D-101", "S-1", "A", "Engineers", "2026-12-14", "AB", "CD");
        var db = Host.Document.Database;
        using (var tr = db.TransactionManager.StartTransaction()) Assert.Equal(("Tower", "2026-12-14"), (Store.Settings(tr, db).Title.ProjectName, Store.Settings(tr, db).Title.PreparedDate));
        // With one bar drawn, validate reports one smart bar and no groups, conflicting rows or
        // duplicate identifiers.
        Assert.Contains("1 smart bars; 0 groups; 0 conflicting schedule rows; 0 duplicate identifiers", Host.Run("SBARVALIDATE"));
        // Only the form of the audit count is checked, not its value.
        Assert.Matches(@"\d+ unresolved findings", Host.Run("SBARSANSAUDIT"));
    }
}
