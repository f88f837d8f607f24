/*
 * Converts a bar into a coded rectangular beam link: shape 51 under BS 8666:2020, otherwise shape
 * 60 in R or Y steel. Configure rounds the outer sizes down to a 5 or 10 mm step and reads the
 * bend radius and end legs from tables indexed by diameter. It then checks that the bends fit,
 * builds a bulged centreline polyline and places it in the bar's frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;
namespace ObtaVio.Geometry{
public static class BeamLinks{
/// <summary>Internal radius from the coded 2D shape specification.</summary>
public static double Radius(double d,string standard){int i=Array.IndexOf(new double[]{6,8,10,12,16,20,25,32,40},d);if(i<0)throw new ArgumentException("Unsupported coded link diameter.");return (standard=="BS 8666:2020"?new double[]{12,16,20,24,32,70,87,112,140}[i]:3*d)+d/2;}
/// <summary>Replaces the parameterised rectangle with an explicit coded link.</summary>
public static void Configure(Bar b,BeamParameters p,double width,double height){if(p.LinkShapeCode=="Geometry only")return;bool british=p.SchedulingStandard=="BS 8666:2020";string code=british?"51":"60";if(p.LinkShapeCode!="Automatic"&&p.LinkShapeCode!=code)throw new ArgumentException("Choose "+code+" for "+p.SchedulingStandard+", Automatic, or Geometry only.");double d=b.Diameter;int index=Array.IndexOf(new double[]{6,8,10,12,16,20,25,32,40},d);if(index<0)throw new ArgumentException("Choose a supported link diameter from 6 to 40 mm.");double step=british?5:10;double outerH=Math.Floor((height+d)/step+1e-8)*step;double outerW=Math.Floor((width+d)/step+1e-8)*step;double internalRadius=british?new double[]{12,16,20,24,32,70,87,112,140}[index]:(b.Grade=="Y"?3:2)*d;double bendRadius=internalRadius+d/2;b.ShapeCode=code;b.Shape=british?"BS51":"Link90";b.Standard=p.SchedulingStandard;b.Closed=false;b.BendRadius=bendRadius;if(!british&&b.Grade!="R"&&b.Grade!="Y")throw new ArgumentException("SANS links require R or Y steel.");double leg=0,straight=0;if(british){leg=new double[]{110,115,130,155,210,290,365,465,580}[index];leg=Math.Ceiling(leg/5)*5;b.Dimensions=new List<double>{outerH,outerW,leg,leg};b.Detailing.BritishShapeCode="51";b.Detailing.BritishShapeDimensions=b.Dimensions.ToList();b.Detailing.FreeDimension="C/D";}else{straight=(b.Grade=="Y"?new double[]{100,100,100,100,120,140,180,220,260}:new double[]{100,100,100,100,100,120,160,200,240})[index]+internalRadius+d-Math.PI/2*bendRadius;b.Dimensions=new List<double>{outerH,outerW};}
// Centrelines come from the printed outer sizes and the diameter being fabricated.
double H=outerW-d,V=outerH-d,end=british?leg-d/2:bendRadius+straight;
// Each end leg must be at least one bend radius long so its straight part is not negative. Its tip
// must also stay one bend radius clear of the opposite side. For example, a BS link with d=10 in a
// 300x500 section gives bend radius 25, end 125, H 300 and V 500, and passes.
if(H<=2*bendRadius+4*d||V<=2*bendRadius+4*d||end<bendRadius||H<end+bendRadius||V<end+bendRadius)throw new ArgumentException("Beam link cannot fit its coded bends and end legs. Increase the section or reduce the link diameter.");
// The corner points run up the right side, round all four corners and back to the top-right
// corner, so the two end legs overlap there: one hangs down the right side and the other runs left
// along the top.
var q=new[]{new V3(H,V-end,0),new V3(H,V,0),new V3(0,V,0),new V3(0,0,0),new V3(H,0,0),new V3(H,V,0),new V3(H-end,V,0)};
var v=new List<Vertex>{new Vertex(q[0],0)};double tan=Math.Tan(Math.PI/8);
// Each corner becomes two tangent points, one bend radius either side of it. The first point
// carries bulge tan(22.5°), which is a quarter arc, signed by the turn direction so that left
// turns bulge positively.
for(int i=1;i<q.Length-1;i++){V3 before=(q[i]-q[i-1]).Unit(),after=(q[i+1]-q[i]).Unit();v.Add(new Vertex(q[i]-before*bendRadius,Math.Sign(V3.Cross(before,after).Z)*tan));v.Add(new Vertex(q[i]+after*bendRadius,0));}
v.Add(new Vertex(q.Last(),0));
b.Vertices=Shapes.Place(v,b.Origin,b.AxisX,b.AxisY);b.Remarks="Coded link "+code+" with explicit end legs; external dimensions rounded down to fit cover.";
}
}
}
