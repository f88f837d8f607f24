/*
 * Turns a picked sloping line into a stair section and bends flight bars into flat landings.
 * StairPickGeometry reads the soffit slope from a clicked line and walks along level lines to each
 * landing edge. StairLandingBends validates each end's bend mode, builds a three-point hooked end
 * from soffit, cover and radius, and checks edited hooks and clashes with other flights' bar
 * layers. The enums, interface and section choice define what StairFlightPickFlow exchanges with
 * its caller.
 */
using System; using System.Collections.Generic; using System.Linq; using ObtaVio.Core; namespace ObtaVio.Geometry; public sealed class StairPlanStrip{public string Name{ get; set; }public double Bottom{ get; set; }
 /// <summary>
 /// Label shows Top minus Bottom, e.g. Top 1200 and Bottom 0 give "(1200 mm wide)". Uses is true
 /// for Bent both or the mode naming that side. Validate allows only the listed modes, forbids a
 /// bend where that end has a beam id, and needs a positive finite tail and, when set, radius.
 /// Available projects the gap from the join to the outer soffit point onto horizontal, less cover
 /// and half a bar.
 /// </summary>
 public double Top{ get; set; } public double Left{ get; set; } public double Right{ get; set; } public double Going{ get; set; } public string Label=>ToString(); public override string ToString()=>Name+" ("+(Top-Bottom).ToString("0.#")+" mm wide)";public List<StairSourceReference> Sources{ get; set; }=new List<StairSourceReference>(); } public static class StairLandingBends{public static readonly string[]Modes={"Straight","Bent bottom","Bent top","Bent both"};public static bool Uses(ExistingStairFlight flight,bool upper,bool top){string mode=upper?flight.UpperLandingEnd:flight.LowerLandingEnd;return mode=="Bent both" || mode==(top?"Bent top":"Bent bottom");} public static void Validate(ExistingStairFlight flight){foreach(bool upper in new[]{false,true}){string mode=upper?flight.UpperLandingEnd:flight.LowerLandingEnd;if(!Modes.Contains(mode))throw new ArgumentException(flight.Name+": choose a straight or bent flat-landing end in Connections.");if(mode!="Straight" && !string.IsNullOrEmpty(upper?flight.UpperBeamId:flight.LowerBeamId))throw new ArgumentException(flight.Name+": choose either a flat-landing bend or a beam connection at the same end.");}if(!Bar.Finite(flight.LandingBentTail)||flight.LandingBentTail<=0)throw new ArgumentException(flight.Name+": landing bent-end straight tail must be positive.");if(flight.LandingBendRadius.HasValue&&(!Bar.Finite(flight.LandingBendRadius.Value)||flight.LandingBendRadius.Value<=0))throw new ArgumentException(flight.Name+": landing bend radius must be positive.");} public static string Name(ExistingStairFlight flight,bool upper,bool top)=>flight.Name+" / "+(upper?"upper":"lower")+" end / "+(top?"top":"bottom")+" bars"; public static double Available(ExistingStairFlight flight,bool upper,V3 join,V3 horizontal,double cover,double diameter){return V3.Dot(upper?flight.Soffit[3]-join:join-flight.Soffit[0],horizontal)-cover-diameter/2;}
 /// <summary>
 /// Depth runs down to the soffit point for top bars and up to the landing top for bottom bars,
 /// each less cover plus half a bar. A depth shortfall goes through review under role F plus the
 /// flight id, so the default disabled review throws; too little reach always throws. Example:
 /// radius 40 and tail 100 need 140, so 120 available is reported.
 /// </summary>
 public static List<V3> End(ExistingStairFlight flight,bool upper,bool top,V3 join,V3 horizontal,double diameter,double cover,double radius,StairPlacementReview review=null){if(review==null)review=new StairPlacementReview(false);var start=upper?flight.Soffit[3]:flight.Soffit[0];double bottomAvailable=cover+diameter/2,thickness=ExistingStairSection.Thickness(flight,upper),sign=top?-1:1,vertical=top?join.Y-start.Y-bottomAvailable:start.Y+thickness-bottomAvailable-join.Y;double required=radius+flight.LandingBentTail;string bend=Name(flight,upper,top);review.Require(vertical>=required-1e-6,bend+": landing bend needs "+required.ToString("0.#")+" mm of depth from the bar level (radius "+radius.ToString("0.#")+" + straight tail "+flight.LandingBentTail.ToString("0.#")+"); only "+Math.Max(0,vertical).ToString("0.#")+" mm is available after cover. Review the project bend detail; concrete and cover have not been changed.","F"+flight.Id);double reach=Available(flight,upper,join,horizontal,cover,diameter);if(reach<=radius+1e-6)throw new ArgumentException(bend+": only "+Math.Max(0,reach).ToString("0.#")+" mm of landing reach is available; the selected bend radius cannot fit. Check the mapped landing extent.");
 // With Bent both, the top bar stops short by two radii plus the larger of 25 and the diameter,
 // e.g. 2×40+25 = 105 for a 12 bar, so the hooks stay apart. The tail rises for bottom bars and
 // drops for top bars; points are ordered so the hook comes first on the lower end and last on the
 // upper, as CheckTail reads them, requiring a vertical tail at least the set length.
 if(top&&(upper?flight.UpperLandingEnd:flight.LowerLandingEnd)=="Bent both")reach-=2*radius+Math.Max(25,diameter); if(reach<=radius+1e-6)throw new ArgumentException(bend+": the landing is too short to separate the top and bottom bends with the selected radius. Review the connection detail.");var x=join+horizontal*((upper?1:-1)*reach);var end=x+new V3(0,sign*required,0);return upper?new List<V3>{join,x,end}:new List<V3>{end,x,join};} public static void CheckTail(Bar bar,ExistingStairFlight flight,bool upper,bool top){var v=bar.Vertices;var hook=upper?v[v.Count-2].Point:v[0].Point;var end=upper?v.Last().Point:v[1].Point;if((end-hook).Length<flight.LandingBentTail-1e-5||Math.Abs(end.X-hook.X)>1e-5)throw new ArgumentException(Name(flight,upper,top)+": edited landing hook must retain its vertical straight tail of at least "+flight.LandingBentTail.ToString("0.#")+" mm.");} static double Distance(V3 q,V3 a,V3 z){var d=z-a;double t=d.Length<1e-9?0:Math.Max(0,Math.Min(1,V3.Dot(q-a,d)/V3.Dot(d,d)));return (q-a-d*t).Length;}
 /// <summary>
 /// Join is the lower end of the slope; run and sign give its horizontal length and direction, used
 /// to tell landing points from slope points.
 /// </summary>
 public static void CheckMain(ExistingStairFlight flight,Bar bar,Distribution stations,bool hooked,IEnumerable<Tuple<Bar,Distribution,bool>>previous){var join=flight.Soffit[1];double sign=Math.Sign(flight.Soffit[2].X-join.X),run=Math.Abs(flight.Soffit[2].X-join.X);
 // Layers are compared only when this bar or the other is hooked; minimum is the closest gap
 // between any two stations, each at FirstOffset plus index times ActualSpacing.
 foreach(var item in previous.Where(b=>hooked||b.Item3)){double minimum=double.MaxValue;for(int i=0;i<stations.Count;i++)for(int j=0;j<item.Item2.Count;j++)minimum=Math.Min(minimum,Math.Abs(stations.FirstOffset+i*stations.ActualSpacing-item.Item2.FirstOffset-j*item.Item2.ActualSpacing));
  // Required clearance is both half-diameters plus the larger of 25 and the bigger bar, e.g. 12
  // and 16 give 14+25 = 39; stations 15 apart still need sqrt(39²−15²) = 36 of separation in
  // section.
  double required=(bar.Diameter+item.Item1.Diameter)/2+Math.Max(25,Math.Max(bar.Diameter,item.Item1.Diameter));if(minimum>=required)continue;List<V3> hookPoints=ExistingStairSection.Samples(bar.Vertices,2),otherPoints=ExistingStairSection.Samples(item.Item1.Vertices,2);double reach=Math.Sqrt(required*required-minimum*minimum);
  // Only sampled points beyond either end of the slope, that is on the landings, are measured
  // against the other bar's sampled segments.
  foreach(var q in hookPoints.Where(q=>{double along=(q.X-join.X)*sign;return along<0||along>run;}))for(int i=1;i<otherPoints.Count;i++)if(Distance(q,otherPoints[i-1],otherPoints[i])<reach+.01)throw new ArgumentException(flight.Name+": the landing bend clashes with another flight main-bar layer. Review the selected ends, bend dimensions or bar arrangement; shortening a tail is not assumed to preserve anchorage capacity.");}}
} public sealed class StairPickBackException:Exception{} public sealed class StairPickSegment{public V3 Start{ get; set; } public V3 End{ get; set; } public string Handle{ get; set; }public string Signature{ get; set; }public bool Curved{ get; set; }}
 /// <summary>
 /// Run casts its counter values 0 to 2 into these, so the first three must stay in this order.
 /// </summary>
 public enum StairPickStep{PlanStart,PlanEnd,PlanWidth,SectionLine,SectionLowerEnd,SectionUpperEnd,LowerLanding,UpperLanding,LandingSection,LandingSide}
 public enum StairPickDecision{Use,PlanAgain,SectionAgain}
 public interface IStairFlightPickInput{V3 Point(StairPickStep step,IList<V3> plan,StairSectionChoice section);StairSectionChoice Section(IList<V3> plan);StairPickDecision Review(ExistingStairFlight flight,DogLegStairParameters parameters);}
 /// <summary>
 /// A null edge means the walk found no landing line, and Run then asks for that point.
 /// </summary>
 public sealed class StairSectionChoice{public V3 Lower{ get; set; } public V3 Upper{ get; set; } public V3? LowerEdge{ get; set; } public V3? UpperEdge{ get; set; }
  public List<StairSourceReference> Sources{ get; set; }=new List<StairSourceReference>();}
 public static class StairPickGeometry{
  static double Distance(V3 p,StairPickSegment s){var d=s.End-s.Start;if(d.Length<1e-8)return double.PositiveInfinity;double t=Math.Max(0,Math.Min(1,V3.Dot(p-s.Start,d)/V3.Dot(d,d)));return (p-s.Start-d*t).Length;}
  static bool Near(V3 a,V3 b){return (a-b).Length<=2;}
  public static StairSectionChoice ReadSection(IEnumerable<StairPickSegment>selected,IEnumerable<StairPickSegment>nearby,V3 clicked){
   var selection=selected.Where(s=>(s.End-s.Start).Length>1e-6).OrderBy(s=>Distance(clicked,s)).FirstOrDefault();
   // Both the rise and the run of the chosen line must be at least 10.
   if(selection==null||selection.Curved||Math.Abs(selection.End.Y-selection.Start.Y)<10||Math.Abs(selection.End.X-selection.Start.X)<10)throw new ArgumentException("Click the long straight sloping line underneath the steps. The selected edge is flat, vertical, curved or too short.");
   var choice=new StairSectionChoice{Lower=selection.Start.Y<selection.End.Y?selection.Start:selection.End,Upper=selection.Start.Y<selection.End.Y?selection.End:selection.Start};
   Action<StairPickSegment>reference=s=>{if(!string.IsNullOrEmpty(s.Handle)&&!choice.Sources.Any(r=>r.Handle==s.Handle))choice.Sources.Add(new StairSourceReference{Handle=s.Handle,Signature=s.Signature});};reference(selection);
   // Candidates are straight lines level within 0.1 and longer than 1, deduplicated by handle and
   // endpoints so a line in both lists counts once.
   var candidates=nearby.Concat(selected).Where(s=>!s.Curved&&Math.Abs(s.End.Y-s.Start.Y)<=.1&&(s.End-s.Start).Length>1).GroupBy(s=>s.Handle+":"+Json.Write(new[]{s.Start,s.End})).Select(g=>g.First()).ToList();
   Func<V3,int,V3?>walk=(start,sign)=>{var at=start;var used=new HashSet<StairPickSegment>();var chosenSources=new List<StairPickSegment>();
    // A continuation is an unused candidate with one end within 2 of the current point and the
    // other at the start's level, advancing more than 1 in the walk direction.
    for(int hop=0;hop<128;hop++){var continuations=candidates.Where(s=>!used.Contains(s)).Select(s=>new{ Segment=s,End=Near(at,s.Start)?new V3?(s.End):Near(at,s.End)?new V3?(s.Start):null}).Where(x=>x.End!=null&&Math.Abs(x.End.Value.Y-start.Y)<=.1&&sign*(x.End.Value.X-at.X)>1).ToList();
     // A fork gives null, as does a walk that never moved; sources are referenced only when an
     // edge is found.
     if(continuations.Count>1)return null;if(continuations.Count==0)
      {if(chosenSources.Count==0)return null;foreach(var source in chosenSources)reference(source);
       return new V3(at.X,start.Y,0);}
     var continuation=continuations[0];used.Add(continuation.Segment);chosenSources.Add(continuation.Segment);at=continuation.End.Value;}
    return null;};
   // The lower end walks away from the upper one and the upper end walks onward, e.g. with the
   // upper end to the right the lower walk goes left.
   int choiceSign=Math.Sign(choice.Upper.X-choice.Lower.X);choice.LowerEdge=walk(choice.Lower,-choiceSign);choice.UpperEdge=walk(choice.Upper,choiceSign);return choice;
  }
  /// <summary>
  /// The normal is flipped to point upward, e.g. lower (0,0), upper (300,300) and thickness 150
  /// give about (44,256).
  /// </summary>
  public static V3 WaistPoint(V3 lower,V3 upper,double thickness){if(!Bar.Finite(thickness)||thickness<=0)throw new ArgumentException("Enter the stair slab thickness in mm.");var axis=(upper-lower).Unit();var normal=new V3(-axis.Y,axis.X,0);if(normal.Y<0)normal*=-1;return (lower+upper)*.5+normal*thickness;}}
