using Autodesk.AutoCAD.Runtime;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.Scheduling;
using System;
using System.Collections.Generic;
using System.Linq;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using AcEd = Autodesk.AutoCAD.EditorInput;
using AcGi = Autodesk.AutoCAD.GraphicsInterface;
using AcGe = Autodesk.AutoCAD.Geometry;
using AcRx = Autodesk.AutoCAD.Runtime;

namespace ObtaVio.AutoCAD;

public static class ScheduleNavigation
{
    public static ScheduleSelection Resolve(AcDb.Transaction tr, AcDb.Database db, ScheduleIssue issue)
    {
        var bindings = Store.Bars(tr, db);
        // The issue is analyzed again from the stored bars so the selection follows the drawing as
        // it is now and not the snapshot the caller holds; a key that no longer appears ends the
        // lookup.
        var live = ScheduleDiagnostics.Analyze(bindings.Select(b => b.Data), Store.Settings(tr, db))
            .FirstOrDefault(i => i.Key == issue.Key);
        if (live == null)
            throw new InvalidOperationException("This issue changed or was resolved. Refresh schedule checks.");

        var matching = bindings.Where(b => live.BarIds.Contains(b.Data.Id)).ToList();
        // A bar in the current space is preferred so the view does not switch layout when it need
        // not; otherwise the first match is used. matching is never empty here, because the live
        // issue was built from these same bars.
        var preferred = matching.FirstOrDefault(b => ((AcDb.Entity)tr.GetObject(b.EntityId, AcDb.OpenMode.ForRead)).OwnerId == db.CurrentSpaceId)
            ?? matching[0];
        var primary = (AcDb.Entity)tr.GetObject(preferred.EntityId, AcDb.OpenMode.ForRead);
        var owner = (AcDb.BlockTableRecord)tr.GetObject(primary.OwnerId, AcDb.OpenMode.ForRead);
        var layout = (AcDb.Layout)tr.GetObject(owner.LayoutId, AcDb.OpenMode.ForRead);
        var sameLayout = matching.Where(b => ((AcDb.Entity)tr.GetObject(b.EntityId, AcDb.OpenMode.ForRead)).OwnerId == primary.OwnerId).ToList();
        // Expanding to assemblies can pull in members from other spaces, so the result is filtered
        // back to the primary owner; a selection set must lie in one space.
        var selectedIds = Store.ExpandAssemblySelection(tr, db, sameLayout.Select(b => b.EntityId))
            .Where(id => ((AcDb.Entity)tr.GetObject(id, AcDb.OpenMode.ForRead)).OwnerId == primary.OwnerId)
            .ToArray();

        // Stays null when no selected entity is visible with extents, and then the view is left
        // unchanged.
        AcDb.Extents3d? bounds = null;
        foreach (var objId in selectedIds)
        {
            var entity = (AcDb.Entity)tr.GetObject(objId, AcDb.OpenMode.ForRead);
            // Hidden entities do not count toward the zoom bounds, though they stay in the
            // selection.
            if (!entity.Visible) continue;
            try
            {
                var extents = entity.GeometricExtents;
                if (bounds.HasValue) bounds = AddExtents(bounds.Value, extents);
                else bounds = extents;
            }
            catch (AcRx.Exception) { }
        }

        return new ScheduleSelection
        {
            EntityIds = selectedIds,
            Layout = layout.LayoutName,
            BarCount = sameLayout.Count,
            OtherLayoutBars = matching.Count - sameLayout.Count,
            VisibleBounds = bounds
        };
    }

