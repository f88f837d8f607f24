using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.UI;

namespace ObtaVio.AutoCAD
{
    /// <summary>
    /// Per-set edits of wizard details. An edit is stored in its definition's BarEdits by role and
    /// the detail is regenerated through its own service, so the edit survives later regenerations.
    /// </summary>
    public static class WizardSetEditing
    {
        /// <summary>The beam, slab, stair or member detail that generated the bar, or null.</summary>
        public static WizardDefinition Definition(Transaction tr, Database db, Bar bar)
        {
            if (string.IsNullOrEmpty(bar.DetailId)) return null;
            Func<WizardDefinition, bool> owns = d => d.Id == bar.DetailId && d.BarIds.Contains(bar.Id);
            return (WizardDefinition)BeamService.Definitions(tr, db).FirstOrDefault(owns) ?? SlabService.Definitions(tr, db).FirstOrDefault(owns)
                ?? (WizardDefinition)StairService.Definitions(tr, db).FirstOrDefault(owns) ?? MemberService.Definitions(tr, db).FirstOrDefault(owns);
        }

        /// <summary>A copy of the role's stored edit, or a fresh one, so changing it leaves the definition as it is.</summary>
        public static BarSetEdit Current(WizardDefinition definition, string detailRole)
        {
            var stored = definition.BarEdits.FirstOrDefault(e => e.Role == detailRole);
            return stored == null ? new BarSetEdit { Role = detailRole } : Json.Read<BarSetEdit>(Json.Write(stored));
        }

        public static StairScene Build(WizardDefinition definition)
        {
            switch (definition)
            {
                case BeamDefinition beam: return BeamDetail.Build(beam.Parameters, beam.BarEdits);
                case SlabDefinition slab: return SlabDetail.Build(slab.Parameters, slab.BarEdits);
                case StairDefinition stair: return StairService.Build(stair);
                case MemberDefinition member: return MemberService.Build(member);
                default: throw new ArgumentException("Unsupported wizard detail.");
            }
        }

        /// <summary>
        /// Builds the detail with the edit in place of its role's stored edit and returns that
        /// set's bar, unplaced. Throws ArgumentException when the wizard cannot build the edit.
        /// </summary>
        public static Bar Preview(WizardDefinition definition, BarSetEdit edit)
        {
            var stored = definition.BarEdits;
            definition.BarEdits = stored.Where(e => e.Role != edit.Role).Append(edit).ToList();
            try { return Build(definition).Bars.FirstOrDefault(b => b.DetailRole == edit.Role) ?? throw new ArgumentException("This bar set is omitted from the detail."); }
            finally { definition.BarEdits = stored; }
        }

        /// <summary>Stores the edit for the bar's set and regenerates the detail in the drawing.</summary>
        public static void Apply(Transaction tr, Database db, Binding binding, BarSetEdit edit)
        {
            var definition = Definition(tr, db, binding.Data) ?? throw new ArgumentException("The linked wizard detail of this bar was not found.");
            edit.Role = binding.Data.DetailRole;
            definition.BarEdits.RemoveAll(e => e.Role == edit.Role);
            definition.BarEdits.Add(edit);
            Generate(tr, db, definition);
        }

        static void Generate(Transaction tr, Database db, WizardDefinition definition)
        {
            switch (definition)
            {
                case BeamDefinition beam: BeamService.Generate(tr, db, beam); break;
                case SlabDefinition slab: SlabService.Generate(tr, db, slab); break;
                case StairDefinition stair: StairService.Generate(tr, db, stair); break;
                case MemberDefinition member: MemberService.Generate(tr, db, member); break;
            }
        }

        /// <summary>
        /// The edit that a property change of a wizard bar (palette or SBAREDIT) stands for: the
        /// changed properties are read through the set's own inputs, as its dialog reads them.
        /// </summary>
        public static BarSetEdit FromProperties(Transaction tr, Database db, Binding binding, Bar bar)
        {
            var original = binding.Data; var definition = Definition(tr, db, original);
            var fields = WizardBarInputs.Fields(original, Current(definition, original.DetailRole));
            Action<string, string> set = (key, value) => { var field = fields.FirstOrDefault(f => f.Key == key); if (field != null) field.Value = value; };
            Func<double, string> number = v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            set("Diameter", number(bar.Diameter)); set("Grade", bar.Grade); set("Cover", number(bar.Cover)); set("Radius", number(bar.BendRadius));
            if (bar.Quantity != original.Quantity) { set("Control", "Quantity"); set("Quantity", bar.Quantity.ToString()); }
            else if (bar.Spacing != original.Spacing) set("Spacing", number(bar.Spacing));
            set("Member", bar.Member); set("Mark", bar.Mark); set("PositionCode", bar.PositionCode); set("Included", bar.IncludeInSchedule ? "Yes" : "No");
            set("Remarks", bar.Remarks); set("EndPreparation", bar.SpecialEndPreparation);
            var edit = WizardBarInputs.Parse(original, Current(definition, original.DetailRole), fields);
            edit.Detailing = bar.Detailing;
            return edit;
        }

        /// <summary>Opens the set's edit dialog; false when the bar belongs to no wizard detail.</summary>
        public static bool Show(Binding binding)
        {
            var doc = Commands.Doc; WizardDefinition definition;
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction()) definition = Definition(tr, doc.Database, binding.Data);
            if (definition == null) return false;
            var dialog = new WizardBarDialog(binding.Data, Current(definition, binding.Data.DetailRole), edit => Preview(definition, edit));
            // A cancelled dialog still returns true: the bar belonged to a detail and was handled.
            if (Application.ShowModalWindow(dialog) != true) return true;
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var fresh = Store.Bars(tr, doc.Database).Single(b => b.Data.Id == binding.Data.Id);
                // A reset puts the set back to the wizard's own values.
                Apply(tr, doc.Database, fresh, dialog.ResetEdit ? new BarSetEdit() : dialog.Result);
                tr.Commit();
            }
            Plugin.RefreshPalette();
            return true;
        }

        /// <summary>
        /// Sets whose bars the user erased from the drawing stay omitted: their roles are marked
        /// Suppressed in the new definition before it is generated.
        /// </summary>
        public static void PreserveErasedSets(Transaction tr, Database db, WizardDefinition definition, WizardDefinition previous, StairScene previousScene)
        {
            if (previous == null || previousScene == null) return;
            var live = new HashSet<string>(Store.Bars(tr, db).Where(b => previous.BarIds.Contains(b.Data.Id)).Select(b => b.Data.DetailRole));
            foreach (var role in previousScene.Bars.Select(b => b.DetailRole).Where(r => !live.Contains(r)).Distinct())
            {
                var edit = definition.BarEdits.FirstOrDefault(e => e.Role == role);
                if (edit == null) definition.BarEdits.Add(edit = new BarSetEdit { Role = role });
                edit.Suppressed = true;
            }
        }
    }
}
