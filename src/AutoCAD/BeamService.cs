/*
 * Stores beam definitions as a JSON list under BeamKey in the drawing's named objects dictionary
 * and rebuilds each beam's detail from them. Generate links a definition to a member record in the
 * settings, builds the bar scene, passes it to the scene store, then replaces the stored
 * definition and reconciles. TryEdit finds the definition behind a binding, shows the edit dialog
 * and runs Generate inside a locked document transaction. PromptValueScope holds per-thread
 * key/value pairs that Read looks up until the scope is disposed.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObtaVio.Core;
using ObtaVio.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObtaVio.AutoCAD
{
    public static class BeamService
    {
        public const string BeamKey = "OBTAVIO_BEAMS_V1";

        public static List<BeamDefinition> Definitions(Transaction tr, Database db)
        {
            var text = Store.Read(tr, (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead), BeamKey);
            // With nothing stored under BeamKey the result is an empty list, so callers can add to
            // it without a null check.
            return text == null ? new List<BeamDefinition>() : Json.Read<List<BeamDefinition>>(text);
        }

        public static void Generate(Transaction tr, Database db, BeamDefinition definition, bool restoreErased = false)
        {
            var settings = Store.Settings(tr, db);
            settings.Members = settings.Members ?? new List<MemberRecord>();
            // Collects the distinct, non-blank member ids already set on this definition's bars;
            // exactly one is reused, otherwise the id is built from the definition, e.g. id 7
            // gives "beam-7".
            var detached = Store.Bars(tr, db).Where(b => definition.BarIds.Contains(b.Data.Id))
                .Select(b => b.Data.MemberId).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
            var memberId = detached.Count == 1 ? detached[0] : "beam-" + definition.Id;
            var member = settings.Members.SingleOrDefault(m => m.Id == memberId);
            if (member == null)
            {
                member = new MemberRecord { Id = memberId };
                settings.Members.Add(member);
            }
            member.Name = definition.Parameters.Member;
            member.Quantity = definition.Parameters.MemberCount; member.Validate();
            Store.SaveSettings(tr, db, settings);
            // Read before the new definition is written below, so this is the last saved version
            // and gives the scene to compare against.
            var previousDefinition = Definitions(tr, db).FirstOrDefault(d => d.Id == definition.Id);
            var previous = previousDefinition == null ? null : BeamDetail.Build(previousDefinition.Parameters, previousDefinition.BarEdits);
            // Skipped when individual edits are being reset, so erased sets come back instead of
            // staying erased.
            if (!restoreErased) WizardSetEditing.PreserveErasedSets(tr, db, definition, previousDefinition, previous);
            var scene = BeamDetail.Build(definition.Parameters, definition.BarEdits);
            foreach (var bar in scene.Bars) { bar.MemberId = memberId; bar.Version = 2; }
            // The final flag is false only for a stored definition whose layout version is below
            // 1.
            WizardSceneStore.Upsert(tr, db, definition, scene, previousDefinition, previous, previousDefinition == null || !(previousDefinition.SectionLayoutVersion < 1));
            definition.SectionLayoutVersion = 1;
            // Drops any earlier entry with the same id first, so each id is stored once and the
            // updated one sits at the end.
            var list = Definitions(tr, db); list.RemoveAll(d => d.Id == definition.Id); list.Add(definition);
            Store.Write(tr, (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead), BeamKey, Json.Write(list));
            Store.Reconcile(tr, db);
        }

        public static bool TryEdit(Binding binding)
        {
            var doc = Commands.Doc;
            // A short read-only transaction just to find the definition matching both the
            // binding's detail id and its bar id.
            BeamDefinition definition; using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                definition = Definitions(tr, doc.Database).FirstOrDefault(d => d.Id == binding.Data.DetailId && d.BarIds.Contains(binding.Data.Id));
            if (definition == null) return false;
            var dialog = new UI.BeamDialog(definition.Parameters, true, definition.BarEdits);
            // Cancelling still returns true because the binding belongs to a beam; only a missing
            // definition gives false.
            if (Application.ShowModalWindow(dialog) != true) return true;
            definition.Parameters = dialog.Result; if (dialog.ResetIndividualEdits) definition.BarEdits.Clear();
            using (doc.LockDocument()) using (var tr = doc.Database.TransactionManager.StartTransaction()) { Generate(tr, doc.Database, definition, dialog.ResetIndividualEdits); tr.Commit(); }
            Plugin.RefreshPalette();
            return true;
        }
    }

    public sealed class PromptValueScope : IDisposable
    {
        /// <summary>
        /// ThreadStatic gives each thread its own values; nested scopes restore the outer ones on
        /// Dispose, so they must be disposed in reverse order.
        /// </summary>
        [ThreadStatic] private static Dictionary<string, string> current;
        private readonly Dictionary<string, string> previous;
        public PromptValueScope(Dictionary<string, string> values)
        {
            previous = current; current = values;
        }

        public static bool Read(string key, out string value)
        {
            // Gives false and a null value when no scope is active or the key is absent.
            value = null; return current != null && current.TryGetValue(key, out value);
        }

        public void Dispose() { current = previous; }
    }
}