    public static ScheduleSelection Locate(Autodesk.AutoCAD.ApplicationServices.Document doc, ScheduleIssue issue)
    {
        // Switching layouts and the view only affects the active document, and a running command
        // would be disturbed, so both are checked before the lock is taken.
        if (doc == null || doc != AcAp.DocumentManager.MdiActiveDocument)
            throw new InvalidOperationException("Refresh the checks in the active drawing first.");
        if (!doc.Editor.IsQuiescent)
            throw new InvalidOperationException("Finish the active drawing command, then click the issue again.");

        using (doc.LockDocument())
        {
            ScheduleSelection target;
            // The open-close transaction is closed before the layout switch and the view change,
            // so no objects are held open while they happen.
            using (var ot = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                target = Resolve(ot, doc.Database, issue);
            }
            if (AcDb.LayoutManager.Current.CurrentLayout != target.Layout)
                AcDb.LayoutManager.Current.CurrentLayout = target.Layout;
            // In a paper space layout a model viewport can be active; CVPORT 1 is the paper space
            // viewport itself, so anything else switches back to paper space before zooming.
            if (target.Layout != "Model" && Convert.ToInt32(AcAp.GetSystemVariable("CVPORT")) != 1)
                doc.Editor.SwitchToPaperSpace();
            Plugin.EnableAssemblySelection();

            if (target.VisibleBounds.HasValue)
            {
                using var view = doc.Editor.GetCurrentView();
                // Transform the target bounds into view coordinates and frame
                // that rectangle's center.
                var viewWcs = AcGe.Matrix3d.PlaneToWorld(view.ViewDirection);
                viewWcs = AcGe.Matrix3d.Displacement(view.Target - AcGe.Point3d.Origin) * viewWcs;
                viewWcs = AcGe.Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * viewWcs;
                var modelBounds = target.VisibleBounds.Value;
                // Bringing the bounds into view space makes X and Y the screen axes, so width,
                // height and center below are measured as the view shows them.
                modelBounds.TransformBy(viewWcs.Inverse());
                // A floor of 100 drawing units on each side keeps one short bar or a single point
                // from zooming in without limit.
                var modelWidth = Math.Max(100, modelBounds.MaxPoint.X - modelBounds.MinPoint.X);
                var modelHeight = Math.Max(100, modelBounds.MaxPoint.Y - modelBounds.MinPoint.Y);
                var screenAspect = view.Width / view.Height;
                var padding = 1.25;
                view.CenterPoint = new AcGe.Point2d(
                    (modelBounds.MinPoint.X + modelBounds.MaxPoint.X) / 2.0,
                    (modelBounds.MinPoint.Y + modelBounds.MaxPoint.Y) / 2.0);
                // The wider of the two needs wins, so the whole box fits the window. Example:
                // bounds 400 by 300, aspect 2, padding 1.25 gives max(500, 750) = 750 wide and 375
                // high.
                view.Width = Math.Max(modelWidth * padding, modelHeight * padding * screenAspect);
                view.Height = view.Width / screenAspect;
                doc.Editor.SetCurrentView(view);
            }
            // The implied selection is set after the view change so the picked entities show as
            // selected in the layout just activated.
            doc.Editor.SetImpliedSelection(target.EntityIds);
            doc.Editor.Regen();
            return target;
        }
    }

    private static AcDb.Extents3d AddExtents(AcDb.Extents3d a, AcDb.Extents3d b)
    {
        a.AddExtents(b);
        return a;
    }
}

public sealed class SectionReinforcementPreview : AcEd.DrawJig, IDisposable
{
    private readonly BarGroup group;
    private readonly Settings settings;
    private readonly bool rangeStage;
    private readonly AcDb.MText text;
    private V3 end;
    private double offset;
    public V3 End => end;
    public double Offset => offset;

    public SectionReinforcementPreview(BarGroup source, Settings settings, bool rangeStage)
    {
        // Keep a private copy so the preview never mutates the source group.
        group = Json.Read<BarGroup>(Json.Write(source));
        this.settings = settings;
        this.rangeStage = rangeStage;
        // In the range stage the end is already fixed and only the offset is picked, so end starts
        // at the stored end; otherwise it starts at Start, a zero-length line that draws nothing.
        end = rangeStage ? group.End : group.Start;
        offset = source.SectionRangeOffset;
        text = new AcDb.MText
        {
            TextHeight = settings.TextHeight,
            ColorIndex = 3,
            Attachment = AcDb.AttachmentPoint.BottomLeft,
            Width = 0,
            Normal = Store.D(Store.AnnotationNormal(group.Template.PlaneNormal))
        };
    }

