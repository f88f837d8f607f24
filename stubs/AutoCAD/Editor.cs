// Stand-in for AutoCAD's Editor (Autodesk.AutoCAD.EditorInput), not the real product. Every prompt
// is answered by the next line of the host's script (ApplicationServices.HostConsole); messages go
// to the host's output. A jig takes the next point; an entity is picked by a point on it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// Most prompts echo their message, read one script line and map it to a status: a value that
    /// parses gives OK, an empty line gives None or the default, a matching keyword gives Keyword,
    /// and anything else, or the end of the script, gives Cancel.
    /// </summary>
    public enum PromptStatus { None = 5000, Keyword = -5005, Cancel = -5002, OK = 5100, Error = -5001 }
    public enum SamplerStatus { OK = 0, NoChange = 1, Cancel = 2 }
    [Flags] public enum UserInputControls { Accept3dCoordinates = 128, NoZeroResponseAccepted = 4 }
    public enum SelectionMethod { NonGraphical = 0, PickPoint = 1 }

    public class KeywordCollection : IEnumerable
    {
        internal readonly List<string> names = new List<string>();
        public void Add(string globalName) => names.Add(globalName);
        public string Default { get; set; }
        public IEnumerator GetEnumerator() => names.GetEnumerator();
        internal string Match(string text) => names.FirstOrDefault(n => n.Equals(text, StringComparison.OrdinalIgnoreCase)) ?? names.FirstOrDefault(n => text.Length > 0 && n.StartsWith(text, StringComparison.OrdinalIgnoreCase));
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        internal string Message;
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }
    public abstract class PromptCornerOptions : PromptOptions
    {
        protected PromptCornerOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }
    public sealed class PromptPointOptions : PromptCornerOptions { public PromptPointOptions(string message) : base(message) { } }
    public abstract class PromptNumericalOptions : PromptOptions
    {
        protected PromptNumericalOptions(string message) : base(message) { }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
        public bool UseDefaultValue { get; set; }
    }
    public sealed class PromptDoubleOptions : PromptNumericalOptions { public PromptDoubleOptions(string message) : base(message) { } public double DefaultValue { get; set; } }
    public sealed class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public int DefaultValue { get; set; }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }
    public sealed class PromptAngleOptions : PromptOptions
    {
        public PromptAngleOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public double DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }
    public sealed class PromptStringOptions : PromptOptions { public PromptStringOptions(string message) : base(message) { } public bool AllowSpaces { get; set; } }
    public sealed class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { foreach (var k in (globalKeywords ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(k); }
        public bool AllowNone { get; set; }
    }
    public sealed class PromptEntityOptions : PromptOptions
    {
        public PromptEntityOptions(string message) : base(message) { }
        internal readonly List<Type> allowed = new List<Type>();
        /// <summary>
        /// exactMatch is ignored, and GetEntity accepts only the exact runtime type, whereas
        /// AutoCAD with exactMatch false also accepts derived classes.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => allowed.Add(type);
        /// <summary>
        /// The message is dropped, and nothing is printed when a wrong type is picked, where
        /// AutoCAD shows it.
        /// </summary>
        public void SetRejectMessage(string message) { }
    }
    public abstract class PromptFileOptions : PromptOptions
    {
        protected PromptFileOptions(string message) : base(message) { }
        public string DialogCaption { get; set; }
        public string Filter { get; set; }
        public string InitialFileName { get; set; }
    }
    public sealed class PromptSaveFileOptions : PromptFileOptions { public PromptSaveFileOptions(string message) : base(message) { } }
    public sealed class PromptSelectionOptions
    {
        public PromptSelectionOptions() { }
        public string MessageForAdding { get; set; }
        public string MessageForRemoval { get; set; }
    }
    public abstract class JigPromptOptions : PromptOptions { protected JigPromptOptions(string message) : base(message) { } public UserInputControls UserInputControls { get; set; } }
    public abstract class JigPromptGeometryOptions : JigPromptOptions { protected JigPromptGeometryOptions(string message) : base(message) { } public Point3d BasePoint { get; set; } public bool UseBasePoint { get; set; } }
    public sealed class JigPromptPointOptions : JigPromptGeometryOptions { public JigPromptPointOptions(string message) : base(message) { } }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string text = "") { Status = status; StringResult = text; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }
    public sealed class PromptPointResult : PromptResult { internal PromptPointResult(PromptStatus s, Point3d value = default, string text = "") : base(s, text) { Value = value; } public Point3d Value { get; } }
    public sealed class PromptDoubleResult : PromptResult { internal PromptDoubleResult(PromptStatus s, double value = 0, string text = "") : base(s, text) { Value = value; } public double Value { get; } }
    public sealed class PromptIntegerResult : PromptResult { internal PromptIntegerResult(PromptStatus s, int value = 0, string text = "") : base(s, text) { Value = value; } public int Value { get; } }
    public sealed class PromptEntityResult : PromptResult { internal PromptEntityResult(PromptStatus s, ObjectId id = default, Point3d picked = default, string text = "") : base(s, text) { ObjectId = id; PickedPoint = picked; } public ObjectId ObjectId { get; } public Point3d PickedPoint { get; } }
    public sealed class PromptFileNameResult : PromptResult { internal PromptFileNameResult(PromptStatus s, string text = "") : base(s, text) { } }
    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class SelectedObject
    {
        public SelectedObject(ObjectId id, SelectionMethod method, IntPtr gsMarker) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }
    public class PickPointSelectedObject : SelectedObject { internal PickPointSelectedObject(ObjectId id) : base(id, SelectionMethod.PickPoint, IntPtr.Zero) { } }
    public abstract class SelectionSet : IEnumerable
    {
        internal abstract List<SelectedObject> Items { get; }
        public ObjectId[] GetObjectIds() => Items.Select(i => i.ObjectId).ToArray();
        public int Count => Items.Count;
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }
    sealed class Selection : SelectionSet { readonly List<SelectedObject> items; public Selection(IEnumerable<ObjectId> ids) { items = ids.Select(i => new SelectedObject(i, SelectionMethod.NonGraphical, IntPtr.Zero)).ToList(); } internal override List<SelectedObject> Items => items; }
    public sealed class SelectionFilter { public SelectionFilter(TypedValue[] value) { Values = value; } internal TypedValue[] Values; }
    public sealed class SelectionAddedEventArgs : EventArgs
    {
        internal SelectionAddedEventArgs(SelectionSet added) { AddedObjects = added; }
        public SelectionSet AddedObjects { get; }
        public void Add(SelectedObject value) => AddedObjects.Items.Add(value);
    }
    public delegate void SelectionAddedEventHandler(object sender, SelectionAddedEventArgs e);

    public abstract class JigPrompts { public abstract PromptPointResult AcquirePoint(JigPromptPointOptions options); }
    public abstract class Jig { protected internal abstract SamplerStatus Sampler(JigPrompts prompts); }
    public abstract class DrawJig : Jig { protected internal abstract bool WorldDraw(GraphicsInterface.WorldDraw draw); }

    public sealed class Editor : MarshalByRefObject
    {
        internal Editor(Document document) { this.document = document; }
        readonly Document document;
        ObjectId[] implied = new ObjectId[0];
        public event SelectionAddedEventHandler SelectionAdded;
        public bool IsQuiescent => string.IsNullOrEmpty(document.CommandInProgress);
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;
        public void WriteMessage(string message) => HostConsole.Output.Write(message);
        public void Regen() { }
        public void SwitchToPaperSpace() { LayoutManager.Current.CurrentLayout = "Layout1"; }
        ViewTableRecord view = new ViewTableRecord();
        public ViewTableRecord GetCurrentView() => view;
        public void SetCurrentView(ViewTableRecord value) => view = value;
        public void SetImpliedSelection(ObjectId[] selectedObjects) => implied = selectedObjects ?? new ObjectId[0];
        public PromptSelectionResult SelectImplied() => implied.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new Selection(implied));

        /// <summary>The next script line after echoing the prompt; null when the script has ended.</summary>
        string Answer(string message)
        {
            WriteMessage(message);
            var line = HostConsole.ReadLine();
            HostConsole.Output.WriteLine(line == null ? "*Cancel*" : line);
            return line?.Trim();
        }
        static double? Number(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : (double?)null;
        internal static Point3d? Point(string s)
        {
            var parts = (s ?? "").Split(',').Select(Number).ToList();
            return (parts.Count == 2 || parts.Count == 3) && parts.All(p => p.HasValue) ? new Point3d(parts[0].Value, parts[1].Value, parts.Count == 3 ? parts[2].Value : 0) : (Point3d?)null;
        }
        PromptResult Other(string line, PromptOptions options)
        {
            if (line == null) return new PromptResult(PromptStatus.Cancel);
            if (line.Length == 0) return new PromptResult(PromptStatus.None);
            var keyword = options.Keywords.Match(line);
            return keyword != null ? new PromptResult(PromptStatus.Keyword, keyword) : null;
        }
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            var line = Answer(options.Message); var p = Point(line);
            if (p.HasValue) return new PromptPointResult(PromptStatus.OK, p.Value);
            var other = Other(line, options); return other != null ? new PromptPointResult(other.Status, default, other.StringResult) : new PromptPointResult(PromptStatus.Cancel);
        }
        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            var line = Answer(options.Message); var v = Number(line);
            if (v.HasValue && (options.AllowNegative || v >= 0) && (options.AllowZero || v != 0)) return new PromptDoubleResult(PromptStatus.OK, v.Value);
            if (line == "" && options.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, options.DefaultValue);
            var other = Other(line, options); return other != null ? new PromptDoubleResult(other.Status, 0, other.StringResult) : new PromptDoubleResult(PromptStatus.Cancel);
        }
        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            var line = Answer(options.Message);
            if (int.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v >= options.LowerLimit && v <= options.UpperLimit && (options.AllowNegative || v >= 0) && (options.AllowZero || v != 0)) return new PromptIntegerResult(PromptStatus.OK, v);
            if (line == "" && options.UseDefaultValue) return new PromptIntegerResult(PromptStatus.OK, options.DefaultValue);
            var other = Other(line, options); return other != null ? new PromptIntegerResult(other.Status, 0, other.StringResult) : new PromptIntegerResult(PromptStatus.Cancel);
        }
        /// <summary>Angles are typed in degrees and returned in radians.</summary>
        public PromptDoubleResult GetAngle(PromptAngleOptions options)
        {
            var line = Answer(options.Message); var v = Number(line);
            if (v.HasValue) return new PromptDoubleResult(PromptStatus.OK, v.Value * Math.PI / 180);
            if (line == "" && options.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, options.DefaultValue);
            var other = Other(line, options); return other != null ? new PromptDoubleResult(other.Status, 0, other.StringResult) : new PromptDoubleResult(PromptStatus.Cancel);
        }
        public PromptResult GetString(PromptStringOptions options)
        {
            var line = Answer(options.Message);
            return line == null ? new PromptResult(PromptStatus.Cancel) : new PromptResult(PromptStatus.OK, options.AllowSpaces ? line : line.Split(' ')[0]);
        }
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            var line = Answer(options.Message);
            if (line == "" && options.Keywords.Default != null) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
            if (line == "" && options.AllowNone) return new PromptResult(PromptStatus.None);
            var keyword = line == null ? null : options.Keywords.Match(line);
            return keyword != null ? new PromptResult(PromptStatus.OK, keyword) : new PromptResult(PromptStatus.Cancel);
        }
        public PromptFileNameResult GetFileNameForSave(PromptSaveFileOptions options)
        {
            var line = Answer(options.Message);
            return string.IsNullOrEmpty(line) ? new PromptFileNameResult(PromptStatus.Cancel) : new PromptFileNameResult(PromptStatus.OK, line);
        }
        IEnumerable<Entity> Entities()
        {
            var db = document.Database; var space = (BlockTableRecord)db.CurrentSpaceId.Object;
            foreach (ObjectId id in space) yield return (Entity)id.Object;
        }
        /// <summary>The entity nearest the point, within a small pick distance.</summary>
        internal Entity Pick(Point3d point, Func<Entity, bool> allowed)
        {
            double Gap(Entity e)
            {
                try
                {
                    if (e is Curve c) return c.GetClosestPointTo(point, false).DistanceTo(point);
                    var x = e.GeometricExtents; return point.X >= x.MinPoint.X - 1e-6 && point.X <= x.MaxPoint.X + 1e-6 && point.Y >= x.MinPoint.Y - 1e-6 && point.Y <= x.MaxPoint.Y + 1e-6 ? 0 : double.MaxValue;
                }
                catch (Runtime.Exception) { return double.MaxValue; }
            }
            // The pick distance is one drawing unit from the typed point, not AutoCAD's pickbox in
            // pixels. A point at 5,5 is five units from a line along y = 0, so that line is not
            // picked. An entity that is not a curve counts only when the point lies inside its
            // extents.
            return Entities().Where(e => e.Visible && allowed(e)).Select(e => (Entity: e, Gap: Gap(e))).Where(x => x.Gap <= 1).OrderBy(x => x.Gap).Select(x => x.Entity).FirstOrDefault();
        }
        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                var line = Answer(options.Message); var p = Point(line);
                if (p.HasValue)
                {
                    var picked = Pick(p.Value, e => options.allowed.Count == 0 || options.allowed.Contains(e.GetType()));
                    if (picked != null) return new PromptEntityResult(PromptStatus.OK, picked.ObjectId, p.Value);
                    WriteMessage("\nNothing selected."); continue;
                }
                var other = Other(line, options); return other != null ? new PromptEntityResult(other.Status, default, default, other.StringResult) : new PromptEntityResult(PromptStatus.Cancel);
            }
        }
        static readonly Dictionary<Type, string> dxf = new Dictionary<Type, string> { { typeof(Polyline), "LWPOLYLINE" }, { typeof(Line), "LINE" }, { typeof(MText), "MTEXT" }, { typeof(DBText), "TEXT" }, { typeof(Leader), "LEADER" }, { typeof(Table), "ACAD_TABLE" }, { typeof(BlockReference), "INSERT" }, { typeof(Solid), "SOLID" } };
        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        /// <summary>A selection is ALL, or two window corners on one line.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            var line = Answer(options.MessageForAdding ?? "\nSelect objects: ");
            if (string.IsNullOrEmpty(line)) return new PromptSelectionResult(PromptStatus.Cancel, null);
            // Only type code 0 entries are used, matched against the names in dxf. All other
            // filter codes are ignored, unlike AutoCAD, which applies the whole filter. When names
            // are given, types missing from dxf never match.
            var names = filter?.Values.Where(v => v.TypeCode == 0).SelectMany(v => v.Value.ToString().Split(',')).ToList();
            Func<Entity, bool> match = e => names == null || names.Count == 0 || dxf.TryGetValue(e.GetType(), out var n) && names.Contains(n, StringComparer.OrdinalIgnoreCase);
            IEnumerable<Entity> chosen;
            if (line.Equals("ALL", StringComparison.OrdinalIgnoreCase)) chosen = Entities().Where(match);
            else
            {
                var corners = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(Point).ToList();
                if (corners.Count != 2 || corners.Any(c => !c.HasValue)) return new PromptSelectionResult(PromptStatus.Cancel, null);
                var a = corners[0].Value; var b = corners[1].Value;
                Func<Point3d, bool> inside = q => q.X >= Math.Min(a.X, b.X) - 1e-6 && q.X <= Math.Max(a.X, b.X) + 1e-6 && q.Y >= Math.Min(a.Y, b.Y) - 1e-6 && q.Y <= Math.Max(a.Y, b.Y) + 1e-6;
                // Only window selection is done, so both corners of an entity's extents must lie
                // inside the box. There is no crossing mode.
                chosen = Entities().Where(match).Where(e => { try { var x = e.GeometricExtents; return inside(x.MinPoint) && inside(x.MaxPoint); } catch (Runtime.Exception) { return false; } });
            }
            var set = new Selection(chosen.Select(e => e.ObjectId));
            SelectionAdded?.Invoke(this, new SelectionAddedEventArgs(set));
            return set.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, set);
        }

        sealed class ScriptPrompts : JigPrompts
        {
            readonly Editor editor; public PromptPointResult Last;
            public ScriptPrompts(Editor editor) { this.editor = editor; }
            public override PromptPointResult AcquirePoint(JigPromptPointOptions options)
            {
                if (Last != null) return Last;
                var line = editor.Answer(options.Message); var p = Point(line);
                if (p.HasValue) return Last = new PromptPointResult(PromptStatus.OK, p.Value);
                var other = editor.Other(line, options);
                return Last = other != null ? new PromptPointResult(other.Status, default, other.StringResult) : new PromptPointResult(PromptStatus.Cancel);
            }
        }
        /// <summary>The jig samples the next scripted point once; the drag ends with that answer.</summary>
        public PromptResult Drag(Jig jig)
        {
            var prompts = new ScriptPrompts(this);
            // Sampler runs once, while AutoCAD calls it again as the cursor moves. ScriptPrompts
            // keeps the first answer, so a second AcquirePoint returns it without reading another
            // line.
            var status = jig.Sampler(prompts);
            var last = prompts.Last ?? new PromptPointResult(PromptStatus.Cancel);
            if (last.Status != PromptStatus.OK) return last;
            return status == SamplerStatus.Cancel ? new PromptResult(PromptStatus.Cancel) : last;
        }
    }
}
