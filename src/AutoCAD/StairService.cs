/*
 * Keeps every stair definition as one JSON list under StairKey in the named objects dictionary,
 * and regenerates a stair's bars from it. Generate checks the definition and builds the previous
 * and new scenes. It then upserts the bars and rewrites the list with this definition replacing
 * any stored copy that has the same Id. TryEdit finds the definition that owns an edited bar,
 * collects new input, and regenerates it inside a locked-document transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.UI;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

namespace ObtaVio.AutoCAD {
    /// <summary>Stores dog-legged stair source parameters and maintains their component bars.</summary>
    public static class StairService {
        public const string StairKey = "OBTAVIO_STAIRS_V1";
        /// <summary>
        /// Same value as the literal that ReadSegments uses to skip stair-outline entities.
        /// </summary>
        public const string OutlineKey = "OBTAVIO_STAIR_OUTLINE_V1";

        /// <summary>
        /// Each call deserializes a fresh list, which is empty when nothing is stored. Changes
        /// reach the drawing only when Generate writes the list back.
        /// </summary>
        public static List<StairDefinition> Definitions(Transaction tr, Database db) {
            string text = Store.Read(tr, (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead), StairKey);
            return text == null ? new List<StairDefinition>() : Json.Read<List<StairDefinition>>(text);
        }

        /// <summary>
        /// Matches the handle against the sources of mapped flights, landings and beams. Parametric
        /// definitions never match, and null is returned when none does.
        /// </summary>
        public static StairDefinition BySource(Transaction tr, Database db, ObjectId id) {
            string handle = id.Handle.ToString();
            return Definitions(tr, db).FirstOrDefault(d => d.ExistingLayout != null && d.ExistingLayout.Flights.SelectMany(f => f.Sources)
                .Concat(d.ExistingLayout.Landings.SelectMany(l => l.Sources)).Concat(d.ExistingLayout.Beams.SelectMany(b => b.Sources)).Any(s => s.Handle == handle));
        }

        public static void Validate(DogLegStairParameters p) {
            StairInputs.Validate(p);
        }

        public static StairScene Build(StairDefinition definition) {
            if (definition.ExistingLayout != null) return ExistingStair.Build(definition.ExistingLayout, definition.Parameters, definition.BarEdits);
            return DogLegStair.Build(definition.Parameters, definition.BarEdits);
        }

        /// <summary>Create or update one stair's material and every derived reinforcement bar in the current database.</summary>
        public static void Generate(Transaction tr, Database db, StairDefinition definition, bool restoreErased = false) {
            if (definition.ExistingLayout == null) {
                Validate(definition.Parameters);
            } else {
                var sourceError = ExistingStairWorkflow.CheckSources(tr, db, definition);
                if (sourceError != null) throw new ArgumentException(sourceError);
                var settings = Store.Settings(tr, db);
                // For example, an annotation scale of 50 and a paper text height of 2.5 give 125.
                definition.ExistingLayout.AnnotationHeight = settings.AnnotationScale * settings.PaperTextHeight;
            }
            // The stored copy is read before the new list is written, so the old scene can be
            // built and compared during the upsert.
            var previous = Definitions(tr, db).FirstOrDefault(d => d.Id == definition.Id);
            var oldScene = previous == null ? null : Build(previous);
            // TryEdit passes ResetIndividualEdits here, so resetting edits also skips preserving
            // erased bar sets.
            if (!restoreErased) WizardSetEditing.PreserveErasedSets(tr, db, definition, previous, oldScene);
            var scene = Build(definition);
            if (definition.ExistingLayout != null) ExistingStairInputs.ValidateScene(scene, definition.Parameters.SchedulingStandard, definition.ExistingLayout.AllowPlacementWithWarnings);
            WizardSceneStore.Upsert(tr, db, definition, scene, previous, oldScene, true);
            var all = Definitions(tr, db);
            all.RemoveAll(d => d.Id == definition.Id);
            all.Add(definition);
            Store.Write(tr, (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead), StairKey, Json.Write(all));
            Store.Reconcile(tr, db);
        }

        /// <summary>
        /// Returns false only when no definition has the binding's DetailId and lists its bar. Once
        /// the stair is found, a cancelled dialog still returns true. The lookup runs in its own
        /// transaction, and writing later happens under a document lock.
        /// </summary>
        public static bool TryEdit(Binding binding) {
            Document doc = Commands.Doc;
            StairDefinition definition;
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction()) {
                definition = Definitions(tr, doc.Database).FirstOrDefault(d => d.Id == binding.Data.DetailId && d.BarIds.Contains(binding.Data.Id));
            }
            if (definition == null) return false;
            if (definition.ExistingLayout != null) {
                ExistingStairWorkflow.Edit(definition);
                return true;
            }
            var dialog = new StairDialog(definition.Parameters, true, definition.BarEdits);
            if (!(Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(dialog) ?? false)) return true;
            definition.Parameters = dialog.Result;
            if (dialog.ResetIndividualEdits) definition.BarEdits.Clear();
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction()) {
                Generate(tr, doc.Database, definition, dialog.ResetIndividualEdits);
                tr.Commit();
            }
            Plugin.RefreshPalette();
            return true;
        }
    }
}
