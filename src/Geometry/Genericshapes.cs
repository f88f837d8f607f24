/*
 * Builds two-dimensional bar outlines in local XY as vertex lists, where each bulge describes the
 * arc to the next vertex, and maps them into world space. q = tan(π/8) is the bulge of a quarter
 * turn, used at every right-angle bend.
 */
using System; using System.Collections.Generic; using System.Linq; using ObtaVio.Core;
namespace ObtaVio.Geometry{public static class Shapes{
public static List<Vertex> Create(string kind,double a,double b,double c,double radius){
if(!(a>0)|| !Bar.Finite(a)|| !Bar.Finite(radius)||radius<0) throw new ArgumentException("Invalid shape dimensions.");
double q=Math.Tan(Math.PI/8);
if(kind=="Straight") return new List<Vertex>{new Vertex(new V3(0,0,0),0),new Vertex(new V3(a,0,0),0)};
// a is the vertical leg and b the horizontal one, both measured to the corner; with a 500, b 300
// and radius 40, the straight parts are 460 and 260.
if(kind=="L"){if(radius<=0||a<=radius||b<=radius)throw new ArgumentException("L legs must exceed the positive centreline radius.");return new List<Vertex>{new Vertex(new V3(0,a,0),0),new Vertex(new V3(0,radius,0),q),new Vertex(new V3(radius,0,0),0),new Vertex(new V3(b,0,0),0)}; }
// a and c are the leg heights at x 0 and x b, and b is the overall width.
if(kind=="U"){if(radius<=0||a<=radius||b<=2*radius||c<=radius)throw new ArgumentException("U legs must clear the bend radius; width must exceed twice the radius.");return new List<Vertex>{new Vertex(new V3(0,a,0),0),new Vertex(new V3(0,radius,0),q),new Vertex(new V3(radius,0,0),0),new Vertex(new V3(b-radius,0,0),q),new Vertex(new V3(b,radius,0),0),new Vertex(new V3(b,c,0),0)}; }
// Starts after the first corner arc and ends at the last arc's start, so the bar's Closed flag
// must join the last vertex to the first.
if(kind=="RectangularLink"){if(radius<=0||a<=2*radius||b<=2*radius)throw new ArgumentException("Link dimensions must exceed twice the centreline radius.");return new List<Vertex>{new Vertex(new V3(radius,0,0),0),new Vertex(new V3(a-radius,0,0),q),new Vertex(new V3(a,radius,0),0),new Vertex(new V3(a,b-radius,0),q),new Vertex(new V3(a-radius,b,0),0),new Vertex(new V3(radius,b,0),q),new Vertex(new V3(0,b-radius,0),0),new Vertex(new V3(0,radius,0),q)}; }
// Two half-circle bulges give a full circle of diameter a from the origin through (a,0); b and c
// are not checked here.
if(kind=="CircularLink") return new List<Vertex>{new Vertex(new V3(0,0,0),1),new Vertex(new V3(a,0,0),1)};throw new ArgumentException("Unsupported generic shape.");}
/// <summary>
/// Keeps each bulge and drops Z, mapping local x and y onto the given axes about the origin.
/// </summary>
public static List<Vertex> Place(IEnumerable<Vertex> points,V3 origin,V3 x,V3 y)=>points.Select(v=>new Vertex(origin+x*v.Point.X+y*v.Point.Y,v.Bulge)).ToList();}}