    /// <summary>The readable text direction along the section line.</summary>
    public static V3 Direction(BarGroup group)
    {
        var n = Store.AnnotationNormal(group.Template.PlaneNormal);
        double rotation = Store.ReadableRotation((group.End - group.Start).Unit(), n);
        return Store.V(new AcGe.Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0)
            .TransformBy(AcGe.Matrix3d.PlaneToWorld(Store.D(n))));
    }

    /// <summary>Positive offsets are measured toward the text side of Direction.</summary>
    public static V3 Up(BarGroup group)
        => V3.Cross(Store.AnnotationNormal(group.Template.PlaneNormal), Direction(group)).Unit();

    protected override AcEd.SamplerStatus Sampler(AcEd.JigPrompts prompts)
    {
        var options = new AcEd.JigPromptPointOptions(rangeStage
            ? "\nPick the side and offset of the range line: "
            : "\nSection line end (concrete limit): ");
        options.BasePoint = Store.P(group.Start);
        options.UseBasePoint = true;
        options.UserInputControls = AcEd.UserInputControls.Accept3dCoordinates;
        var result = prompts.AcquirePoint(options);
        if (result.Status != AcEd.PromptStatus.OK) return AcEd.SamplerStatus.Cancel;
        if (rangeStage)
        {
            // The offset is the projection of the cursor onto Up, so the sign gives the side of
            // the line and the size gives the distance.
            double next = V3.Dot(Store.V(result.Value) - group.Start, Up(group));
            // Returning NoChange for tiny moves skips needless redraws.
            if (Math.Abs(next - offset) < .00000001) return AcEd.SamplerStatus.NoChange;
            offset = next;
        }
        else
        {
            var next = Store.V(result.Value);
            if ((next - end).Length < .00000001) return AcEd.SamplerStatus.NoChange;
            end = next;
            group.End = next;
        }
        return AcEd.SamplerStatus.OK;
    }

    protected override bool WorldDraw(AcGi.WorldDraw draw)
    {
        var vector = end - group.Start;
        if (vector.Length < .00000001) return true;
        var direction = vector.Unit();
        var normal = group.Template.PlaneNormal.Unit();
        // An end point off the bar plane gives a direction with a normal component, so nothing is
        // drawn for it.
        if (Math.Abs(V3.Dot(direction, normal)) > .000001) return true;
        Geometry.Distribution distribution;
        try
        {
            distribution = Geometry.Distribution.Compute(
                (end - group.Start).Length, group.Template.Cover, group.Template.Diameter,
                group.RequestedSpacing, group.LockQuantity, group.LockedQuantity);
        }
        catch (ArgumentException)
        {
            draw.SubEntityTraits.Color = 8;
            draw.Geometry.WorldLine(Store.P(group.Start), Store.P(end));
            return true;
        }
        draw.SubEntityTraits.Color = 5;
        for (int n = 0; n < distribution.Count; n++)
            draw.Geometry.Circle(Store.P(group.Start + direction * (
                distribution.FirstOffset + n * distribution.ActualSpacing)),
                group.Template.Diameter / 2, Store.D(group.Template.PlaneNormal));
        if (!rangeStage) return true;

        var text = Direction(group);
        var up = Up(group);
        var firstRangePoint = group.Start + direction * distribution.FirstOffset + up * offset;
        // The range runs from the first bar centre to the last, (Count - 1) spacings long; with a
        // single bar both ends are the same point.
        var lastRangePoint = firstRangePoint
            + direction * (distribution.ActualSpacing * (distribution.Count - 1));
        draw.SubEntityTraits.Color = 1; // red
        draw.Geometry.WorldLine(Store.P(firstRangePoint), Store.P(lastRangePoint));

        draw.SubEntityTraits.Color = 6;
        // The short ticks across each end are 0.36 of the text height long in total, centred on
        // the range line.
        foreach (var termination in new[] { firstRangePoint, lastRangePoint })
        {
            draw.Geometry.WorldLine(
                Store.P(termination - up * settings.TextHeight * .18),
                Store.P(termination + up * settings.TextHeight * .18));
        }

        var displayed = group.Template.Copy();
        displayed.Quantity = distribution.Count;
        displayed.Spacing = distribution.ActualSpacing;
        // A copied settings object lets the label use the ReferenceDrawing notation without
        // changing the caller's settings.
        var labelSettings = Json.Read<Settings>(Json.Write(settings));
        labelSettings.Notation = "ReferenceDrawing";
        this.text.Contents = Scheduling.ScheduleService.Label(displayed, labelSettings);
        this.text.Rotation = Store.ReadableRotation(direction, Store.AnnotationNormal(group.Template.PlaneNormal));
        // The label is shifted back by half its width along the text direction so it sits centred
        // over the range line, a quarter text height above it.
        this.text.Location = Store.P((firstRangePoint + lastRangePoint) * .5
            + up * settings.TextHeight * .25
            - text * (this.text.ActualWidth / 2.0));
        draw.Geometry.Draw(this.text);
        return true;
    }

    public void Dispose() => text.Dispose();
}

