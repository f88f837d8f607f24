// Stand-in for AutoCAD's display parts, not the real product: graphics, transients, grips, palettes
// and the ribbon only hold what they are given. Nothing is drawn here.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>
    /// Display types here keep what they are given and draw nothing: geometry calls return true at
    /// once, and transients only go into a list.
    /// </summary>
    public abstract class Drawable : RXObject { }
    public enum TransientDrawingMode { DirectShortTerm = 1 }
    public struct FontDescriptor
    {
        /// <summary>
        /// Only the typeface is kept; bold, italic, character set and pitch are dropped, whereas
        /// AutoCAD's FontDescriptor keeps them.
        /// </summary>
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily) { TypeFace = typeFace; }
        internal string TypeFace;
    }
    public abstract class SubEntityTraits : RXObject { public short Color { get; set; } }
    public abstract class Geometry : RXObject
    {
        public bool Circle(Point3d center, double radius, Vector3d normal) => true;
        public bool Draw(Drawable value) => true;
        public bool WorldLine(Point3d startPoint, Point3d endPoint) => true;
    }
    public abstract class WorldGeometry : Geometry { }
    public abstract class CommonDraw : RXObject { public abstract SubEntityTraits SubEntityTraits { get; } }
    public abstract class WorldDraw : CommonDraw { public abstract WorldGeometry Geometry { get; } }
    public sealed class TransientManager : RXObject
    {
        public static TransientManager CurrentTransientManager { get; } = new TransientManager();
        readonly List<Drawable> shown = new List<Drawable>();
        /// <summary>
        /// AutoCAD shows the transient in the given viewports; here mode and viewports are ignored
        /// and the drawable only joins a list.
        /// </summary>
        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers) { shown.Add(drawable); return true; }
        public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers) => shown.Remove(drawable);
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum GetGripPointsFlags { GripPointsOnly = 1 }
    public enum Context { }
    public enum ReturnValue { GripHotToWarm = 3 }
    public abstract class GripData : RXObject
    {
        public Point3d GripPoint { get; set; }
        public bool TriggerGrip { get; set; }
        public bool HotGripInvokesRightClick { get; set; }
        public bool ModeKeywordsDisabled { get; set; }
        public bool RubberBandLineDisabled { get; set; }
        public bool GizmosEnabled { get; set; }
        public virtual string GetTooltip() => "";
        public virtual ReturnValue OnHotGrip(ObjectId entityId, Context contextFlags) => ReturnValue.GripHotToWarm;
    }
    public class GripDataCollection : DisposableWrapper, IEnumerable
    {
        readonly List<GripData> items = new List<GripData>();
        public void Add(GripData value) => items.Add(value);
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
    public class GripOverrule : Overrule
    {
        public virtual void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags) { }
        public virtual void GetGripPoints(Entity entity, Point3dCollection gripPoints, IntegerCollection snapModes, IntegerCollection geometryIds) { }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    [Flags] public enum PaletteSetStyles { ShowPropertiesMenu = 1, ShowAutoHideButton = 2, ShowCloseButton = 8 }
    public class Palette { internal Palette(string name) { Name = name; } public string Name { get; } }
    public class PaletteSet : IDisposable
    {
        readonly List<Palette> palettes = new List<Palette>();
        /// <summary>
        /// The name and tool id are ignored and no window exists, so setting Visible shows nothing,
        /// unlike AutoCAD, which opens the palette window.
        /// </summary>
        public PaletteSet(string name, Guid toolId) { }
        public Palette Add(string name, System.Windows.Forms.Control control) { var p = new Palette(name); palettes.Add(p); return p; }
        public System.Drawing.Size MinimumSize { get; set; }
        public System.Drawing.Size Size { get; set; }
        public PaletteSetStyles Style { get; set; }
        public bool Visible { get; set; }
        public void Dispose() { }
    }
}

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Standard = 0, Large = 1 }
    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public object ToolTip { get; set; }
        public bool ShowImage { get; set; }
        public bool ShowText { get; set; }
        public RibbonItemSize Size { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }
    public class RibbonCommandItem : RibbonItem { public System.Windows.Input.ICommand CommandHandler { get; set; } public object CommandParameter { get; set; } }
    public class RibbonButton : RibbonCommandItem { public RibbonButton() { } public System.Windows.Controls.Orientation Orientation { get; set; } }
    public class RibbonRowBreak : RibbonItem { public RibbonRowBreak() { } }
    public class RibbonItemCollection : System.Collections.ObjectModel.Collection<RibbonItem> { }
    public class RibbonRowPanel : RibbonItem { public RibbonRowPanel() { } public RibbonItemCollection Items { get; } = new RibbonItemCollection(); }
    public class RibbonPanelSource { public RibbonPanelSource() { } public string Title { get; set; } public RibbonItemCollection Items { get; } = new RibbonItemCollection(); }
    public class RibbonPanel { public RibbonPanel() { } public RibbonPanelSource Source { get; set; } }
    public class RibbonPanelCollection : System.Collections.ObjectModel.Collection<RibbonPanel> { }
    public class RibbonTab { public RibbonTab() { } public string Id { get; set; } public string Title { get; set; } public RibbonPanelCollection Panels { get; } = new RibbonPanelCollection(); }
    public class RibbonTabCollection : System.Collections.ObjectModel.Collection<RibbonTab> { }
    public class RibbonToolTip { public RibbonToolTip() { } public string Title { get; set; } public object Content { get; set; } }
    /// <summary>The ribbon is a WPF control in AutoCAD; here there is no ribbon, so it is null.</summary>
    public class RibbonControl : System.Windows.Controls.ContentControl { public RibbonTabCollection Tabs { get; } = new RibbonTabCollection(); }
    public static class ComponentManager { public static RibbonControl Ribbon => null; }
}
