/*
 * Reconciles the rebar data stored on drawing entities with what the drawing now contains, and
 * rebuilds the schedule tables from it. Reconcile makes the drawing the working database, then
 * ReconcileCore loads settings, bar bindings and groups. It gives copied bars a fresh identity,
 * refreshes bar and group labels, and gathers the handles of every generated object still in use.
 * It then erases derived objects outside that set and rebuilds each table tagged with TableKey.
 * Table picks a flat layout or the ReferenceSchedule grid by notation, and ExpandAssemblySelection
 * widens a selection to whole assemblies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using ObtaVio.Core;
using ObtaVio.Scheduling;

namespace ObtaVio.AutoCAD
{
    public static partial class Store
    {
        /// <summary>
        /// Erases only when the handle resolves to a live object, so a handle that was never
        /// created or is already erased does nothing.
        /// </summary>
        public static void Erase(Transaction tr, Database db, string handle)
        {
            var id = ByHandle(db, handle);
            if (!id.IsNull && !id.IsErased) tr.GetObject(id, OpenMode.ForWrite).Erase();
        }
        public static void Table(Transaction tr, Database db, Table table,
            IList<ScheduleRow> rows, Settings settings)
        {
            if (settings.Notation == "ReferenceDrawing") { ReferenceSchedule(tr, db, table, rows, settings); return; }
            Layer(tr, db, "SB-SCHEDULES", settings);
            table.Layer = "SB-SCHEDULES";
            var cols = ScheduleService.Headers.Length;
            // Old merges are cleared before resizing so the title merge from an earlier rebuild
            // does not linger; an empty table is skipped because a range needs at least one cell.
            if (table.Rows.Count > 0 && table.Columns.Count > 0)
                table.UnmergeCells(CellRange.Create(table, 0, 0, table.Rows.Count - 1, table.Columns.Count - 1));
            // The size is the data rows plus title, header and total rows: 5 rows give 8 table
            // rows, with the title at 0, headers at 1, data at 2..6 and the total at 7.
            table.SetSize(rows.Count + 3, cols); table.SetRowHeight(settings.TextHeight * 2.5);
            table.SetColumnWidth(settings.TextHeight * 12.0);
            table.MergeCells(CellRange.Create(table, 0, 0, 0, cols - 1));
            table.Cells[0, 0].TextString = "OBTAVIO 2D - " + rows.Count(r => r.StandardRulesApplied) + " SANS RULE ROWS; REVIEW LENGTH BASIS / REMARKS";
            for (var c = 0; c < cols; c++) table.Cells[1, c].TextString = ScheduleService.Headers[c];
            for (var r = 0; r < rows.Count; r++)
            {
                var cell = rows[r].Cells();
                for (var c = 0; c < cols; c++)
                {
                    table.Cells[r + 2, c].TextString = cell[c];
                    // Any one of these four flags tints every cell of that row light red.
                    if (rows[r].HasErrors || rows[r].NeedsReview || rows[r].Conflict || rows[r].StandardInputInvalid)
                        table.Cells[r + 2, c].BackgroundColor = Autodesk.AutoCAD.Colors.Color.FromRgb(255, 210, 210);
                }
            }
            var total = rows.Count + 2;
            table.Cells[total, 0].TextString = "TOTAL";
            // Columns 7 and 9 hold the summed length and mass; column 10 is widened below, so
            // Headers must have at least 11 entries.
            table.Cells[total, 7].TextString = ScheduleRow.Number(rows.Sum(r => r.TotalLength));
            table.Cells[total, 9].TextString = ScheduleRow.Number(rows.Sum(r => r.TotalMass));
            // Text height is set on every cell after the content, so the title, header and total
            // rows get it too.
            for (var r = 0; r < table.Rows.Count; r++)
                for (var c = 0; c < cols; c++) table.Cells[r, c].TextHeight = settings.TextHeight;
            table.Columns[10].Width = settings.TextHeight * 40.0;
            table.GenerateLayout();
            // The TableKey tag is how ReconcileCore finds this table again to rebuild it.
            WriteEntity(tr, table, TableKey, "1");
        }
        /// <summary>
        /// Returns the schedule rows and restores the previous working database even if the pass
        /// throws.
        /// </summary>
        public static List<ScheduleRow> Reconcile(Transaction tr, Database db)
        {
            // Style resolution consults the current working database, so make the drawing
            // being reconciled the working database for the duration of the pass.
            var oldWorking = HostApplicationServices.WorkingDatabase;
            HostApplicationServices.WorkingDatabase = db;
            try { return ReconcileCore(tr, db); }
            finally { HostApplicationServices.WorkingDatabase = oldWorking; }
        }
        static List<ScheduleRow> ReconcileCore(Transaction tr, Database db)
        {
            // Settings are written back only when no settings record exists yet, so the first
            // reconcile saves the defaults.
            var settings = ObtaVio.AutoCAD.Store.Settings(tr, db); if (ObtaVio.AutoCAD.Store.Read(tr, (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead), SettingsKey) == null) ObtaVio.AutoCAD.Store.SaveSettings(tr, db, settings);
            // duplicates holds the bar ids seen so far in this pass; a later binding with the same
            // id is treated as a copy.
            var bindings = ObtaVio.AutoCAD.Store.Bars(tr, db); var groups = ObtaVio.AutoCAD.Store.Groups(tr, db); var duplicates = new HashSet<string>();
            ObtaVio.AutoCAD.Store.AdoptAssemblyCopies(tr, db, bindings, groups);
            ObtaVio.AutoCAD.Store.FollowGroupPlacements(tr, db, bindings, groups);
            ObtaVio.AutoCAD.Store.ConstrainAnnotationPoses(tr, db, bindings, groups);
            foreach (var b in bindings)
            {
                // A bar is a changed source when its stored geometry handle differs from the
                // entity's handle, its id was already seen, or it stores a drawing id that differs
                // from this drawing's fingerprint.
                var bar = b.Data; var entity = tr.GetObject(b.EntityId, OpenMode.ForRead); var changedSource = bar.GeometryHandle != entity.Handle.ToString() || duplicates.Contains(bar.Id) || (!string.IsNullOrEmpty(bar.DrawingId) && bar.DrawingId != db.FingerprintGuid.ToString());
                // A changed source gets a new GUID and version 1, loses its member, detail, group
                // and generated-object links, and is rebound to this entity and drawing, so it
                // stops claiming another bar's annotations.
                if (changedSource) { bar.MemberId = ""; bar.Version = 1; bar.DetailId = ""; bar.Id = System.Guid.NewGuid().ToString("N"); bar.GroupId = ""; bar.LabelHandle = ""; bar.LeaderHandle = ""; bar.SectionHandle = ""; bar.GeometryHandle = entity.Handle.ToString(); bar.DrawingId = db.FingerprintGuid.ToString(); }
                // Added after any reassignment so the new id is what later bindings are checked
                // against.
                duplicates.Add(bar.Id);
                if (changedSource || b.Changed) ObtaVio.AutoCAD.Store.WriteEntity(tr, entity, BarKey, Json.Write(bar));
                // A group id that matches no loaded group is dropped and saved, so the next line
                // labels the bar on its own.
                if (!string.IsNullOrEmpty(bar.GroupId) && !groups.Any(g => g.Id == bar.GroupId)) { bar.GroupId = ""; ObtaVio.AutoCAD.Store.WriteEntity(tr, entity, BarKey, Json.Write(bar)); }
                if (string.IsNullOrEmpty(bar.GroupId)) BarLabel(tr, db, b, settings);
            }
            // Iterates a copy because SectionDots groups are removed from groups inside the loop.
            foreach (var group in groups.ToList())
            {
                var members = bindings.Where(b => b.Data.GroupId == group.Id).ToList();
                // A group with no members has its label, range, presentation and annotation
                // objects erased; only SectionDots groups are also removed from the store.
                if (members.Count == 0)
                { Erase(tr, db, group.LabelHandle); Erase(tr, db, group.RangeHandle); foreach (var h in group.PresentationHandles) Erase(tr, db, h); foreach (var h in group.AnnotationHandles) Erase(tr, db, h); if (group.Pattern == "SectionDots") { ObtaVio.AutoCAD.Store.RemoveGroup(tr, db, group.Id); groups.Remove(group); } continue; }
                // Flags the group when a member changed without its group placement being
                // followed.
                if (members.Any(b => b.Changed && !b.GroupPlacementFollowed)) group.NeedsReview = true;
                GroupLabel(tr, db, group, members, settings);
            }
            // reusable collects handles of generated objects still in use; any DerivedKey object
            // whose handle is missing is erased below. Ungrouped bars keep their label and leader,
            // and keep their section only for interactive placement, reference notation or custom
            // appearance.
            var reusable = new HashSet<string>(bindings.Where(b => string.IsNullOrEmpty(b.Data.GroupId)).Select(b => b.Data.LabelHandle));
            foreach (var b in bindings.Where(b => string.IsNullOrEmpty(b.Data.GroupId))) { reusable.Add(b.Data.LeaderHandle); if (b.Data.InteractivePlacement || settings.Notation == "ReferenceDrawing" || settings.BarSetup.CustomAppearance) reusable.Add(b.Data.SectionHandle); foreach (var handle in b.Data.PresentationHandles) reusable.Add(handle); }
            // Keep every entity referenced by a rebar detail view.
            foreach (var binding in bindings) foreach (var detail in binding.Data.DetailViews) foreach (var h in detail.Handles) reusable.Add(h);
            foreach (var g in groups) { reusable.Add(g.LabelHandle); reusable.Add(g.RangeHandle); foreach (var h in g.PresentationHandles) reusable.Add(h); foreach (var h in g.AnnotationHandles) reusable.Add(h); }
            // Rows are built once before the sweep so every tagged table gets the same rows.
            var rows = new ScheduleService().Build(bindings.Select(b => b.Data), settings);
            // Generated objects that are no longer referenced are erased; schedule tables are rebuilt.
            foreach (var id in Entities(tr, db).ToList())
            {
                var dbObject = tr.GetObject(id, OpenMode.ForRead);
                var derived = ObtaVio.AutoCAD.Store.ReadEntity(tr, dbObject, DerivedKey);
                // Stair outlines without a derived tag get a thin line; derived leaders get the
                // leader appearance, and other derived entities get a 0.09 mm lineweight.
                if (dbObject is Autodesk.AutoCAD.DatabaseServices.Entity entity &&
                    (derived != null || ObtaVio.AutoCAD.Store.ReadEntity(tr, dbObject, "OBTAVIO_STAIR_OUTLINE_V1") != null))
                {
                    if (!entity.IsWriteEnabled) entity.UpgradeOpen();
                    if (derived == null) ThinLine(entity);
                    else if (entity is Autodesk.AutoCAD.DatabaseServices.Leader l) LeaderAppearance(l, settings); else entity.LineWeight = LineWeight.LineWeight009;
                }
                // continue skips the table check for an object just erased.
                if (derived != null && !reusable.Contains(dbObject.Handle.ToString())) { if (!dbObject.IsWriteEnabled) dbObject.UpgradeOpen(); dbObject.Erase(); continue; }
                if (ObtaVio.AutoCAD.Store.ReadEntity(tr, dbObject, TableKey) != null && dbObject is Autodesk.AutoCAD.DatabaseServices.Table table)
                { table.UpgradeOpen(); ObtaVio.AutoCAD.Store.Table(tr, db, table, rows, settings); }
            }
            ObtaVio.AutoCAD.Store.ReconcileAssemblies(tr, db, bindings, null);
            ObtaVio.AutoCAD.Store.SaveAnnotationPoses(tr, db);
            return rows;
        }
        /// <summary>
        /// Gives an ACI colour: schedule text uses 3 for headings, 4 for footers and 1 otherwise,
        /// and borders use 6.
        /// </summary>
        static Autodesk.AutoCAD.Colors.Color ScheduleColor(short index)
        {
            return Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, index);
        }
        public static void ReferenceSchedule(Transaction tr, Database db, Table table,
            IList<ScheduleRow> rows, Settings settings)
        {
            Layer(tr, db, "SB-SCHEDULES", settings); table.Layer = "SB-SCHEDULES";
            if (table.Rows.Count > 0 && table.Columns.Count > 0)
                table.UnmergeCells(CellRange.Create(table, 0, 0, table.Rows.Count - 1,
                    table.Columns.Count - 1));
            // The grid alone sets the table's size, so the earlier size does not matter.
            var grid = ScheduleGrid.Build(rows, settings.Title);
            table.SetSize(grid.Rows.Count, grid.Columns);
            // s is 80% of the text height and widths are multiples of it: a height of 2.5 gives s
            // = 2 and a column 0 width of 20. Column 13 is addressed, so the grid needs at least
            // 14 columns.
            var s = settings.TextHeight * .8;
            table.SetRowHeight(s * 2.1); table.SetColumnWidth(s * 5.5);
            table.Columns[0].Width = s * 10; foreach (var c in new[] { 1, 2, 3, 5 }) table.Columns[c].Width = s * 4.7;
            table.Columns[6].Width = s * 5.2; table.Columns[7].Width = s * 6; table.Columns[13].Width = s * 5.5; table.Columns[4].Width = s * 6;
            table.Rows[0].Height = s * 3.8;
            for (var r = 0; r < grid.Rows.Count; r++)
            {
                var row = grid.Rows[r];
                for (var c = 0; c < grid.Columns; c++)
                {
                    var data = row.Cells[c]; var cell = table.Cells[r, c];
                    // Doubles use the invariant culture, with two fixed decimals for mass and up
                    // to three otherwise (12.5 shows as "12.50" or "12.5"); other values replace
                    // newlines with \P, the MText paragraph break.
                    cell.TextString = (data.Value is double d ? d.ToString(
                        data.Mass ? "0.00" : "0.###", System.Globalization.CultureInfo.InvariantCulture)
                        : System.Convert.ToString(data.Value, System.Globalization.CultureInfo.InvariantCulture)
                            .Replace("\n", "\\P"));
                    // Small rows use 75% of the base height.
                    cell.TextHeight = row.Small ? s * .75 : s;
                    cell.TextStyleId = AnnotationTextStyle(tr, db);
                    cell.Alignment = row.Left ? CellAlignment.MiddleLeft : CellAlignment.MiddleCenter;
                    cell.ContentColor = ScheduleColor(data.Ink == ScheduleInk.Heading ? (short)3 :
                        data.Ink == ScheduleInk.Footer ? (short)4 : (short)1);
                    cell.Borders.Top.Color = ScheduleColor(6);
                    cell.Borders.Bottom.Color = ScheduleColor(6);
                    cell.Borders.Left.Color = ScheduleColor(6);
                    cell.Borders.Right.Color = ScheduleColor(6);
                    // Review rows get a pale pink background and all other rows a dark one.
                    cell.BackgroundColor = row.Review
                        ? Autodesk.AutoCAD.Colors.Color.FromRgb(255, 245, 245)
                        : Autodesk.AutoCAD.Colors.Color.FromRgb(32, 40, 46);
                }
                // Merging the whole row lets column 0's text span the width.
                if (row.Merge) table.MergeCells(CellRange.Create(table, r, 0, r, grid.Columns - 1));
            }
            table.GenerateLayout();
            WriteEntity(tr, table, TableKey, "1");
        }
        /// <summary>The owner of a bar's assembly: its group when it has one, otherwise the bar itself.</summary>
        public static string AssemblyOwner(Bar bar)
        {
            return string.IsNullOrEmpty(bar.GroupId) ? bar.Id : bar.GroupId;
        }
        /// <summary>
        /// Returns the first Group whose AssemblyKey value equals owner, or null when none matches.
        /// </summary>
        public static Group Assembly(Transaction tr, Database db, string owner)
        {
            foreach (var entry in (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead))
                if (tr.GetObject(entry.Value, OpenMode.ForRead) is Group g &&
                    ReadEntity(tr, g, AssemblyKey) == owner) return g;
            return null;
        }
        public static ObjectId[] ExpandAssemblySelection(Transaction tr, Database db,
            IEnumerable<ObjectId> selection)
        {
            // Drops null and erased ids; the set also removes repeated ids.
            var result = new HashSet<ObjectId>(selection.Where(id =>
                !id.IsNull && !id.IsErased));
            var bindings = Bars(tr, db); var owners = new Dictionary<ObjectId, Binding>(bindings.ToDictionary(b => b.EntityId));
            var selectedOwners = new HashSet<string>();
            foreach (var id in result)
            {
                // A selected bar adds its owner; any other object adds its DerivedKey owner only
                // when some bar has that owner.
                if (owners.TryGetValue(id, out var found)) selectedOwners.Add(AssemblyOwner(found.Data));
                else { var owner = ReadEntity(tr, tr.GetObject(id, OpenMode.ForRead), DerivedKey);
                       if (owner != null && bindings.Any(b => AssemblyOwner(b.Data) == owner)) selectedOwners.Add(owner); }
            }
            // With no assembly involved, the filtered selection is returned unchanged.
            if (selectedOwners.Count == 0) return result.ToArray();
            // Adds every bar whose owner was selected, then every derived object tagged with one
            // of those owners.
            foreach (var binding in bindings) if (selectedOwners.Contains(AssemblyOwner(binding.Data))) result.Add(binding.EntityId);
            foreach (var id in Entities(tr, db)) { var owner = ReadEntity(tr, tr.GetObject(id, OpenMode.ForRead), DerivedKey); if (owner != null && selectedOwners.Contains(owner)) result.Add(id); }
            return result.ToArray();
        }
    }
}
