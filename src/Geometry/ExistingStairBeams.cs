/*
 * Builds the reinforcement cages for an existing stair's support beams and checks the stair flight
 * bars against those cages. Build measures each beam and applies the bar-set edits to make its
 * links and top and bottom main bars. On each StairBeamCage it stores the link stations along the
 * beam and the main bar centres with their diameters. Stations, CheckMain and BentEnd read those
 * stored values, so Build must run before them. CoordinatedLinks moves link stations clear of the
 * flight bars that cross the beam. Fit problems are either recorded on a StairPlacementReview, as
 * Require(condition, message, role), or thrown as ArgumentException.
 */
using ObtaVio.Core;
using System.Collections.Generic;
using System.Linq;
using System;
namespace ObtaVio.Geometry {
public static class ExistingStairBeams {
 /// <summary>
 /// Turns points into a polyline with every bulge set to 0, so the segments are straight.
 /// </summary>
 static List<Vertex> Path(params V3[] p) { return p.Select(q=>new Vertex(q,0)).ToList(); }
 /// <summary>
 /// Every view gets the same settings: the label is offset (500,300,0) from the leader tip, and
 /// plan is set only for distribution plans.
 /// </summary>
 static RebarDetailView View(string name,V3 tip,bool plan=false) { return new RebarDetailView{Name=name,LeaderPoint=tip,LabelPosition=tip+new V3(500,300,0),ReferencePresentation=true,OrthogonalLeader=true,ThinLines=true,IsDistributionPlan=plan}; }
 /// <summary>
 /// Minimum clear gap between two bars: the larger diameter, but never less than 25. For example,
 /// 16 and 32 give 32, and 10 and 12 give 25.
 /// </summary>
 static double Gap(double a,double b) { return Math.Max(25d,Math.Max(a,b)); }
 public static List<StairBeamCage> Build(ExistingStairLayout layout,DogLegStairParameters p,IList<BarSetEdit> edits,StairPlacementReview review=null){
  // With no review passed in, a disabled review is used.
  review=review??new StairPlacementReview(false,null,null);
  var cages=new List<StairBeamCage>();
  foreach(var beam in layout.Beams){
   // The measured plan width must match the entered section width to within 2, so the plan and
   // section views describe the same cage.
   var area=ExistingStair.Measure(beam.Plan); if(Math.Abs(area.Width-beam.Width)>2) throw new ArgumentException(beam.Name+": plan width and section width differ. Re-pick the same beam at the same scale.");
   if(beam.Width<=0||beam.Depth<=0||beam.Cover<=0||beam.LinkSpacing<=0) throw new ArgumentException(beam.Name+": enter positive beam sizes, cover and link spacing.");
   var cage=new StairBeamCage{Beam=beam}; var roleBase="B"+beam.Id;
   var linkEdit=WizardBars.Edit(edits,roleBase+"-Links");
   // Link centreline offset from each face is cover plus half the link diameter. The link is
   // configured on that inner rectangle, width-2*side by depth-2*side.
   double d=WizardBars.Diameter(linkEdit,beam.LinkDiameter), cover=linkEdit.Cover??beam.Cover, side=cover+d/2;
   // Extra clearance added to the link cover when the main bars are inset below.
   double mainGap=p.SchedulingStandard=="BS 8666:2020"?5:10;
   cage.LinkDiameter=d;
   var link=new Bar{Member=beam.Name,MemberKind="beam",DetailRole=roleBase+"-Links",Mark="1",Grade=linkEdit.Grade??"R",Diameter=d,Cover=cover,Location="LINKS",PositionCode="LINKS",Layer="SB-LINKS",Origin=beam.SectionOrigin+new V3(side,side,0)};
   BeamLinks.Configure(link,new BeamParameters{SchedulingStandard=p.SchedulingStandard,LinkShapeCode=beam.LinkShapeCode},beam.Width-2*side,beam.Depth-2*side);
   // Leg or extension edits are refused because the section, plan and clearance checks below all
   // assume the measured rectangle.
   if(linkEdit.LegLengths!=null || linkEdit.StartExtension!=0 || linkEdit.EndExtension!=0)
    throw new ArgumentException(beam.Name+": change link sizes in Beam settings so every view follows the measured cage.");
   double linkOffset=cover+d/2;
   // Uniform link spacing along the beam length. It is used as the fallback set of stations and
   // for the range and pitch checks.
   var dist=WizardBars.Distribute(linkEdit,area.Length,cover,d,beam.LinkSpacing);
   review.Require(dist.FirstOffset>=linkOffset-1e-6 && dist.FirstOffset+(dist.Count-1)*dist.ActualSpacing<=area.Length-linkOffset+1e-6,beam.Name+": link range exceeds beam end cover.",roleBase);
   review.Require(dist.Count<=1 || dist.ActualSpacing<=beam.LinkSpacing+1e-6,beam.Name+": edited links exceed the selected maximum pitch.",roleBase);
   // The stations may differ from the uniform ones when flight bars sit where the links would
   // fall.
   cage.Stations=CoordinatedLinks(layout,p,edits,beam,area,linkEdit,cover,d,dist,review);
   var gaps=cage.Stations.Zip(cage.Stations.Skip(1),(a,b)=>b-a).ToList();
   // Quantity and spacing come from the coordinated stations. The spacing is the largest gap, and
   // it is marked as a maximum only when the gaps differ by more than 1e-6.
   link.Quantity=cage.Stations.Count; link.Spacing=gaps.Count==0?0:gaps.Max(); link.SpacingIsMaximum=gaps.Count>1 && gaps.Max()-gaps.Min()>1e-6;
   WizardBars.Finish(link,linkEdit,new[]{link.Origin,link.Origin+new V3(beam.Width-2*side,0,0),link.Origin+new V3(beam.Width-2*side,beam.Depth-2*side,0)},link.BendRadius,beam.LinkSpacing,review.CheckStock);
   link.Wizard.DistributionSpan=cage.Stations.Last()-cage.Stations.First();
   // The remark is added only when coordination moved the stations away from the uniform
   // distribution.
   if(!cage.Stations.SequenceEqual(Enumerable.Range(0,dist.Count).Select(i=>dist.FirstOffset+i*dist.ActualSpacing))) link.Remarks+="; Link stations coordinated around fixed stair edge bars. The shown link pitch is a maximum when marked MAX; section cover is unchanged.";
   var s=View("Section "+beam.Id,link.Vertices[0].Point);
   s.Paths.Add(link.Vertices.Select(v=>new Vertex(v.Point,v.Bulge)).ToList());
   link.DetailViews.Add(s);
   // The plan view draws one line across the inner width at each station. Its leader points at the
   // middle station.
   var plan=View("Plan "+beam.Id,area.At(cage.Stations[cage.Stations.Count/2],side),true); plan.Paths=cage.Stations.Select(z=>Path(area.At(z,side),area.At(z,beam.Width-side))).ToList(); link.DetailViews.Add(plan);
   if(!linkEdit.Suppressed) cage.Bars.Add(link);
   else review.Require(false,beam.Name+": support beam links are omitted in this connection detail.",roleBase);
   foreach(bool top in new[]{true,false}){
    var role=roleBase+(top?"-Top":"-Bottom"); var edit=WizardBars.Edit(edits,role);
    double d2=WizardBars.Diameter(edit,beam.MainDiameter), cover2=edit.Cover??beam.Cover;
    int count=edit.Quantity??(top?beam.TopCount:beam.BottomCount);
    // The corner inset is the distance from the face to the main bar centre. It uses the larger of
    // the main cover and the link cover plus mainGap, and the larger of the configured and
    // standard bend radius.
    double inset=CageClearance.CornerInset(Math.Max(cover2,cover+mainGap),d,Math.Max(link.BendRadius,BeamLinks.Radius(d,p.SchedulingStandard)),d2);
    if(count<1||count>100) throw new ArgumentException(beam.Name+": main bar count must be from 1 to 100.");
    // Width check: with count bars, centre spacing must be at least d2 plus the clear gap. For
    // example, width 300, inset 50, count 3 and d2 16 give 100 ≥ 16+25.
    review.Require(beam.Width>=2*inset && (count==1 || (beam.Width-2*inset)/(count-1)>=d2+Gap(d2,d2)),beam.Name+": main bars do not fit the beam width and clear gaps.",roleBase);
    review.Require(beam.Depth>2*inset+d2+Gap(d2,d2),beam.Name+": main layers do not fit the beam depth.",roleBase);
    // Length is floored to a multiple of 10. For example, length 3000, cover 40 and d2 16 give
    // floor(2904/10)*10 = 2900.
    var length=Math.Floor((area.Length-2*cover2-d2)/10)*10;
    if(length<10)throw new ArgumentException(beam.Name+": beam is too short for end cover.");
    var controls=WizardBars.Corners(new[]{area.At(cover2+d2/2,inset),area.At(cover2+d2/2+length,inset)},edit);
    // End checks project the edited control points onto the beam axis and allow 1e-6 of tolerance.
    review.Require(V3.Dot(controls[0]-area.Start,area.X)>=cover2+d2/2-1e-6 && V3.Dot(controls[1]-area.Start,area.X)<=area.Length-cover2-d2/2+1e-6,beam.Name+": edited main ends exceed the visible beam length.",role);
    double level=beam.SectionOrigin.Y+(top?beam.Depth-inset:inset);
    // Section centres are spread evenly between the two insets. A single bar sits at mid-width.
    var locs=Enumerable.Range(0,count).Select(i=>new V3(beam.SectionOrigin.X+(count==1?beam.Width/2:inset+i*(beam.Width-2*inset)/(count-1)),level,0)).ToList();
    var bar=new Bar{Member=beam.Name,MemberKind="beam",DetailRole=role,Mark="1",Diameter=d2,Cover=cover2,Quantity=count,
      Location=top?"TOP":"BOTTOM",PositionCode=top?"T":"B",Layer=top?"SB-REBAR-TOP":"SB-REBAR-BOTTOM",
      Shape="Straight",Standard="SANS 282:2011",ShapeCode="20",Vertices=controls.Select(q=>new Vertex(q,0)).ToList(),Origin=controls[0],AxisX=area.X,AxisY=area.Y,
      Dimensions=new List<double>{(controls[1]-controls[0]).Length},Remarks="Support beam: quantities cover the mapped visible length. Beam end anchorage, support conditions and reinforcement adequacy require verification."};
    // Quantity is fixed by the count, not derived from spacing.
    WizardBars.Finish(bar,edit,controls,0,0,review.CheckStock); bar.Wizard.QuantityLocked=true; bar.Wizard.DistributeBySpacing=false;
    var sv=View("Section "+beam.Id,locs.Last()); sv.Dots=locs; bar.DetailViews.Add(sv);
    // Each plan line is the control line at the inset, shifted across the beam by that bar's
    // offset from the first bar.
    var spv=View("Plan "+beam.Id,controls[0],true); spv.Paths=Enumerable.Range(0,count).Select(i=>{double b=count==1?beam.Width/2:inset+i*(beam.Width-2*inset)/(count-1),offset=b-inset;
        return controls.Select(q=>new Vertex(q+area.Y*offset,0)).ToList();}).ToList();
    bar.DetailViews.Add(spv);
    foreach(var l in locs){
     // Only bars that are not suppressed are recorded in Longitudinal, so later clearance checks
     // ignore suppressed layers.
     review.Require(CageClearance.Encloses(link.Vertices,link.BendRadius,d,l,d2),beam.Name+": link does not enclose the beam main bars.",role);
     if(!edit.Suppressed) cage.Longitudinal.Add(Tuple.Create(l,d2));
    }
    if(!edit.Suppressed) cage.Bars.Add(bar);
   }
   cages.Add(cage);
  }return cages;
 }
 /// <summary>
 /// Distributes a flight's bars across the flight width, then checks each row against every cage at
 /// the flight's lower or upper beam. The distribution is returned unchanged, and problems are only
 /// reported.
 /// </summary>
 public static Distribution Stations(ExistingStairFlight f,ExistingStair.Area area,BarSetEdit edit,double cover,double d,double spacing,IList<StairBeamCage> cages,StairPlacementReview review=null){
  review=review??new StairPlacementReview(false,null,null);
  var dist=WizardBars.DistributeCover(edit,area.Width,cover,d,spacing);
  foreach(var cage in cages.Where(c=>c.Beam.Id==f.LowerBeamId||c.Beam.Id==f.UpperBeamId)){
   var barea=ExistingStair.Measure(cage.Beam.Plan);
   // The flight width direction must be parallel or antiparallel to the beam axis (|dot| ≥ 0.999),
   // so that a flight offset maps to one beam station.
   if(Math.Abs(V3.Dot(area.Y,barea.X))<0.999)throw new ArgumentException(f.Name+": beam axis must run across the flight width. Check its plan corners.");
   for(int i=0;i<dist.Count;i++){
    // A row's beam station is its plan point projected onto the beam axis from the beam start.
    double station=V3.Dot(area.At(0,dist.FirstOffset+i*dist.ActualSpacing)-barea.Start,barea.X);
    review.Require(station>=cover+d/2-1e-6 && station<=barea.Length-cover-d/2+1e-6,f.Name+": stair bar lies outside support end cover.",edit.Role);
    // The centre distance to each link must be at least half the summed diameters plus the clear
    // gap.
    review.Require(cage.Stations.All(s=>Math.Abs(s-station)>=(d+cage.LinkDiameter)/2+Gap(d,cage.LinkDiameter)-1e-6),f.Name+": main bar clashes with a support link. Review the link pitch or connection; the stair row has not been shifted.",edit.Role);
   }
  }
  return dist;
 }
 /// <summary>
 /// Distance from q to a polyline, taken as the smallest distance to the segments between sampled
 /// points. The projection is clamped to the segment ends, and zero-length segments use their start
 /// point.
 /// </summary>
 static double PointDistance(V3 q,IList<Vertex> path){
  var s=ExistingStairSection.Samples(path,3); double r=double.MaxValue;
  for(int i=1;i<s.Count;i++){ var ab=s[i]-s[i-1]; double u=ab.Length<1e-9?0:Math.Max(0,Math.Min(1,V3.Dot(q-s[i-1],ab)/V3.Dot(ab,ab))); r=Math.Min(r,(q-s[i-1]-ab*u).Length); }
  return r;
 }
 /// <summary>
 /// Throws on the first clash. Nothing is recorded on a review here.
 /// </summary>
 public static void CheckMain(ExistingStairFlight f,Bar bar,IEnumerable<StairBeamCage> cages,IEnumerable<Bar> prior){
  foreach(var cage in cages.Where(c=>c.Beam.Id==f.LowerBeamId||c.Beam.Id==f.UpperBeamId)){
   // The 0.05 tolerance keeps bars placed exactly at the minimum clearance from failing.
   if(cage.Longitudinal.Any(c=>PointDistance(c.Item1,bar.Vertices)<(c.Item2+bar.Diameter)/2+Gap(c.Item2,bar.Diameter)-0.05))
    throw new ArgumentException(f.Name+": the edited stair end clashes with a beam main bar. Review Connections or Beam settings.");
   // Only samples of this bar that fall inside the beam's section rectangle are compared with
   // other flight bars.
   var b=cage.Beam; var main=ExistingStairSection.Samples(bar.Vertices,3).Where(q=>q.X>=b.SectionOrigin.X&&q.X<=b.SectionOrigin.X+b.Width&&q.Y>=b.SectionOrigin.Y&&q.Y<=b.SectionOrigin.Y+b.Depth).ToList();
   // Compares against earlier custom-shaped bars of the same flight and skips the bar itself by
   // Id.
   foreach(var other in prior.Where(v=>v.Id!=bar.Id&&v.DetailRole.StartsWith("F"+f.Id+"-") && v.Shape=="Custom")) if(main.Any(q=>PointDistance(q,other.Vertices)<(bar.Diameter+other.Diameter)/2+Gap(bar.Diameter,other.Diameter)-0.05)) throw new ArgumentException(f.Name+": edited main ends overlap inside the support beam.");
  }
 }
 /// <summary>
 /// Finds a two-point bent end (bend point and elbow) that drops a flight bar into a support beam.
 /// The bar enters from the beam face determined by the slope direction and by whether this is the
 /// upper end.
 /// </summary>
 public static List<V3> BentEnd(ExistingStairLayout layout,ExistingStairFlight f,StairBeamCage cage,bool upper,bool top,V3 slope,V3 normal,double offset,double d,double cover,double radius,IEnumerable<Bar> prior,StairPlacementReview review=null){
  review=review??new StairPlacementReview(false,null,null);
  List<V3> fallback=null;
  // sign is positive when the bar moves along +X into the beam, and then it enters from the beam's
  // left face. corner is the soffit point that the offset slope line runs through.
  var beam=cage.Beam; double sign=Math.Sign(slope.X)*(upper?1:-1); double x=sign>0?beam.SectionOrigin.X:beam.SectionOrigin.X+beam.Width; var corner=f.Soffit[1]; var poly=ExistingStairSection.Polygon(layout,f);
  // Candidate entry offsets are taken in steps of 1 between the cover limits. They are tried
  // nearest first to 72% of the width for top bars and 40% for bottom bars.
  var candidates=Enumerable.Range(0,(int)Math.Max(1,Math.Floor(beam.Width))).Select(i=>Math.Max(cover,beam.Cover)+d/2+i).Where(v=>v<=beam.Width-Math.Max(cover,beam.Cover)-d/2).OrderBy(v=>Math.Abs(v-beam.Width*(top?.72:.4)));
  string reason="No candidate clears the beam bottom";
  foreach(double b in candidates){
   // p is where the vertical line at the candidate offset meets the bar line, which is the soffit
   // line shifted along the normal by offset.
   double sx=x+sign*b; var p=ExistingStairSection.Intersection(new V3(sx,0,0),new V3(0,1,0),corner+normal*offset,slope); var tangent=upper?slope*-1:slope;
   // depth is the fillet's tangent length, radius*tan(angle/2), where angle is between vertical
   // and the bar direction. The elbow sits that far plus the minimum tail below p.
   double angle=Math.Acos(Math.Max(-1,Math.Min(1,V3.Dot(new V3(0,1,0),tangent)))),depth=radius*Math.Tan(angle/2); var elbow=new V3(sx,p.Y-depth-f.MinimumBentTail,0);
   // A straight leg of at least 250, or three radii, gives the fillet room on the sloped side.
   var fin=upper?new List<V3>{p-slope*Math.Max(250,radius*3),p,elbow}:new List<V3>{elbow,p,p+slope*Math.Max(250,radius*3)};
   try{
    var bar=new Bar{Diameter=d,Cover=cover,Vertices=DogLegStair.Fillet(fin,radius)};
    // The fallback is the first candidate whose fillet succeeded. It is kept even if every later
    // check fails.
    fallback=fallback??(upper?new List<V3>{p,elbow}:new List<V3>{elbow,p});
    // Rejected when the elbow breaches the beam bottom cover or the bend point is more than two
    // radii above the beam top.
    if(elbow.Y<beam.SectionOrigin.Y+Math.Max(cover,beam.Cover)+d/2||p.Y>beam.SectionOrigin.Y+beam.Depth+radius*2){reason="Beam depth/cover";continue;}
    // A failed section check throws. The catch below keeps its message as the reason and moves to
    // the next candidate.
    ExistingStairSection.Check(bar,poly,f.Name);
    if(cage.Longitudinal.Any(c=>PointDistance(c.Item1,bar.Vertices)<(c.Item2+d)/2+Gap(c.Item2,d)-0.05)){reason="Beam longitudinal bar clearance";continue;}
    bool blocked=false;
    foreach(var other in prior.Where(o=>o.DetailRole.StartsWith("F"+f.Id)&&o.Shape=="Custom")){
     if(ExistingStairSection.Samples(bar.Vertices,3).Any(q=>PointDistance(q,other.Vertices)<(d+other.Diameter)/2+Gap(d,other.Diameter)-.05)){blocked=true;break;}
    }
    if(blocked){reason="Other flight main bar clearance";continue;}
    return upper?new List<V3>{p,elbow}:new List<V3>{elbow,p};
   }catch(ArgumentException ex){reason=ex.Message;}
  }
  // With the review enabled, an unresolved fit is reported and the first fillet-feasible geometry
  // is returned instead of throwing.
  if(review.Enabled && fallback!=null){
   review.Require(false,f.Name+" "+(upper?"upper":"lower")+" bent beam end placed with unresolved fit/clearance: "+reason,"F"+f.Id);
   return fallback;
  }
  // The message carries the reason from the last rejected candidate.
  throw new ArgumentException(f.Name+" "+(upper?"upper":"lower")+" "+(top?"top":"bottom")+" ("+reason+"): bent end cannot fit the beam while maintaining cover, tail length and bar clearance. Increase the support size or revise the connection geometry; do not shorten the development requirement automatically.");
 }
 /// <summary>
 /// Returns link stations along the beam that clear every flight bar crossing it. It first tries
 /// the uniform stations, then fills the free spans greedily, and otherwise reports and returns the
 /// uniform ones.
 /// </summary>
 static List<double> CoordinatedLinks(ExistingStairLayout layout,DogLegStairParameters p,IList<BarSetEdit> edits,StairSupportBeam beam,ExistingStair.Area area,BarSetEdit linkEdit,double cover,double ld,Distribution original,StairPlacementReview review){
  var fixedRows=Enumerable.Range(0,original.Count).Select(i=>original.FirstOffset+i*original.ActualSpacing).ToList();
  var excluded=new List<Tuple<double,double>>();
  foreach(var f in layout.Flights.Where(f=>f.LowerBeamId==beam.Id||f.UpperBeamId==beam.Id)){
   var fa=ExistingStair.Measure(f.Plan); if(Math.Abs(V3.Dot(fa.Y,area.X))<0.999)throw new ArgumentException(f.Name+": beam axis must run across the flight width. Check its plan corners.");
   // Bottom bars always cross the beam. Top bars count as continuous, or as a support start or end
   // bar only at the end this beam supports.
   var roles=new List<Tuple<string,double,double>>{Tuple.Create("F"+f.Id+"-Bottom",p.MainDiameter,p.MainSpacing)}; if(p.TopArrangement=="Continuous")roles.Add(Tuple.Create("F"+f.Id+"-Top",p.TopDiameter,p.TopSpacing)); else{ if(f.LowerBeamId==beam.Id)roles.Add(Tuple.Create("F"+f.Id+"-SupportStart",p.TopDiameter,p.TopSpacing)); if(f.UpperBeamId==beam.Id)roles.Add(Tuple.Create("F"+f.Id+"-SupportEnd",p.TopDiameter,p.TopSpacing)); }
   // Each flight bar blocks an open interval of half-width obstacle around its station on the beam
   // axis.
   foreach(var role in roles){ var e=WizardBars.Edit(edits,role.Item1); if(e.Suppressed)continue; double d=WizardBars.Diameter(e,role.Item2),cov=e.Cover??p.Cover; var dist=WizardBars.DistributeCover(e,fa.Width,cov,d,role.Item3); double obstacle=(d+ld)/2+Gap(d,ld)+1e-4;
    for(int i=0;i<dist.Count;i++){ double station=V3.Dot(fa.At(0,dist.FirstOffset+i*dist.ActualSpacing)-area.Start,area.X); excluded.Add(Tuple.Create(station-obstacle,station+obstacle)); } }
  }
  // A station on the edge of an interval counts as clear.
  Func<double,bool> clear=z=>excluded.All(e=>z<=e.Item1||z>=e.Item2);
  if(fixedRows.All(clear)) return fixedRows;
  string reason=beam.Name+": beam links cannot clear the stair bars while retaining side cover and the selected maximum link pitch. Review the link pitch or the connection; the flight row has not been shifted.";
  // An explicit quantity or range edit stops automatic coordination.
  if(linkEdit.Quantity.HasValue || linkEdit.RangeStartExtension!=0 || linkEdit.RangeEndExtension!=0){ review.Require(false,reason+" The link quantity/range is explicitly edited; reset that edit to coordinate links automatically.",linkEdit.Role); return fixedRows; }
  double min=cover+ld/2,max=area.Length-min,pitch=linkEdit.Spacing??beam.LinkSpacing;
  // Sweeps the sorted blocked intervals to collect the free spans within [min,max].
  var free=new List<Tuple<double,double>>(); double current=min; foreach(var e in excluded.OrderBy(e=>e.Item1)){ if(e.Item2<=current)continue; if(e.Item1>max)break; if(e.Item1>current)free.Add(Tuple.Create(current,Math.Min(max,e.Item1))); current=Math.Max(current,e.Item2); } if(current<=max)free.Add(Tuple.Create(current,max));
  // The first link goes at the first free start if it lies within half a pitch of min. Each next
  // link takes the farthest free point in [last+gap, last+pitch], so pitch stays a maximum and
  // links keep their clear gap. For example, pitch 200, gap 35, a last link at 40 and free
  // [40,180] give 180. Success needs the last link within half a pitch of max.
  var links=new List<double>(); if(free.Count>0&&free[0].Item1<=min+pitch/2+1e-6){ links.Add(free[0].Item1); var stop=max-pitch/2; double gap=ld+Gap(ld,ld); while(links.Last()<stop-1e-6 && links.Count<10000){ double lo=links.Last()+gap,hi=links.Last()+pitch; double v=free.Where(a=>a.Item1<=hi+1e-7&&a.Item2>=lo-1e-7).Select(a=>Math.Min(a.Item2,hi)).Where(z=>z>=lo-1e-7).DefaultIfEmpty(double.NaN).Max(); if(!Bar.Finite(v))break; links.Add(v); } if(links.Last()>=stop-1e-6 && links.Count<=10000 && links.All(clear)) return links; }
  review.Require(false,reason,linkEdit.Role); return fixedRows;
 }
}
}
