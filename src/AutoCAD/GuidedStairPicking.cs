/*
 * Gathers the geometry of a stair flight from AutoCAD picks, one step at a time: plan points, a
 * section line or two section points, landing edges, and a final review decision. World points are
 * projected into the stair's own plane by Local and mapped back by World, so every stored value is
 * a 2D local coordinate with Z set to 0. On the desktop, a modeless guide window shows the current
 * step and the last error, and a jig previews markers under the cursor. Elsewhere, plain
 * command-line prompts are used. The Back keyword raises StairPickBackException so the caller can
 * step back, and any other non-OK prompt result raises OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using ObtaVio.Geometry;
using ObtaVio.UI;
using Core = ObtaVio.Core;
namespace ObtaVio.AutoCAD;
/// <summary>
/// Owns the guide window, which exists only on the desktop. Show, Pause and Dispose leave it alone
/// once the user has closed it.
/// </summary>
public sealed class GuidedStairPicking:IStairFlightPickInput,IDisposable
{
 readonly Core.StairDefinition definition; readonly StairPickGuide? guide; readonly bool landing; readonly string name;
 public GuidedStairPicking(Core.StairDefinition definition,string name,bool landing=false){this.definition=definition;this.name=name;this.landing=landing;if(Commands.IsDesktop){guide=new StairPickGuide(name,landing);Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(guide);}}
 /// <summary>
 /// Subtracts the stair origin, rejects points more than 0.0001 off the plane along Normal, then
 /// projects onto AxisX and AxisY. For example, with the origin at (0,0,0) and world axes, (3,4,0)
 /// becomes (3,4,0), while (3,4,0.01) throws.
 /// </summary>
 public Core.V3 Local(Point3d point){Core.V3 v=Store.V(point)-definition.Origin;if(Math.Abs(Core.V3.Dot(v,definition.Normal))>.0001)throw new ArgumentException("Pick in the same drawing plane as the stair.");return new(Core.V3.Dot(v,definition.AxisX),Core.V3.Dot(v,definition.AxisY),0);}
 /// <summary>
 /// Inverse of Local for points whose local Z is 0.
 /// </summary>
 Point3d World(Core.V3 point)=>Store.P(definition.Origin+definition.AxisX*point.X+definition.AxisY*point.Y);
 /// <summary>
 /// Makes the guide visible again if it was hidden, which is what Pause and Review do.
 /// </summary>
 void Show(StairPickStep step,string? note=null){if(guide is not null&&!guide.ClosedByUser){guide.SetStep(step,note,landing);if(!guide.IsVisible)guide.Show();}}
 public void Pause(){if(guide is not null&&!guide.ClosedByUser)guide.Hide();}
 /// <summary>
 /// Repeats the prompt until a pick passes validation. Each ArgumentException message is fed back
 /// as the guide note on the next attempt.
 /// </summary>
 public Core.V3 Point(StairPickStep step,IList<Core.V3> plan,StairSectionChoice? section)
 {
  string? error=null;
  while(true)
  {
  Show(step,error);
  string message=StairPickInstructions.Prompt(step,landing);
  // Anchor for the rubber-band line: point 1 for PlanEnd, point 2 for PlanWidth, or the matching
  // end of the section for a landing step.
  Point3d? basis=step==StairPickStep.PlanEnd&&plan.Count>0?World(plan[0]):step==StairPickStep.PlanWidth&&plan.Count>1?World(plan[1]):step==StairPickStep.LowerLanding&&section is not null?World(section.Lower):step==StairPickStep.UpperLanding&&section is not null?World(section.Upper):null;
  Point3d picked;
  if(Commands.IsDesktop)
  {
   var jig=new StairPointJig(this,step,plan,section,basis,message);
   var result=Commands.Doc.Editor.Drag(jig);
   // Checked before the status because the jig also returns Cancel when Back was typed.
   if(jig.BackRequested) throw new StairPickBackException();
   if(result.Status!=PromptStatus.OK) throw new OperationCanceledException();
   picked=jig.Position;
  }
  else
  {
   var options=new PromptPointOptions("\n"+message+" [Back]: ");options.Keywords.Add("Back");
   if(basis.HasValue){options.BasePoint=basis.Value;options.UseBasePoint=true;}
   var result=Commands.Doc.Editor.GetPoint(options);
   if(result.Status==PromptStatus.Keyword)throw new StairPickBackException();
   if(result.Status!=PromptStatus.OK)throw new OperationCanceledException();
   picked=result.Value;
  }
  try
  {
   var local=Local(picked);
   // The second plan point must lie at least 1 drawing unit from the first.
   if(step==StairPickStep.PlanEnd&&plan.Count>0&&(local-plan[0]).Length<1)
    throw new ArgumentException("Pick the other end of the stairs, away from point 1.");
   if(step==StairPickStep.PlanWidth)
    ExistingStair.Measure(new(){Start=plan[0],End=plan[1],WidthPoint=local});
   if(step==StairPickStep.LowerLanding||step==StairPickStep.UpperLanding)
   {
    var expected=step==StairPickStep.LowerLanding?section!.Lower:section!.Upper;
    // Outward is the sign of the section's X run, negated for the lower landing. With Lower.X=0
    // and Upper.X=300, a lower-landing pick needs X ≤ -1 and a Y within 0.1 of Lower.Y.
    var outward=Math.Sign(section.Upper.X-section.Lower.X)*(step==StairPickStep.LowerLanding?-1:1);
    if(Math.Abs(local.Y-expected.Y)>.1||outward*(local.X-expected.X)<1)
     throw new ArgumentException("Click the BOTTOM outside corner of the "+(step==StairPickStep.LowerLanding?"lower":"upper")+" landing, level with the highlighted end of the sloping line.");
    // Records the accepted edge on the shared section object, so the caller sees it.
    if(step==StairPickStep.LowerLanding)section.LowerEdge=local;else section.UpperEdge=local;
   }
   return local;
  }
  catch(ArgumentException ex)
  {
   // The message is written to the command line here and shown in the guide on the next loop pass.
   error=ex.Message;Commands.Doc.Editor.WriteMessage("\n"+error);
  }
  }
 }
 /// <summary>
 /// Accepts only visible entities on layers that are neither off nor frozen, and without either of
 /// the two stored data records that mark generated objects.
 /// </summary>
 static bool Original(Entity entity,Transaction tr)=>entity is not null&&Store.ReadEntity(tr,entity,"OBTAVIO_BAR_V1")is null&&Store.ReadEntity(tr,entity,"OBTAVIO_DERIVED_V1")is null&&entity.Visible&&!((LayerTableRecord)tr.GetObject(entity.LayerId,OpenMode.ForRead)).IsOff&&!((LayerTableRecord)tr.GetObject(entity.LayerId,OpenMode.ForRead)).IsFrozen;
 /// <summary>
 /// A Line gives one segment. A Polyline gives one segment per vertex, plus the closing edge only
 /// when Closed, with bulged edges flagged Curved. Other entity types give none. Local may throw
 /// for off-plane points.
 /// </summary>
 List<StairPickSegment> Segments(Entity entity)
 {
  var result=new List<StairPickSegment>();string signature=ExistingStairWorkflow.SourceSignature(entity);string handle=entity.Handle.ToString();
  if(entity is Line line)result.Add(new(){Start=Local(line.StartPoint),End=Local(line.EndPoint),Handle=handle,Signature=signature});
  else if(entity is Polyline poly)for(int i=0;i<poly.NumberOfVertices-(poly.Closed?0:1);i++)result.Add(new(){Start=Local(poly.GetPoint3dAt(i)),End=Local(poly.GetPoint3dAt((i+1)%poly.NumberOfVertices)),Curved=Math.Abs(poly.GetBulgeAt(i))>1e-9,Handle=handle,Signature=signature});
  return result;
 }
 public StairSectionChoice ReadSection(Transaction tr,Database db,ObjectId selected,Point3d clicked)
 {
  var chosen=(Entity)tr.GetObject(selected,OpenMode.ForRead);if(!Original(chosen,tr))throw new ArgumentException("Select the concrete bottom line, rather than a reinforcement bar or callout.");
  var first=Segments(chosen);var all=new List<StairPickSegment>();
  // Collects straight and polyline segments from every original entity on the chosen entity's
  // layer in the current space. Entities that lie off the stair plane are skipped silently.
  foreach(ObjectId id in (BlockTableRecord)tr.GetObject(db.CurrentSpaceId,OpenMode.ForRead))
   if(!id.IsErased&&tr.GetObject(id,OpenMode.ForRead) is Entity e&&e.LayerId==chosen.LayerId&&Original(e,tr)&&(e is Line||e is Polyline))
    try{all.AddRange(Segments(e));}catch(ArgumentException){}
  // The clicked point, in local coordinates, tells StairPickGeometry which part of the geometry
  // was meant.
  return StairPickGeometry.ReadSection(first,all,Local(clicked));
 }
 public StairSectionChoice Section(IList<Core.V3> plan)
 {
 string? error=null;
 while(true)
 {
  Show(StairPickStep.SectionLine,error);
  var options=new PromptEntityOptions("\n"+StairPickInstructions.Prompt(StairPickStep.SectionLine,false)+" [Back/TwoPoints]: ");
 options.Keywords.Add("Back");options.Keywords.Add("TwoPoints");
 options.SetRejectMessage("\nClick a line or stair outline in the SECTION.");
 options.AddAllowedClass(typeof(Line),true);options.AddAllowedClass(typeof(Polyline),true);
 var result=Commands.Doc.Editor.GetEntity(options);
 if(result.Status==PromptStatus.Keyword)
 {
  if(result.StringResult=="Back")throw new StairPickBackException();
  Core.V3? known=null;
  // Back on the second point clears the first and asks for it again. Back on the first point
  // returns to the entity prompt. Point handles its own validation errors, so an ArgumentException
  // here comes from ReadSection and is shown on the next loop.
  while(true)
   try
   {
    known??=Point(StairPickStep.SectionLowerEnd,plan,null);
    var second=Point(StairPickStep.SectionUpperEnd,plan,null);
    return StairPickGeometry.ReadSection([new(){Start=known.Value,End=second}],[],(known.Value+second)*.5);
   }
   catch(StairPickBackException)
   {
    if(known is null)break;
    known=null;
   }
   catch(ArgumentException ex){error=ex.Message;break;}
  continue;
 }
 if(result.Status!=PromptStatus.OK)throw new OperationCanceledException();
 try
 {
  // Read-only access, and the transaction is disposed when this block ends.
  using var tr=Commands.Doc.Database.TransactionManager.StartOpenCloseTransaction();
  var section=ReadSection(tr,Commands.Doc.Database,result.ObjectId,result.PickedPoint);
  // The note depends on whether ReadSection already found both flat landing edges.
  Show(StairPickStep.SectionLine,section.LowerEdge.HasValue&&section.UpperEdge.HasValue?"Both flat landing edges found. Next: check the preview.":"Sloping line found. The next picture shows any landing edge still needed.");
  return section;
 }
 catch(ArgumentException ex){error=ex.Message;Commands.Doc.Editor.WriteMessage("\n"+error);}
 }
 }
 public StairPickDecision Review(Core.ExistingStairFlight flight,Core.DogLegStairParameters parameters)
 {
  // Searches the current space for an original closed, four-vertex, all-straight polyline that
  // outlines the plan boundary.
  var refs=new List<Core.StairSourceReference>();var boundary=ExistingStair.Boundary(flight.Plan);
  using(var tr=Commands.Doc.Database.TransactionManager.StartOpenCloseTransaction())
   foreach(ObjectId id in (BlockTableRecord)tr.GetObject(Commands.Doc.Database.CurrentSpaceId,OpenMode.ForRead))
   if(!id.IsErased&&tr.GetObject(id,OpenMode.ForRead)is Polyline poly&&Original(poly,tr)&&poly.Closed&&poly.NumberOfVertices==4&&!Enumerable.Range(0,4).Any(i=>Math.Abs(poly.GetBulgeAt(i))>1e-9))
    try
    {
     var points=Enumerable.Range(0,4).Select(i=>Local(poly.GetPoint3dAt(i))).ToList();
     // Matches when every boundary corner has a polyline vertex within 2 units.
     if(boundary.All(p=>points.Any(q=>(q-p).Length<2)))refs.Add(new(){Handle=poly.Handle.ToString(),Signature=ExistingStairWorkflow.SourceSignature(poly)});
    }
    catch(ArgumentException){}
  // The outline is added as a source only when exactly one candidate matched and its handle is not
  // already listed.
  if(refs.Count==1&&!flight.Sources.Any(r=>r.Handle==refs[0].Handle))flight.Sources.Add(refs[0]);
  if(!Commands.IsDesktop)
  {
   // The scene is built and checked before asking, so an invalid flight fails here instead of
   // being accepted.
   ExistingStairInputs.ValidateScene(ExistingStair.Build(new(){Flights=[flight]},parameters),parameters.SchedulingStandard,false);
   string choice=Commands.Keyword("Use this flight?","Yes Plan Section","Yes");
   return choice=="Plan"?StairPickDecision.PlanAgain:choice=="Section"?StairPickDecision.SectionAgain:StairPickDecision.Use;
  }
  // The guide is hidden so the modal review dialog has focus. A false or null dialog result
  // cancels the whole pick.
  if(guide is not null&&!guide.ClosedByUser)guide.Hide();
  var dialog=new StairPickReviewDialog(flight,parameters,definition.ExistingLayout);
  if(!Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dialog).GetValueOrDefault())throw new OperationCanceledException();
  return dialog.Decision;
 }
 public Core.StairPlanArea LandingPlan()
 {
  // The integer value of step is used as the index into points, so a revisited step overwrites its
  // own point.
  var points=new List<Core.V3>();var step=StairPickStep.PlanStart;
  while(step<=StairPickStep.PlanWidth)
   try{var point=Point(step,points,null);if((int)step<points.Count)points[(int)step]=point;else points.Add(point);step++;}
   catch(StairPickBackException)
   {if(step==StairPickStep.PlanStart)throw new OperationCanceledException();step--;while(points.Count>(int)step)points.RemoveAt(points.Count-1);}
  return new(){Start=points[0],End=points[1],WidthPoint=points[2]};
 }
 public List<Core.V3> LandingSection(List<Core.StairSourceReference> sources)
 {
  // Ignores the note argument, so any earlier error is cleared from the guide.
  Show(StairPickStep.LandingSection);var options=new PromptEntityOptions("\n"+StairPickInstructions.Prompt(StairPickStep.LandingSection,false)+" [Back]: ");
  options.Keywords.Add("Back");options.SetRejectMessage("\nSelect a straight bottom edge of the flat landing.");
  options.AddAllowedClass(typeof(Line),true);options.AddAllowedClass(typeof(Polyline),true);
  var result=Commands.Doc.Editor.GetEntity(options);
  if(result.Status==PromptStatus.Keyword)throw new StairPickBackException();
  if(result.Status!=PromptStatus.OK)throw new OperationCanceledException();
  using var tr=Commands.Doc.Database.TransactionManager.StartOpenCloseTransaction();var chosen=(Entity)tr.GetObject(result.ObjectId,OpenMode.ForRead);
  // Picks the segment nearest the click by clamped projection. For the segment (0,0)-(10,0) and a
  // click at (4,3), t=0.4 and the distance is 3.
  var edge=Segments(chosen).OrderBy(s=>{var delta=s.End-s.Start;double t=Math.Max(0,Math.Min(1,Core.V3.Dot(Local(result.PickedPoint)-s.Start,delta)/Core.V3.Dot(delta,delta)));return(Local(result.PickedPoint)-s.Start-delta*t).Length;}).First();
  if(edge.Curved)throw new ArgumentException("Select a straight landing edge.");
  // Records the edge as a source, then returns its endpoints with the one nearer the click first.
  sources.Add(new(){Handle=edge.Handle,Signature=edge.Signature});var picked=Local(result.PickedPoint);return (picked-edge.Start).Length<=(picked-edge.End).Length?[edge.Start,edge.End]:[edge.End,edge.Start];
 }
 public void Dispose(){if(guide is not null&&!guide.ClosedByUser)guide.Close();}
 /// <summary>
 /// Drag jig that previews the current step in color 4 while the cursor moves.
 /// </summary>
 sealed class StairPointJig:DrawJig
 {
  readonly GuidedStairPicking input;readonly StairPickStep step;readonly IList<Core.V3> plan;readonly StairSectionChoice? section;readonly Point3d? basis;readonly string prompt;readonly double height;bool hasPoint;
  public Point3d Position{get;private set;}public bool BackRequested{get;private set;}
  /// <summary>
  /// Marker text height is the annotation scale times the paper text height, so labels read at plot
  /// size.
  /// </summary>
  public StairPointJig(GuidedStairPicking input,StairPickStep step,IList<Core.V3> plan,StairSectionChoice? section,Point3d? basis,string prompt){this.input=input;this.step=step;this.plan=plan;this.section=section;this.basis=basis;this.prompt=prompt;var settings=Commands.DrawingSettings();height=settings.AnnotationScale*settings.PaperTextHeight;}
  protected override SamplerStatus Sampler(JigPrompts prompts)
  {var options=new JigPromptPointOptions("\n"+prompt+" [Back]: "){UserInputControls=UserInputControls.Accept3dCoordinates};options.Keywords.Add("Back");if(basis.HasValue){options.BasePoint=basis.Value;options.UseBasePoint=true;}
   var result=prompts.AcquirePoint(options);if(result.Status==PromptStatus.Keyword){BackRequested=true;return SamplerStatus.Cancel;}if(result.Status!=PromptStatus.OK)return SamplerStatus.Cancel;
   // Movements under 1e-6 report NoChange, which skips a redraw.
   if(hasPoint&&result.Value.DistanceTo(Position)<1e-6)return SamplerStatus.NoChange;
   Position=result.Value;hasPoint=true;return SamplerStatus.OK;}
  void Marker(WorldDraw draw,Core.V3 at,string text,double h)
  {var point=input.World(at);draw.Geometry.Circle(point,h*.2,Store.D(input.definition.Normal));using var label=new DBText{Position=point+Store.D(input.definition.AxisY*h*.5),Height=h,TextString=text,Normal=Store.D(input.definition.Normal),Rotation=Store.ReadableRotation(input.definition.AxisX,input.definition.Normal)};draw.Geometry.Draw(label);}
  protected override bool WorldDraw(WorldDraw draw)
  {double h=height;draw.SubEntityTraits.Color=4;Core.V3 preview;
   // While the cursor is off the stair plane, the preview is left empty rather than failing the
   // drag.
   try{preview=hasPoint?input.Local(Position):new();}catch(ArgumentException){return true;}
   var points=plan.ToList();
   // The cursor replaces the point for the current plan step, with earlier points kept.
   if(StairPickInstructions.Plan(step)&&hasPoint)
    points=step==StairPickStep.PlanStart?new(){preview}:step==StairPickStep.PlanEnd?points.Take(1).Concat([preview]).ToList():step==StairPickStep.PlanWidth?points.Take(2).Concat([preview]).ToList():points;
   if(StairPickInstructions.Plan(step))
   {
    for(int i=0;i<points.Count;i++)Marker(draw,points[i],(i+1).ToString(),h);
    if(points.Count>=2)draw.Geometry.WorldLine(input.World(points[0]),input.World(points[1]));
    // Once three points exist, the boundary rectangle is drawn. Invalid widths under the cursor
    // simply draw no rectangle.
    if(points.Count==3)try{var b=ExistingStair.Boundary(new(){Start=points[0],End=points[1],WidthPoint=points[2]});for(int i=0;i<4;i++)draw.Geometry.WorldLine(input.World(b[i]),input.World(b[(i+1)%4]));}catch(ArgumentException){}
   }
   else if(section is not null)
   {
    draw.Geometry.WorldLine(input.World(section.Lower),input.World(section.Upper));Marker(draw,section.Lower,"LOWER",h);Marker(draw,section.Upper,"UPPER",h);
    // Draws a rubber line from the landing's section end to the cursor.
    if(hasPoint){var outside=step==StairPickStep.LowerLanding?section.Lower:section.Upper;draw.Geometry.WorldLine(input.World(outside),Position);Marker(draw,preview,"OUTSIDE EDGE",h);}
   }
   return true;
  }
 }
}
