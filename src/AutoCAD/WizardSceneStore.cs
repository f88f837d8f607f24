/*
 * Writes a wizard's stair or member detail into the AutoCAD drawing and builds previews that keep
 * the placement of bars already drawn. Scene coordinates are local to a definition; Point and
 * Vector map them to world space through the definition's origin and axes, and Transform carries
 * any such map through every point and direction a bar holds. Upsert runs inside the caller's
 * transaction: it assigns members and marks, maps each bar onto where its stored copy now sits,
 * updates, adds or erases bar entities, and redraws outline strokes and notes. Upsert ends by
 * rewriting the definition's BarIds and OutlineHandles, which the next call reads to find what to
 * replace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.Scheduling;
using ObtaVio.UI;

namespace ObtaVio.AutoCAD
{
    public static class WizardSceneStore
    {
        /// <summary>
        /// Key under which outline strokes and notes get their view name, written only when the
        /// stroke or note names a view.
        /// </summary>
        public const string OutlineViewKey = "OBTAVIO_OUTLINE_VIEW_V1";
        /// <summary>
        /// Key under which every outline stroke and note is tagged with the owning definition's Id.
        /// </summary>
        public const string OutlineKey = "OBTAVIO_STAIR_OUTLINE_V1";

        /// <summary>
        /// Local X, Y and Z become weights on the definition's AxisX, AxisY and Normal; for example
        /// (2, 0, 1) gives 2·AxisX + Normal. The origin is not added, so this suits directions and
        /// offsets.
        /// </summary>
        public static V3 Vector(WizardDefinition d, V3 q)
        { return d.AxisX * q.X + d.AxisY * q.Y + d.Normal * q.Z; }

        public static V3 Point(WizardDefinition d, V3 q)
        { return d.Origin + Vector(d, q); }

        /// <summary>
        /// The bar is changed in place. Points go through the point map and directions through the
        /// vector map, and each direction is re-normalized so a map that scales still leaves unit
        /// axes. Bulge values are kept as they are.
        /// </summary>
        public static void Transform(Bar bar, Func<V3, V3> point, Func<V3, V3> vector)
        {
            bar.Origin = point(bar.Origin);
            bar.AxisX = vector(bar.AxisX).Unit();
            bar.AxisY = vector(bar.AxisY).Unit();
            bar.PlaneNormal = vector(bar.PlaneNormal).Unit();
            bar.Vertices = bar.Vertices.Select(v => new Vertex(point(v.Point), v.Bulge)).ToList();

            foreach (RebarDetailView detail in bar.DetailViews)
            {
                detail.Normal = vector(detail.Normal).Unit();
                detail.TextDirection = vector(detail.TextDirection).Unit();
                detail.LabelPosition = point(detail.LabelPosition);
                detail.LeaderPoint = point(detail.LeaderPoint);
                detail.Dots = detail.Dots.Select(point).ToList();
                detail.Paths = detail.Paths.Select(path => path.Select(v => new Vertex(point(v.Point), v.Bulge)).ToList()).ToList();
                detail.RangePaths = detail.RangePaths.Select(path => path.Select(v => new Vertex(point(v.Point), v.Bulge)).ToList()).ToList();
            }
            TransformInfo(bar, point, vector);
        }

        /// <summary>
        /// Bars without wizard info are left untouched here. Tangents are directions, while grips,
        /// control points and range ends are points.
        /// </summary>
        public static void TransformInfo(Bar bar, Func<V3, V3> point, Func<V3, V3> vector)
        {
            var info = bar.Wizard;
            if (info == null) return;
            info.ControlPoints = info.ControlPoints.Select(point).ToList();
            info.StartGrip = point(info.StartGrip);
            info.EndGrip = point(info.EndGrip);
            info.StartTangent = vector(info.StartTangent).Unit();
            info.EndTangent = vector(info.EndTangent).Unit();
            info.RangeStart = point(info.RangeStart);
            info.RangeEnd = point(info.RangeEnd);
        }

        /// <summary>
        /// Returns next placed where original actually sits, including any move or rotation made in
        /// the drawing since it was built. Single throws unless exactly one freshly built bar
        /// shares original's DetailRole. Both bars need at least two vertices, because the first
        /// segment sets each frame.
        /// </summary>
        public static Bar PlacedPreview(WizardDefinition definition, Bar original, Bar next)
        {
            var before = WizardSetEditing.Build(definition).Bars.Single(b => b.DetailRole == original.DetailRole);
            Transform(before, q => Point(definition, q), q => Vector(definition, q));
            Transform(next, q => Point(definition, q), q => Vector(definition, q));

            // The source frame comes from the freshly built bar and the target frame from the
            // drawn one. The map below sends the rebuilt first vertex onto original's first vertex
            // and turns the first segment and plane normal to match, so a bar moved 5 units along
            // X moves next by the same 5.
            var sourceX = (before.Vertices[1].Point - before.Vertices[0].Point).Unit();
            var sourceY = V3.Cross(before.PlaneNormal, sourceX).Unit();
            var targetX = (original.Vertices[1].Point - original.Vertices[0].Point).Unit();
            var targetY = V3.Cross(original.PlaneNormal, targetX).Unit();
            Func<V3, V3> vector = q => targetX * V3.Dot(q, sourceX) + targetY * V3.Dot(q, sourceY) + original.PlaneNormal * V3.Dot(q, before.PlaneNormal);
            Func<V3, V3> point = q => original.Vertices[0].Point + vector(q - before.Vertices[0].Point);
            // next has already been taken into world space above, so this second pass is a
            // world-to-world move.
            Transform(next, point, vector);

            foreach (var view in next.DetailViews)
            {
                var oldView = original.DetailViews.FirstOrDefault(v => v.Name == view.Name);
                var beforeView = before.DetailViews.FirstOrDefault(v => v.Name == view.Name);
                // Keeps a hand-moved label offset. The gap between the stored label and where the
                // rebuilt label would land is added to the new label.
                if (oldView != null && beforeView != null) view.LabelPosition += oldView.LabelPosition - point(beforeView.LabelPosition);
            }
            next.Mark = original.Mark;
            return next;
        }

        public static void Validate(StairScene scene)
        { WizardFields.ValidateScene(scene); }

        /// <summary>
        /// Throws through Validate before it touches the database. Bars are matched to stored
        /// entities by DetailRole, so ToDictionary throws if two stored bars or two previous-scene
        /// bars share a role.
        /// </summary>
        public static void Upsert(Transaction tr, Database db, WizardDefinition definition, StairScene scene, WizardDefinition previous, StairScene previousScene, bool preserveCallouts = true)
        {
            Validate(scene);
            var settings = Store.Settings(tr, db);
            var all = Store.Bars(tr, db);
            var existing = all.Where(b => definition.BarIds.Contains(b.Data.Id)).ToDictionary(b => b.Data.DetailRole);
            var oldBars = (previousScene == null ? null : previousScene.Bars) ?? new List<Bar>();
            var oldBefore = oldBars.ToDictionary(b => b.DetailRole);
            var setMembers = existing.Values.Select(b => b.Data.MemberId).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
            // Blank member ids are filled only when all stored bars of this definition agree on
            // one member; with none or several, they stay blank.
            if (setMembers.Count == 1)
                foreach (var bar in scene.Bars)
                {
                    if (string.IsNullOrWhiteSpace(bar.MemberId))
                    {
                        bar.MemberId = setMembers[0];
                        var record = (settings.Members ?? new List<MemberRecord>()).SingleOrDefault(m => m.Id == bar.MemberId);
                        if (record != null) bar.Member = record.Name;
                    }
                }
            foreach (var bar in scene.Bars) if (!string.IsNullOrWhiteSpace(bar.MemberId)) bar.Version = 2;
            // Bars of other details in the same member, compared by normalized member name. Their
            // marks are off limits unless reused by fabrication key.
            var othersInMember = all.Where(b => !definition.BarIds.Contains(b.Data.Id) && ScheduleDiagnostics.Name(b.Data.Member) == ScheduleDiagnostics.Name(scene.Bars.FirstOrDefault()?.Member)).ToList();
            var usedMarks = new HashSet<string>(othersInMember.Select(b => b.Data.Mark));
            var assigned = new Dictionary<string, string>();
            foreach (var group in othersInMember.GroupBy(b => ScheduleDiagnostics.FabricationKey(b.Data)))
            {
                var values = group.Select(b => b.Data.Mark).Distinct().ToList();
                // A fabrication key keeps its mark only if its group uses a single mark and no bar
                // with another key uses that mark. This stops two different bars from sharing one
                // mark.
                if (values.Count == 1 && othersInMember.Where(b => b.Data.Mark == values[0]).All(b => ScheduleDiagnostics.FabricationKey(b.Data) == group.Key)) assigned[group.Key] = values[0];
            }
            foreach (var ex in existing.Values)
            {
                var data = ex.Data.Copy();
                // For a Custom bar with no dimensions, the previous scene's dimensions are
                // borrowed, so its fabrication key is computed as the bar was scheduled before.
                if (data.Shape == "Custom" && data.Dimensions.Count == 0 && oldBefore.TryGetValue(data.DetailRole, out var match)) data.Dimensions = match.Dimensions.ToList();
                var key = ScheduleDiagnostics.FabricationKey(data);
                if (!usedMarks.Contains(data.Mark) && !assigned.ContainsKey(key)) assigned[key] = data.Mark;
            }
            // Explicit mark edits are reserved, so no new numbering takes them.
            foreach (var edit in definition.BarEdits.Where(e => e.Mark != null)) usedMarks.Add(edit.Mark);
            int n = 1;
            foreach (var bar in scene.Bars)
            {
                var edit = WizardBars.Edit(definition.BarEdits, bar.DetailRole);
                var fab = ScheduleDiagnostics.FabricationKey(bar);
                string mark;
                if (edit.Mark != null) mark = edit.Mark;
                else if (!assigned.TryGetValue(fab, out mark))
                {
                    while (usedMarks.Contains(n.ToString()) || assigned.Values.Contains(n.ToString())) n++;
                    mark = (n++).ToString();
                    assigned[fab] = mark;
                }
                bar.Mark = mark;
                bar.DetailId = definition.Id;
                // Takes the bar from local to world space, using the current definition.
                Transform(bar, q => Point(definition, q), q => Vector(definition, q));
                Binding ownerOld;
                if (existing.TryGetValue(bar.DetailRole, out ownerOld))
                {
                    Bar before;
                    // Needs both the previous definition and the previous scene bar. Without
                    // either, the bar stays at its freshly computed world position.
                    if (previous != null && oldBefore.TryGetValue(bar.DetailRole, out before))
                    {
                        // A copy keeps the previous scene unchanged. It is mapped with the
                        // previous definition, because the stored entity was drawn from that one.
                        before = before.Copy();
                        Transform(before, q => Point(previous, q), q => Vector(previous, q));
                        var baseOrigin = before.Vertices[0].Point;
                        var sourceX = (before.Vertices[1].Point - baseOrigin).Unit();
                        var sourceY = V3.Cross(before.PlaneNormal, sourceX).Unit();
                        var targetX = (ownerOld.Data.Vertices[1].Point - ownerOld.Data.Vertices[0].Point).Unit();
                        var targetY = V3.Cross(ownerOld.Data.PlaneNormal, targetX).Unit();
                        Func<V3, V3> direction = q => targetX * V3.Dot(q, sourceX) + targetY * V3.Dot(q, sourceY) + ownerOld.Data.PlaneNormal * V3.Dot(q, before.PlaneNormal);
                        Func<V3, V3> by = q => ownerOld.Data.Vertices[0].Point + direction(q - baseOrigin);
                        // As in PlacedPreview, this moves the new bar by the same offset and
                        // rotation the stored bar shows relative to what the previous definition
                        // produced.
                        Transform(bar, by, direction);
                        if (preserveCallouts)
                            foreach (var view in bar.DetailViews)
                            {
                                var oldView = ownerOld.Data.DetailViews.FirstOrDefault(v => v.Name == view.Name);
                                var beforeView = before.DetailViews.FirstOrDefault(v => v.Name == view.Name);
                                if (oldView != null && beforeView != null) view.LabelPosition += oldView.LabelPosition - by(beforeView.LabelPosition);
                            }
                    }
                    if (preserveCallouts)
                        foreach (var leader in ownerOld.Data.LeaderTexts ?? new Dictionary<string, string>())
                        {
                            string oldText;
                            string previousText = null;
                            var previousEdit = previous == null ? null : previous.BarEdits.FirstOrDefault(e => e.Role == bar.DetailRole);
                            bool hasEdit = edit.LeaderTexts != null && edit.LeaderTexts.TryGetValue(leader.Key, out oldText);
                            if (previousEdit != null && previousEdit.LeaderTexts != null) previousEdit.LeaderTexts.TryGetValue(leader.Key, out previousText);
                            // A leader text stored in the drawing is kept unless the current edit
                            // gives a text for that key that differs from the previous edit's, so
                            // only a newly changed wizard text replaces it.
                            if (!hasEdit || edit.LeaderTexts[leader.Key] == previousText) bar.LeaderTexts[leader.Key] = leader.Value;
                        }
                    // The stored identity and handles move onto the new bar, so UpdateBar rewrites
                    // the same entity and its label and leader.
                    bar.Id = ownerOld.Data.Id; bar.DrawingId = ownerOld.Data.DrawingId; bar.LabelHandle = ownerOld.Data.LabelHandle; bar.LeaderHandle = ownerOld.Data.LeaderHandle;
                    Store.UpdateBar(tr, db, ownerOld, bar, settings, true);
                }
                else Store.AddBar(tr, db, bar, settings);
            }
            var live = new HashSet<string>(scene.Bars.Select(b => b.DetailRole));
            // Stored bars whose role is no longer in the scene are erased.
            foreach (var pair in existing.Where(p => !live.Contains(p.Key)))
                tr.GetObject(pair.Value.EntityId, OpenMode.ForWrite).Erase();
            // All outline strokes and notes from the last run are erased and drawn again, not
            // matched one by one.
            foreach (var h in definition.OutlineHandles) Store.Erase(tr, db, h);
            definition.OutlineHandles.Clear();
            Store.Layer(tr, db, "SB-CONCRETE", settings);
            Store.Layer(tr, db, "SB-DETAIL-NOTES", settings);
            foreach (var stroke in scene.Strokes)
            {
                Store.Layer(tr, db, stroke.Layer, settings);
                var pl = new Polyline();
                pl.SetDatabaseDefaults(db);
                // The stroke is passed to SetGeometry as a throwaway Bar with a tiny diameter,
                // with its points taken to world space.
                Store.SetGeometry(pl, new Bar { Diameter = .01, PlaneNormal = definition.Normal, Closed = stroke.Closed, Vertices = stroke.Points.Select(v => new Vertex(Point(definition, v.Point), v.Bulge)).ToList() });
                Store.ThinLine(pl);
                pl.Layer = stroke.Layer; pl.ColorIndex = stroke.ColorIndex;
                Store.Append(tr, db, pl);
                Store.WriteEntity(tr, pl, OutlineKey, definition.Id);
                if (!string.IsNullOrEmpty(stroke.ViewName)) Store.WriteEntity(tr, pl, OutlineViewKey, stroke.ViewName);
                // The handle is read after Append, because AutoCAD gives an entity its handle when
                // it is added to the database.
                definition.OutlineHandles.Add(pl.Handle.ToString());
            }
            foreach (var style in scene.Notes)
            {
                var mtext = new MText
                {
                    Contents = style.Underline ? "\\L" + style.Text + "\\l" : style.Text,
                    Location = Store.P(Point(definition, style.Position)),
                    Normal = Store.D(Store.AnnotationNormal(definition.Normal)),
                    Rotation = Store.ReadableRotation(definition.AxisX, definition.Normal),
                    TextHeight = (definition is BeamDefinition beam ? beam.Parameters.DrawingScale : definition is SlabDefinition slab ? slab.Parameters.DrawingScale : definition is MemberDefinition m ? (m.Kind == "wall" ? m.Wall.DrawingScale : m.Kind == "column" ? m.Column.DrawingScale : m.Footing.DrawingScale) : settings.AnnotationScale) * settings.PaperTextHeight * style.HeightFactor,
                    Width = 0, ColorIndex = style.ColorIndex,
                    Attachment = style.Centered ? AttachmentPoint.MiddleCenter : AttachmentPoint.TopLeft,
                    Layer = "SB-DETAIL-NOTES"
                };
                Store.ThinLine(mtext);
                Store.Append(tr, db, mtext);
                Store.WriteEntity(tr, mtext, OutlineKey, definition.Id);
                if (!string.IsNullOrEmpty(style.ViewName)) Store.WriteEntity(tr, mtext, OutlineViewKey, style.ViewName);
                definition.OutlineHandles.Add(mtext.Handle.ToString());
            }
            // Runs after AddBar and UpdateBar, so it records whatever Id each bar carries now.
            // Bars erased above drop out of the list.
            definition.BarIds = scene.Bars.Select(b => b.Id).ToList();
        }
    }
}
