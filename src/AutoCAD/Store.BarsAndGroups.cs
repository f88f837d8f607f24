/*
 * Stores smart-bar metadata and bar-group records in the drawing database, and keeps the
 * polylines, labels, leaders, range lines and link lines in step with that metadata. Groups are
 * stored as JSON entries in a dictionary under the named objects dictionary. Each bar is stored as
 * JSON on its own polyline. Derived annotation entities are tagged with the owning bar or group
 * id, so a stored handle is reused only while that tag still matches. Get compares the stored
 * vertices with the live polyline and either carries the old placement along with the edit or
 * downgrades the bar to a custom shape. Every method works inside the caller's transaction and
 * commits nothing itself.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using ObtaVio.Core;

namespace ObtaVio.AutoCAD
{
    public static partial class Store
    {
        /// <summary>
        /// With create false this returns null when the entry is absent, so read-only callers never
        /// add objects to the drawing. With create true it upgrades the named dictionary, adds a
        /// new dictionary and registers it with the transaction so it persists on commit.
        /// </summary>
        static DBDictionary GroupDictionary(Transaction tr, Database db, bool create)
        {
            var named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (named.Contains(GroupKey)) return (DBDictionary)tr.GetObject(named.GetAt(GroupKey), OpenMode.ForRead);
            if (!create) return null;
            named.UpgradeOpen();
            var dict = new DBDictionary();
            named.SetAt(GroupKey, dict);
            tr.AddNewlyCreatedDBObject(dict, true);
            return dict;
        }

        public static List<BarGroup> Groups(Transaction tr, Database db)
        {
            var dict = GroupDictionary(tr, db, false);
            var result = new List<BarGroup>();
            // Each entry is read as JSON and deserialized; entries whose Read result is null are
            // skipped. A missing dictionary yields an empty list.
            if (dict != null) foreach (DBDictionaryEntry entry in dict) { var json = Read(tr, dict, entry.Key); if (json != null) result.Add(Json.Read<BarGroup>(json)); }
            return result;
        }

        public static void SaveGroup(Transaction tr, Database db, BarGroup group)
        {
            // The record is keyed by group.Id, and the dictionary is created on the first save.
            Write(tr, GroupDictionary(tr, db, true), group.Id, Json.Write(group));
        }

        public static void RemoveGroup(Transaction tr, Database db, string id)
        {
            // The id is fetched before Remove so the record can still be opened and erased once
            // its entry is gone.
            var dict = GroupDictionary(tr, db, false);
            if (dict != null && dict.Contains(id))
            {
                dict.UpgradeOpen();
                var oid = dict.GetAt(id);
                dict.Remove(id);
                tr.GetObject(oid, OpenMode.ForWrite).Erase();
            }
        }

        /// <summary>
        /// Lazily yields non-erased entities from every layout block, which covers model space and
        /// each paper layout, and skips ordinary block definitions. Because it is an iterator, the
        /// transaction must stay open for the whole enumeration.
        /// </summary>
        public static IEnumerable<ObjectId> Entities(Transaction tr, Database db)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in bt)
            {
                var record = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                if (!record.IsLayout) continue;
                foreach (ObjectId entityId in record) if (!entityId.IsErased) yield return entityId;
            }
        }

        /// <summary>
        /// Returns null for entities that are not polylines and for polylines without bar metadata.
        /// Metadata versions other than 1 and 2 throw.
        /// </summary>
        public static Binding Get(Transaction tr, ObjectId id)
        {
            var poly = tr.GetObject(id, OpenMode.ForRead, false) as Polyline;
            if (poly == null) return null;
            var json = ReadEntity(tr, poly, BarKey);
            if (json == null) return null;
            var bar = Json.Read<Bar>(json);
            if (bar.Version != 1 && bar.Version != 2) throw new System.ArgumentException("Unsupported smart bar metadata version.");
            var actual = new List<Vertex>();
            for (int i = 0; i < poly.NumberOfVertices; i++) actual.Add(new Vertex(V(poly.GetPoint3dAt(i)), poly.GetBulgeAt(i)));
            // A change is detected from the vertex count, the closed flag, a point that moved more
            // than 1e-6, or a bulge that differs by more than 1e-9. The i < actual.Count guard
            // keeps indexing in range, because a count mismatch is already caught by the first
            // test.
            bool changed = bar.Vertices.Count != actual.Count || bar.Closed != poly.Closed ||
                System.Linq.Enumerable.Any(System.Linq.Enumerable.Where(bar.Vertices, (v, i) => i < actual.Count && ((v.Point - actual[i].Point).Length > 1e-6 ||
                    System.Math.Abs(v.Bulge - actual[i].Bulge) > 1e-9)));
            // Previous holds the pre-sync copy only when something changed. The synchronized data
            // stays in memory here and is not written back to the entity.
            var previous = changed ? bar.Copy() : null;
            if (changed)
            {
                FollowPlacement(bar, actual, V(poly.Normal));
                bar.Vertices = actual;
                bar.PlaneNormal = V(poly.Normal);
                bar.Closed = poly.Closed;
                // Straight bars get their single dimension recomputed from the edited geometry.
                if (bar.Shape == "Straight") bar.Dimensions = new System.Collections.Generic.List<double> { ObtaVio.Geometry.Lengths.BarLength(bar) };
            }
            return new Binding(){EntityId=id,Data=bar,Previous=previous,Changed=changed};
        }

        /// <summary>
        /// Tests whether the native edit was a rotation or move with uniform scale. It builds an
        /// old frame from the first segment and the stored normal, and a new frame from the edited
        /// first segment and normal. Each old vertex is then mapped into the new frame. Example: a
        /// first segment from (0,0) to (1000,0) becomes (0,0) to (0,2000) with the normal
        /// unchanged. The scale is 2, newY is (-1,0,0), and an old vertex at (1000,500) maps to
        /// (-1000,2000).
        /// </summary>
        static void FollowPlacement(Bar bar, List<Vertex> actual, V3 normal)
        {
            // Vertices cannot be matched point for point when the counts differ or there are fewer
            // than two, so the bar becomes Custom.
            if (bar.Vertices.Count != actual.Count || actual.Count < 2) { bar.Shape = "Custom"; bar.Dimensions = new System.Collections.Generic.List<double>(); ClearStandardAfterNativeEdit(bar); return; }
            var oldVector = bar.Vertices[1].Point - bar.Vertices[0].Point;
            var newVector = actual[1].Point - actual[0].Point;
            // A zero-length first segment gives no direction to build a frame from.
            if (oldVector.Length < 1e-9 || newVector.Length < 1e-9) { bar.Shape = "Custom"; ClearStandardAfterNativeEdit(bar); return; }
            double scale = newVector.Length / oldVector.Length;
            var oldX = oldVector.Unit(); var oldY = V3.Cross(bar.PlaneNormal, oldX).Unit();
            var newX = newVector.Unit(); var newY = V3.Cross(normal, newX).Unit();
            // vector maps a direction by its old-frame components without scaling, and is used for
            // the axes, which are then normalized. position anchors a point at the new first
            // vertex and applies the scale.
            System.Func<V3, V3> vector = v => newX * V3.Dot(v, oldX) + newY * V3.Dot(v, oldY) + normal * V3.Dot(v, bar.PlaneNormal);
            System.Func<V3, V3> position = v => actual[0].Point + vector(v - bar.Vertices[0].Point) * scale;
            // Every vertex must land within 1e-5 of its edited position, with its bulge unchanged
            // within 1e-9. Only then are the leader route, detail views, origin, axes, bend radius
            // and dimensions carried along.
            if (System.Linq.Enumerable.All(System.Linq.Enumerable.Select(bar.Vertices, (v, i) => (position(v.Point) - actual[i].Point).Length < 1e-5 && System.Math.Abs(v.Bulge - actual[i].Bulge) < 1e-9), x => x))
            {
                bar.LeaderRoute = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(bar.LeaderRoute, position));
                TransformDetailViews(bar, position, vector);
                bar.Origin = position(bar.Origin);
                bar.AxisX = vector(bar.AxisX).Unit();
                bar.AxisY = vector(bar.AxisY).Unit();
                bar.BendRadius *= scale;
                bar.Dimensions = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(bar.Dimensions, d => d * scale));
                // A pure move or rotation, where the scale is 1 within 1e-8, keeps the standard
                // coding. Any resize clears it.
                if (System.Math.Abs(scale - 1) > 1e-8) ClearStandardAfterNativeEdit(bar);
            }
            else
            {
                bar.Shape = "Custom";
                bar.Dimensions = new System.Collections.Generic.List<double>();
                bar.Remarks = "Native geometry edit: custom shape; standard dimensions require review";
                ClearStandardAfterNativeEdit(bar);
            }
        }

        /// <summary>
        /// Only SANS or British coded bars are downgraded. The note is appended after "; " so it
        /// follows any remark already present, such as the one set on the custom-shape path.
        /// </summary>
        static void ClearStandardAfterNativeEdit(Bar bar)
        {
            if (ObtaVio.Standards.StandardService.IsSans(bar) || ObtaVio.Standards.StandardService.IsBritish(bar))
            {
                bar.Standard = "Geometry only"; bar.ShapeCode = "UNVERIFIED";
                bar.Remarks += "; Native geometry change invalidated standard coding; explicitly recode after review.";
            }
        }

        public static List<Binding> Bars(Transaction tr, Database db)
        {
            var result = new List<Binding>();
            // Every layout entity goes through Get, so the returned bindings may carry in-memory
            // synchronized data.
            foreach (ObjectId id in Entities(tr, db)) { var b = Get(tr, id); if (b != null) result.Add(b); }
            return result;
        }

        /// <summary>
        /// Tries the entity as a bar first. Failing that, an entity tagged with an owner id
        /// resolves to the first bar whose Id or GroupId matches that owner, so picking a group
        /// annotation selects a member bar.
        /// </summary>
        public static Binding ResolveSelection(Transaction tr, Database db, ObjectId id)
        {
            var direct = Get(tr, id);
            if (direct != null) return direct;
            var e = tr.GetObject(id, OpenMode.ForRead);
            var owner = ReadEntity(tr, e, DerivedKey);
            if (owner != null) return System.Linq.Enumerable.FirstOrDefault(Bars(tr, db), b => b.Data.Id == owner || b.Data.GroupId == owner);
            return null;
        }

        public static void Layer(Transaction tr, Database db, string name, Settings settings)
        {
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // Existing layers are left with their current properties.
            if (layers.Has(name)) return;
            layers.UpgradeOpen();
            // TryGetValue leaves code at 0 for unconfigured names, and 0 maps to colour index 7. A
            // configured 0 also becomes 7.
            short code; settings.LayerColors.TryGetValue(name, out code);
            var l = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, code == 0 ? (short)7 : code), LineWeight = LineWeight.LineWeight030 };
            layers.Add(l); tr.AddNewlyCreatedDBObject(l, true);
        }

        public static void Append(Transaction tr, Database db, Entity entity)
        {
            // Entities go into the current space, which may be a paper layout rather than model
            // space.
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            space.AppendEntity(entity); tr.AddNewlyCreatedDBObject(entity, true);
        }

        public static void SetGeometry(Polyline poly, Bar bar)
        {
            // The closed flag is cleared while the vertices are rewritten and restored from the
            // bar at the end.
            bar.Validate();
            poly.Closed = false;
            var normal = D(bar.PlaneNormal).GetNormal();
            var wcsToPlane = Matrix3d.WorldToPlane(normal);
            poly.Normal = normal;
            for (int i=0;i<bar.Vertices.Count;i++)
            {
                // World points are transformed into the plane of the bar's normal. X and Y become
                // the 2D vertex, and Z gives the elevation, which is taken from the first vertex
                // only.
                var e = P(bar.Vertices[i].Point).TransformBy(wcsToPlane);
                if (i==0) poly.Elevation = e.Z;
                // Existing vertices are overwritten with their widths reset to zero, extra bar
                // vertices are appended, and surplus polyline vertices are trimmed from the end.
                if (i < poly.NumberOfVertices) { poly.SetPointAt(i, new Point2d(e.X,e.Y)); poly.SetBulgeAt(i, bar.Vertices[i].Bulge); poly.SetStartWidthAt(i,0); poly.SetEndWidthAt(i,0); }
                else poly.AddVertexAt(i, new Point2d(e.X,e.Y), bar.Vertices[i].Bulge, 0, 0);
            }
            while (poly.NumberOfVertices > bar.Vertices.Count) poly.RemoveVertexAt(poly.NumberOfVertices-1);
            poly.Closed = bar.Closed;
            // AddBar and UpdateBar overwrite this width afterwards according to the notation
            // setting.
            poly.ConstantWidth = bar.Diameter;
        }

        static void CheckCuttingLength(Bar bar, Settings settings)
        {
            ObtaVio.Geometry.WizardBars.CheckStockLength(bar);
            var s = new ObtaVio.Standards.StandardService();
            // The tiny excess over 13000 lets a length of exactly 13000 pass despite
            // floating-point rounding.
            if (s.Evaluate(bar, settings).CuttingLength > 13000.000001)
                throw new System.ArgumentException("Rounded cutting length exceeds the 13,000 mm maximum. Revise bar lengths or cutting increment.");
        }

        public static ObjectId AddBar(Transaction tr, Database db, Bar bar, Settings settings)
        {
            // The check runs before anything is created, so a rejected bar adds nothing to the
            // drawing.
            CheckCuttingLength(bar, settings);
            Layer(tr, db, bar.Layer, settings);
            var poly = new Polyline();
            poly.SetDatabaseDefaults(db);
            SetGeometry(poly, bar);
            // Reference-drawing notation draws the bar with zero width.
            poly.ConstantWidth = settings.Notation == "ReferenceDrawing" ? 0 : bar.Diameter;
            poly.Layer = bar.Layer;
            Append(tr, db, poly);
            // The handle exists only after the polyline is appended. It is recorded before the
            // JSON is written so the stored metadata includes it.
            bar.DrawingId = db.FingerprintGuid.ToString();
            bar.GeometryHandle = poly.Handle.ToString();
            WriteEntity(tr, poly, BarKey, Json.Write(bar));
            return poly.ObjectId;
        }

        public static void UpdateBar(Transaction tr, Database db, Binding binding, Bar bar, Settings settings, bool geometry = true)
        {
            var poly = (Polyline)tr.GetObject(binding.EntityId, OpenMode.ForWrite);
            Layer(tr, db, bar.Layer, settings);
            // With geometry false, both the length check and the vertex rewrite are skipped, and
            // only the layer, width and metadata are refreshed.
            if (geometry) { CheckCuttingLength(bar, settings); SetGeometry(poly,bar); }
            poly.Layer = bar.Layer;
            poly.ConstantWidth = settings.Notation == "ReferenceDrawing" ? 0 : bar.Diameter;
            bar.GeometryHandle = poly.Handle.ToString();
            WriteEntity(tr, poly, BarKey, Json.Write(bar));
        }

        public static ObjectId ByHandle(Database db, string handle)
        {
            // Handles are stored as hexadecimal strings. Empty, malformed or unknown handles give
            // ObjectId.Null instead of throwing.
            try { return string.IsNullOrEmpty(handle) ? ObjectId.Null : db.GetObjectId(false, new Handle(System.Convert.ToInt64(handle, 16)), 0); }
            catch { return ObjectId.Null; }
        }

        /// <summary>
        /// An existing text is reused only if its handle resolves to a live DBText tagged with this
        /// owner. Otherwise a new text is created on SB-LABELS at the given position. A reused text
        /// keeps its current position, and only its string and height are refreshed.
        /// </summary>
        static DBText Text(Transaction tr, Database db, string handle, string owner, string value, V3 position, double height, Settings settings)
        {
            DBText text = null;
            var id = ByHandle(db, handle);
            if (!id.IsNull && !id.IsErased)
            {
                text = tr.GetObject(id, OpenMode.ForWrite, false) as DBText;
                if (text != null && ReadEntity(tr, text, DerivedKey) != owner) text = null;
            }
            if (text == null) { Layer(tr, db, "SB-LABELS", settings); text = new DBText { Height = height, Position = P(position), Layer = "SB-LABELS" }; Append(tr, db, text); WriteEntity(tr, text, DerivedKey, owner); }
            text.TextString = value; text.Height = height;
            return text;
        }

        public static void BarLabel(Transaction tr, Database db, Binding binding, Settings settings)
        {
            // Detail views, interactive placement, reference notation and custom appearance are
            // each handled elsewhere and return early.
            if (binding.Data.DetailViews.Count > 0) { DetailViewLabels(tr, db, binding, settings, null); return; }
            if (binding.Data.InteractivePlacement || settings.Notation == "ReferenceDrawing" || settings.BarSetup.CustomAppearance) { ReferenceBarLabel(tr, db, binding, settings); SingleBarEdges(tr, db, binding, settings); return; }
            var bar = binding.Data;
            ((Polyline)tr.GetObject(binding.EntityId, OpenMode.ForWrite)).Visible = true;
            Erase(tr, db, bar.SectionHandle);
            // A stale section marker is erased, and the cleared handle is written back at once.
            if (!string.IsNullOrEmpty(bar.SectionHandle)) { bar.SectionHandle = ""; WriteEntity(tr, tr.GetObject(binding.EntityId, OpenMode.ForWrite), BarKey, Json.Write(bar)); }
            // The label anchor is the midpoint of the first and last vertices. For example, ends
            // at (0,0) and (1000,0) give (500,0), with the text offset along AxisY by one text
            // height.
            var midpoint = (bar.Vertices[0].Point + bar.Vertices[bar.Vertices.Count-1].Point) * 0.5;
            var text = Text(tr, db, bar.LabelHandle, bar.Id, ObtaVio.Scheduling.ScheduleService.Label(bar, settings), midpoint + bar.AxisY * settings.TextHeight, settings.TextHeight, settings);
            var leaderId = ByHandle(db, bar.LeaderHandle); Leader leader = leaderId.IsNull || leaderId.IsErased ? null : tr.GetObject(leaderId, OpenMode.ForWrite) as Leader;
            // A leader is reused only if it carries this bar's tag and has exactly two vertices. A
            // tagged leader with the wrong vertex count is erased. A leader tagged for another
            // owner is left alone, and a new one is created.
            if (leader != null) { if (ReadEntity(tr, leader, DerivedKey) != bar.Id || leader.NumVertices != 2) { if (ReadEntity(tr, leader, DerivedKey) == bar.Id) leader.Erase(); leader = null; } }
            if (leader == null) { leader = new Leader { Layer = "SB-LABELS", HasArrowHead = true }; leader.AppendVertex(P(midpoint)); leader.AppendVertex(text.Position); Append(tr, db, leader); WriteEntity(tr, leader, DerivedKey, bar.Id); }
            else { leader.Layer = "SB-LABELS"; leader.SetVertexAt(0, P(midpoint)); leader.SetVertexAt(1, text.Position); }
            LeaderAppearance(leader, settings);
            text.Normal = D(AnnotationNormal(bar.PlaneNormal));
            // Metadata is rewritten only when the label or leader handle changed.
            if (bar.LabelHandle != text.Handle.ToString() || bar.LeaderHandle != leader.Handle.ToString())
            { bar.LabelHandle = text.Handle.ToString(); bar.LeaderHandle = leader.Handle.ToString();
              WriteEntity(tr, tr.GetObject(binding.EntityId, OpenMode.ForWrite), BarKey, Json.Write(bar)); }
        }

        public static void GroupLabel(Transaction tr, Database db, BarGroup group, IList<Binding> bars, Settings settings)
        {
            // An empty bar list leaves the drawing and the group record untouched.
            if (bars.Count == 0) return;
            if (group.UseTemplateShape) { WorkflowGroupLabel(tr, db, group, bars, settings); SaveGroup(tr, db, group); return; }
            if (group.Pattern == "SectionDots") { SectionDotLabel(tr,db,group,bars,settings); SaveGroup(tr,db,group); return; }
            if (settings.Notation == "ReferenceDrawing") ReferenceGroupLabel(tr, db, group, bars, settings);
            else
            {
            // Reference-mode annotations are erased and the initialized flag is reset, so
            // switching back to reference notation rebuilds them.
            foreach (var handle in group.AnnotationHandles) Erase(tr, db, handle);
            group.AnnotationHandles.Clear(); group.ReferenceAnnotationInitialized = false;
            foreach (var binding in bars) ((Polyline)tr.GetObject(binding.EntityId, OpenMode.ForWrite)).Visible = true;
            // The label uses a copy of the first bar with the summed quantity. For example, three
            // bars of quantity 4 are labelled as 12.
            var template = bars[0].Data.Copy(); template.Quantity = System.Linq.Enumerable.Sum(bars, b => b.Data.Quantity);
            // The label sits at the range midpoint, moved back along the group direction by two
            // text heights.
            var text = Text(tr,db,group.LabelHandle,group.Id,ObtaVio.Scheduling.ScheduleService.Label(template,settings) + (group.NeedsReview?" [ZONE REVIEW]":""),(group.Start+group.End)*0.5 - group.Direction.Unit()*settings.TextHeight*2,settings.TextHeight,settings);
            text.Normal = D(AnnotationNormal(group.Template.PlaneNormal));
            group.LabelHandle = text.Handle.ToString();
            var rangeId = ByHandle(db, group.RangeHandle); Line range = null;
            // The range line is reused under the same ownership rule as the label text.
            if (!rangeId.IsNull && !rangeId.IsErased) { range = tr.GetObject(rangeId, OpenMode.ForWrite, false) as Line; if (range != null && ReadEntity(tr,range,DerivedKey)!=group.Id) range = null; }
            if (range == null) { Layer(tr,db,"SB-RANGES",settings); range = new Line { Layer="SB-RANGES" }; Append(tr,db,range); WriteEntity(tr,range,DerivedKey,group.Id); }
            range.StartPoint = P(group.Start); range.EndPoint = P(group.End); group.RangeHandle = range.Handle.ToString();
            }
            if (group.Pattern=="SectionLinks")
            {
                // Links are rebuilt from scratch on every call. Each one starts at FirstOffset +
                // ActualSpacing × i along the range. For example, an offset of 40 and a spacing of
                // 200 give 40, 240, 440 and so on. Each link extends group.Length along the group
                // direction.
                foreach (var handle in group.PresentationHandles) Erase(tr,db,handle);
                group.PresentationHandles.Clear();
                var distribution = ObtaVio.Geometry.Distribution.Compute((group.End-group.Start).Length,group.Template.Cover,group.Template.Diameter,group.RequestedSpacing,group.LockQuantity,group.LockedQuantity);
                var axis=(group.End-group.Start).Unit(); Layer(tr,db,"SB-LINKS",settings);
                for(int i=0;i<distribution.Count;i++)
                {
                    var point = group.Start + axis * (distribution.FirstOffset + distribution.ActualSpacing*i);
                    var line = new Line(P(point), P(point + group.Direction.Unit()*group.Length)) { Layer="SB-LINKS" };
                    Append(tr,db,line); WriteEntity(tr,line,DerivedKey,group.Id); group.PresentationHandles.Add(line.Handle.ToString());
                }
            }
            // The group is saved so the new handles persist.
            SaveGroup(tr,db,group);
        }

        public static void ReplaceGroup(Transaction tr, Database db, BarGroup group, Settings settings)
        {
            // All validation runs before anything is erased, so a rejected group leaves the
            // drawing as it was.
            if (!group.UseTemplateShape && ObtaVio.Standards.StandardService.IsSans(group.Template) && (group.Template.ShapeCode!="20" || !new[]{"Parallel","Step","Stagger","SectionDots"}.Contains(group.Pattern)))
                throw new System.ArgumentException("SANS-coded groups support straight code 20 in parallel/step/stagger zones and section dot arrays only. Insert bent SANS bars separately.");
            var bars = ObtaVio.Standards.BarWorkflow.Build(group);
            foreach (var bar in bars.Where(ObtaVio.Standards.StandardService.IsSans))
            {
                if (!group.UseTemplateShape && (bar.ShapeCode != "20" || bar.Shape != "Straight"))
                    throw new System.ArgumentException("SANS-coded groups currently support straight code 20 only. Insert bent SANS bars separately.");
                new ObtaVio.Standards.StandardService().Configure(bar);
            }
            // Old member bars are found by scanning the whole drawing. Each is erased with its
            // label and leader before the rebuilt bars are added. Group-level annotations are not
            // touched here.
            foreach (var binding in Bars(tr,db).Where(b=>b.Data.GroupId==group.Id)) { Erase(tr,db,binding.Data.LabelHandle); Erase(tr,db,binding.Data.LeaderHandle); tr.GetObject(binding.EntityId, OpenMode.ForWrite).Erase(); }
            foreach (var bar in bars) AddBar(tr,db,bar,settings);
            // Rebuilding resolves the zone review, so the flag is cleared and the group is saved.
            group.NeedsReview=false; SaveGroup(tr,db,group);
        }
    }
}
