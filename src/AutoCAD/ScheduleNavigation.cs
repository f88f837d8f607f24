/*
 * Finds the drawing entities behind a schedule issue, selects them and zooms the editor to them.
 * Resolve re-runs the diagnostics on the bars now stored in the drawing and matches the issue by
 * key. It then picks one space that holds the issue's bars, expands that set by assembly and
 * unions the visible extents, reading only. Locate accepts only the active, idle document. It
 * locks it and calls Resolve in a short open-close transaction. Only after that transaction ends
 * does it switch layout and space, set the view and put the entities into the implied selection.
 */
using ObtaVio.Scheduling;
using System;
using System.Linq;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using AcGe = Autodesk.AutoCAD.Geometry;
using AcRx = Autodesk.AutoCAD.Runtime;

namespace ObtaVio.AutoCAD;

public static class ScheduleNavigation
{
    public static ScheduleSelection Resolve(AcDb.Transaction tr, AcDb.Database db, ScheduleIssue issue)
    {
        var bindings = Store.Bars(tr, db);
        // The caller's issue object may be stale, so the checks are recomputed from the current
        // bars and settings and matched by Key. The live issue's BarIds are the ones that get
        // located.
        var live = ScheduleDiagnostics.Analyze(bindings.Select(b => b.Data), Store.Settings(tr, db))
            .FirstOrDefault(i => i.Key == issue.Key);
        // A key that no longer appears means the bars changed since the checks ran, so nothing is
        // selected and the user is asked to refresh.
        if (live == null)
            throw new InvalidOperationException("This issue changed or was resolved. Refresh schedule checks.");

        // The indexer fallback below needs at least one binding whose Id is in the live issue's
        // BarIds; with none, matching[0] throws ArgumentOutOfRangeException.
        var matching = bindings.Where(b => live.BarIds.Contains(b.Data.Id)).ToList();
        // A matching bar in the current space wins, so an issue already on screen keeps the
        // current layout; otherwise the first match decides the layout.
        var preferred = matching.FirstOrDefault(b => ((AcDb.Entity)tr.GetObject(b.EntityId, AcDb.OpenMode.ForRead)).OwnerId == db.CurrentSpaceId)
            ?? matching[0];
        var primary = (AcDb.Entity)tr.GetObject(preferred.EntityId, AcDb.OpenMode.ForRead);
        var owner = (AcDb.BlockTableRecord)tr.GetObject(primary.OwnerId, AcDb.OpenMode.ForRead);
        // The owning block record leads to the Layout whose name Locate later makes current.
        var layout = (AcDb.Layout)tr.GetObject(owner.LayoutId, AcDb.OpenMode.ForRead);
        // Only bars sharing the primary's owner are selected, because one implied selection covers
        // one space; the rest are counted as OtherLayoutBars. For example, 5 matches with 3 here
        // give BarCount 3 and OtherLayoutBars 2.
        var sameLayout = matching.Where(b => ((AcDb.Entity)tr.GetObject(b.EntityId, AcDb.OpenMode.ForRead)).OwnerId == primary.OwnerId).ToList();
        // Assembly expansion can add entities from other spaces, so its result is filtered to the
        // primary owner again.
        var selectedIds = Store.ExpandAssemblySelection(tr, db, sameLayout.Select(b => b.EntityId))
            .Where(id => ((AcDb.Entity)tr.GetObject(id, AcDb.OpenMode.ForRead)).OwnerId == primary.OwnerId)
            .ToArray();

        AcDb.Extents3d? bounds = null;
        foreach (var objId in selectedIds)
        {
            var entity = (AcDb.Entity)tr.GetObject(objId, AcDb.OpenMode.ForRead);
            // Hidden entities stay in the selection but do not widen the zoom bounds.
            if (!entity.Visible) continue;
            // GeometricExtents can throw for entities without computable extents; those are
            // skipped, and if none succeed bounds stays null and Locate leaves the view as it is.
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
        // Layout switching, CVPORT and the editor view below act on the active document, so any
        // other document is refused.
        if (doc == null || doc != AcAp.DocumentManager.MdiActiveDocument)
            throw new InvalidOperationException("Refresh the checks in the active drawing first.");
        // While a command is running the editor is not quiescent; the request is refused instead
        // of changing layout and view mid-command.
        if (!doc.Editor.IsQuiescent)
            throw new InvalidOperationException("Finish the active drawing command, then click the issue again.");

        // The document lock is needed to change layout, view and selection from outside a command,
        // such as a palette click.
        using (doc.LockDocument())
        {
            ScheduleSelection target;
            // Resolve only reads, so the open-close transaction ends without a commit before any
            // view change starts.
            using (var ot = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                target = Resolve(ot, doc.Database, issue);
            }
            if (AcDb.LayoutManager.Current.CurrentLayout != target.Layout)
                AcDb.LayoutManager.Current.CurrentLayout = target.Layout;
            // CVPORT 1 is the paper-space viewport; on a paper layout with a model viewport
            // active, the editor switches to paper space so selection and zoom apply to the
            // layout's own entities.
            if (target.Layout != "Model" && Convert.ToInt32(AcAp.GetSystemVariable("CVPORT")) != 1)
                doc.Editor.SwitchToPaperSpace();
            Plugin.EnableAssemblySelection();

            if (target.VisibleBounds.HasValue)
            {
                using var view = doc.Editor.GetCurrentView();
                // Transform the target bounds into view coordinates and frame
                // that rectangle's center.
                var viewWcs = AcGe.Matrix3d.PlaneToWorld(view.ViewDirection);
                // The matrix maps view coordinates to world: the plane of the view direction,
                // moved to the target, then untwisted; its inverse takes the world bounds into
                // view space.
                viewWcs = AcGe.Matrix3d.Displacement(view.Target - AcGe.Point3d.Origin) * viewWcs;
                viewWcs = AcGe.Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * viewWcs;
                var modelBounds = target.VisibleBounds.Value;
                modelBounds.TransformBy(viewWcs.Inverse());
                // Each size is floored at 100 so a single point or a very short bar still gives a
                // usable zoom window.
                var modelWidth = Math.Max(100, modelBounds.MaxPoint.X - modelBounds.MinPoint.X);
                var modelHeight = Math.Max(100, modelBounds.MaxPoint.Y - modelBounds.MinPoint.Y);
                var screenAspect = view.Width / view.Height;
                var padding = 1.25;
                view.CenterPoint = new AcGe.Point2d(
                    (modelBounds.MinPoint.X + modelBounds.MaxPoint.X) / 2.0,
                    (modelBounds.MinPoint.Y + modelBounds.MaxPoint.Y) / 2.0);
                // Width fits both sizes at 25% padding for the screen aspect. For bounds 400 x 300
                // at aspect 2: max(400·1.25, 300·1.25·2) = max(500, 750) = 750 wide, and the
                // height is 375.
                view.Width = Math.Max(modelWidth * padding, modelHeight * padding * screenAspect);
                view.Height = view.Width / screenAspect;
                doc.Editor.SetCurrentView(view);
            }
            // The entities become the pickfirst set, and Regen refreshes the display after the
            // view and layout changes.
            doc.Editor.SetImpliedSelection(target.EntityIds);
            doc.Editor.Regen();
            return target;
        }
    }

    /// <summary>
    /// Extents3d is a struct, so AddExtents changes only the local copy a, which is returned.
    /// </summary>
    private static AcDb.Extents3d AddExtents(AcDb.Extents3d a, AcDb.Extents3d b)
    {
        a.AddExtents(b);
        return a;
    }
}
