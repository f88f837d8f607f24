/*
 * Keeps the slab wizard definitions as one JSON list in the drawing's named-object dictionary and
 * regenerates slab details from them. Generate rebuilds the previous scene, marks sets the user
 * erased as suppressed unless told not to, and upserts the new scene into the drawing. It then
 * replaces the definition in the stored list and reconciles. TryEdit finds the definition that
 * owns a bar and shows the slab dialog. It then runs Generate in a locked transaction that it
 * commits.
 */
using ObtaVio.Core;
using ObtaVio.Geometry;
using System.Collections.Generic;
using System.Linq;
using AcDb = Autodesk.AutoCAD.DatabaseServices;

namespace ObtaVio.AutoCAD;

public static class SlabService
{
    public const string SlabKey = "OBTAVIO_SLABS_V1";

    public static List<SlabDefinition> Definitions(AcDb.Transaction tr, AcDb.Database db)
    {
        var dict = (AcDb.DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, AcDb.OpenMode.ForRead);
        string json = Store.Read(tr, dict, SlabKey);
        // A missing entry gives an empty list, so callers never get null.
        return json == null ? new() : Json.Read<List<SlabDefinition>>(json);
    }

    public static void Generate(AcDb.Transaction tr, AcDb.Database db, SlabDefinition definition, bool restoreErased = false)
    {
        var previous = Definitions(tr, db).FirstOrDefault(d => d.Id == definition.Id);
        // The previous scene is rebuilt from the stored parameters and edits so that erased sets
        // and replaced output can be compared against it.
        StairScene oldScene = previous == null ? null : SlabDetail.Build(previous.Parameters, previous.BarEdits);
        if (!restoreErased)
            WizardSetEditing.PreserveErasedSets(tr, db, definition, previous, oldScene);
        var scene = SlabDetail.Build(definition.Parameters, definition.BarEdits);
        WizardSceneStore.Upsert(tr, db, definition, scene, previous, oldScene,
            ReferenceEquals(previous, null) || previous.OutputVersion >= 1);
        definition.OutputVersion = 1;
        // The list is re-read after Upsert. Removing every entry with this Id before appending
        // keeps one entry per Id.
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
            // A definition owns the bar only if its Id equals the bar's DetailId and its BarIds
            // list that bar's Id.
            definition = Definitions(ot, doc.Database).FirstOrDefault(d => d.Id == binding.Data.DetailId && d.BarIds.Contains(binding.Data.Id));
        }
        // false tells the caller that no stored slab definition owns this bar.
        if (definition == null) return false;
        var dialog = WizardCommands.ShowSlabDialog(definition.Parameters, true, definition.BarEdits);
        // A cancelled dialog still counts as handled, and nothing is changed.
        if (dialog == null) return true;
        definition.Parameters = dialog.Result;
        // Resetting clears the edits before Generate, and the same flag passed as restoreErased
        // stops erased sets from being suppressed again.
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
