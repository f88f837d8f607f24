/*
 * Holds the result of picking schedule entities: their ids, the layout name, bar counts here and
 * on other layouts, and optional visible extents.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace ObtaVio.AutoCAD
{
    public sealed class ScheduleSelection
    {
        public ObjectId[] EntityIds { get; set; }
        public string Layout { get; set; }
        public int BarCount { get; set; }
        public int OtherLayoutBars { get; set; }
        public Extents3d? VisibleBounds { get; set; }
    }
}
