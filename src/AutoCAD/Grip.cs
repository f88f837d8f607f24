/*
 * Puts custom drag handles on reinforcement entities and turns a click on a handle into a drag
 * edit. `ReinforcementGrips` is registered as a grip overrule on several entity classes and
 * accepts only entities whose extension dictionary holds one of two reinforcement keys. When such
 * an entity is the assembly's label, its grip points are turned into trigger grips. Clicking one
 * stores the point in `GripEditCommand` and sends the `SBARGRIP` command. That command re-reads
 * the assembly, drags a preview built from cloned entities, then applies the offset and refreshes
 * the drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
namespace ObtaVio.AutoCAD;

/// <summary>
/// Adds drag handles to reinforcement entities. Only entities carrying ObtaVio extension data are
/// handled, and only text labels receive grips.
/// </summary>
public sealed class ReinforcementGrips : GripOverrule
{
    /// <summary>
    /// These are the classes the overrule is registered on; `IsApplicable` then narrows each object
    /// down to those carrying reinforcement dictionary entries.
    /// </summary>
    static readonly Type[] Types = { typeof(Autodesk.AutoCAD.DatabaseServices.Polyline), typeof(Line), typeof(Leader), typeof(MText), typeof(DBText), typeof(Solid) };
    /// <summary>
    /// There is a single shared instance, and its null check makes repeated `Install` or
    /// `Uninstall` calls do nothing.
    /// </summary>
    static ReinforcementGrips instance;

    public static void Install()
    {
        if (instance != null) return;
        instance = new ReinforcementGrips();
        // A custom filter makes AutoCAD call `IsApplicable` for each object before using this
        // overrule.
        instance.SetCustomFilter();
        foreach (var type in Types) Overrule.AddOverrule(RXObject.GetClass(type), instance, false);
        Overrule.Overruling = true;
    }

    public static void Uninstall()
    {
        if (instance == null) return;
        foreach (var type in Types) Overrule.RemoveOverrule(RXObject.GetClass(type), instance);
        instance.Dispose();
        instance = null;
    }

    public override bool IsApplicable(RXObject subject)
    {
        var entity = subject as Entity;
        // Entities not yet in a database, erased, or without an extension dictionary are rejected
        // before any object is opened, so a null id is never passed to `GetObject`.
        if (entity == null || entity.Database == null || entity.ObjectId.IsNull || entity.IsErased || entity.ExtensionDictionary.IsNull) return false;
        using var tr = entity.Database.TransactionManager.StartOpenCloseTransaction();
        var dictionary = (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
        return dictionary.Contains("OBTAVIO_BAR_V1") || dictionary.Contains("OBTAVIO_DERIVED_V1");
    }

    /// <summary>
    /// An empty list comes back for non-text entities, for ids `Store` cannot bind to an assembly,
    /// and for any text that is not the model's own label.
    /// </summary>
    public static IList<RebarGripPoint> Describe(Transaction tr, Database db, ObjectId id)
    {
        var obj = tr.GetObject(id, OpenMode.ForRead);
        if (!(obj is MText || obj is DBText)) return new List<RebarGripPoint>();
        var binding = Store.ResolveSelection(tr, db, id);
        if (binding == null) return new List<RebarGripPoint>();
        // Draggable points belong only to the selected entity. This prevents
        // labels and leaders from all exposing duplicate handles at once.
        var model = RebarGripModel.Read(tr, db, Store.AssemblyOwner(binding.Data), null, null);
        return model.LabelId(db) == id ? model.Points() : new List<RebarGripPoint>();
    }

    /// <summary>
    /// Base grips are not requested, so an entity this overrule applies to shows only the points
    /// from `Describe`, and none at all unless it is the label.
    /// </summary>
    public override void GetGripPoints(Entity entity, GripDataCollection grips, double viewSize, int gripSize, Vector3d viewDirection, GetGripPointsFlags flags)
    {
        using var tr = entity.Database.TransactionManager.StartOpenCloseTransaction();
        foreach (var point in Describe(tr, entity.Database, entity.ObjectId)) grips.Add(new EditGrip(point));
    }

    /// <summary>
    /// Leaving this overload empty gives overruled entities no stretch points.
    /// </summary>
    public override void GetGripPoints(Entity entity, Point3dCollection points, IntegerCollection snapModes, IntegerCollection geometryIds)
    {
    }

    sealed class EditGrip : GripData
    {
        readonly RebarGripPoint point;

        public EditGrip(RebarGripPoint point)
        {
            this.point = point;
            GripPoint = point.Point;
            // With a trigger grip, clicking calls `OnHotGrip` at once instead of starting the
            // native stretch.
            TriggerGrip = true;
            HotGripInvokesRightClick = false;
            ModeKeywordsDisabled = true;
            RubberBandLineDisabled = true;
            GizmosEnabled = false;
        }

        public override string GetTooltip() => point.Tooltip;

        public override ReturnValue OnHotGrip(ObjectId entityId, Context context)
        {
            GripEditCommand.Queue(Application.DocumentManager.MdiActiveDocument, point);
            return ReturnValue.GripHotToWarm;
        }
    }
}

/// <summary>Starts a real AutoCAD drag command from a grip without modal input.</summary>
public static class GripEditCommand
{
    static Document pendingDocument;
    static RebarGripPoint pending;

    public static void Queue(Document doc, RebarGripPoint point)
    {
        // Only one request can wait at a time; later clicks are ignored until `Execute` clears the
        // slot.
        if (doc == null || pending != null) return;
        pendingDocument = doc;
        pending = point;
        doc.SendStringToExecute("SBARGRIP\n", true, false, false);
    }

    [CommandMethod("OBTAVIOCOMMANDS", "SBARGRIP", CommandFlags.Redraw)]
    public static void Execute()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var request = pending;
        var expectedDocument = pendingDocument;
        // The pending slot is cleared before any early return, so a cancelled or mismatched run
        // still frees it for the next click.
        pending = null;
        pendingDocument = null;
        if (request == null || doc != expectedDocument) return;
        RebarGripModel model;
        List<Entity> others;
        Entity label;
        using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            model = RebarGripModel.Read(tr, doc.Database, request.Owner, request.ViewName, request.PathIndex);
            // The stored point may be stale, so the live point with the same role is looked up
            // again; if that role no longer exists, nothing happens.
            var live = model.Points().FirstOrDefault(p => p.Role == request.Role);
            if (live == null) return;
            request = live;
            others = Store.Assembly(tr, doc.Database, request.Owner).GetAllEntityIds()
                .Select(id => tr.GetObject(id, OpenMode.ForRead) as Entity)
                .Where(e => e != null && e.Visible).Select(e => (Entity)e.Clone()).ToList();
            label = (Entity)tr.GetObject(model.LabelId(doc.Database), OpenMode.ForRead).Clone();
        }
        // Highlight only the object being dragged. A full implied selection
        // makes the curved, multi-entity assembly appear as overlapping ghosts.
        doc.Editor.SetImpliedSelection(Array.Empty<ObjectId>());
        using (var preview = new ReinforcementGripPreview(model, request, others, label))
        {
            // Any result other than OK, such as a cancelled drag, leaves the drawing unchanged.
            if (doc.Editor.Drag(preview).Status != PromptStatus.OK) return;
            if (preview.Error != null) throw new ArgumentException(preview.Error);
            ReinforcementGripEditing.Apply(doc, request.Owner, request.Role, preview.Offset, request.ViewName, request.PathIndex);
        }
        Plugin.Synchronize(doc);
        doc.Editor.Regen();
    }
}
