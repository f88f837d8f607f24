/*
 * Mutable record with no behavior, pairing an AutoCAD entity id with two Bar values, two flags and
 * an optional point.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObtaVio.Core;
namespace ObtaVio.AutoCAD;
public class Binding
{
    public ObjectId EntityId;
    public Bar Data;
    public Bar Previous;
    public bool Changed;
    public bool GroupPlacementFollowed;
    public Point3d? PickedPoint;
}
