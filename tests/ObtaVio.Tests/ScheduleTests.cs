/*
 * Unit tests of ScheduleService and the CSV export on bars built in memory, with no drawing. Build
 * merges bars by mark, sums quantity, length and mass, and flags marks whose bars disagree. Label
 * formats a bar in the chosen notation. ScheduleExport.Csv writes the built rows with a header
 * line and a TOTAL line.
 */
using System;
using System.IO;
using System.Linq;
using ObtaVio.Core;
using ObtaVio.Export;
using ObtaVio.Scheduling;
using ObtaVio.Standards;
using Xunit;

namespace ObtaVio.Tests;

public class ScheduleTests
{
    /// <summary>
    /// Builds a straight SANS shape-20 bar whose only dimension is its length, with two vertices
    /// along X. Quantity and member multiplier default to 1 and the diameter to 16.
    /// </summary>
    static Bar Straight(string member, string mark, double length, int quantity = 1, int multiplier = 1, double diameter = 16) => new Bar
    {
        Member = member, Mark = mark, Diameter = diameter, Quantity = quantity, MemberMultiplier = multiplier, Standard = StandardService.Sans, ShapeCode = "20", Shape = "Straight",
        Dimensions = new() { length }, Vertices = new() { new Vertex(new V3(0, 0, 0)), new Vertex(new V3(length, 0, 0)) }
    };

    [Fact]
    public void ScheduleSumsQuantitiesAndMassesPerMarkAndFlagsConflicts()
    {
        // A grouped bar of quantity 5 and a single bar, both mark B1 at 2000 with multiplier 3,
        // must merge into one row that lists both bar ids.
        var group = Straight("Beam 1", "B1", 2000, quantity: 5, multiplier: 3); group.GroupId = "g";
        var bars = new[]
        {
            group, Straight("Beam 1", "B1", 2000, multiplier: 3),
            Straight("Beam 1", "B10", 1000), Straight("Beam 1", "B2", 1500, diameter: 12), Straight("Beam 1", "B2", 1600, diameter: 12),
            new Bar { Mark = "X", IncludeInSchedule = false }
        };
        var rows = new ScheduleService().Build(bars, new Settings());
        // Marks sort by their number after the prefix, so B10 follows B2. The bar excluded from
        // the schedule produces no row.
        Assert.Equal(new[] { "B1", "B2", "B10" }, rows.Select(r => r.Mark));
        var b1 = rows[0];
        // Quantity already holds the 3 members: 5 + 1 = 6 bars, 2 per member, 2 m each, 16 mm at 7850 kg/m3.
        Assert.Equal(6, b1.Quantity);
        Assert.Equal(2, b1.QuantityPerMember);
        Assert.Equal(12, b1.TotalLength, 9);
        Assert.Equal(Math.PI * 64 * 7850 / 1e6, b1.UnitMass, 9);
        Assert.Equal(12 * b1.UnitMass, b1.TotalMass, 9);
        Assert.Equal(2, b1.BarIds.Count);
        Assert.False(b1.Conflict);
        Assert.True(b1.StandardRulesApplied);
        // The two B2 bars differ in length, 1500 against 1600, so that row is flagged and its
        // eleventh cell starts with the conflict notice.
        Assert.True(rows[1].Conflict);
        Assert.StartsWith("MARK CONFLICT; ", rows[1].Cells()[10]);
        Assert.Equal(ScheduleService.Headers.Length, b1.Cells().Length);
        // 1505 is not a multiple of 10 mm, so the row is marked as invalid standard input.
        var bad = Straight("Beam 1", "B3", 1505);
        Assert.True(new ScheduleService().Build(new[] { bad }, new Settings())[0].StandardInputInvalid);
        // With MarkScope set to Drawing, Build refuses the same set of bars.
        Assert.Throws<ArgumentException>(() => new ScheduleService().Build(bars, new Settings { MarkScope = "Drawing" }));
    }

    [Fact]
    public void LabelFollowsTheNotation()
    {
        var bar = Straight("Beam 1", "12", 2000, quantity: 5); bar.Spacing = 150; bar.PositionCode = "T1";
        Assert.Equal("5Y16-12 @ 150", ScheduleService.Label(bar, new Settings()));
        Assert.Equal("Y16 @ 150 - 12", ScheduleService.Label(bar, new Settings { Notation = "TypeAtSpacing" }));
        Assert.Equal("5Y16-12-150 T1", ScheduleService.Label(bar, new Settings { Notation = "ReferenceDrawing" }));
        // With spacing 0 the reference form drops the -150 segment but keeps the position code T1.
        bar.Spacing = 0;
        Assert.Equal("5Y16-12 T1", ScheduleService.Label(bar, new Settings { Notation = "ReferenceDrawing" }));
    }

    [Fact]
    public void CsvExportWritesHeaderRowsAndTotals()
    {
        var rows = new ScheduleService().Build(new[] { Straight("Slab", "B1", 3000, quantity: 4), Straight("Slab", "B2", 1000, diameter: 10) }, new Settings());
        var path = Path.GetTempFileName();
        ScheduleExport.Csv(path, rows);
        var lines = File.ReadAllLines(path);
        // A leading byte-order mark is trimmed before checking that the first header carries the
        // draft notice.
        Assert.StartsWith("\"Member [DRAFT - NOT FOR FABRICATION]\",\"Mark\"", lines[0].TrimStart('\uFEFF'));
        // For B1, 4 bars of 3000 give 12 in the eighth field.
        Assert.Equal("\"Slab\",\"B1\",\"Y / Straight\",\"16\",\"A=3000\",\"3000\",\"4\",\"12\"", string.Join(",", lines[1].Split(',').Take(8)));
        // Two data rows make the TOTAL line the fourth line. Its tenth field must equal the sum of
        // the row masses formatted by ScheduleRow.Number.
        Assert.Equal("\"TOTAL\"", lines[3].Split(',')[0]);
        Assert.Equal(ScheduleRow.Number(rows.Sum(r => r.TotalMass)), lines[3].Split(',')[9].Trim('"'));
        File.Delete(path);
    }
}
