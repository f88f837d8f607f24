/*
 * Builds an enlarged connection view around each support beam from the reinforcement already
 * drawn. For each beam, Add cuts every bar's ordinary detail views to a window around the beam
 * section. It maps what remains into a slot to the right of the drawing and adds it to that bar as
 * a new detail view. Reference lines, the beam outline and two notes are written to the scene.
 * Clip trims each segment to the window and joins adjoining pieces into runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;
namespace ObtaVio.Geometry
{
 // Every support beam gets a connection detail at 1:1 or 2:1. It is cut from the bars'
 // section strokes around the beam and placed to the right of the existing drawing.
 public static class StairConnectionDetails
 {
  public const string Layer = "SB-CONNECTION-DETAIL";
  /// <summary>
  /// Add uses this name prefix to leave earlier connection views out of its source geometry.
  /// </summary>
  public static bool IsConnection(RebarDetailView view) { return view.Name.StartsWith("Connection ", StringComparison.Ordinal); }
  public static void Add(StairScene scene,ExistingStairLayout layout)
  {
   // A scale of 0 turns the feature off, so it returns before the 1:1 or 2:1 check.
   double scale=layout.ConnectionDetailScale; if(scale==0 || layout.Beams.Count==0) return;
   if(scale!=1 && scale!=2) throw new ArgumentException("Choose no connection detail, 1:1 or 2:1.");
   double left=scene.Bars.SelectMany(b=>b.DetailViews).Select(v=>v.LabelPosition.X+2000).Concat(layout.Flights.SelectMany(f=>f.Soffit).Select(p=>p.X)).DefaultIfEmpty(0).Max()+1000,top=layout.Flights.SelectMany(f=>f.Soffit).Max(p=>p.Y); int order=0;
   foreach(StairSupportBeam beam in layout.Beams)
   {
    // With origin X 0 and width 300, the window runs from -650 to 950, and from the origin up to
    // 550 above the beam.
    double x0=beam.SectionOrigin.X-650,x1=beam.SectionOrigin.X+beam.Width+650,y0=beam.SectionOrigin.Y,y1=beam.SectionOrigin.Y+beam.Depth+550;
    // Each beam's slot sits 4500 below the previous one; at 2:1 a point 100 right of x0 lands 200
    // right of the anchor.
    V3 anchor=new V3(left,top-order*4500); Func<V3,V3> map=q=>anchor+(q-new V3(x0,y0))*scale; int labelRow=0;
    foreach(Bar bar in scene.Bars)
    {
     List<RebarDetailView> source=bar.DetailViews.Where(v=>!v.IsDistributionPlan && !IsConnection(v)).ToList();
     List<List<Vertex>> paths=source.SelectMany(v=>v.Paths).SelectMany(p=>Clip(p,x0,x1,y0,y1,map)).ToList();
     List<V3> dots=source.SelectMany(v=>v.Dots).Where(q=>q.X>=x0 && q.X<=x1 && q.Y>=y0 && q.Y<=y1).Select(map).ToList();
     // Bars with nothing inside the window get no view.
     if(paths.Count+dots.Count==0) continue;
     // labelRow only advances for bars that get a view, so labels stack down with no gaps.
     var detail=new RebarDetailView{Name="Connection "+beam.Id,DisplayName=beam.Name+" connection",Paths=paths,Dots=dots,ReferencePresentation=true,OrthogonalLeader=true,ThinLines=true,
      LabelPosition=map(new V3(x1+100,y1))-new V3(0,labelRow++*System.Math.Max(180,layout.AnnotationHeight*3.2))};
     detail.LeaderPoint=paths.Count>0?paths[0][paths[0].Count/2].Point:dots[dots.Count/2];
     bar.DetailViews.Add(detail);
    }
    foreach(StairReferenceLine line in layout.ReferenceLines.Where(l=>!l.IsPlan))
     foreach(List<Vertex> piece in Clip(new[]{new Vertex(line.Start),new Vertex(line.End)},x0,x1,y0,y1,map)) scene.Strokes.Add(new StairStroke{Layer=Layer,ColorIndex=8,Points=piece});
    V3[] r={beam.SectionOrigin,beam.SectionOrigin+new V3(beam.Width,0),beam.SectionOrigin+new V3(beam.Width,beam.Depth),beam.SectionOrigin+new V3(0,beam.Depth)};
    scene.Strokes.Add(new StairStroke{Layer=Layer,ColorIndex=8,Closed=true,Points=r.Select(q=>new Vertex(map(q))).ToList()});
    scene.Notes.Add(new StairNote{Text="CONNECTION - "+beam.Name+" ("+scale+":1)",Position=map(new V3(x0,y1+180)),ColorIndex=6,HeightFactor=1.4});
    scene.Notes.Add(new StairNote{Text="CONNECTION: "+beam.Width.ToString("0.#")+" x "+beam.Depth.ToString("0.#")+" mm beam. Bent-end geometric fit; verify development, bearing and reinforcement design.",Position=map(new V3(x0,y0-220)),ColorIndex=3});
    order++;
   }
  }
  // Clip an existing polyline to the rectangle, then transform it.
  private static List<List<Vertex>> Clip(IList<Vertex> source,double x0,double x1,double y0,double y1,Func<V3,V3> transform)
  {
   var points=ExistingStairSection.Samples(source,2); var result=new List<List<Vertex>>(); List<Vertex> current=null;
   for(int i=1;i<points.Count;i++)
   {
    V3 p=points[i-1],d=points[i]-p; double lo=0,hi=1; bool valid=true;
    // q is the direction against an edge and r the distance inside it. A parallel segment lying
    // outside is rejected, entering edges raise lo and leaving edges lower hi.
    Action<double,double> clip=(q,r)=> { if(Math.Abs(q)<1e-10){if(r<-1e-6)valid=false;} else if(q<0)lo=Math.Max(lo,r/q); else hi=Math.Min(hi,r/q);};
    clip(-d.X,p.X-x0);clip(d.X,x1-p.X);clip(-d.Y,p.Y-y0);clip(d.Y,y1-p.Y);
    if(valid && lo<=hi+1e-8)
    {
     // Clamping keeps the kept part within the original segment.
     lo=Math.Max(0,lo);hi=Math.Min(1,hi);V3 a=transform(p+d*lo),b=transform(p+d*hi);
     // A gap over 0.01 after mapping starts a new run.
     if(current==null || (current.Last().Point-a).Length>0.01){current=new List<Vertex>{new Vertex(a)};result.Add(current);}
     if((current.Last().Point-b).Length>1e-3) current.Add(new Vertex(b));
    }else current=null;
   }
   // Runs with one point, such as a segment touching the window at a corner, are dropped.
   return result.Where(p=>p.Count>1).ToList();
  }
 }
}
