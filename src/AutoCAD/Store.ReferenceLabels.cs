/*
 * Builds and refreshes the drawing annotations for reinforcing bars: a label and leader for one
 * bar, a range line with ticks and arrows for a bar group, and extra polylines that show a bar as
 * seen from another view. Every helper follows one pattern: it resolves a stored handle, reuses
 * that entity only if its DerivedKey record equals the owner id, and otherwise appends and tags a
 * new one. The resulting handles go back onto the bar or group. Changed bar data is written back
 * to the bar's curve under BarKey as JSON, so the next refresh finds the same entities.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq;
using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry; using Autodesk.AutoCAD.EditorInput; using Autodesk.AutoCAD.Runtime;
using ObtaVio.Core; using ObtaVio.Geometry; using ObtaVio.Scheduling;
namespace ObtaVio.AutoCAD {
 public static partial class Store {
  static void ReferenceBarLabel(Transaction tr,Database db,Binding binding,Settings settings){
   var bar=binding.Data; var curve=(Polyline)tr.GetObject(binding.EntityId,OpenMode.ForWrite);
   // In the Section representation the curve is hidden and the round marker built below stands in
   // for it.
   ThinLine(curve); curve.Visible = bar.Representation!="Section";
   // The old handle is kept so the bar JSON is rewritten only when the marker handle actually
   // changes.
   string before = bar.SectionHandle;
   if(bar.Representation=="Section"){
    var pointOnBar=curve.GetPointAtDist(curve.Length*(bar.LabelAnchorFraction??.5));
    var existingMarker=ByHandle(db,bar.SectionHandle);
    Polyline marker=existingMarker.IsNull||existingMarker.IsErased?null:tr.GetObject(existingMarker,OpenMode.ForWrite) as Polyline;
    // An entity reached through a stale handle that is tagged for another bar is left alone, and a
    // new marker is created instead.
    if(marker==null || ReadEntity(tr,marker,DerivedKey)!=bar.Id){marker=new Polyline();Append(tr,db,marker);WriteEntity(tr,marker,DerivedKey,bar.Id);}
    // The point is converted into the marker's plane so that Z becomes Elevation and X and Y
    // become vertex coordinates. For a diameter of 16, the vertices sit at ±4 with bulge 1, giving
    // a circle of radius 4. With a width of 8, that band spans radius 0 to 8, so it draws a solid
    // dot 16 across.
    marker.Normal=curve.Normal; var center=pointOnBar.TransformBy(Matrix3d.WorldToPlane(marker.Normal)); double cutHalf=bar.Diameter/4;
    marker.Elevation=center.Z;
    var points=new[]{new Point2d(center.X-cutHalf,center.Y),new Point2d(center.X+cutHalf,center.Y)};
    // Existing vertices are updated in place and only the missing ones are added, so the same
    // marker entity is kept.
    for(int i=0;i<2;i++){if(marker.NumberOfVertices<=i)marker.AddVertexAt(i,points[i],1,bar.Diameter/2,bar.Diameter/2);
     else{marker.SetPointAt(i,points[i]);marker.SetBulgeAt(i,1);marker.SetStartWidthAt(i,bar.Diameter/2);marker.SetEndWidthAt(i,bar.Diameter/2);}}
    marker.Closed=true; marker.Layer=bar.Layer; bar.SectionHandle=marker.Handle.ToString();
   } else { Erase(tr,db,bar.SectionHandle); bar.SectionHandle=""; }
   if(before!=bar.SectionHandle) WriteEntity(tr,curve,BarKey,Json.Write(bar));
   // Side and up span the annotation plane and are used to offset the label from the bar.
   var normal=AnnotationNormal(bar.PlaneNormal); var side=AnnotationX(normal); var up=V3.Cross(normal,side).Unit();
   double h=settings.TextHeight; var center2=V(curve.GetPointAtDist(curve.Length*.5));
   // The default label position is 3 text heights up and 4 back from the curve's midpoint.
   var label=ReferenceText(tr,db,bar.LabelHandle,bar.Id,bar,ScheduleService.Label(bar,settings),center2+up*h*3-side*h*4,h);
   label.Rotation=ReadableRotation(AnnotationDirection(label),normal);
    // Section bars point at the marker's point; otherwise an explicit fraction wins, and without
    // one the leader attaches to the curve point nearest the label.
    var anchor=bar.Representation=="Section"
     ? curve.GetPointAtDist(curve.Length*(bar.LabelAnchorFraction??.5))
     : bar.LabelAnchorFraction.HasValue ? curve.GetPointAtDist(curve.Length*bar.LabelAnchorFraction.Value)
     : curve.GetClosestPointTo(label.Location,false);
    var points2=CalloutLeaderPoints(label,anchor);
    // A custom appearance without underline keeps only the first two leader points.
    if(settings.BarSetup.CustomAppearance && !settings.BarSetup.Underline)points2=points2.Take(2).ToArray();
    // For route [R1,R2] and callout points [A,B,C], the result is [anchor,R2,R1,B,C].
    if(bar.LeaderRoute.Count>0)points2=new[]{anchor}.Concat(bar.LeaderRoute.AsEnumerable().Reverse().Select(P)).Concat(points2.Skip(1)).ToArray();
   var existingLeader=ByHandle(db,bar.LeaderHandle);
   var leader=existingLeader.IsNull||existingLeader.IsErased?null:tr.GetObject(existingLeader,OpenMode.ForWrite) as Leader;
   // SetVertexAt can only move existing vertices, so a change in vertex count forces a new leader.
   if(leader!=null && (ReadEntity(tr,leader,DerivedKey)!=bar.Id || leader.NumVertices!=points2.Length)){
    // A leader owned by another id is not erased; it is only dropped in favour of a new one.
    if(ReadEntity(tr,leader,DerivedKey)==bar.Id)leader.Erase();
    leader=null;
   }
   Layer(tr,db,"SB-LEADERS",settings);
   if(leader==null){leader=new Leader{Layer="SB-LEADERS",HasArrowHead=true};foreach(var p in points2)leader.AppendVertex(p);Append(tr,db,leader);WriteEntity(tr,leader,DerivedKey,bar.Id);}
   else for(int i=0;i<points2.Length;i++)leader.SetVertexAt(i,points2[i]);
   leader.Layer="SB-LEADERS"; LeaderAppearance(leader,settings);
   leader.HasArrowHead=true; leader.Dimasz=h*.55;
   // Both handles are persisted together, and only when either one differs.
   if(bar.LabelHandle!=label.Handle.ToString() || bar.LeaderHandle!=leader.Handle.ToString()){
    bar.LabelHandle=label.Handle.ToString();bar.LeaderHandle=leader.Handle.ToString();WriteEntity(tr,curve,BarKey,Json.Write(bar));
   }
  }
  /// <summary>
  /// Returns the handle of the reused or new line so the caller can store it. Lines on SB-RANGES
  /// take the range colour, and all others take the leader colour.
  /// </summary>
  static string AnnotationLine(Transaction tr,Database db,string handle,string owner,string layer,V3 from,V3 to){
   Layer(tr,db,layer,Settings(tr,db));
   var id=ByHandle(db,handle); Line line=id.IsNull||id.IsErased?null:tr.GetObject(id,OpenMode.ForWrite) as Line;
   if(line==null || ReadEntity(tr,line,DerivedKey)!=owner){line=new Line();Append(tr,db,line);WriteEntity(tr,line,DerivedKey,owner);}
   line.Layer=layer;line.StartPoint=P(from);line.EndPoint=P(to);ThinLine(line);line.ColorIndex=(int)(layer=="SB-RANGES"?RangeColour(Settings(tr,db)):LeaderColour(Settings(tr,db)));return line.Handle.ToString();
  }
  /// <summary>
  /// Draws a filled triangle: the tip, plus a base one size back along inward with wings 0.28·size
  /// either side. For size 1 the base is 0.56 wide. The fourth Solid point repeats the third to
  /// close the triangle.
  /// </summary>
  static string AnnotationArrow(Transaction tr,Database db,string handle,string owner,V3 tip,V3 inward,V3 normal,double size){
   var id=ByHandle(db,handle); Solid solid=id.IsNull||id.IsErased?null:tr.GetObject(id,OpenMode.ForWrite) as Solid;
   var wing=V3.Cross(normal,inward).Unit()*size*.28;var backMid=tip+inward*size;
   var points=new[]{P(tip),P(backMid+wing),P(backMid-wing),P(backMid-wing)};
   if(solid==null || ReadEntity(tr,solid,DerivedKey)!=owner){solid=new Solid(points[0],points[1],points[2],points[3]);Append(tr,db,solid);WriteEntity(tr,solid,DerivedKey,owner);}
   else for(short i=0;i<4;i++)solid.SetPointAt(i,points[i]);
   solid.Layer="SB-RANGES";solid.LineWeight=LineWeight.LineWeight009;solid.ColorIndex=(int)RangeColour(Settings(tr,db));return solid.Handle.ToString();
  }
  /// <summary>
  /// Expects at least one binding, since the first bar's data is copied for the label.
  /// </summary>
  static void ReferenceGroupLabel(Transaction tr,Database db,BarGroup group,IList<Binding> bars,Settings settings){
   double h=settings.TextHeight;
    var planeNormal=AnnotationNormal(group.Template.PlaneNormal);
   var barAxis=(group.End-group.Start).Unit();
    var readableAngle=ReadableRotation(barAxis,planeNormal);
    // Turns the readable angle into a world-space unit vector lying in the annotation plane.
    var readableSide=V(D(new V3(Math.Cos(readableAngle),Math.Sin(readableAngle),0)).TransformBy(Matrix3d.PlaneToWorld(D(planeNormal))));
    var up=V3.Cross(planeNormal,readableSide).Unit();
    var distribution=Distribution.Compute((group.End-group.Start).Length,group.Template.Cover,group.Template.Diameter,group.RequestedSpacing,group.LockQuantity,group.LockedQuantity);
    var rangeVector=AnnotationRangeVector(group);
    var labelCenter=group.Start+barAxis*distribution.FirstOffset+rangeVector*.5;
    // The copy lets the label show the group's total quantity without altering the first bar.
    var summary=bars[0].Data.Copy(); summary.Quantity=bars.Sum(b=>b.Data.Quantity);
    var label=ReferenceText(tr,db,group.LabelHandle,group.Id,summary,ScheduleService.Label(summary,settings)+(group.NeedsReview?" [ZONE REVIEW]":""),labelCenter+up*h*.25,h);
    label.Rotation=readableAngle;
    // The label is placed automatically only once; after that its stored location is kept even if
    // it has been moved.
    if(!group.ReferenceAnnotationInitialized){
     label.Location=P(labelCenter+up*(h*.25+(group.Pattern=="SectionDots"?group.SectionRangeOffset:0))-readableSide*(AnnotationTextWidth(label)/2));
     group.ReferenceAnnotationInitialized=true;
    }
    // The centre is recomputed from wherever the label now sits, so the range line follows the
    // label.
    var actualLabelCenter=V(label.Location)+readableSide*(AnnotationTextWidth(label)/2)-up*h*.25;
    var rangeStart=actualLabelCenter-rangeVector*.5;var rangeEnd=actualLabelCenter+rangeVector*.5;
   group.LabelHandle=label.Handle.ToString();
   Layer(tr,db,"SB-RANGES",settings);
   group.RangeHandle=AnnotationLine(tr,db,group.RangeHandle,group.Id,"SB-RANGES",rangeStart,rangeEnd);
   // Slots 0–1 hold the end ticks, each 0.36 text heights long, and slots 2–3 hold the arrows;
   // handles beyond four are erased.
   var pieces=group.AnnotationHandles??new List<string>(); while(pieces.Count<4)pieces.Add("");
   pieces[0]=AnnotationLine(tr,db,pieces[0],group.Id,"SB-RANGES",rangeStart-up*h*.18,rangeStart+up*h*.18);
   pieces[1]=AnnotationLine(tr,db,pieces[1],group.Id,"SB-RANGES",rangeEnd-up*h*.18,rangeEnd+up*h*.18);
   pieces[2]=AnnotationArrow(tr,db,pieces[2],group.Id,rangeStart,barAxis,planeNormal,h*.28);
   // The end arrow uses the reversed axis so both arrows point into the range.
   pieces[3]=AnnotationArrow(tr,db,pieces[3],group.Id,rangeEnd,barAxis*-1,planeNormal,h*.28);
   foreach(var stale in pieces.Skip(4))Erase(tr,db,stale);
   group.AnnotationHandles=pieces.Take(4).ToList();
   bool drawRepresentativeOnly=group.Pattern!="SectionLinks" && (group.Template.Representation=="Representative" || group.Template.Representation=="Auto");
   // In representative mode only the middle bar stays visible, index Count/2, for example index 2
   // of 5 or 2 of 4.
   for(int i=0;i<bars.Count;i++){var b=(Polyline)tr.GetObject(bars[i].EntityId,OpenMode.ForWrite);b.Visible=!drawRepresentativeOnly||i==bars.Count/2;ThinLine(b);}
  }
  static void EraseOwnedPresentation(Transaction tr,Database db,string handle,string owner){
   // An entity is erased only when it is still tagged with this owner.
   var id=ByHandle(db,handle);if(!id.IsNull && !id.IsErased){var item=tr.GetObject(id,OpenMode.ForRead);if(ReadEntity(tr,item,DerivedKey)==owner)tr.GetObject(id,OpenMode.ForWrite).Erase();}
  }
  static List<string> BarEdges(Transaction tr,Database db,Polyline source,Bar bar,string owner,IList<string> old,Settings settings,bool visible){
   var result=new List<string>();
   bool doubleEdge=visible && settings.BarSetup.CustomAppearance && settings.BarSetup.DoubleLine;
   bool showConcealed=bar.DrawingView!="Top";
   // The source curve is hidden whenever double edges or a non-top view replace it.
   source.Visible=visible && !doubleEdge && !showConcealed;
   var drawings=new List<Polyline>();
   if(visible){
    using(var curve=DrawingCurve(source,bar)){
   if(doubleEdge){
     // The offset curves at ±half a diameter form the two edges, and any offset that is not a
     // polyline aborts.
     foreach(var side in new double[]{-.5,.5})foreach(DBObject raw in curve.GetOffsetCurves(bar.Diameter*side)){
      if(raw is Polyline pl) drawings.Add(pl); else {raw.Dispose();throw new InvalidOperationException("This bar cannot be shown with double edges.");}
     }
    } else if(showConcealed)drawings.Add((Polyline)curve.Clone());
    // End circles are added only for bars containing arcs and for views other than Bottom.
    if(showConcealed && bar.DrawingView!="Bottom"){
     if(bar.Vertices.Any(v=>Math.Abs(v.Bulge)>1e-9)){drawings.Add(EndCircle(curve.StartPoint,bar));drawings.Add(EndCircle(curve.EndPoint,bar));}
    }
    // Curtailment "Both" flags both ends; "First" or "Last" flags only the matching end.
    if(!bar.Closed && bar.Curtailment!="None") foreach(bool first in new[]{true,false})if(bar.Curtailment=="Both"||bar.Curtailment==(first?"First":"Last"))drawings.Add(EndFlag(curve,bar,settings,first));
   }
   }try{
   foreach(var curve in drawings){
    // Drawings are matched to old handles by position, so the i-th drawing reuses the i-th stored
    // entity.
    var previous=result.Count<old.Count?old[result.Count]:""; var existingId=ByHandle(db,previous);
    Polyline view=existingId.IsNull||existingId.IsErased?null:tr.GetObject(existingId,OpenMode.ForWrite) as Polyline;
    if(view!=null && ReadEntity(tr,view,DerivedKey)!=owner)view=null;
    if(view==null){view=new Polyline();Append(tr,db,view);WriteEntity(tr,view,DerivedKey,owner);}
    SetGeometry(view,new Bar{Diameter=.01,PlaneNormal=V(curve.Normal),Closed=curve.Closed,Vertices=Enumerable.Range(0,curve.NumberOfVertices).Select(i=>new Vertex(V(curve.GetPoint3dAt(i)),curve.GetBulgeAt(i))).ToList()});
    ThinLine(view);view.Layer=source.Layer;view.ColorIndex=(int)settings.BarSetup.BarColor;view.Visible=true;result.Add(view.Handle.ToString());
    } }finally{foreach(var x in drawings)x.Dispose();}
   // Old handles beyond the new count are erased if they are still owned.
   foreach(var handle in old.Skip(result.Count))EraseOwnedPresentation(tr,db,handle,owner);
   return result;
  }
  /// <summary>
  /// Top returns a copy of the source. The long axis is the longest straight segment, flipped to
  /// agree with AxisX+AxisY. Bottom mirrors the curve across the plane through the midpoint normal
  /// to the side axis. Left and Right project onto the side axis, and other views onto the long
  /// axis. The curve is sampled at 257 points and replaced by a flat line spanning their extent, or
  /// by an end circle when that extent is near zero.
  /// </summary>
  public static Polyline DrawingCurve(Polyline source,Bar bar){
   if(bar.DrawingView=="Top")return (Polyline)source.Clone();
   var segments=Enumerable.Range(0,bar.Vertices.Count-1).Where(i=>Math.Abs(bar.Vertices[i].Bulge)<1e-8).Select(i=>bar.Vertices[i+1].Point-bar.Vertices[i].Point).Where(v=>v.Length>1e-6).OrderByDescending(v=>v.Length).ToList();
   var longAxis=segments.Count>0?segments[0].Unit():bar.AxisX.Unit();
   if(V3.Dot(longAxis,bar.AxisX)+V3.Dot(longAxis,bar.AxisY)<0)longAxis*=-1;
   var normal=bar.PlaneNormal.Unit();var sideAxis=V3.Cross(normal,longAxis).Unit();
   var center=V(source.GetPointAtDist(source.Length*.5));
   if(bar.DrawingView=="Bottom"){var mirrored=(Polyline)source.Clone();mirrored.TransformBy(Matrix3d.Mirroring(new Plane(P(center),D(sideAxis))));return mirrored;}
   var direction=bar.DrawingView=="Left"||bar.DrawingView=="Right"?sideAxis:longAxis;
   var points=Enumerable.Range(0,257).Select(i=>V(source.GetPointAtDist(source.Length*i/256.0))).ToList();
   var min=points.Min(p=>V3.Dot(p-center,direction));var max=points.Max(p=>V3.Dot(p-center,direction));
   if(max-min<1e-6)return EndCircle(P(center),bar);
   var profile=new Bar{Diameter=.01,PlaneNormal=normal,Vertices=new List<Vertex>{new Vertex(center+direction*min,0),new Vertex(center+direction*max,0)}};
   var chord=new Polyline();SetGeometry(chord,profile);chord.ConstantWidth=0;return chord;
  }
  static Polyline EndCircle(Point3d at,Bar bar){
   // Two vertices half a diameter either side along AxisX, each with bulge 1, form a circle
   // exactly one bar diameter across.
   var normal=bar.PlaneNormal.Unit();var side=bar.AxisX.Unit()*bar.Diameter*.5;
   var circle=new Polyline();SetGeometry(circle,new Bar{Diameter=.01,PlaneNormal=normal,Closed=true,Vertices=new List<Vertex>{new Vertex(V(at)-side,1),new Vertex(V(at)+side,1)}});circle.ConstantWidth=0;return circle;
  }
  static Polyline EndFlag(Polyline curve,Bar bar,Settings settings,bool first){
   var point=first?curve.StartPoint:curve.EndPoint;
   // Inward points from the chosen end into the bar.
   var derivative=V(curve.GetFirstDerivative(point));var inward=derivative.Unit()*(first?1:-1);
   var normal=bar.PlaneNormal;var side=V3.Cross(normal.Unit(),inward).Unit();
   double h=settings.TextHeight*.5;
   // Slash draws a diagonal through the end; otherwise a hook goes h sideways, then 0.6h inward,
   // where h is half the text height.
   V3[] points=settings.BarSetup.CurtailmentStyle=="Slash"
     ? new[]{V(point)-side*h-inward*h*.3,V(point)+side*h+inward*h*.3}
     : new[]{V(point),V(point)+side*h,V(point)+side*h+inward*h*.6};
   var flag=new Polyline();SetGeometry(flag,new Bar{Diameter=.01,PlaneNormal=bar.PlaneNormal,Vertices=points.Select(p=>new Vertex(p,0)).ToList()});flag.ConstantWidth=0;return flag;
  }
  static void SingleBarEdges(Transaction tr,Database db,Binding binding,Settings settings){
   var bar=binding.Data;var source=(Polyline)tr.GetObject(binding.EntityId,OpenMode.ForWrite);
   // Passes the source's current visibility through, so a hidden bar gets no extra drawings and
   // its old ones are erased.
   var result=BarEdges(tr,db,source,bar,bar.Id,bar.PresentationHandles,settings,source.Visible);
   // Bar JSON is rewritten only when the list of handles changed.
   if(!result.SequenceEqual(bar.PresentationHandles)){bar.PresentationHandles=result;WriteEntity(tr,source,BarKey,Json.Write(bar));}
  }
 }
}
