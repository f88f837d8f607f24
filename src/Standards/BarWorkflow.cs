/*
 * Builds bars placed by picked points. PlacedBar sizes a copy of a template along one measured
 * dimension, turns its main leg along a pick direction and shifts it so its outer surface sits at
 * the start point plus cover. MainAxis finds which local axis that dimension stretches, and
 * OutsideMinimum measures the bar's lowest surface along a direction. Build spreads such bars over
 * straight or fan zones, applies the step, stagger and reverse patterns, and gives bars with equal
 * FabricationKey one mark.
 */
using ObtaVio.Core;
using ObtaVio.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ObtaVio.Standards { public static class BarWorkflow {
 /// <summary>
 /// Shapes "U" and "BS21" are measured along Dimensions[1]; every other shape defaults to
 /// Dimensions[0].
 /// </summary>
 public static int DefaultMainDimension(Bar b)=>b.Shape=="U"||b.Shape=="BS21"?1:0;

 /// <summary>
 /// Configures a copy in a fixed frame, then a second copy with the dimension 100 longer; the axis
 /// whose extent grows more is the leg that dimension measures, ties going to X. Growth under 50 on
 /// both axes means no straight leg and is rejected.
 /// </summary>
 public static V3 MainAxis(Bar b,int dimension)
  { var probe=b.Copy();probe.Origin=new V3();probe.AxisX=new V3(1,0,0);probe.AxisY=new V3(0,1,0);probe.PlaneNormal=new V3(0,0,1);new StandardService().Configure(probe);
    var original=probe.Dimensions[dimension];
    var wider=probe.Copy();wider.Dimensions[dimension]=original+100;new StandardService().Configure(wider);
    double width=Math.Abs(wider.Vertices.Max(v=>v.Point.X)-wider.Vertices.Min(v=>v.Point.X)-(probe.Vertices.Max(v=>v.Point.X)-probe.Vertices.Min(v=>v.Point.X)));
    double height=Math.Abs(wider.Vertices.Max(v=>v.Point.Y)-wider.Vertices.Min(v=>v.Point.Y)-(probe.Vertices.Max(v=>v.Point.Y)-probe.Vertices.Min(v=>v.Point.Y)));
    if(Math.Max(width,height)<50)throw new ArgumentException("Choose a straight main leg for point-based placement of this shape.");
    return width>=height?new V3(1,0,0):new V3(0,1,0); }

 public static Bar PlacedBar(Bar template,int dimension,double gross,V3 start,V3 direction,V3 normal,bool cover,bool reverse=false,double step=0)
  { if(dimension<0||dimension>=template.Dimensions.Count)throw new ArgumentException("Choose an enabled measured dimension.");
    var b=template.Copy();b.InteractivePlacement=true;var main=MainAxis(template,dimension);
    // Cover comes off both ends, then the length is floored to the quantum: 5 for British,
    // otherwise 10, or the step when it is a whole multiple of that. E.g. gross 1000 with cover 40
    // gives 920, and step 25 floors it to 900.
    double length=gross-(cover?2*b.Cover:0);
    double quantum=StandardService.IsBritish(b)?5:10;
    if(step>0){ if(Math.Abs(step/quantum-Math.Round(step/quantum))>1e-7)throw new ArgumentException("The step must be a multiple of "+quantum.ToString()+" mm for the selected code.");quantum=step;}
    length=Math.Floor(length/quantum+1e-8)*quantum;
      if(!Bar.Finite(length)||length<=0)throw new ArgumentException("Bar length must exceed the selected cover deductions.");
    b.Dimensions[dimension]=length;
    V3 crossing,across;double outside,lowest,bottom;
    // Puts the main leg along direction: for an X leg the local X is direction; for a Y leg local
    // X is direction × normal, so local Y = normal × (direction × normal) equals direction when
    // direction lies in the plane. Reverse negates both axes, a half turn in the plane.
    if(main.X==0){ var a=V3.Cross(direction.Unit(),normal.Unit()); crossing=a.Unit(); } else crossing=direction.Unit();
    var a2=V3.Cross(normal.Unit(),crossing); across=a2.Unit();
    b.AxisX=reverse?crossing*-1:crossing; b.AxisY=reverse?across*-1:across;b.PlaneNormal=normal;b.Origin=new V3();new StandardService().Configure(b);
    // With the origin at zero, outside is the surface's least coordinate along direction and
    // lowest the least vertex across it; the shift puts that surface at start plus bottom cover
    // and that vertex level with start, and Configure runs again for the new origin.
    outside=OutsideMinimum(b,direction);
    var a3=V3.Cross(normal,direction);across=a3.Unit();lowest=b.Vertices.Min(v=>V3.Dot(v.Point,across));
    bottom=cover?b.Cover:0;b.Origin=start+direction*(bottom-outside)-across*lowest;new StandardService().Configure(b);
    // The bar must pass the standard's evaluation and stay within Settings.MaximumBarLength for
    // both geometry and cutting length.
    var code=new StandardService().Evaluate(b,new Settings());if(!code.RulesApplied)throw new ArgumentException(code.Review);if(Math.Max(code.GeometryLength,code.CuttingLength)>Settings.MaximumBarLength+1e-6)throw new ArgumentException("Cutting length exceeds 13,000 mm. Detail separate bars with specified laps or couplers.");
    return b;
  }

 /// <summary>
 /// Takes the minimum over segments of the bar surface, a tube of radius Diameter/2, projected on
 /// direction. Open bars skip the wrapping segment, zero-length segments are ignored, and nothing
 /// measurable throws.
 /// </summary>
 public static double OutsideMinimum(Bar bar,V3 direction)
  { direction=direction.Unit();var normal=bar.PlaneNormal.Unit();double best=double.PositiveInfinity;double r=bar.Diameter/2;
    for(int i=0,count=bar.Closed?bar.Vertices.Count:bar.Vertices.Count-1;i<count;i++)
    { var a=bar.Vertices[i];var b=bar.Vertices[(i+1)%bar.Vertices.Count];var chord=b.Point-a.Point;if(chord.Length<1e-9)continue;
      // A straight segment's surface lies half a diameter out along the in-plane perpendicular, so
      // only that perpendicular's share along direction is subtracted from the nearer endpoint.
      if(Math.Abs(a.Bulge)<1e-10){double half=r*Math.Abs(V3.Dot(V3.Cross(normal,chord.Unit()),direction));best=Math.Min(best,Math.Min(V3.Dot(a.Point,direction),V3.Dot(b.Point,direction))-half);continue;}
      // Bulge is the tangent of a quarter of the included angle; the centre lies off the chord
      // midpoint along normal × chord by chord/(2·tan(angle/2)).
      double total=4*Math.Atan(a.Bulge);V3 centre=(a.Point+b.Point)*.5+V3.Cross(normal,chord.Unit())*(chord.Length/(2*Math.Tan(total/2)));V3 start=a.Point-centre;double radius=start.Length;
      double tangency=Math.Min(V3.Dot(a.Point,direction)-r*Math.Abs(V3.Dot(start.Unit(),direction)),V3.Dot(b.Point,direction)-r*Math.Abs(V3.Dot((b.Point-centre).Unit(),direction)));
      best=Math.Min(best,tangency);
      // If the point facing −direction lies inside the sweep, measured about normal in the sweep's
      // sense, the arc's extreme point, centre minus radius minus bar radius, is the minimum.
      if(Positive(Angle(start,direction*-1,total>0?normal:normal*-1))<=Math.Abs(total)+1e-9)best=Math.Min(best,V3.Dot(centre,direction)-radius-r);
    }
    if(double.IsPositiveInfinity(best))throw new ArgumentException("Bar has no measurable main leg.");
    return best;
  }

 /// <summary>
 /// Bars run along Direction and are spread across normal × Direction; a start already used in any
 /// zone is skipped.
 /// </summary>
 public static List<Bar> Build(BarGroup g)
 {
     if (!g.UseTemplateShape) return Groups.Build(g);
     g.Placement.Validate();if(g.Zones.Count==0)throw new ArgumentException("Add at least one distribution zone.");
     var all=new List<Bar>();var normal=g.Template.PlaneNormal.Unit();var along=g.Direction.Unit();var across=V3.Cross(normal,along).Unit();var points=new List<V3>();
     if(!Bar.Finite(g.RequestedSpacing)||g.RequestedSpacing<=0)throw new ArgumentException("Enter a positive spacing.");
     for(int zoneIndex=0;zoneIndex<g.Zones.Count;zoneIndex++)
     { var zone=g.Zones[zoneIndex];bool rotating=zone.ArcPoint.HasValue;var arc=rotating?Arc(zone.Start,zone.ArcPoint.Value,zone.End,normal):null;
       double arcSpan=V3.Dot(zone.End-zone.Start,across);
       double span=rotating?arc.Radius*Math.Abs(arc.Sweep):Math.Abs(arcSpan);
       // end is the distance from each zone end to the first bar centre. E.g. span 1000, cover 40,
       // diameter 12: end 46, usable 908, spacing 200 gives floor(4.54)+1 = 5 bars at 46, 246,
       // 446, 646, 846.
       double end=g.Placement.ApplyCover?g.Template.Cover+g.Template.Diameter/2:0;if(span<=2*end+1e-6)throw new ArgumentException("Distribution zone is too short for its cover.");double usable=span-2*end;
       int count=g.LockQuantity?g.LockedQuantity:Math.Max(1,(int)Math.Floor(usable/g.RequestedSpacing+1e-9)+1);
       if(count<1||count>3000||all.Count+count>10000)throw new ArgumentException("Use 1 to 3,000 bars per zone and at most 10,000 in a group.");
       // A locked quantity spreads bars evenly over the usable length; a single bar gets spacing 0
       // and is centred in the span.
       double spacing=count==1?0:g.LockQuantity?usable/(count-1):g.RequestedSpacing;if(count>1&&spacing<g.Template.Diameter-1e-6)throw new ArgumentException("The selected quantity or spacing makes adjacent bars overlap.");
      for(int i=0;i<count;i++)
      {
          double measuredDistance = count == 1 ? span / 2:end + i *spacing;
          double position=measuredDistance/span;var direction=along;V3 start;
          if(rotating){
              double angle = arc.Sweep * position;
              // Fan bars point radially, turned from the zone start by the same fraction of the
              // sweep, and start at the prototype's distance from the centre.
              V3 unitRadius = Rotate((zone.Start - arc.Centre).Unit(),normal,angle);
              direction=unitRadius;
              double prototypeRadius=(g.PrototypeStart-arc.Centre).Length;
              if(prototypeRadius<1e-6)throw new ArgumentException("The fan bar must start away from its arc centre.");
              start=arc.Centre+unitRadius*prototypeRadius;
          }else{
              var offset=across*(arcSpan>=0?1:-1);
              // Projects the prototype start onto the zone start line, then moves toward the zone
              // end on whichever side it lies.
              start=g.PrototypeStart+across*V3.Dot(zone.Start-g.PrototypeStart,across)+offset*measuredDistance;
              if(g.Pattern=="Step")start+=along*(g.EndStartOffset*position);
          }
          // The duplicate check runs before the stagger shift.
          if(points.Any(p=>(p-start).Length<1e-6))continue;
          points.Add(start);
          double gross=g.Pattern=="Step"?g.Length+(g.EndLength-g.Length)*position:g.Length;
          // Stagger and reverse act on odd indices, which restart in each zone.
          if(g.Pattern=="Stagger"&&i%2==1)start+=along*g.Stagger;
          var bar=PlacedBar(g.Template,g.Placement.MainDimension,gross,start,direction,normal,g.Placement.ApplyCover,g.Pattern=="Reverse"&&i%2==1,g.Pattern=="Step"?g.Placement.Step:0);bar.Id=Guid.NewGuid().ToString("N");bar.GroupId=g.Id;bar.DetailRole="Zone-"+zoneIndex;bar.MemberMultiplier=g.Placement.MemberMultiplier;bar.Quantity=g.Placement.MemberMultiplier;
          bar.Spacing=spacing;bar.Representation=g.Placement.Display;all.Add(bar);
      }
     }
     if(all.Count==0)throw new ArgumentException("The group contains no bars.");
     // GroupBy keeps first-appearance order. A VariantMarks entry keyed by the index string wins;
     // otherwise several variants get letter suffixes and a lone variant keeps the template mark.
     var variants=all.GroupBy(FabricationKey).ToList();for(int variant=0;variant<variants.Count;variant++){string custom;string mark=g.VariantMarks.TryGetValue(variant.ToString(CultureInfo.InvariantCulture),out custom)?custom:variants.Count>1?g.Template.Mark+Suffix(variant):g.Template.Mark;foreach(var bar in variants[variant])bar.Mark=mark;}
     return all;
 }

 /// <summary>
 /// Position and orientation stay out of the key, so bars differing only there share a mark.
 /// </summary>
 public static string FabricationKey(Bar b)=>Json.Write(new object[]{b.Standard,b.ShapeCode,b.Diameter,b.Grade,b.Dimensions,b.BendRadius});
 public sealed class ArcData{public V3 Centre;public double Radius,Sweep;}
 /// <summary>
 /// Fits the circle through three coplanar points; the sweep runs from a to b through middle.
 /// </summary>
 public static ArcData Arc(V3 a,V3 middle,V3 b,V3 normal)
 {
     normal=normal.Unit();
     if(Math.Abs(V3.Dot(b-a,normal))>1e-5||Math.Abs(V3.Dot(middle-a,normal))>1e-5)throw new ArgumentException("Pick all fan range points in the bar plane.");
     // d is zero for collinear points; the centre is the in-plane circumcentre relative to a.
     V3 ab=b-a,am=middle-a;double d=2*V3.Dot(V3.Cross(ab,am),normal);if(Math.Abs(d)<1e-6)throw new ArgumentException("The fan range needs three different points on a curved arc.");
     V3 centre=a+(V3.Cross(am,normal)*(ab.Length*ab.Length)+V3.Cross(normal,ab)*(am.Length*am.Length))*(1/d);
     // If middle lies beyond the counterclockwise sweep, the arc runs clockwise and becomes
     // negative. Sweeps near zero or within π/100 of a full turn are rejected.
     double sweep=Positive(Angle(a-centre,b-centre,normal));if(Positive(Angle(a-centre,middle-centre,normal))>sweep)sweep-=2*Math.PI;
     if(Math.Abs(sweep)<1e-6||Math.Abs(sweep)>2*Math.PI-Math.PI/100)throw new ArgumentException("Choose an open fan range.");
     return new ArcData{Centre=centre,Radius=(a-centre).Length,Sweep=sweep};
 }
 /// <summary>
 /// Bijective base 26: 0 gives a, 25 z, 26 aa, 27 ab.
 /// </summary>
 private static string Suffix(int value){string s="";do{s=((char)('a'+value%26)).ToString()+s;value=value/26-1;}while(value>=0);return s;}
 /// <summary>
 /// Maps atan2's (−π, π] onto [0, 2π).
 /// </summary>
 private static double Positive(double a)=>a<0?a+2*Math.PI:a;
 private static double Angle(V3 a,V3 b,V3 n)=>Math.Atan2(V3.Dot(V3.Cross(a,b),n),V3.Dot(a,b));
 /// <summary>
 /// Rodrigues' rotation; n must be unit length.
 /// </summary>
 public static V3 Rotate(V3 p,V3 n,double angle)=>p*Math.Cos(angle)+V3.Cross(n,p)*Math.Sin(angle)+n*(V3.Dot(n,p)*(1-Math.Cos(angle)));
}}
