/*
 * Validates user beam parameters and span text, then builds a scene holding an annotated
 * elevation, one cross-section per span and per interior support, longitudinal bars, side-face
 * bars and per-span closed links. Build fixes support positions and the list of sections first.
 * Each bar set then records dots in every section that its length crosses, and the enclosure check
 * and AddSideBars read those views. Marks, standards and section layout are applied last, after
 * all clearance checks have passed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObtaVio.Core;
namespace ObtaVio.Geometry{
/// <summary>Builds beam reinforcement detail scenes.</summary>
public static class BeamDetail{
 /// <summary>Returns only plausible user-entered span centre-to-centre lengths.</summary>
 public static double[] SpanLengths(BeamParameters p){
  // Tokens split on comma, semicolon or space, with empty entries dropped, so "6000, 5000" gives
  // two spans; double.Parse with the invariant culture throws on any token that is not a
  // dot-decimal number.
  double[] lengths=(p.Spans??"").Split(new[]{',',';',' '},StringSplitOptions.RemoveEmptyEntries).Select(s=>double.Parse(s,CultureInfo.InvariantCulture)).ToArray();
  // Each span must exceed support width plus twice cover plus 200, e.g. a 300 support with 30
  // cover needs spans above 560.
  if(lengths.Length==0||lengths.Length>12||lengths.Any(s=>!Bar.Finite(s)||s<=p.SupportWidth+2*p.Cover+200))throw new ArgumentException("Enter 1 to 12 support centre spans in mm, separated by commas; each must clear the supports and reinforcement.");
  if(p.Arrangement=="SimplySupported" && lengths.Length!=1)throw new ArgumentException("Simply supported beams require one span. Choose Continuous for multiple spans.");
  // An unknown arrangement with exactly one span passes the simply supported test and is rejected
  // here.
  if(p.Arrangement!="SimplySupported" && p.Arrangement!="Continuous")throw new ArgumentException("Choose a beam arrangement.");
  if(p.Arrangement=="Continuous" && lengths.Length<2)throw new ArgumentException("Continuous beams require at least two spans.");
  return lengths;
 }
 /// <summary>Creates an annotated longitudinal and cross-section layout with longitudinal steel and links.</summary>
 public static StairScene Build(BeamParameters p,IEnumerable<BarSetEdit> changes=null){
  // Scalar checks run before span parsing, so these errors surface first.
  if(p.MemberCount<1||p.MemberCount>10000)throw new ArgumentException("Number of identical members must be between 1 and 10,000.");
  if(p.Cover<=0)throw new ArgumentException("Nominal beam cover must be positive.");
  if(string.IsNullOrWhiteSpace(p.Member))throw new ArgumentException("Enter a beam member name.");
  // Reflection checks every public double property of BeamParameters: each must be finite and
  // non-negative, and non-zero except Cover, which was already tested above.
  foreach(var v in typeof(BeamParameters).GetProperties().Where(q=>q.PropertyType==typeof(double))){double d=(double)v.GetValue(p); if(!Bar.Finite(d)||d<0||(d==0&&v.Name!="Cover"))throw new ArgumentException(v.Name+" must be positive and finite.");}
  if(p.TopCount<1||p.BottomCount<1||p.ExtraCount<1||p.TopCount>100||p.BottomCount>100||p.ExtraCount>100)throw new ArgumentException("Bar quantities must be between 1 and 100.");
  // Keeping the fraction below 0.5 leaves the span bottom bars a positive length, e.g. a 6000 span
  // at 0.25 gives a bar from 1500 to 4500.
  if(p.Curtailment<=0||p.Curtailment>=.5)throw new ArgumentException("Support extension fraction must be greater than 0 and less than 0.5 of each adjacent span.");
  double[] lengths=SpanLengths(p);
  List<BarSetEdit> edits=(changes??Array.Empty<BarSetEdit>()).ToList();
  var scene=new StairScene();
  // Adds a closed rectangle with straight edges (bulge 0) from corner (x,y), size w by h.
  Action<double,double,double,double> box=(x,y,w,h)=>scene.Strokes.Add(new StairStroke{Closed=true,ColorIndex=1,Points=new List<Vertex>{new Vertex(new V3(x,y,0),0),new Vertex(new V3(x+w,y,0),0),new Vertex(new V3(x+w,y+h,0),0),new Vertex(new V3(x,y+h,0),0)}});
  Action<string,V3> note=(text,at)=>scene.Notes.Add(new StairNote{Text=text,Position=at,ColorIndex=3});
  List<double> supports=new List<double>{0};
  // Support centres are cumulative span sums from 0, e.g. spans 6000,5000 give 0, 6000, 11000 and
  // total 11000.
  foreach(double s in lengths)supports.Add(supports.Last()+s);double total=supports.Last();
  // The elevation outline runs half a support width past each end support centre.
  box(-p.SupportWidth/2,0,total+p.SupportWidth,p.Depth);
  string[] labels=(p.GridLabels??"").Split(new[]{',',';'},StringSplitOptions.RemoveEmptyEntries).Select(v=>v.Trim()).ToArray();
  // Default labels are A, B, C… one per support.
  if(labels.Length==0)labels=Enumerable.Range(0,supports.Count).Select(i=>((char)('A'+i)).ToString()).ToArray();
  // Labels are compared case-insensitively, so "a" and "A" count as duplicates.
  if(labels.Length!=supports.Count||labels.Any(string.IsNullOrWhiteSpace)||labels.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=labels.Length)throw new ArgumentException("Enter one unique grid label for every support (number of spans plus one).");
  // Text height scales with the drawing scale, e.g. 1:50 gives 125; dimension and grid rows sit 5
  // and 7 text heights above the beam.
  double textHeight=p.DrawingScale*2.5;
  double dimY=p.Depth+textHeight*5,grid1=dimY+textHeight*2,tick=textHeight*1.1;
  Action<V3,V3> redLine=(a,b)=>scene.Strokes.Add(new StairStroke{Layer="SB-DIMENSIONS",ColorIndex=1,Points=new List<Vertex>{new Vertex(a,0),new Vertex(b,0)}});
  // Draws two short lines meeting at the tip `at` and opening toward `direction`, so +1 points an
  // arrow into the span from its left end.
  Action<V3,double> terminal=(at,direction)=>{redLine(at,at+new V3(direction*textHeight*.55,textHeight*.14,0));redLine(at,at+new V3(direction*textHeight*.55,-textHeight*.14,0));};
  for(int u=0;u<supports.Count;u++){
   double x=supports[u];redLine(new V3(x,-textHeight*3,0),new V3(x,grid1-tick,0));
   // A closed two-vertex stroke with bulge 1 on both vertices forms the grid bubble, and the grid
   // line stops a tick below its centre.
   scene.Strokes.Add(new StairStroke{Layer="SB-DIMENSIONS",ColorIndex=1,Closed=true,Points=new List<Vertex>{new Vertex(new V3(x-tick,grid1,0),1),new Vertex(new V3(x+tick,grid1,0),1)}});
   scene.Notes.Add(new StairNote{Text=labels[u],Position=new V3(x,grid1,0),ColorIndex=3,Centered=true});
  }
  // Span values are written with at most two decimals, e.g. 5999.125 becomes "5999.13".
  for(int u=0;u<lengths.Length;u++){redLine(new V3(supports[u],dimY,0),new V3(supports[u+1],dimY,0));terminal(new V3(supports[u],dimY,0),1);terminal(new V3(supports[u+1],dimY,0),-1);scene.Notes.Add(new StairNote{Text=lengths[u].ToString("0.##",CultureInfo.InvariantCulture),Position=new V3((supports[u]+supports[u+1])/2,dimY+textHeight*.65,0),Centered=true,ColorIndex=3});}
  scene.Notes.Add(new StairNote{Text=$"BEAM {p.Member}  {p.Width}x{p.Depth}Dp  {(p.MemberCount==1?"1No.":p.MemberCount+" identical member(s)")}",Position=new V3(total/2,-textHeight*7,0),ColorIndex=6,HeightFactor=1.6,Centered=true,Underline=true});
  scene.Notes.Add(new StairNote{Text="SCALE 1:"+p.DrawingScale,Position=new V3(total/2,-textHeight*9,0),ColorIndex=3,Centered=true});
  // One cross-section is drawn per span and per continuous support. Section X
  // coordinates identify the spans on which each longitudinal bar appears.
  List<Tuple<double,double,string>> sections=new List<Tuple<double,double,string>>();
  // Item1 is the position along the beam, Item2 the drawing X of the section and Item3 its name;
  // span sections come first, so sections[i] is span i.
  for(int i=0;i<lengths.Length;i++)sections.Add(Tuple.Create((supports[i]+supports[i+1])/2,i*(p.Width+1100),"SPAN "+(i+1)));
  // Interior supports continue the horizontal slots and are numbered from 2, e.g. two 300-wide
  // spans give SPAN 1 at 0, SPAN 2 at 1400 and SUPPORT 2 at 2800.
  for(int i=1;i<supports.Count-1;i++)sections.Add(Tuple.Create(supports[i],sections.Count*(p.Width+1100),"SUPPORT "+(i+1)));
  // Sections sit 2200 below the beam soffit row, and every section dot is offset by this Y.
  double sectionY=-p.Depth-2200;
  foreach(var s in sections){box(s.Item2,sectionY,p.Width,p.Depth);note(s.Item3+" SECTION",new V3(s.Item2,sectionY+p.Depth+350,0));}
  Func<string,BarSetEdit> edit=role=>WizardBars.Edit(edits,role);
  // Bar rows are set inside the link corners; extra bars sit one clear gap
  // (at least 25 mm, bar size or aggregate size plus 5) inside the continuous row.
  void bar(string role,double start,double end,bool top,int count,bool extra){BarSetEdit c=edit(role);if(c.Suppressed)return;double db=WizardBars.Diameter(c,p.MainDiameter);
   // Link size is the largest diameter over every link edit, or the default when there are none;
   // radius and cover below take the largest over unsuppressed link edits.
   double cover=c.Cover??p.Cover;double linkSize=edits.Where(q=>q.Role.StartsWith("Links-")).Select(q=>q.Diameter??p.LinkDiameter).DefaultIfEmpty(p.LinkDiameter).Max();
   double linkRadius=edits.Where(q=>q.Role.StartsWith("Links-")&&!q.Suppressed).Select(q=>q.Radius??p.LinkRadius).DefaultIfEmpty(p.LinkRadius).Max();
   double linkCover=edits.Where(q=>q.Role.StartsWith("Links-")&&!q.Suppressed).Select(q=>q.Cover??p.Cover).DefaultIfEmpty(p.Cover).Max();
   // Shaped links add 5 to link cover under BS 8666:2020 and 10 otherwise, and raise the radius to
   // at least BeamLinks.Radius.
   if(p.LinkShapeCode!="Geometry only"){linkCover+=p.SchedulingStandard=="BS 8666:2020"?5:10;linkRadius=Math.Max(linkRadius,BeamLinks.Radius(linkSize,p.SchedulingStandard));}
   // Level is the bar centre height in the section: measured down from the top face for top bars,
   // up from the soffit otherwise.
   double edge=CageClearance.CornerInset(Math.Max(cover,linkCover),linkSize,linkRadius,db),level=top?p.Depth-edge:edge;
   // Extra bars are set inward from the continuous row by half both diameters plus the clear gap,
   // e.g. continuous and extra bars of 16 with 20 aggregate give a gap of max(25, 16, 25) = 25, so
   // the centre is 41 further in.
   if(extra){double diameter=WizardBars.Diameter(edit(top ? "Top-Continuous" : "Bottom-Continuous"),p.MainDiameter),center=CageClearance.CornerInset(Math.Max(cover,linkCover),linkSize,linkRadius,diameter)+(diameter+db)/2+Math.Max(25,Math.Max(Math.Max(diameter,db),p.AggregateSize+5));level=top?p.Depth-center:center;}
   // The width test requires centre spacing of at least bar size plus gap, e.g. width 300, edge 50
   // and three 16 bars give 100 ≥ 41.
   if(p.Depth<=2*(cover+linkSize+db+Math.Max(25,Math.Max(db,p.AggregateSize+5))))throw new ArgumentException("Beam depth does not clear reinforcement layers.");int qty=c.Quantity??count;double usable=p.Width-2*edge;if(qty<1||qty>100||usable<0||(qty>1&&usable/(qty-1)<db+Math.Max(25,Math.Max(db,p.AggregateSize+5))))throw new ArgumentException(role+": section width does not clear bars and 25 mm gaps.");
   // Continuous longitudinal steel extends to the physical beam ends less cover.
   if(role.EndsWith("Continuous")){start=-p.SupportWidth/2+cover+db/2;end=total+p.SupportWidth/2-cover-db/2;}
   // Length is rounded down to 10 mm from the start end, e.g. 11287 becomes 11280. After the edit
   // is applied through Corners it is re-measured, and both ends are checked against end cover
   // with a 1e-6 tolerance.
   double len=Math.Floor((end-start)/10)*10;var pts=WizardBars.Corners(new[]{new V3(start,level,0),new V3(start+len,level,0)},c);len=(pts[1]-pts[0]).Length;WizardBars.RequireFit(pts[0].X>=-p.SupportWidth/2+cover+db/2-1e-6&&pts[1].X<=total+p.SupportWidth/2-cover-db/2+1e-6,c,role+": bar ends exceed beam end cover.");
   var v=pts.Select(q=>new Vertex(q,0)).ToList();
   var b=new Bar{Member=p.Member,DetailRole=role,Mark="1",Diameter=db,Cover=cover,Quantity=qty,Shape="Straight",Standard="SANS 282:2011",ShapeCode="20",Dimensions=new List<double>{len},Location=top?"TOP":"BOTTOM",Layer=top?"SB-REBAR-TOP":"SB-REBAR-BOTTOM",PositionCode=top?"T":"B",Origin=pts[0],Vertices=v};
   // Anchorage is the smaller distance from an end support's inner face to the bar end, never
   // negative; e.g. support 300, cover 30 and bar 16 give 150+142 = 292.
   if(role.EndsWith("Continuous"))b.DetailingMetrics["ANCHORAGE"]=Math.Max(0,Math.Min(p.SupportWidth/2-pts[0].X,pts[1].X-(total-p.SupportWidth/2)));
   WizardBars.Finish(b,c,pts,0,150);b.Wizard.DistributeBySpacing=false;b.Wizard.QuantityLocked=true;
   b.DetailViews.Add(new RebarDetailView{Name="Elevation",Paths=new List<List<Vertex>>{v},LeaderPoint=pts[0]+new V3(len*.2,0,0),LabelPosition=new V3(start+len*.2,top?p.Depth+textHeight*(extra?2.8:1.3):-textHeight*(extra?4:2),0)});
   // Only sections whose beam position lies within the bar's ends get dots, so a support top bar,
   // with extensions under half of each span, never shows in span sections.
   foreach(var s in sections.Where(q=>q.Item1>=pts[0].X && q.Item1<=pts[1].X)){
    // Dots spread evenly from edge to Width−edge; a single bar sits at mid-width.
    var dots=Enumerable.Range(0,qty).Select(i=>new V3(s.Item2+(qty==1?p.Width/2:edge+i*usable/(qty-1)),sectionY+level,0)).ToList();
    b.DetailViews.Add(new RebarDetailView{Name=s.Item3,Dots=dots,LeaderPoint=dots.Last(),LabelPosition=new V3(s.Item2+p.Width+100,sectionY+level+(top?180:-180)+(extra?(top?-180:180):0),0)});
   }
   scene.Bars.Add(b);}
  // For continuous roles these start and end values are replaced inside bar by the beam-end cover
  // limits.
  bar("Top-Continuous",-p.SupportWidth/2+p.Cover+p.MainDiameter/2,total+p.SupportWidth/2-p.Cover-p.MainDiameter/2,true,p.TopCount,false);
  bar("Bottom-Continuous",-p.SupportWidth/2+p.Cover+p.MainDiameter/2,total+p.SupportWidth/2-p.Cover-p.MainDiameter/2,false,p.BottomCount,false);
  if(lengths.Length>1){
   for(int i=1;i<supports.Count-1;i++){
    // The support top bar runs a Curtailment fraction of each adjacent span about the support,
    // e.g. spans 6000 and 5000 at 0.25 run from 4500 to 7250.
    double s=supports[i]-lengths[i-1]*p.Curtailment,espan=supports[i]+lengths[i]*p.Curtailment;
    bar("Top-Support-"+i,s,espan,true,p.ExtraCount,true);
   }
   // Span bottom extras are indexed from 0, while support top extras are indexed from 1.
   for(int i=0;i<lengths.Length;i++)bar("Bottom-Span-"+i,supports[i]+lengths[i]*p.Curtailment,supports[i+1]-lengths[i]*p.Curtailment,false,p.ExtraCount,true);
  }
  // Side bars are added only after the top and bottom bars, because AddSideBars reads those bars'
  // section dots.
  if(p.Depth>750)AddSideBars(scene,p,edits,sections,sectionY,total,textHeight);
  // Links: one closed link set per span.
  for(int i=0;i<lengths.Length;i++){
   string role="Links-"+i;BarSetEdit c=edit(role);if(c.Suppressed)continue;
   double db=WizardBars.Diameter(c,p.LinkDiameter),cover=c.Cover??p.Cover,rOut=c.Radius??p.LinkRadius;
   // edgeDist places the link centreline; the three points give link width and height before the
   // edit is applied.
   double edgeDist=cover+db/2;var len=WizardBars.Corners(new[]{new V3(0,0,0),new V3(p.Width-2*edgeDist,0,0),new V3(p.Width-2*edgeDist,p.Depth-2*edgeDist,0)},c);
   // An edited link may not be wider or taller than the space inside cover.
   double lenW=len[1].X-len[0].X,bendH=len[2].Y-len[1].Y;if(lenW>p.Width-2*edgeDist+1e-6||bendH>p.Depth-2*edgeDist+1e-6)throw new ArgumentException("Edited link exceeds beam cover.");
   // Links are distributed over the clear span between support faces.
   double s=supports[i]+p.SupportWidth/2,e=supports[i+1]-p.SupportWidth/2;Distribution dist=WizardBars.Distribute(c,e-s,cover,db,p.LinkSpacing);
   V3 at=new V3(sections[i].Item2+edgeDist,sectionY+edgeDist,0);
   var outerNeutral=Shapes.Place(Shapes.Create("RectangularLink",lenW,bendH,0,rOut),at,new V3(1,0,0),new V3(0,1,0));
   Bar b=new Bar{Member=p.Member,DetailRole=role,Mark="1",Diameter=db,Cover=cover,Shape="RectangularLink",Closed=true,Grade="R",PositionCode="LINKS",Location="LINKS",Layer="SB-LINKS",Quantity=dist.Count,Spacing=dist.ActualSpacing,BendRadius=rOut,Dimensions=new List<double>{lenW,bendH,0},Vertices=outerNeutral,Origin=at,Remarks="Geometric closed link; project hook and anchorage detail required"};
   WizardBars.Finish(b,c,len.Select(q=>q+at),rOut,p.LinkSpacing);BeamLinks.Configure(b,p,lenW,bendH);
   // Each link is drawn in its own span section and in any section at either adjacent support; end
   // supports have no sections, and an interior support section receives both adjacent links.
   foreach(var sec in sections.Where(q=>q.Item3=="SPAN "+(i+1) || q.Item1==supports[i] || q.Item1==supports[i+1])){
    V3 offset=new V3(sec.Item2+edgeDist,sectionY+edgeDist,0);
    // Link vertices are moved from the span section origin to this section's origin, keeping
    // bulges.
    var path=b.Vertices.Select(v=>new Vertex(v.Point-at+offset,v.Bulge)).ToList();
    if(b.Closed)path.Add(new Vertex(path[0].Point,0));
    b.DetailViews.Add(new RebarDetailView{Name=sec.Item3+" link",Paths=new List<List<Vertex>>{path},LeaderPoint=offset,LabelPosition=offset+new V3(-200,-350,0)});
   }
   // The spacing range runs from the first to the last link at 0.42 of the depth.
   b.Wizard.RangeStart=new V3(s+dist.FirstOffset ,p.Depth*.42,0);b.Wizard.RangeEnd=new V3(s+dist.FirstOffset +(dist.Count-1)*dist.ActualSpacing,p.Depth*.42,0);
   double mx=s+dist.FirstOffset +(dist.Count-1)*dist.ActualSpacing/2;
   // The elevation link glyph is max(80, 0.16·depth) wide, capped at the link width, with radius
   // 0.35 of that capped at rOut; depth 600 gives width 96 and radius 33.6.
   double iw=Math.Min(lenW,Math.Max(80,p.Depth*.16)),ir=Math.Min(rOut,Math.Min(lenW,Math.Max(80,p.Depth*.16))*.35);
   var inner=Shapes.Place(Shapes.Create("RectangularLink",iw,bendH,0,ir),new V3(mx,edgeDist,0),new V3(1,0,0),new V3(0,1,0));inner.Add(new Vertex(inner[0].Point,0));
   var ior=new List<List<Vertex>>{new List<Vertex>{new Vertex(new V3(s+dist.FirstOffset ,p.Depth*.42,0),0),new Vertex(new V3(s+dist.FirstOffset +(dist.Count-1)*dist.ActualSpacing,p.Depth*.42,0),0)}};
   // Arrow ticks at both ends of the link range, or a short vertical marker
   // when the range has no length.
   var rp0=b.Wizard.RangeStart;var rp1=b.Wizard.RangeEnd;var rpLen=(rp1-rp0).Length;
   // Arrow length is the least of 0.65 text height, 0.18 depth and a quarter of the range, e.g.
   // 81.25 for text 125, depth 600 and range 4000, with a half-spread of 0.35 of that.
   if(rpLen>1e-6){double L=Math.Min(Math.Min(textHeight*.65,p.Depth*.18),rpLen/4),P=L*.35;
    ior.Add(new List<Vertex>{new Vertex(rp0+new V3(L,P,0),0),new Vertex(rp0,0),new Vertex(rp0+new V3(L,-P,0),0)});
    ior.Add(new List<Vertex>{new Vertex(rp1+new V3(-L,P,0),0),new Vertex(rp1,0),new Vertex(rp1+new V3(-L,-P,0),0)});}
   else {ior.Clear();double m=Math.Min(textHeight*.3,p.Depth*.1);ior.Add(new List<Vertex>{new Vertex(rp0-new V3(0,m,0),0),new Vertex(rp0+new V3(0,m,0),0)});}
   b.DetailViews.Add(new RebarDetailView{Name="Elevation links",Paths=new List<List<Vertex>>{inner},RangePaths=ior,
    LeaderPoint=new V3(mx,edgeDist,0),LabelPosition=new V3(mx,-textHeight*3,0)});
   scene.Bars.Add(b);}
  // Limit checks run on actual spacing after distribution, allowing a 1e-6 tolerance.
  if(scene.Bars.Any(b=>b.Location=="LINKS" && b.Spacing>p.LinkSpacingLimit+1e-6))throw new ArgumentException("Beam links exceed the project maximum spacing; use closer links or a checked project limit.");
  // Fewer link bars than spans means a link set was suppressed, which needs an exemption
  // reference.
  if(scene.Bars.Count(b=>b.Location=="LINKS")!=lengths.Length && string.IsNullOrWhiteSpace(p.LinkExemptionReference))throw new ArgumentException("Omitted beam shear links require a designed exemption reference.");
  // Each link section view must enclose every main bar dot shown in the same
  // section with bar/tie clearance.
  foreach(var tie in scene.Bars.Where(b=>b.Location=="LINKS"))foreach(var tieView in tie.DetailViews.Where(v=>v.Name.EndsWith(" link")))foreach(var mainBar in scene.Bars.Where(b=>b.Location!="LINKS"))foreach(var mv in mainBar.DetailViews.Where(v=>v.Name==tieView.Name.Substring(0,tieView.Name.Length-5)))
    if(mv.Dots.Any(dot=>!CageClearance.Encloses(tieView.Paths[0],tie.BendRadius,tie.Diameter,dot,mainBar.Diameter)))throw new ArgumentException($"{tie.DetailRole}: the link does not enclose {mainBar.DetailRole} with bar/tie clearance.");
  // The note is placed 800 below the section row.
  note("Curtailment positions are project inputs. Check anchorage, laps and reinforcement design.",new V3(0,sectionY-800,0));
  // Marks are numbered in bar order unless an edit fixes the mark.
  int mark=1;
  // Marks follow scene.Bars order: continuous top, continuous bottom, support tops, span bottoms,
  // side faces, then links.
  foreach(var b in scene.Bars){ if(edit(b.DetailRole).Mark==null)b.Mark=(mark++).ToString();foreach(var dv in b.DetailViews){dv.ReferencePresentation=true;dv.AnnotationScale=p.DrawingScale;}}
  DetailingGeometry.Capture(scene,"beam",p.Width,p.Depth);
  // A suppressed link set sets SHEAR_EXEMPTION on every bar, not only on the links.
  foreach(var b in scene.Bars){if(b.Detailing.AggregateSize<=0)b.Detailing.AggregateSize=p.AggregateSize;if(b.Location=="LINKS")b.DetailingMetrics["PROJECT_MAX_LINK_SPACING"]=p.LinkSpacingLimit;if(scene.Bars.Count(x=>x.Location=="LINKS")!=lengths.Length)b.DetailingMetrics["SHEAR_EXEMPTION"]=1;}
  WizardBars.ApplyStandard(scene,p.SchedulingStandard,p.BritishSteelNotation,p.BritishSteelSpecification);
  WizardBars.Seal(scene);
  foreach(var b in scene.Bars.Where(b=>b.Location=="LINKS"))b.Wizard.HasEndGrips=false;
  // The caller receives the scene returned by BeamSectionLayout.Apply rather than this scene
  // directly.
  return BeamSectionLayout.Apply(scene,p);
 }
 // Side-face bars are mandatory when beam depth exceeds 750 mm: this project
 // rule adds both faces, evenly distributed at no more than 250 mm, between
 // the top and bottom bar rows and inside the links.
 private static void AddSideBars(StairScene scene,BeamParameters p,List<BarSetEdit> edits,List<Tuple<double,double,string>> sections,double sectionY,double total,double textHeight){
  // Suppressing side bars is refused, since this method is reached only for depth above 750.
  BarSetEdit c=WizardBars.Edit(edits,"Side-Faces");if(c.Suppressed)throw new ArgumentException("Beams deeper than 750 mm require bars on both side faces.");
  double db=WizardBars.Diameter(c,p.SideDiameter),cover=c.Cover??p.Cover;
  double linkSize=edits.Where(q=>q.Role.StartsWith("Links-")&&!q.Suppressed).Select(q=>q.Diameter??p.LinkDiameter).DefaultIfEmpty(p.LinkDiameter).Max();
  double linkCover=edits.Where(q=>q.Role.StartsWith("Links-")&&!q.Suppressed).Select(q=>q.Cover??p.Cover).DefaultIfEmpty(p.Cover).Max();
  // x is the side bar centre inset from each face, e.g. cover 30, link 10 and bar 12 under BS
  // 8666:2020 give 30+10+6+5 = 51.
  double x=Math.Max(cover,linkCover)+linkSize+db/2+(p.LinkShapeCode=="Geometry only"?0:(p.SchedulingStandard=="BS 8666:2020"?5:10));
  // Takes the lowest top dot and the highest bottom dot, extra rows included, relative to the
  // section base, or falls back to the x inset when a row has no dots.
  Func<string,double,double> row=(location,fallback)=>{var v=scene.Bars.Where(b=>b.Location==location).SelectMany(b=>b.DetailViews).SelectMany(q=>q.Dots).Select(q=>q.Y-sectionY).ToList();return v.Count==0?fallback:(location=="TOP"?v.Min():v.Max());};
  double top=row("TOP",p.Depth-x),bottom=row("BOTTOM",x);
  // By default perFace is ceil(span/spacing) − 1, e.g. top 730, bottom 70 and spacing 250 give 2
  // bars per face at s = 220. An edited quantity must be even, and s must satisfy both the limit
  // and the clear gap.
  double dim=c.Spacing??p.SideSpacing;if(!Bar.Finite(dim)||dim<=0||dim>250)throw new ArgumentException("Side-face spacing must be positive and no greater than 250 mm (project detailing rule).");int perFace=c.Quantity.HasValue?c.Quantity.Value/2:Math.Max(1,(int)Math.Ceiling((top-bottom)/dim)-1);if(perFace<1||perFace>100||(c.Quantity!=null&&c.Quantity!=2*perFace))throw new ArgumentException("Side-face quantity must be even, with matching bars on both faces.");double s=(top-bottom)/(perFace+1);if(s>dim+1e-6||s<db+Math.Max(25,Math.Max(db,p.AggregateSize+5))||p.Width-2*x<db+Math.Max(25,Math.Max(db,p.AggregateSize+5)))throw new ArgumentException("Side-face bars cannot meet spacing and clear-gap requirements.");
  // Bar length runs between the two end covers, rounded down to 10 mm.
  double left=-p.SupportWidth/2+cover+db/2,length=Math.Floor((total+p.SupportWidth-2*cover-db)/10)*10;
  var points=WizardBars.Corners(new[]{new V3(left,bottom+s,0),new V3(left+length,bottom+s,0)},c);
  WizardBars.RequireFit(points[0].X>=left-1e-6&&points[1].X<=total+p.SupportWidth/2-cover-db/2+1e-6,c,"Side-face bar ends exceed beam cover.");
  Bar b=new Bar{Member=p.Member,DetailRole="Side-Faces",Diameter=db,Cover=cover,Quantity=2*perFace,Shape="Straight",Standard="SANS 282:2011",ShapeCode="20",Dimensions=new List<double>{(points[1]-points[0]).Length},Location="SIDE",PositionCode="SIDE FACES",Origin=points[0],Vertices=points.Select(q=>new Vertex(q,0)).ToList(),
   Remarks="Both faces; project rule for overall depth > 750 mm. Check reinforcement area and anchorage against the design code."};
  b.DetailingMetrics["SIDE_FACE_SPACING"]=s;WizardBars.Finish(b,c,points,0,0);b.Wizard.QuantityLocked=true;b.Wizard.DistributeBySpacing=false;
  // One elevation path is drawn per level, stepped by s; both faces overlap in elevation.
  var paths=Enumerable.Range(1,perFace).Select(i=>points.Select(pt=>new Vertex(pt+new V3(0,(i-1)*s,0),0)).ToList()).ToList();
  b.DetailViews.Add(new RebarDetailView{Name="Elevation",Paths=paths,LeaderPoint=points[0],LabelPosition=new V3(left+length*.6,p.Depth+textHeight*5,0)});
  // Each crossed section gets a pair of dots per level, at x from each side face.
  foreach(var sec in sections.Where(q=>q.Item1>=points[0].X&&q.Item1<=points[1].X))b.DetailViews.Add(new RebarDetailView{Name=sec.Item3,Dots=Enumerable.Range(1,perFace).SelectMany(i=>new[]{new V3(sec.Item2+x,sectionY+bottom+i*s,0),new V3(sec.Item2+p.Width-x,sectionY+bottom+i*s,0)}).ToList(),LeaderPoint=new V3(sec.Item2+p.Width-x,sectionY+bottom+perFace*s,0),LabelPosition=new V3(sec.Item2+p.Width+200,sectionY+p.Depth/2,0)});
  scene.Bars.Add(b);}
}}
