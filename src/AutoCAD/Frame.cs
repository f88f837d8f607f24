/*
 * Captures a point with the current user coordinate system's axes, so At(x, y) maps in-plane
 * offsets to world positions.
 */
using ObtaVio.Core;
using Autodesk.AutoCAD.Geometry;

namespace ObtaVio.AutoCAD
{
 public class Frame
 {
  public V3 Origin,X,Y,N;
  public Frame(Point3d point)
  {
   var coordinateSystem=Commands.Doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d;
   Origin=Store.V(point);X=Store.V(coordinateSystem.Xaxis);Y=Store.V(coordinateSystem.Yaxis);N=Store.V(coordinateSystem.Zaxis);
  }
  public V3 At(double x,double y)=>Origin+X*x+Y*y;
 }
}
