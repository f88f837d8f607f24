/*
 * These tests check the editing commands on bars that are already drawn: view, curtailment,
 * delete, renumber, callout placement, stored settings, review and update. Bars are made with
 * Host.Straight, which answers SBAR's prompts, and each edit command picks a bar by a point on it.
 * Results are read back through Store in a new transaction after the commands have run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using ObtaVio.AutoCAD;
using ObtaVio.Core;
using Xunit;

namespace ObtaVio.Tests;

[Collection("Host")]
public class EditJobTests
{
    [Fact]
    public void ViewAndCurtailmentAreStoredOnTheBar()
    {
        Host.Open();
        Host.Straight("0,0", "2000,0");
        // The point 1000,0 lies on the bar and picks it; the next answer is the value to store.
        Host.Run("SBARVIEW", "1000,0", "Front");
        Host.Run("SBARCURTAIL", "1000,0", "Both");
        var bar = Host.Bars().Single().Data;
        Assert.Equal(("Front", "Both"), (bar.DrawingView, bar.Curtailment));
    }

    [Fact]
    public void DeleteRemovesTheBarAndItsCallout()
    {
        Host.Open();
        var bar = Host.Straight("0,0", "2000,0").Data;
        Host.Straight("0,500", "2000,500");
        // Only the bar at y = 0 is picked, so the bar at y = 500 stays.
        Host.Run("SBARDELETE", "1000,0");
        Assert.Single(Host.Bars());
        Assert.DoesNotContain(Host.Entities<Entity>(), e => e.Handle.ToString() == bar.LabelHandle);
    }

    [Fact]
    public void RenumberGivesMarksInScheduleOrderAndGroupVariants()
    {
        Host.Open();
        Host.Straight("0,0", "3000,0");
        Host.Straight("0,500", "2000,500");
        // A stepped workflow group: its bars grow from 2000 to 3000 long, one variant each.
        Host.Call("SBARMULTIZONE", () =>
        {
            var template = BarDrawingWorkflow.Initial(Commands.DrawingSettings(), "9"); template.Spacing = 200;
            BarDrawingWorkflow.Place(template, new BarPlacementOptions { Mode = "Stepped" });
        }, "0,2000", "2000,2000", "0,3000", "3000,3000", "0,2000", "0,3000", "-500,2500", "");
        // The answers give the mark prefix "A" and the starting number 5.
        Host.Run("SBARRENUMBER", "A", "5");
        var db = Host.Document.Database; using var tr = db.TransactionManager.StartTransaction();
        var group = Store.Groups(tr, db).Single();
        var bars = Store.Bars(tr, db).Select(b => b.Data).ToList();
        var rows = new ObtaVio.Scheduling.ScheduleService().Build(bars, Store.Settings(tr, db));
        // Marks run A5, A6 and onward, one per schedule row in row order.
        Assert.Equal(Enumerable.Range(5, rows.Count).Select(i => "A" + i), rows.Select(r => r.Mark));
        var members = bars.Where(b => b.GroupId == group.Id).ToList();
        // The stepped bars differ in length, so they give more than one fabrication key.
        Assert.True(members.Select(ObtaVio.Standards.BarWorkflow.FabricationKey).Distinct().Count() > 1);
        // The group keeps one variant mark per distinct fabrication key.
        Assert.Equal(members.Select(ObtaVio.Standards.BarWorkflow.FabricationKey).Distinct().Count(), group.VariantMarks.Count);
        Assert.Equal(members.Select(b => b.Mark).Distinct().OrderBy(m => m), group.VariantMarks.Values.OrderBy(m => m));
    }

    [Fact]
    public void CalloutIsPlacedAtTheDraggedPoint()
    {
        Host.Open();
        var bar = Host.Straight("0,0", "2000,0").Data;
        Host.Run("SBARLABEL", "500,0", "800,600");
        var db = Host.Document.Database; using var tr = db.TransactionManager.StartTransaction();
        var label = (Entity)tr.GetObject(Store.ByHandle(db, Store.Bars(tr, db).Single().Data.LabelHandle), OpenMode.ForRead);
        Assert.Equal(800, Store.AnnotationPosition(label).X, 6);
        // The fraction is the pick point's position along the bar: 500 / 2000 = 0.25.
        Assert.Equal(0.25, Store.Bars(tr, db).Single().Data.LabelAnchorFraction.Value, 6);
        // This run only has to read both answers and finish without an exception.
        Host.Run("SBARANNOTATE", "500,0", "900,700");
    }

    [Fact]
    public void AnnotationScaleStyleAndSettingsAreStored()
    {
        Host.Open();
        Host.Run("SBARANNOTATIONSCALE", "50", "3.5");
        Host.Run("SBARSTYLE", "Standard");
        // The answers map to density 7800, one setting left empty, cutting increment 5, rounding
        // Nearest and notation TypeAtSpacing.
        Host.Run("SBARSETTINGS", "7800", "", "5", "Nearest", "TypeAtSpacing");
        var db = Host.Document.Database; using var tr = db.TransactionManager.StartTransaction();
        var settings = Store.Settings(tr, db);
        Assert.Equal((50.0, 3.5, 7800.0, 5.0, "Nearest", "TypeAtSpacing"), (settings.AnnotationScale, settings.PaperTextHeight, settings.Density, settings.CuttingIncrement, settings.Rounding, settings.Notation));
    }

    [Fact]
    public void ReviewReportsFindingsAndUpdateResynchronizes()
    {
        Host.Open();
        var bar = Host.Straight("0,0", "2000,0").Data;
        var db = Host.Document.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // The callout is dragged away from its bar by hand.
            var label = (Entity)tr.GetObject(Store.ByHandle(db, bar.LabelHandle), OpenMode.ForWrite);
            // Moving the callout 5000 up parts it from its bar, which gives the review something
            // to find.
            label.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(new Autodesk.AutoCAD.Geometry.Vector3d(0, 5000, 0)));
            tr.Commit();
        }
        var output = Host.Run("SBARREVIEW", "No");
        // The issue count may be any number, but at least one correction must be proposed.
        Assert.Matches(@"\d+ drawing issues; [1-9]\d* proposed corrections", output);
        Host.Run("SBARUPDATE");
        // Updating keeps the single bar rather than adding a copy.
        Assert.Single(Host.Bars());
    }
}

