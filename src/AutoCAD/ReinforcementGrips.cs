/*
 * Lists the drag grips for a piece of reinforcement and turns a grip drag into an edit. The
 * reinforcement can be a free bar, a grouped distribution zone, or a wizard set that is linked to
 * detail views. RebarGripModel.Read takes a snapshot, inside one transaction, of the stored bar,
 * its group, the active view, the label's placement and extents, and any range line. Points picks
 * the grip layout for the case, and Plan applies a drag offset to copies of the bar and group and
 * returns a RebarGripPlan. ReinforcementGripEditing.Apply runs read, plan, write-back, Reconcile
 * and a range-line correction under a document lock, then commits.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.Standards;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObtaVio.AutoCAD {
/// <summary>
/// Plan and Apply branch on these roles, and a role that does not apply to the current case raises
/// ArgumentException.
/// </summary>
public enum RebarGripRole { Move, Callout, Start, End, RangeStart, RangeEnd, Depth, EndDepth, Anchor, BoxCorner }
public sealed class RebarGripPoint { public string Owner { get; set; } public string ViewName { get; set; } public RebarGripRole Role { get; set; } public Point3d Point { get; set; } public string Tooltip { get; set; } public int PathIndex { get; set; } = -1; }
/// <summary>
/// Delta is the drag offset flattened into the bar plane. WizardEdit is set only on the wizard
/// path, and Apply uses it being non-null to pick that path.
/// </summary>
public sealed class RebarGripPlan { public Bar Bar; public BarGroup Group; public V3 LabelPosition, Delta; public BarSetEdit WizardEdit; }

/// <summary>
/// A snapshot of one owner's reinforcement, read once and then used by Points and Plan.
/// </summary>
public sealed class RebarGripModel {
 public string ViewName; public RebarDetailView View; public string Owner; public Bar Bar; public BarGroup Group; public Settings Settings; public V3 LabelPosition, LabelCenter, LabelNormal; public double LabelRotation, TextHeight, TextWidth; public V3? RangeFrom, RangeTo; public WizardDefinition Definition;
 public int PathIndex = -1;
 public WizardGripProjection Projection => WizardGripProjection.Read(Bar, View, PathIndex);
 /// <summary>
 /// Takes the first stored bar whose assembly owner matches and throws if there is none. The view
 /// is the named one, then the remembered selection, then the first detail view, and stays null
 /// when the bar has none.
 /// </summary>
 public static RebarGripModel Read(Transaction tr, Database db, string owner, string viewName = null, int? pathIndex = null) {
  var found = Store.Bars(tr,db).FirstOrDefault(b=>Store.AssemblyOwner(b.Data)==owner);
  if(found==null) throw new ArgumentException("This reinforcement no longer exists.");
  var definition=found.Data.DetailViews.Count>0?WizardSetEditing.Definition(tr,db,found.Data):null;
  WizardGripProjection.Complete(found.Data,()=>definition);
  var group=Store.Groups(tr,db).FirstOrDefault(g=>g.Id==owner);
  string active=viewName??WizardGripSelection.View(db,owner);
  var view=found.Data.DetailViews.FirstOrDefault(v=>v.Name==active)??found.Data.DetailViews.FirstOrDefault();
  // The label is the group's label if there is a group. Otherwise it is the second-to-last handle
  // of the view when the view has at least two handles, and otherwise it is the bar's own label
  // handle.
  var labelId=Store.ByHandle(db,group==null?(view!=null&&view.Handles.Count>=2?view.Handles[view.Handles.Count-2]:found.Data.LabelHandle):group.LabelHandle);
  if(labelId.IsNull||labelId.IsErased) throw new ArgumentException("Synchronize this reinforcement before editing its grips.");
  var label=(Entity)tr.GetObject(labelId,OpenMode.ForRead); var extents=label.GeometricExtents;
  var rangeId=Store.ByHandle(db,group?.RangeHandle); var rangeLine=rangeId.IsNull?null:tr.GetObject(rangeId,OpenMode.ForRead) as Line;
  // LabelCenter is the midpoint of the label's geometric extents. RangeFrom and RangeTo stay null
  // when there is no range line or the range entity is not a Line.
  return new RebarGripModel{PathIndex=pathIndex??WizardGripSelection.Path(db,owner),ViewName=view?.Name,View=view,Owner=owner,Definition=definition,Bar=found.Data.Copy(),Group=group,Settings=Store.Settings(tr,db),LabelPosition=Store.V(Store.AnnotationPosition(label)),LabelCenter=Store.V(extents.MinPoint+(extents.MaxPoint-extents.MinPoint)*.5),LabelNormal=Store.V(Store.AnnotationNormalOf(label)),LabelRotation=Store.AnnotationRotation(label),TextHeight=Store.AnnotationHeight(label),TextWidth=Store.AnnotationTextWidth(label),RangeFrom=rangeLine==null?null:(V3?)Store.V(rangeLine.StartPoint),RangeTo=rangeLine==null?null:(V3?)Store.V(rangeLine.EndPoint)};
 }
 /// <summary>
 /// Uses the same handle choice as Read, so Apply writes to the label the model was measured from.
 /// </summary>
 public ObjectId LabelId(Database db)=>Store.ByHandle(db,Group==null?(View!=null&&View.Handles.Count>=2?View.Handles[View.Handles.Count-2]:Bar.LabelHandle):Group.LabelHandle);
 public IList<RebarGripPoint> Points() {
  var points=new List<RebarGripPoint>();
  // Drops any point within 1e-5 of a grip already added, so the earlier role wins at a shared
  // spot. The order of the add calls therefore sets grip priority.
  Action<RebarGripRole,V3,string> add=(role,p,tip)=>{ if(!points.Any(x=>x.Point.DistanceTo(Store.P(p))<1e-5)) points.Add(new RebarGripPoint{Owner=Owner,ViewName=ViewName,PathIndex=PathIndex,Role=role,Point=Store.P(p),Tooltip=tip}); };
  // For a template-shape group, Move sits at half the prototype length and Depth at its far end.
  // Range grips appear only for a single zone that has no arc point.
  if(Group?.UseTemplateShape==true){add(RebarGripRole.Move,Group.PrototypeStart+Group.Direction*(Group.Length/2),"Move grouped reinforcement");add(RebarGripRole.Depth,Group.PrototypeStart+Group.Direction*Group.Length,"Change the picked bar dimension");if(Group.Zones.Count==1&&!Group.Zones[0].ArcPoint.HasValue){add(RebarGripRole.RangeStart,Group.Start,"Change distribution start");add(RebarGripRole.RangeEnd,Group.End,"Change distribution end");}add(RebarGripRole.Callout,LabelCenter,"Move grouped callout");return points;}
  // End and range grips need both a wizard definition and Bar.Wizard, plus the projection's flags.
  // Move sits at the midpoint of the projected ends, or else at the active view's leader point, or
  // else at the first view's leader point.
  if(Bar.DetailViews.Count>0){var p=Projection;if(Definition!=null&&Bar.Wizard!=null){if(p.Ends){add(RebarGripRole.Start,p.Start,"Extend first bar end; update all linked views");add(RebarGripRole.End,p.End,"Extend last bar end; update all linked views");}if(p.Range){add(RebarGripRole.RangeStart,p.RangeStart,"Extend distribution start and update quantity");add(RebarGripRole.RangeEnd,p.RangeEnd,"Extend distribution end and update quantity");}}add(RebarGripRole.Move,p.Ends?(p.Start+p.End)*.5:(View?.LeaderPoint??Bar.DetailViews[0].LeaderPoint),"Move this linked bar set in all views");add(RebarGripRole.Callout,LabelCenter,"Move this view's attached callout");return points;}
  if(Group==null){using(var poly=new Polyline()){Store.SetGeometry(poly,Bar);
   var mid=Store.V(poly.GetPointAtDist(poly.Length*.5));
   // The anchor is at the stored fraction of the bar length if there is one, and otherwise at the
   // point of the bar closest to the label.
   var anchor=Bar.LabelAnchorFraction.HasValue?poly.GetPointAtDist(poly.Length*Bar.LabelAnchorFraction.Value):poly.GetClosestPointTo(Store.P(LabelPosition),false);
   // When the anchor lands on the midpoint, Move goes to the quarter-length point instead. If it
   // did not, the later Anchor grip would be dropped as a duplicate.
   add(RebarGripRole.Move,anchor.DistanceTo(Store.P(mid))<1e-5?Store.V(poly.GetPointAtDist(poly.Length*.25)):mid,"Move reinforcement, leader and annotation together");
   if(CanExtend(Bar)){add(RebarGripRole.Start,Bar.Vertices.First().Point,"Extend first bar end along its tangent");add(RebarGripRole.End,Bar.Vertices.Last().Point,"Extend last bar end along its tangent");}
   if(Bar.Representation!="Section"&&Settings.Notation=="ReferenceDrawing")add(RebarGripRole.Anchor,Store.V(anchor),"Slide the leader connection along the bar");
  }} else {
   V3 axis=(Group.End-Group.Start).Unit();
   // The first and last bar positions come from the distribution. For example, FirstOffset 50,
   // spacing 200 and count 5 put the first bar at Start+50 and the last at Start+850.
   var dist=Distribution.Compute((Group.End-Group.Start).Length,Group.Template.Cover,Group.Template.Diameter,Group.RequestedSpacing,Group.LockQuantity,Group.LockedQuantity);
   V3 text=TextDirection(),binormal=V3.Cross(LabelNormal,text).Unit();
   var first=Group.Start+axis*dist.FirstOffset;
   var last=first+axis*(dist.ActualSpacing*(dist.Count-1));
   add(RebarGripRole.Move,(first+last)*.5,"Move the complete reinforcement zone and annotation");
   // The callout centre is offset by half the text width along the text direction and a quarter of
   // the text height against the binormal.
   var calloutCenter=LabelPosition+text*(LabelWidth()/2d)-binormal*TextHeight*0.25;
   var generatedRange=axis*(dist.ActualSpacing*(dist.Count-1));
   // Outside ReferenceDrawing notation, and when the pattern is not SectionDots, the range grips
   // centre on the zone midpoint and span the full Start to End length.
   if(Settings.Notation!="ReferenceDrawing"&&Group.Pattern!="SectionDots"){calloutCenter=(Group.Start+Group.End)*.5;generatedRange=Group.End-Group.Start;}
   // The endpoints of an existing range line take precedence over the generated positions.
   add(RebarGripRole.RangeStart,RangeFrom??(calloutCenter-generatedRange*.5),"Extend the first distribution limit; update bar count");
   add(RebarGripRole.RangeEnd,RangeTo??(calloutCenter+generatedRange*.5),"Extend the last distribution limit; update bar count");
   if(Group.Pattern!="SectionDots" && Group.Pattern!="SectionLinks"){
    var probes=ObtaVio.Standards.BarWorkflow.Build(Group);
    // Step uses the first probe bar and the other patterns use the middle one. Stagger rounds an
    // odd index down, so 7 probes give index 3 and then index 2.
    int shortest=Group.Pattern=="Step"?0:probes.Count/2;
    if(Group.Pattern=="Stagger" && shortest%2==1) shortest--;
    // Fan grips the first vertex and the other patterns grip the last vertex.
    add(RebarGripRole.Depth,Group.Pattern=="Fan"?probes[shortest].Vertices.First().Point:probes[shortest].Vertices.Last().Point,"Change the bar length across the zone");
    if(Group.Pattern=="Step") add(RebarGripRole.EndDepth,probes.Last().Vertices.Last().Point,"Change the final stepped bar length");
   }
  }
  add(RebarGripRole.Callout,LabelCenter,"Move the callout; keep its leader or range attached"); return points;
 }
 /// <summary>
 /// Builds the rotation angle inside the label plane and then maps it to world space using the
 /// label normal.
 /// </summary>
 internal V3 TextDirection()=>Store.V(new Vector3d(Math.Cos(LabelRotation),Math.Sin(LabelRotation),0).TransformBy(Matrix3d.PlaneToWorld(Store.D(LabelNormal))));
 private double LabelWidth()=> TextWidth;
 /// <summary>
 /// Only an open bar that is not in a detail view and not a section or one of the listed shapes
 /// qualifies, and it needs at least two vertices. A bulge belongs to the segment that starts at
 /// its vertex, so checking vertex 0 and vertex Count-2 means both end segments are straight.
 /// </summary>
 public static bool CanExtend(Bar bar)=>bar.DetailViews.Count==0&&!bar.Closed&&bar.Representation!="Section"&&bar.Shape!="Link90"&&bar.Shape!="HookedU"&&bar.Shape!="CircularLink"&&bar.Vertices.Count>=2&&Math.Abs(bar.Vertices[0].Bulge)<1e-9&&Math.Abs(bar.Vertices[bar.Vertices.Count-2].Bulge)<1e-9;
 /// <summary>
 /// When sans is true, rounds to the nearest 10 with midpoints going away from zero, so 1234
 /// becomes 1230 and 1235 becomes 1240. Otherwise the value is returned unchanged.
 /// </summary>
 private static double SnapDimension(double value,bool sans)=>sans?Math.Round(value/10,MidpointRounding.AwayFromZero)*10:value;
 public RebarGripPlan Plan(RebarGripRole role,Vector3d offset){
  // Removes the offset's component along the bar plane normal, so only in-plane motion counts.
  V3 d=Store.V(offset); V3 normal=Bar.PlaneNormal.Unit(); d=d-normal*V3.Dot(d,normal);
  // The group is deep-copied through a JSON round trip so edits stay off model.Group. The range
  // branch below still needs the original group to measure the old centre.
  var plan=new RebarGripPlan{Bar=Bar.Copy(),Group=Group==null?null:Json.Read<BarGroup>(Json.Write(Group)),LabelPosition=LabelPosition,Delta=d};
  // Move and Callout only shift the label position here, and Apply moves the entities.
  if(role==RebarGripRole.Move||role==RebarGripRole.Callout){plan.LabelPosition+=d;return plan;}
  if(Definition!=null&&Bar.Wizard!=null){
   var p=Projection; var edit=WizardSetEditing.Current(Definition,Bar.DetailRole); edit.ReviewMemberFit=true;
   if(role==RebarGripRole.Start||role==RebarGripRole.End){
    if(!p.Ends)throw new ArgumentException("This set has no free end grip.");
    // The drag along the end tangent is divided by the view scale to get model length, then
    // rounded to 5 for British bars or 10 otherwise. For example, 47 with scale 1 rounds to 50 on
    // the 10 step.
    bool start=role==RebarGripRole.Start;double moved=V3.Dot(d,start?p.StartTangent:p.EndTangent)/(start?p.StartScale:p.EndScale);
    double step=StandardService.IsBritish(Bar)?5:10;moved=Math.Round(moved/step,MidpointRounding.AwayFromZero)*step;
    ObtaVio.Geometry.WizardBars.ExtendLeg(edit,start,start?p.StartLeg:p.EndLeg,Bar.Wizard.ControlPoints.Count-2,moved);
   }else if(role==RebarGripRole.RangeStart||role==RebarGripRole.RangeEnd){
    if(!p.Range)throw new ArgumentException("This set has no distribution range.");
    // A positive drag toward the range end lengthens the end extension and shortens the start
    // extension, which is why the two signs differ.
    double moved=V3.Dot(d,(p.RangeEnd-p.RangeStart).Unit())/p.RangeScale;if(role==RebarGripRole.RangeStart)edit.RangeStartExtension-=moved;else edit.RangeEndExtension+=moved;
   }else throw new ArgumentException("This grip does not apply to this wizard set.");
   // The returned bar is replaced by the placed preview of the edited wizard set.
   plan.WizardEdit=edit;plan.Bar=WizardSceneStore.PlacedPreview(Definition,Bar,WizardSetEditing.Preview(Definition,edit));
   return plan;
  }
  // Depth adds the drag along the group direction to the length and snaps it. The range grips move
  // the single zone's endpoint by the full delta and copy it into Start or End. Any other role
  // throws.
  if(Group?.UseTemplateShape==true){var g=plan.Group; if(role==RebarGripRole.Depth)g.Length=SnapDimension(g.Length+V3.Dot(d,g.Direction),StandardService.IsSans(g.Template)); else if(role==RebarGripRole.RangeStart){g.Zones[0].Start+=d;g.Start=g.Zones[0].Start;} else if(role==RebarGripRole.RangeEnd){g.Zones[0].End+=d;g.End=g.Zones[0].End;} else throw new ArgumentException("Use SBAREDIT to adjust this group.");BarWorkflow.Build(g);return plan;}
  // The axis is taken from the copy before it is edited, so range grips move only along the
  // current distribution line.
  if(Group!=null){var g=plan.Group; V3 axis=(g.End-g.Start).Unit(),dir=g.Direction.Unit();
   if(role==RebarGripRole.RangeStart)g.Start+=axis*V3.Dot(d,axis);
   else if(role==RebarGripRole.RangeEnd)g.End+=axis*V3.Dot(d,axis);
   else if(role==RebarGripRole.Depth)g.Length=SnapDimension(g.Length+V3.Dot(d,dir),StandardService.IsSans(g.Template));
   else if(role==RebarGripRole.EndDepth)g.EndLength=SnapDimension(g.EndLength+V3.Dot(d,dir),StandardService.IsSans(g.Template));
   else throw new ArgumentException("This grip does not apply to this zone.");
   // Rejects an edit that leaves End at or behind Start when measured along the original axis.
   if(V3.Dot(g.End-g.Start,axis)<=1e-6)throw new ArgumentException("The distribution limits cannot cross.");
   // Builds the zone's bars and runs StandardService configuration on each sans bar.
   foreach(var candidate in BarWorkflow.Build(g).Where(StandardService.IsSans))new StandardService().Configure(candidate);
   // Keeps the label over the centre of the distributed bars. For example, start 0, offset 50,
   // spacing 200 and count 5 give a centre of 450. Moving the start by -200 with count 6 gives
   // -200+50+500=350, so the label shifts by -100.
   if(role==RebarGripRole.RangeStart||role==RebarGripRole.RangeEnd){
    var oldDist=Distribution.Compute((Group.End-Group.Start).Length,Group.Template.Cover,Group.Template.Diameter,Group.RequestedSpacing,Group.LockQuantity,Group.LockedQuantity);
    var newDist=Distribution.Compute((g.End-g.Start).Length,g.Template.Cover,g.Template.Diameter,g.RequestedSpacing,g.LockQuantity,g.LockedQuantity);
    var oldCentre=Group.Start+axis*(oldDist.FirstOffset+oldDist.ActualSpacing*(oldDist.Count-1)*0.5);
    var newCentre=g.Start+axis*(newDist.FirstOffset+newDist.ActualSpacing*(newDist.Count-1)*0.5);
    plan.LabelPosition+=newCentre-oldCentre;
   }
   return plan;
  }
  var bar=plan.Bar;
  // Moves the current anchor by the delta, snaps it to the nearest point on the bar, and stores
  // the result as a fraction of the bar length.
  if(role==RebarGripRole.Anchor){using(var poly=new Polyline()){Store.SetGeometry(poly,bar);var p=bar.LabelAnchorFraction.HasValue?poly.GetPointAtDist(poly.Length*bar.LabelAnchorFraction.Value):poly.GetClosestPointTo(Store.P(LabelPosition),false);var q=poly.GetClosestPointTo(p+Store.D(d),false);bar.LabelAnchorFraction=poly.GetDistAtPoint(q)/poly.Length;}return plan;}
  // From here on only Start and End remain, and only on a bar that still passes CanExtend.
  if((role!=RebarGripRole.Start&&role!=RebarGripRole.End)||!CanExtend(bar))throw new ArgumentException("This bar has no free straight end to extend.");
  bool firstEnd=role==RebarGripRole.Start;int end=firstEnd?0:bar.Vertices.Count-1,adjacent=firstEnd?1:end-1;
  // The tangent points from the adjacent vertex out to the end, so a positive along value
  // lengthens the bar.
  V3 tangent=(bar.Vertices[end].Point-bar.Vertices[adjacent].Point).Unit();double along=V3.Dot(d,tangent);
  // For sans bars the shape code picks which dimension the end drives. That dimension is snapped
  // to 10 and along is recomputed from the snapped value. A code-20 bar dragged at its first end
  // also shifts its origin.
  if(StandardService.IsSans(bar)){int index=firstEnd?0:bar.ShapeCode=="38"||bar.ShapeCode=="39"||bar.ShapeCode=="54"?2:bar.ShapeCode=="52"?3:bar.ShapeCode=="53"||bar.ShapeCode=="55"?4:bar.ShapeCode=="20"?0:1;double dimension=SnapDimension(bar.Dimensions[index]+along,true);along=dimension-bar.Dimensions[index];bar.Dimensions[index]=dimension;if(bar.ShapeCode=="20"&&firstEnd)bar.Origin+=tangent*along;new StandardService().Configure(bar);}
  else{
   // Rejects a drag that would shrink the end segment to zero length or turn it inside out.
   if((bar.Vertices[end].Point-bar.Vertices[adjacent].Point).Length+along<=1e-6)throw new ArgumentException("The end cannot pass its adjacent bend or vertex.");
   // A straight bar keeps its shape and gets a single dimension equal to its new length. Any other
   // shape becomes Custom with an unverified code and no dimensions.
   bar.Vertices[end].Point+=tangent*along;if(bar.Shape=="Straight"){bar.Origin=bar.Vertices.First().Point;bar.Dimensions=new List<double>{Lengths.BarLength(bar)};}
   else {bar.Shape="Custom";bar.ShapeCode="UNVERIFIED";bar.Dimensions.Clear();bar.Remarks="End adjusted with a reinforcement grip; custom geometry.";}
  }
  // Validates the edited bar and computes its length as a last check before the plan is returned.
  bar.Validate();Lengths.BarLength(bar);return plan;
 }
}

public static class ReinforcementGripEditing {
 /// <summary>
 /// Any exception thrown before Commit leaves the transaction uncommitted, so disposing it discards
 /// every change.
 /// </summary>
 public static void Apply(Document doc,string owner,RebarGripRole role,Vector3d offset,string viewName=null,int? pathIndex=null){
  LicenseGate.Require(false);
  using(doc.LockDocument())using(var tr=doc.Database.TransactionManager.StartTransaction()){
   var db=doc.Database;var model=RebarGripModel.Read(tr,db,owner,viewName,pathIndex);var plan=model.Plan(role,offset);
   // found[0] is the bar that Read already located for the same owner.
   var found=Store.Bars(tr,db).Where(b=>Store.AssemblyOwner(b.Data)==owner).ToList();
   if(plan.WizardEdit!=null)WizardSetEditing.Apply(tr,db,found[0],plan.WizardEdit);
   else if(role==RebarGripRole.Move)foreach(ObjectId id in Store.ExpandAssemblySelection(tr,db,new[]{found[0].EntityId}))((Entity)tr.GetObject(id,OpenMode.ForWrite)).TransformBy(Matrix3d.Displacement(Store.D(plan.Delta)));
   else {
    // For every role that is not Move and not on the wizard path, the label goes to the plan's
    // position first.
    Store.SetAnnotationPosition((Entity)tr.GetObject(model.LabelId(db),OpenMode.ForWrite),Store.P(plan.LabelPosition));
    // A callout on a detail view also stores the delta in that view's label position.
    if(model.Bar.DetailViews.Count>0&&role==RebarGripRole.Callout){plan.Bar.DetailViews.First(v=>v.Name==model.ViewName).LabelPosition+=plan.Delta;Store.UpdateBar(tr,db,found[0],plan.Bar,model.Settings,false);}
    // A group callout changes SectionRangeOffset by the part of the delta along the group's up
    // direction and saves the group. Other roles replace the group.
    if(plan.Group!=null) if(role==RebarGripRole.Callout){plan.Group.SectionRangeOffset+=V3.Dot(plan.Delta,SectionReinforcementPreview.Up(plan.Group));Store.SaveGroup(tr,db,plan.Group);}else Store.ReplaceGroup(tr,db,plan.Group,model.Settings);
    else if(role!=RebarGripRole.Callout)Store.UpdateBar(tr,db,found[0],plan.Bar,model.Settings,role!=RebarGripRole.Anchor);
   }
   // Reconcile runs after all writes so that linked entities regenerate before the range check
   // below.
   Store.Reconcile(tr,db);
   // After a distribution drag, the range end that was not dragged should stay where it was. If
   // the regenerated line has moved it by more than 1e-7, the label is shifted by the difference
   // and Reconcile runs again.
   if(model.Group!=null&&!model.Group.UseTemplateShape&&(role==RebarGripRole.RangeStart||role==RebarGripRole.RangeEnd)){
    var current=Store.Groups(tr,db).Single(g=>g.Id==owner);var currentRangeId=Store.ByHandle(db,current.RangeHandle);var range=currentRangeId.IsNull?null:tr.GetObject(currentRangeId,OpenMode.ForRead) as Line;
    var targetEnd=role==RebarGripRole.RangeEnd?model.RangeFrom:model.RangeTo;
    if(targetEnd.HasValue&&range!=null){var actualEnd=Store.V(role==RebarGripRole.RangeEnd?range.StartPoint:range.EndPoint);var shift=targetEnd.Value-actualEnd;
     if(shift.Length>1e-7){var centre=(Entity)tr.GetObject(Store.ByHandle(db,current.LabelHandle),OpenMode.ForWrite);Store.SetAnnotationPosition(centre,Store.AnnotationPosition(centre)+Store.D(shift));Store.Reconcile(tr,db);}}
   }
   tr.Commit();
  }
 }
}
}
