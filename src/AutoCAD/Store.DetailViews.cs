/*
 * Renumbers bar marks from schedule rows, then redraws each bar's detail views as derived
 * entities. Each derived entity is found again by the bar id under DerivedKey and a slot name
 * under DetailViewKey. The code also maps detail-view geometry through transforms and sets colours
 * and line weights. Strings are stored in Xrecords as UTF-8 binary chunks, either in an entity's
 * extension dictionary or in the named objects dictionary. Settings come from the drawing, then a
 * file beside the assembly, then an embedded resource, and otherwise from defaults with the
 * reference drawing style.
 */
namespace ObtaVio.AutoCAD;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObtaVio.Core;
using ObtaVio.Scheduling;
using ObtaVio.Standards;

public static partial class Store {
    /// <summary>
    /// Hands out marks in schedule row order, and every bar in a row gets that row's mark. With
    /// prefix "B" and first 10, the rows get B10, B11, B12 and so on. Bars with no matching group
    /// still get their mark.
    /// </summary>
    public static void RenumberBars(Transaction tr, Database db, string prefix, int first) {
        var changedGroups = new HashSet<string>();
        var bars = Bars(tr, db);
        var groups = Groups(tr, db);
        // The distinct fabrication keys are collected before any mark changes. Distinct keeps each
        // key at its first position in bar order, so a key's position in this list is its variant
        // index.
        var variants = groups.Where(g => g.UseTemplateShape)
            .ToDictionary(g => g.Id, g => bars.Where(b => b.Data.GroupId == g.Id).Select(b => BarWorkflow.FabricationKey(b.Data)).Distinct().ToList());
        // Variant marks are cleared so marks from an earlier numbering that match no current row
        // do not survive.
        foreach (var group in groups.Where(g => g.UseTemplateShape))
            group.VariantMarks.Clear();
        var schedule = new ScheduleService().Build(bars.Select(b => b.Data), Settings(tr, db));
        foreach (var row in schedule) {
            var mark = prefix + first++;
            foreach (var binding in bars.Where(b => row.BarIds.Contains(b.Data.Id))) {
                var group = groups.FirstOrDefault(g => g.Id == binding.Data.GroupId);
                if (group != null) {
                    if (group.UseTemplateShape) {
                        // Variant marks are keyed by the bar's variant index: the group's
                        // fabrication keys in the order the group numbers them. A bar
                        // whose fabrication key is not in that list means the group is out of step
                        // with its bars.
                        int index = variants[group.Id].IndexOf(BarWorkflow.FabricationKey(binding.Data));
                        if (index < 0) throw new ArgumentException("Synchronize or regenerate this group before renumbering.");
                        // Invariant culture keeps the dictionary keys as plain "0", "1" and so on
                        // in any locale.
                        group.VariantMarks[index.ToString(CultureInfo.InvariantCulture)] = mark;
                        // The template takes only the first mark given to its group in this pass.
                        // Later variants only fill VariantMarks.
                        if (changedGroups.Add(group.Id)) group.Template.Mark = mark;
                    } else { group.Template.Mark = mark; changedGroups.Add(group.Id); }
                }
                binding.Data.Mark = mark;
                WriteEntity(tr, tr.GetObject(binding.EntityId, OpenMode.ForWrite), BarKey, Json.Write(binding.Data));
            }
        }
        // Each touched group is saved once, after all rows are processed.
        foreach (var group in groups.Where(g => changedGroups.Contains(g.Id))) SaveGroup(tr, db, group);
        Reconcile(tr, db);
    }
    /// <summary>
    /// Hides the bar entity and redraws the views named in onlyViews, or every view when it is
    /// null. Entities are reused or created under slots such as "view/path/0", "view/dot/1",
    /// "view/range/0", "view/label" and "view/leader". Slots that are not redrawn are left as they
    /// are.
    /// </summary>
    static void DetailViewLabels(Transaction tr, Database db, Binding binding, Settings settings,
        ISet<string>? onlyViews = null) {
        var bar = binding.Data; var entity = (Entity)tr.GetObject(binding.EntityId, OpenMode.ForWrite); entity.Visible = false;
        var existing = new Dictionary<string, Entity>();
        foreach (var id in Entities(tr, db)) {
            // Only entities derived from this bar are indexed. If two entities share a slot, the
            // first one found is used.
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity candidate || ReadEntity(tr, candidate, DerivedKey) != bar.Id) continue;
            var slot = ReadEntity(tr, candidate, DetailViewKey);
            if (slot != null && !existing.ContainsKey(slot)) existing.Add(slot, candidate);
        }
        // A new entity is appended and tagged with the bar id and slot. An existing one is
        // upgraded for write. Callers set the geometry again in both cases.
        Entity Slot(string slot, Func<Entity> create) {
            if (!existing.TryGetValue(slot, out var entry))
                { entry = create(); Append(tr, db, entry); WriteEntity(tr, entry, DerivedKey, bar.Id); WriteEntity(tr, entry, DetailViewKey, slot); }
            else entry.UpgradeOpen();
            return entry;
        }
        double scale = settings.AnnotationScale * settings.PaperTextHeight;
        // A JSON round trip gives a separate copy, so forcing the "ReferenceDrawing" notation for
        // generated labels leaves the caller's settings unchanged.
        var deterministic = Json.Read<Settings>(Json.Write(settings)); deterministic.Notation = "ReferenceDrawing";
        for (int v = 0; v < bar.DetailViews.Count; v++) {
            var view = bar.DetailViews[v];
            if (onlyViews != null && !onlyViews.Contains(view.Name)) continue;
            var handles = new List<string>(); string prefix = view.Name + "/";
            Layer(tr, db, bar.Layer, settings);
            Layer(tr, db, "SB-LEADERS", settings);
            for (int p = 0; p < view.Paths.Count; p++) {
                var path = view.Paths[p];
                var geometry = new Bar { Diameter = bar.Diameter, PlaneNormal = view.Normal, Vertices = path };
                var line = (Polyline)Slot(prefix + "path/" + p, () => { var entry = new Polyline(); SetGeometry(entry, geometry); return entry; });
                SetGeometry(line, geometry);
                line.ConstantWidth = 0;
                line.Layer = bar.Layer;
                line.ColorIndex = BarColour(settings);
                line.Visible = view.PathVisible(p);
                ThinLine(line); handles.Add(line.Handle.ToString());
            }
            for (int d = 0; d < view.Dots.Count; d++) {
                // Each dot is a closed two-vertex polyline, diameter/2 wide, with vertices
                // diameter/4 either side of the dot along AnnotationX. For diameter 16 the
                // vertices sit 4 each side and the width is 8.
                var end = AnnotationX(view.Normal);
                double length = bar.Diameter / 4;
                var dot = new Bar {
                    Diameter = bar.Diameter / 2, PlaneNormal = view.Normal, Closed = true,
                    Vertices = [new(view.Dots[d] - end * length, 1), new(view.Dots[d] + end * length, 1)]
                };
                var marker = (Polyline)Slot(prefix + "dot/" + d, () => { var entry = new Polyline(); SetGeometry(entry, dot); return entry; });
                SetGeometry(marker, dot);
                marker.ConstantWidth = bar.Diameter / 2;
                marker.Layer = bar.Layer;
                marker.ColorIndex = BarColour(settings);
                marker.LineWeight = LineWeight.LineWeight009;
                marker.Visible = true;
                handles.Add(marker.Handle.ToString());
            }
            // The range layer is created only when the view has range paths.
            if (view.RangePaths.Count > 0) Layer(tr, db, "SB-RANGES", settings);
            for (int r = 0; r < view.RangePaths.Count; r++) {
                var field = new Bar { Diameter = .01, PlaneNormal = view.Normal, Vertices = view.RangePaths[r] };
                var range = (Polyline)Slot(prefix + "range/" + r, () => { var entry = new Polyline(); SetGeometry(entry, field); return entry; });
                SetGeometry(range, field);
                range.ConstantWidth = 0;
                range.Layer = "SB-RANGES";
                range.ColorIndex = RangeColour(settings);
                ThinLine(range);
                range.Visible = true;
                handles.Add(range.Handle.ToString());
            }
            // A view's own scale wins when positive. A view scale of 50 with paper text height 2.5
            // gives 125; zero or less falls back to the bar-wide scale.
            double viewScale = view.AnnotationScale > 0 ? view.AnnotationScale * settings.PaperTextHeight : scale;
            string mtextKey = prefix + "label";
            existing.TryGetValue(mtextKey, out var existingLabel);
            bar.LeaderTexts ??= [];
            // If the label's visible text differs from the text recorded when it was last written,
            // the user edited it. The edit is kept as this view's custom leader text. Labels with
            // no recorded text are never treated as edited.
            if (existingLabel is MText or DBText) {
                string? rendered = ReadEntity(tr, existingLabel, "OBTAVIO_LABEL_RENDERED_V1");
                string visible = AnnotationPlainText(existingLabel)!;
                if (rendered != null && visible != rendered) bar.LeaderTexts[view.Name] = visible;
            }
            // Custom text that is empty or whitespace falls back to the generated schedule label.
            string text = bar.LeaderTexts.TryGetValue(view.Name, out var custom) && !string.IsNullOrWhiteSpace(custom)
                ? custom : ScheduleService.Label(bar, deterministic);
            var label = ReferenceText(tr, db, existingLabel?.Handle.ToString(), bar.Id, bar, text, view.LabelPosition, viewScale);
            // Records the text as written, for the edit check on the next redraw.
            WriteEntity(tr, label, "OBTAVIO_LABEL_RENDERED_V1", AnnotationPlainText(label));
            WriteEntity(tr, label, ObtaVio.AutoCAD.Store.DetailViewKey, mtextKey);
            label.Location = P(view.LabelPosition);
            label.LineWeight = LineWeight.LineWeight009;
            if (view.ReferencePresentation) label.ColorIndex = 3;
            label.Normal = D(AnnotationNormal(view.Normal));
            label.Rotation = ReadableRotation(view.TextDirection, view.Normal);
            handles.Add(label.Handle.ToString());
            var points = CalloutLeaderPoints(label, P(view.LeaderPoint));
            // The elbow runs along whichever of the text direction or its in-plane perpendicular
            // carries more of the first segment. A bend of (5,1) with across (1,0) and up (0,1)
            // puts the elbow at having+(5,0). Points within 1e-8 of the previous one are dropped,
            // so an elbow on top of a point disappears.
            if (view.OrthogonalLeader) {
                var having = V(points[0]); var landing = V(points[1]);
                var across = view.TextDirection.Unit(); var up = V3.Cross(view.Normal, across).Unit();
                var bend = landing - having;
                var elbow = Math.Abs(V3.Dot(bend, across)) > Math.Abs(V3.Dot(bend, up))
                    ? having + across * V3.Dot(bend, across)
                    : having + up * V3.Dot(bend, up);
                var corners = new List<Point3d>();
                foreach (var p in new[] { points[0], P(elbow), points[1], points[2] })
                    if (corners.Count == 0 || corners.Last().DistanceTo(p) > 1e-8) corners.Add(p);
                points = [.. corners];
            }
            // A reused leader has extra vertices removed, existing ones overwritten and missing
            // ones appended, so its vertex count matches points.
            var leader = (Leader)Slot(prefix + "leader", () => { var entry = new Leader { HasArrowHead = !view.IsDistributionPlan }; foreach (var p in points) entry.AppendVertex(p); return entry; });
            while (leader.NumVertices > points.Length) leader.RemoveLastVertex();
            for (int p = 0; p < points.Length; p++) { if (p < leader.NumVertices) leader.SetVertexAt(p, points[p]); else leader.AppendVertex(points[p]); }
            leader.Layer = "SB-LEADERS";
            LeaderAppearance(leader, settings);
            leader.HasArrowHead = !view.IsDistributionPlan;
            if (view.ThinLines) leader.LineWeight = LineWeight.LineWeight009;
            // The arrow size scales with the view: 0.22 of 125 gives 27.5.
            leader.Dimasz = viewScale * .22; leader.Dimscale = 1; handles.Add(leader.Handle.ToString());
            view.Handles = handles;
            // The first view's label and leader handles are copied onto the bar itself, and the
            // section handle is cleared.
            if (v == 0) {
                bar.LabelHandle = label.Handle.ToString();
                bar.LeaderHandle = leader.Handle.ToString();
                bar.SectionHandle = "";
            }
        }
        // Bar data, including leader texts and view handles, is written back only when its JSON
        // changed.
        string data = Json.Write(bar);
        var owner = tr.GetObject(binding.EntityId, OpenMode.ForRead);
        if (ReadEntity(tr, owner, BarKey) != data) WriteEntity(tr, owner, BarKey, data);
    }
    /// <summary>
    /// Points go through point. Directions go through vector and are normalised again. Path and
    /// range vertices are changed in place, while the dots list is replaced.
    /// </summary>
    static void TransformDetailViews(Bar bar, Func<V3, V3> point, Func<V3, V3> vector) {
        WizardSceneStore.TransformInfo(bar, point, vector);
        foreach (var view in bar.DetailViews) {
            view.LabelPosition = point(view.LabelPosition);
            view.LeaderPoint = point(view.LeaderPoint);
            view.Normal = vector(view.Normal).Unit();
            view.TextDirection = vector(view.TextDirection).Unit();
            foreach (var vertex in view.Paths.Concat(view.RangePaths).SelectMany(p => p))
                vertex.Point = point(vertex.Point);
            view.Dots = [.. view.Dots.Select(point)];
        }
    }
    /// <summary>
    /// Sets the thinnest line weight and zeroes constant and per-vertex widths, so polylines draw
    /// as plain lines.
    /// </summary>
    public static void ThinLine(Entity entity) {
        entity.LineWeight = LineWeight.LineWeight009;
        if (entity is Polyline line) {
            line.ConstantWidth = 0;
            for (int p = 0; p < line.NumberOfVertices; p++) { line.SetStartWidthAt(p, 0); line.SetEndWidthAt(p, 0); }
        }
    }
    /// <summary>
    /// Without custom appearance the leader colour is ACI 1 and the bar colour ACI 5.
    /// </summary>
    public static short LeaderColour(Settings settings) => settings.BarSetup?.CustomAppearance == true
        ? settings.BarSetup.LeaderColor : (short)1; // AutoCAD red
    public static short BarColour(Settings settings) => settings.BarSetup?.CustomAppearance == true
        ? settings.BarSetup.BarColor : (short)5; // AutoCAD blue
    /// <summary>
    /// With custom appearance, ranges share the leader colour; otherwise they use ACI 6 (magenta).
    /// </summary>
    public static short RangeColour(Settings settings) => settings.BarSetup?.CustomAppearance == true
        ? settings.BarSetup.LeaderColor : (short)6;
    /// <summary>
    /// Colours both the leader's dimension line and the entity itself, so the leader and its arrow
    /// use the same colour.
    /// </summary>
    public static void LeaderAppearance(Leader leader, Settings settings) {
        short color = LeaderColour(settings);
        using (var leaderColor = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, color))
            leader.Dimclrd = leaderColor;
        leader.ColorIndex = color; leader.Dimlwd = LineWeight.LineWeight009; leader.LineWeight = LineWeight.LineWeight009;
    }

    /// <summary>
    /// An empty view set redraws the bar's main label instead of detail views.
    /// </summary>
    internal static void RepairReviewLabels(Transaction tr, Database db, Binding binding, Settings settings, ISet<string> views) {
        if (views.Count > 0) DetailViewLabels(tr, db, binding, settings, views);
        else BarLabel(tr, db, binding, settings);
    }

    /// <summary>
    /// Reconciles assemblies, then saves the pose of text annotations owned by the listed bars. A
    /// text with slot "A/label" and owner "b1" is checked against key "b1/A". Texts with no slot
    /// are always saved.
    /// </summary>
    internal static void FinishDrawingReview(Transaction tr, Database db, ISet<string> owners, ISet<string> keys, DrawingReviewSession session) {
        ReconcileAssemblies(tr, db, Bars(tr, db), owners);
        foreach (var id in Entities(tr, db)) {
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity || entity is not (MText or DBText)) continue;
            string? owner = ReadEntity(tr, entity, ObtaVio.AutoCAD.Store.DerivedKey);
            if (owners.Contains(owner!)) {
                string? slot = ReadEntity(tr, entity, ObtaVio.AutoCAD.Store.DetailViewKey);
                if (slot == null || keys.Contains(owner + "/" + slot.Substring(0, slot.Length - "/label".Length))) SaveAnnotationPose(tr, entity);
            }
        }
    }

    public static V3 V(Point3d p) => new(p.X, p.Y, p.Z);
    public static V3 V(Vector3d p) => new(p.X, p.Y, p.Z);
    public static Point3d P(V3 p) => new(p.X, p.Y, p.Z);
    public static Vector3d D(V3 p) => new(p.X, p.Y, p.Z);

    /// <summary>
    /// Concatenates the bytes of every binary chunk and decodes them as UTF-8. A missing key, a
    /// non-Xrecord or empty data gives null.
    /// </summary>
    public static string? Read(Transaction tr, DBDictionary dictionary, string key) {
        if (!dictionary.Contains(key) || tr.GetObject(dictionary.GetAt(key), OpenMode.ForRead) is not Xrecord record) return null;
        using ResultBuffer? buffer = record.Data;
        if (buffer == null) return null;
        return System.Text.Encoding.UTF8.GetString([.. buffer.AsArray().Where(v => v.TypeCode == (int)DxfCode.BinaryChunk).SelectMany(v => (byte[])v.Value)]);
    }

    public static void Write(Transaction tr, DBDictionary dictionary, string key, string text) {
        Xrecord record;
        if (dictionary.Contains(key)) record = (Xrecord)tr.GetObject(dictionary.GetAt(key), OpenMode.ForWrite);
        else { dictionary.UpgradeOpen(); record = new(); dictionary.SetAt(key, record); tr.AddNewlyCreatedDBObject(record, true); }
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
        var values = new List<TypedValue>();
        // Text is split into 127-byte chunks, so 300 bytes become chunks of 127, 127 and 46. Empty
        // text stores no chunks.
        for (int i = 0; i < bytes.Length; i += 127) values.Add(new((int)DxfCode.BinaryChunk, bytes.Skip(i).Take(127).ToArray()));
        using var buffer = new ResultBuffer(values.ToArray()); record.Data = buffer;
    }

    public static string? ReadEntity(Transaction tr, DBObject entity, string key)
        => entity.ExtensionDictionary.IsNull ? null : Read(tr, (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForRead), key);
    public static void WriteEntity(Transaction tr, DBObject entity, string key, string text) {
        if (!entity.IsWriteEnabled) entity.UpgradeOpen();
        // The extension dictionary is created on first write.
        if (entity.ExtensionDictionary.IsNull) entity.CreateExtensionDictionary();
        Write(tr, (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForRead), key, text);
    }
    /// <summary>
    /// Falls back to settings.default.json beside the assembly, then to the embedded resource.
    /// </summary>
    public static Settings Settings(Transaction tr, Database db) {
        string? text = Read(tr, (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead), SettingsKey);
        if (text == null) {
            string path = Path.Combine(Path.GetDirectoryName(typeof(Store).Assembly.Location)!, "settings.default.json");
            if (File.Exists(path)) text = File.ReadAllText(path);
            else {
                using var stream = typeof(Store).Assembly.GetManifestResourceStream("ObtaVio.settings.default.json");
                if (stream != null) { using var reader = new StreamReader(stream); text = reader.ReadToEnd(); }
            }
        }
        var settings = text == null ? new() : Json.Read<Settings>(text);
        // The reference drawing style is applied only when no settings text was found anywhere.
        if (text == null) DrawingStyle.Reference(settings);
        // Settings are validated both when read and before being saved.
        settings.Validate();
        return settings;
    }
    public static void SaveSettings(Transaction tr, Database db, Settings settings) {
        settings.Validate();
        Write(tr, (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead), SettingsKey, Json.Write(settings));
    }
}
