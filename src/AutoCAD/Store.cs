/*
 * Records, restores and restyles the text labels that belong to bar assemblies, using string
 * records attached to entities through ReadEntity and WriteEntity. SaveAnnotationPose stores a
 * label's position, normal and rotation as JSON, and the pose setters call it through
 * AcceptAnnotationPose so edits made inside an open transaction are kept. ConstrainAnnotationPoses
 * later reads those records back. When every bar of an assembly moved by one rigid placement, it
 * carries the stored pose along, and otherwise it puts the stored pose back. ReferenceText builds
 * or reuses a label with coloured quantity, mark and tail runs, and ApplyDrawingStyle pushes layer
 * colours, line weights and bar widths before calling Reconcile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.Scheduling;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace ObtaVio.AutoCAD
{
    public static partial class Store
    {
        /// <summary>
        /// Names of the records kept on entities: AnnotationPoseKey holds the JSON pose, and
        /// DerivedKey holds the owner id of a generated label, which pose saving requires.
        /// </summary>
        private const string AnnotationPoseKey = "OBTAVIO_ANNOTATION_POSE_V1";
        public const string DetailViewKey = "OBTAVIO_DETAIL_VIEW_V1";
        public const string BarKey = "OBTAVIO_BAR_V1";
        public const string GroupKey = "OBTAVIO_GROUPS_V1";
        public const string SettingsKey = "OBTAVIO_SETTINGS_V1";
        public const string DerivedKey = "OBTAVIO_DERIVED_V1";
        public const string TableKey = "OBTAVIO_TABLE_V1";
        public const string AssemblyKey = "OBTAVIO_ASSEMBLY_V1";
        public const string AssemblyDefinitionKey = "OBTAVIO_ASSEMBLY_DEFINITION_V1";

        /// <summary>
        /// Only MText or DBText that carries a DerivedKey owner gets a pose. Any other entity
        /// returns without writing. Handle and owner are stored so a later reader can reject a
        /// record that does not match the entity it sits on.
        /// </summary>
        private static void SaveAnnotationPose(Transaction tr, Entity text)
        {
            if (!(text is MText) && !(text is DBText)) return;
            string owner = ReadEntity(tr, text, DerivedKey);
            if (owner == null) return;
            AnnotationPose pose = new AnnotationPose
            {
                Handle = text.Handle.ToString(),
                Owner = owner,
                Position = V(AnnotationPosition(text)),
                Normal = V(AnnotationNormalOf(text)),
                Rotation = AnnotationRotation(text)
            };
            string encoded = Json.Write(pose);
            // The write is skipped when the stored JSON already equals the new encoding.
            if (ReadEntity(tr, text, AnnotationPoseKey) != encoded) WriteEntity(tr, text, AnnotationPoseKey, encoded);
        }

        /// <summary>
        /// The pose is recorded only for an entity that is in a database, has an id and is edited
        /// under an active top transaction; otherwise the change goes unrecorded.
        /// </summary>
        private static void AcceptAnnotationPose(Entity text)
        {
            if (text.Database == null || text.ObjectId.IsNull) return;
            Transaction tr = text.Database.TransactionManager.TopTransaction;
            if (tr != null) SaveAnnotationPose(tr, text);
        }

        /// <summary>
        /// Bindings are grouped by assembly owner. The label handle comes from the group whose Id
        /// matches the owner, or from the first binding when no group matches.
        /// </summary>
        private static void ConstrainAnnotationPoses(
            Transaction tr,
            Database db,
            IList<Binding> bars,
            IList<BarGroup> groups)
        {
            foreach (var set in bars.GroupBy(delegate(Binding b) { return AssemblyOwner(b.Data); }))
            {
                Binding first = set.First();
                BarGroup group = groups.FirstOrDefault(delegate(BarGroup g) { return g.Id == set.Key; });
                string handle = group == null ? first.Data.LabelHandle : group.LabelHandle;
                ObjectId id = ByHandle(db, handle);
                if (id.IsNull || id.IsErased) continue;
                Entity text = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (!(text is MText) && !(text is DBText)) continue;
                string encoded = ReadEntity(tr, text, AnnotationPoseKey);
                if (encoded == null) continue;
                AnnotationPose pose = Json.Read<AnnotationPose>(encoded);
                // The record is ignored unless its handle and owner both match this label and this
                // assembly.
                if (pose.Handle != id.Handle.ToString() || pose.Owner != set.Key) continue;
                Placement placement = null;
                // A placement is used only if every binding changed and has a previous state. It
                // is derived from the first binding and then checked against all of them: any
                // vertex-count mismatch, or any vertex that the placement maps more than 1e-5 away
                // from its new position, drops it.
                if (set.All(delegate(Binding b) { return b.Changed && b.Previous != null; }))
                {
                    placement = Placement.Between(first.Previous, first.Data);
                    if (placement != null && set.Any(delegate(Binding b)
                    {
                        return b.Previous.Vertices.Count != b.Data.Vertices.Count ||
                            b.Previous.Vertices.Where(delegate(Vertex v, int i)
                            {
                                return (placement.Point(v.Point) - b.Data.Vertices[i].Point).Length > 1e-5;
                            }).Any();
                    })) placement = null;
                }
                // Without a placement the stored pose is reapplied as is, so the label returns to
                // its recorded spot.
                V3 position = pose.Position;
                V3 normal = pose.Normal;
                double rotation = pose.Rotation;
                if (placement != null)
                {
                    position = placement.Point(position);
                    normal = placement.Vector(normal).Unit();
                    // The reading direction is rebuilt in world space from the old normal, moved
                    // by the placement and re-expressed in the new plane. For example, with normal
                    // Z and a 90° turn about Z, a stored rotation of 0 maps X to Y and gives π/2.
                    Vector3d readable = new Vector3d(
                        Math.Cos(rotation), Math.Sin(rotation), 0).TransformBy(
                        Matrix3d.PlaneToWorld(D(pose.Normal)));
                    Vector3d transformed = D(placement.Vector(V(readable))).TransformBy(
                        Matrix3d.WorldToPlane(D(normal)));
                    rotation = Math.Atan2(transformed.Y, transformed.X);
                }
                // When the text already matches within these tolerances, nothing is written and
                // the entity stays read-only.
                if ((V(AnnotationPosition(text)) - position).Length < 1e-6 &&
                    (V(AnnotationNormalOf(text)) - normal).Length < 1e-8 &&
                    Math.Abs(AnnotationRotation(text) - rotation) < 1e-8) continue;
                text.UpgradeOpen();
                MText m = text as MText;
                if (m != null)
                {
                    m.Location = P(position);
                    m.Normal = D(normal);
                    m.Rotation = rotation;
                }
                else
                {
                    DBText t = (DBText)text;
                    t.Position = P(position);
                    t.Normal = D(normal);
                    t.Rotation = rotation;
                }
            }
        }

        /// <summary>
        /// Every entity is visited, and SaveAnnotationPose itself skips text without an owner.
        /// </summary>
        private static void SaveAnnotationPoses(Transaction tr, Database db)
        {
            foreach (ObjectId id in Entities(tr, db))
            {
                Entity text = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (text is MText || text is DBText) SaveAnnotationPose(tr, text);
            }
        }

        /// <summary>
        /// Flips the unit normal into one half-space: Z above zero, or Z near zero with Y above
        /// zero, or both near zero with X at least zero. For example, (0,0,-1) becomes (0,0,1),
        /// (0,-1,0) becomes (0,1,0) and (-1,0,0) becomes (1,0,0).
        /// </summary>
        public static V3 AnnotationNormal(V3 normal)
        {
            normal = normal.Unit();
            return normal.Z < -1e-9 || Math.Abs(normal.Z) < 1e-9 && normal.Y < -1e-9 ||
                Math.Abs(normal.Z) < 1e-9 && Math.Abs(normal.Y) < 1e-9 && normal.X < 0
                ? normal * -1 : normal;
        }

        /// <summary>
        /// Returns the world direction of the plane X axis that Matrix3d.PlaneToWorld assigns to
        /// this normal.
        /// </summary>
        private static V3 AnnotationX(V3 normal)
        {
            return V(Vector3d.XAxis.TransformBy(Matrix3d.PlaneToWorld(D(normal))));
        }

        private static V3 TextDirection(DBText text)
        {
            return V(new Vector3d(Math.Cos(text.Rotation), Math.Sin(text.Rotation), 0)
                .TransformBy(Matrix3d.PlaneToWorld(text.Normal)));
        }

        /// <summary>
        /// Projects the direction into the plane of the normal and folds the angle into (-π/2,
        /// π/2]. For example, 135° becomes -45° and -90° becomes +90°, so text never reads upside
        /// down.
        /// </summary>
        public static double ReadableRotation(V3 direction, V3 normal)
        {
            Vector3d readable = D(direction).TransformBy(Matrix3d.WorldToPlane(D(normal)));
            double rotation = Math.Atan2(readable.Y, readable.X);
            if (rotation > Math.PI / 2) rotation -= Math.PI;
            else if (rotation <= -Math.PI / 2 + 1e-9) rotation += Math.PI;
            return rotation;
        }

        /// <summary>
        /// The style name is derived from the font, with Arial unless custom appearance is on; for
        /// example, "Times New Roman" gives SB-ANNOTATION-TIMES-NEW-ROMAN. The style is created
        /// once and reused after that. TextSize 0 leaves the height to each entity.
        /// </summary>
        private static ObjectId AnnotationTextStyle(Transaction tr, Database db)
        {
            TextStyleTable styles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            BarSetup appearance = Settings(tr, db).BarSetup;
            string fontName = appearance.CustomAppearance ? appearance.Font : "Arial";
            string name = "SB-ANNOTATION-" + fontName.ToUpperInvariant().Replace(" ", "-");
            if (styles.Has(name)) return styles[name];
            styles.UpgradeOpen();
            TextStyleTableRecord record = new TextStyleTableRecord
            {
                Name = name,
                TextSize = 0,
                XScale = 1,
                Font = new FontDescriptor(fontName, false, false, 0, 0)
            };
            ObjectId id = styles.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
            return id;
        }

        /// <summary>
        /// These accessors accept only MText or DBText; any other entity fails the DBText cast.
        /// </summary>
        public static Point3d AnnotationPosition(Entity text)
        {
            MText m = text as MText;
            return m == null ? ((DBText)text).Position : m.Location;
        }

        /// <summary>
        /// Setting the position also re-records the pose when a transaction is open.
        /// </summary>
        public static void SetAnnotationPosition(Entity text, Point3d position)
        {
            MText m = text as MText;
            if (m != null) m.Location = position; else ((DBText)text).Position = position;
            AcceptAnnotationPose(text);
        }

        public static double AnnotationHeight(Entity text)
        {
            MText m = text as MText;
            return m == null ? ((DBText)text).Height : m.TextHeight;
        }

        public static Vector3d AnnotationNormalOf(Entity text)
        {
            MText m = text as MText;
            return m == null ? ((DBText)text).Normal : m.Normal;
        }

        public static double AnnotationRotation(Entity text)
        {
            MText m = text as MText;
            return m == null ? ((DBText)text).Rotation : m.Rotation;
        }

        public static void SetAnnotationRotation(Entity text, double rotation)
        {
            MText m = text as MText;
            if (m != null) m.Rotation = rotation; else ((DBText)text).Rotation = rotation;
            AcceptAnnotationPose(text);
        }

        public static string AnnotationPlainText(Entity text)
        {
            MText m = text as MText;
            return m == null ? ((DBText)text).TextString : m.Text;
        }

        private static V3 AnnotationDirection(Entity text)
        {
            double rotation = AnnotationRotation(text);
            return V(new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0)
                .TransformBy(Matrix3d.PlaneToWorld(AnnotationNormalOf(text))));
        }

        /// <summary>
        /// Escapes MText control characters. Backslashes go first so that the escapes added later
        /// are not doubled, CR is dropped and LF becomes a paragraph break. For example, a{b}, CR
        /// LF, c becomes a\{b\}\Pc.
        /// </summary>
        private static string EscapeText(string value)
        {
            return value.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}")
                .Replace("\r", "").Replace("\n", "\\P");
        }

        /// <summary>
        /// Reuses the existing label only when it is MText or DBText with the same owner. A DBText
        /// is replaced by a new MText that takes its position and rotation.
        /// </summary>
        private static MText ReferenceText(
            Transaction tr, Database db, string handle, string owner, Bar bar,
            string plain, V3 defaultPosition, double height)
        {
            Layer(tr, db, "SB-LABELS", Settings(tr, db));
            ObjectId id = ByHandle(db, handle);
            Entity existing = id.IsNull || id.IsErased ? null : tr.GetObject(id, OpenMode.ForWrite) as Entity;
            if (existing != null && (ReadEntity(tr, existing, DerivedKey) != owner ||
                !(existing is MText) && !(existing is DBText))) existing = null;
            // The rotation is taken before the properties are reset and is restored at the end.
            double rotation = existing == null ? 0 : AnnotationRotation(existing);
            MText m = existing as MText;
            if (m == null)
            {
                m = new MText
                {
                    Location = existing is DBText ? ((DBText)existing).Position : P(defaultPosition),
                    Rotation = existing is DBText ? ((DBText)existing).Rotation : 0,
                    Layer = "SB-LABELS",
                    Attachment = AttachmentPoint.BottomLeft,
                    Width = 0
                };
                Layer(tr, db, "SB-LABELS", Settings(tr, db));
                Append(tr, db, m);
                WriteEntity(tr, m, DerivedKey, owner);
            }
            m.Normal = D(AnnotationNormal(bar.PlaneNormal));
            m.TextStyleId = AnnotationTextStyle(tr, db);
            m.TextHeight = height;
            m.Attachment = AttachmentPoint.BottomLeft;
            m.Width = 0;
            // The prefix runs up to the hyphen and markStart is where the text after the mark
            // begins. Math.Min in the substring keeps a short plain string from going out of
            // range.
            string prefix = bar.Quantity.ToString() + bar.Grade + ScheduleRow.Number(bar.Diameter) + "-";
            int markStart = prefix.Length + bar.Mark.Length;
            BarSetup appearance = Settings(tr, db).BarSetup;
            // Default colours are ACI 3 for quantity and 6 for mark. In custom mode the mark uses
            // MarkColor only when HighlightMark is set, and otherwise uses the text colour.
            short quantity = appearance.CustomAppearance ? appearance.TextColor : (short)3;
            short mark = appearance.CustomAppearance ?
                (appearance.HighlightMark ? appearance.MarkColor : quantity) : (short)6;
            m.ColorIndex = quantity;
            m.Contents = "{\\C" + quantity + ";" + EscapeText(prefix) + "}" +
                "{\\C" + mark + ";\\H1.1x;" + EscapeText(bar.Mark) + "}" +
                "{\\C" + quantity + ";" + EscapeText(plain.Substring(Math.Min(markStart, plain.Length))) + "}";
            // If the plain text does not begin with prefix plus mark, the coloured runs are
            // dropped and the escaped plain text is used instead.
            if (!plain.StartsWith(prefix + bar.Mark, StringComparison.Ordinal))
                m.Contents = EscapeText(plain);
            m.Rotation = rotation;
            return m;
        }

        /// <summary>
        /// MText uses ActualWidth. DBText is measured on a disposable clone reset to origin, WCS
        /// normal, zero rotation and left baseline alignment, so the X span of its extents is its
        /// length. A width of 1e-8 or less, such as for an empty string, throws.
        /// </summary>
        public static double AnnotationTextWidth(Entity text)
        {
            MText m = text as MText;
            if (m != null)
            {
                if (m.ActualWidth > 1e-8) return m.ActualWidth;
                throw new InvalidOperationException("Cannot measure the annotation font.");
            }
            using (DBText clone = (DBText)((RXObject)text).Clone())
            {
                clone.Position = Point3d.Origin;
                clone.Normal = Vector3d.ZAxis;
                clone.Rotation = 0;
                clone.HorizontalMode = TextHorizontalMode.TextLeft;
                clone.VerticalMode = TextVerticalMode.TextBase;
                Autodesk.AutoCAD.DatabaseServices.Extents3d extents = clone.GeometricExtents;
                double width = extents.MaxPoint.X - extents.MinPoint.X;
                if (width > 1e-8) return width;
            }
            throw new InvalidOperationException("Cannot measure the annotation font.");
        }

        /// <summary>
        /// The underline starts 0.12 text heights below the insertion point and spans the text
        /// width. If the tip lies past the midpoint along the reading direction, the leader reaches
        /// the end first and then runs back to the start. For example, with width 10 and the tip at
        /// x 15, the points are tip, x 10, x 0.
        /// </summary>
        public static Point3d[] CalloutLeaderPoints(Entity text, Point3d tip)
        {
            V3 normal = AnnotationNormal(V(AnnotationNormalOf(text)));
            V3 direction = AnnotationDirection(text);
            V3 up = V3.Cross(normal, direction).Unit();
            V3 start = V(AnnotationPosition(text)) - up * AnnotationHeight(text) * 0.12;
            V3 end = start + direction * AnnotationTextWidth(text);
            bool toEnd = V3.Dot(V(tip) - (start + end) * 0.5, direction) > 0;
            return new[] { tip, P(toEnd ? end : start), P(toEnd ? start : end) };
        }

        /// <summary>
        /// Gives the offset from the first to the last bar, which is the actual spacing times count
        /// minus 1 along Start to End. For example, spacing 200 with 6 bars gives 1000, and a
        /// single bar gives a zero vector.
        /// </summary>
        public static V3 AnnotationRangeVector(BarGroup group)
        {
            Distribution distribution = Distribution.Compute((group.End - group.Start).Length, group.Template.Cover,
                group.Template.Diameter, group.RequestedSpacing, group.LockQuantity, group.LockedQuantity);
            return (group.End - group.Start).Unit() * (distribution.ActualSpacing * (distribution.Count - 1));
        }

        /// <summary>
        /// Applies the reference or standard preset to the settings, then applies each layer
        /// colour. Reference line weights are 0.13 for leaders and ranges, 0.18 for labels and 0.25
        /// for the rest; standard uses 0.30 throughout.
        /// </summary>
        public static void ApplyDrawingStyle(Transaction tr, Database db, bool reference)
        {
            Settings settings = Settings(tr, db);
            if (reference) DrawingStyle.Reference(settings); else DrawingStyle.Standard(settings);
            foreach (KeyValuePair<string, short> pair in settings.LayerColors)
            {
                Layer(tr, db, pair.Key, settings);
                // The Layer call above ensures the table lookup by name finds a record.
                LayerTable table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                LayerTableRecord layer = (LayerTableRecord)tr.GetObject(table[pair.Key], OpenMode.ForWrite);
                layer.Color = Color.FromColorIndex(ColorMethod.ByAci, pair.Value);
                if (reference) layer.LineWeight = pair.Key == "SB-LEADERS" || pair.Key == "SB-RANGES" ? LineWeight.LineWeight013 :
                    pair.Key == "SB-LABELS" ? LineWeight.LineWeight018 : LineWeight.LineWeight025;
                else layer.LineWeight = LineWeight.LineWeight030;
            }
            // Reference style draws bars with zero width, while standard gives each polyline its
            // bar diameter as width.
            foreach (Binding item in Bars(tr, db))
                ((Polyline)tr.GetObject(item.EntityId, OpenMode.ForWrite)).ConstantWidth =
                    reference ? 0 : item.Data.Diameter;
            // Settings are saved before Reconcile so that it works from the new style.
            SaveSettings(tr, db, settings);
            Reconcile(tr, db);
        }
    }
}
