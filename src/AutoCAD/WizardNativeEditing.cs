/*
 * Turns native grip edits of linked detail-view polylines into wizard bar-set edits. Synchronize
 * compares each linked polyline of every wizard bar with its stored path and accepts only straight
 * end moves along the bar tangent or distribution direction, rounded to catalogue steps. Amounts
 * are merged per bar in a Change, applied to a BarSetEdit and checked with Preview. Each collected
 * bar is then written back to its stored state, and only error-free changes are applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.Standards;

namespace ObtaVio.AutoCAD
{
 public static class WizardNativeEditing
 {
  private static bool Same(V3 a, V3 b)=>(a-b).Length<.00001;
  private static List<Vertex> Points(Polyline poly)=>Enumerable.Range(0,poly.NumberOfVertices).Select(i=>new Vertex(Store.V(poly.GetPoint3dAt(i)),poly.GetBulgeAt(i))).ToList();
  private static bool Equal(IList<Vertex> a,IList<Vertex> b)=>a.Count==b.Count&&a.Zip(b,(x,y)=>Same(x.Point,y.Point)&&Math.Abs(x.Bulge-y.Bulge)<.00000001).All(v=>v);
  /// <summary>
  /// True when counts and bulges match and every pairwise vertex distance is kept, so translations,
  /// rotations and mirror images all count as rigid moves.
  /// </summary>
  private static bool Rigid(IList<Vertex> before,IList<Vertex> after)
  {
   if(before.Count!=after.Count)return false;
   for(int a=0;a<before.Count;a++){
    if(Math.Abs(before[a].Bulge-after[a].Bulge)>.00000001)return false;
    for(int b=a+1;b<before.Count;b++)if(Math.Abs((before[b].Point-before[a].Point).Length-(after[b].Point-after[a].Point).Length)>.00001)return false;}
   return true;
  }
  /// <summary>
  /// Rejects a move whose sideways part exceeds 0.0001, then divides the along-direction part by
  /// scale and rounds to steps of 5 (British) or 10. Example: along 0.047 with scale 0.001 gives
  /// 47, rounded to 50 or 45.
  /// </summary>
  private static bool Amount(V3 delta,V3 direction,double scale,Bar b,out double amount)
  {
   amount=0;if(scale<1e-8)return false;
   double along=V3.Dot(delta,direction);
   if((delta-direction*along).Length>.0001)return false;
   double catalogue=StandardService.IsBritish(b)?5:10;
   amount=Math.Round(along/scale/catalogue,MidpointRounding.AwayFromZero)*catalogue;
   return true;
  }
  private sealed class Change
  {
   public Binding Binding;public Bar Original;public BarSetEdit Edit;public string Error;
   public readonly Dictionary<string,double> Amounts=new Dictionary<string,double>();
  }
  /// <summary>
  /// The same key can come from several views; a matching amount is kept, while a different one
  /// sets the change's error.
  /// </summary>
  private static void Record(Change change,string key,double amount)
  {
   if(change.Amounts.TryGetValue(key,out double old)&&Math.Abs(old-amount)>.00001)change.Error="Different linked views received conflicting end edits. Edit one view at a time.";
   else change.Amounts[key]=amount;
  }
  public static int Synchronize(Transaction tr,Database db)
  {
   var changes=new List<Change>();
   foreach(var binding in Store.Bars(tr,db).Where(b=>b.Data.Wizard!=null&&b.Data.DetailViews.Count>0)){
    var poly=(Polyline)tr.GetObject(binding.EntityId,OpenMode.ForRead);
    Bar raw=Json.Read<Bar>(Store.ReadEntity(tr,poly,"OBTAVIO_BAR_V1"));
    var current=Points(poly);
    // A main bar moved as a whole is skipped; an unchanged or reshaped one is still checked.
    if(!Equal(raw.Vertices,current)&&Rigid(raw.Vertices,current))continue;
    WizardDefinition definition=null;
    WizardGripProjection.Complete(raw,()=>definition??=WizardSetEditing.Definition(tr,db,raw));
    Change change=null;
    foreach(var view in raw.DetailViews){
     var stored=view.Paths.Concat(view.RangePaths).Select(p=>p.ToList()).ToList();
     for(int i=0;i<stored.Count;i++){
      bool range=i>=view.Paths.Count;
      var projection=WizardGripProjection.Read(raw,view,range?-1:i);
      // Handles list paths, then dots, then range paths: with 2 paths and 3 dots, range path i=2
      // uses handle 5.
      int handleIndex=range?view.Paths.Count+view.Dots.Count+i-view.Paths.Count:i;
      if(handleIndex>=view.Handles.Count||!(Store.ByHandle(db,view.Handles[handleIndex]) is var id)||id.IsNull||id.IsErased||tr.GetObject(id,OpenMode.ForRead) is not Polyline linked||!linked.Visible)continue;
      var before=stored[i];var after=Points(linked);if(Equal(before,after)||Rigid(before,after))continue;
      if(change==null){
       // Without a definition no edit can be built, so the rest of this view's paths are left
       // unchecked.
       definition=WizardSetEditing.Definition(tr,db,raw);if(definition==null)break;
       change=new Change{Binding=binding,Original=raw,Edit=WizardSetEditing.Current(definition,raw.DetailRole)};change.Edit.ReviewMemberFit=true;
      }
      // Only the first range path accepts distribution edits, and only open polylines with
      // unchanged bulges and interior vertices qualify, meaning just the two end points moved.
      if(!(range?projection.Range&&i==view.Paths.Count:projection.Ends)||linked.Closed||before.Count!=after.Count||before.Count<2||before.Zip(after,(a,b)=>Math.Abs(a.Bulge-b.Bulge)<1e-8).Any(ok=>!ok)||Enumerable.Range(1,before.Count-2).Any(j=>!Same(before[j].Point,after[j].Point))) {
       change.Error="Use SBAREDIT to change bends or link geometry; native end edits require the existing straight terminal legs.";continue;
      }
      V3 dStart=after.First().Point-before.First().Point,dEnd=after.Last().Point-before.Last().Point;
      V3 direction=range?(projection.RangeStart-projection.RangeEnd).Unit():projection.StartTangent;
      V3 reverse=range?(projection.RangeEnd-projection.RangeStart).Unit():projection.EndTangent;
      if(!Amount(dStart,direction,range?projection.RangeScale:projection.StartScale,raw,out double a1)||!Amount(dEnd,reverse,range?projection.RangeScale:projection.EndScale,raw,out double a2)){change.Error="End edits must follow the bar tangent or distribution direction. Use SBAREDIT to change the shape.";continue;}
      // Unmoved ends are not recorded, so a zero from one view cannot clash with another view's
      // real extension.
      if(dStart.Length>.0000001)Record(change,range?"RangeStart":"Start:"+projection.StartLeg,a1);
      if(dEnd.Length>.0000001)Record(change,range?"RangeEnd":"End:"+projection.EndLeg,a2);
     }
    }
    if(change!=null){
     foreach(var amount in change.Amounts){if(amount.Key.StartsWith("Start:"))WizardBars.ExtendLeg(change.Edit,true,int.Parse(amount.Key.Substring(6)),raw.Wizard.ControlPoints.Count-2,amount.Value);
      else if(amount.Key.StartsWith("End:"))WizardBars.ExtendLeg(change.Edit,false,int.Parse(amount.Key.Substring(4)),raw.Wizard.ControlPoints.Count-2,amount.Value);
      else if(amount.Key=="RangeStart")change.Edit.RangeStartExtension+=amount.Value;else if(amount.Key=="RangeEnd")change.Edit.RangeEndExtension+=amount.Value;}
     if(change.Error==null)try{WizardSetEditing.Preview(definition,change.Edit);}catch(ArgumentException x){change.Error=x.Message;}
     changes.Add(change);
    }
   }
   // Every collected bar, including rejected ones, gets its stored geometry and data written back
   // before any edit is applied.
   foreach(var change in changes){Polyline tool=(Polyline)tr.GetObject(change.Binding.EntityId,OpenMode.ForWrite);Store.SetGeometry(tool,change.Original);Store.WriteEntity(tr,tool,"OBTAVIO_BAR_V1",Json.Write(change.Original));}
   int applied=0;
   // Bindings are queried again after those writes; Single throws unless exactly one bar has the
   // Id.
   foreach(var change in changes){if(change.Error!=null)Commands.Doc?.Editor.WriteMessage("\nOBTAVIO: end edit not applied: "+change.Error);else{var fresh=Store.Bars(tr,db).Single(b=>b.Data.Id==change.Original.Id);WizardSetEditing.Apply(tr,db,fresh,change.Edit);applied++;}}
   return applied;
  }
 }
}