public static class SlabService
{
    public const string SlabKey = "OBTAVIO_SLABS_V1";

    public static List<SlabDefinition> Definitions(AcDb.Transaction tr, AcDb.Database db)
    {
        var dict = (AcDb.DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, AcDb.OpenMode.ForRead);
        string json = Store.Read(tr, dict, SlabKey);
        return json == null ? new() : Json.Read<List<SlabDefinition>>(json);
    }

    public static void Generate(AcDb.Transaction tr, AcDb.Database db, SlabDefinition definition, bool restoreErased = false)
    {
        var previous = Definitions(tr, db).FirstOrDefault(d => d.Id == definition.Id);
        // The old scene is rebuilt from the stored definition so the upsert can match old output
        // to new.
        StairScene oldScene = previous == null ? null : SlabDetail.Build(previous.Parameters, previous.BarEdits);
        // On a reset of individual edits, erased sets are not preserved, which lets them be
        // generated again.
        if (!restoreErased)
            WizardSetEditing.PreserveErasedSets(tr, db, definition, previous, oldScene);
        var scene = SlabDetail.Build(definition.Parameters, definition.BarEdits);
        WizardSceneStore.Upsert(tr, db, definition, scene, previous, oldScene,
            ReferenceEquals(previous, null) || previous.OutputVersion >= 1);
        definition.OutputVersion = 1;
        // The list is read again after the upsert and the definition replaces any entry with the
        // same Id, so each Id is stored once.
        var all = Definitions(tr, db);
        all.RemoveAll(d => d.Id == definition.Id);
        all.Add(definition);
        Store.Write(tr, (AcDb.DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, AcDb.OpenMode.ForRead),
            SlabKey, Json.Write(all));
        Store.Reconcile(tr, db);
    }

    public static bool TryEdit(Binding binding)
    {
        var doc = Commands.Doc;
        SlabDefinition definition;
        using (var ot = doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            definition = Definitions(ot, doc.Database).FirstOrDefault(d => d.Id == binding.Data.DetailId && d.BarIds.Contains(binding.Data.Id));
        }
        if (definition == null) return false;
        var dialog = WizardCommands.ShowSlabDialog(definition.Parameters, true, definition.BarEdits);
        // A cancelled dialog still returns true: the binding belongs to a slab, so no other editor
        // should handle it.
        if (dialog == null) return true;
        definition.Parameters = dialog.Result;
        if (dialog.ResetIndividualEdits)
            definition.BarEdits.Clear();
        using (doc.LockDocument())
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            Generate(tr, doc.Database, definition, dialog.ResetIndividualEdits);
            tr.Commit();
        }
        Plugin.RefreshPalette();
        return true;
    }
}
