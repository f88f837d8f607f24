/*
 * Builds a circular column link on an existing bar from the column's centreline diameter and the
 * project's lap. The scheduling standard sets the rounding step and the shape code. The code
 * rounds the outside diameter, checks the lap, the half-turn fit and the bend radius, and only
 * then writes the geometry, dimensions and remarks onto the bar.
 */
using System; using System.Collections.Generic; using ObtaVio.Core;
namespace ObtaVio.Geometry{public static class CircularColumnLinks{
public static void Configure(Bar bar,ColumnParameters p,double centrelineDiameter,V3 centre){
bool bs=p.SchedulingStandard=="BS 8666:2020";double step=bs?5:10;double D=bar.Diameter;
// Rounds down to the step, and the tiny epsilon keeps exact multiples from dropping a step through
// floating error; for example, centreline 303, D 10 and step 10 give floor(31.3)*10 = 310.
double outsideDiameter=Math.Floor((centrelineDiameter+D)/step+0.00000001)*step;
double lap=p.CircularLinkLap;
if(!Bar.Finite(lap)||lap<=0||Math.Abs(lap/step-Math.Round(lap/step))>1e-7)throw new ArgumentException("Enter a positive circular link lap in "+step+" mm increments.");
// Radius is back on the bar centreline: (310-10)/2 = 150. The angle is the lap arc in radians, so
// a lap of 200 gives 1.33, which passes the check against π.
double radius=(outsideDiameter-D)/2;double angle=(lap+(bs?25:0))/radius;if(radius<=0||angle>=Math.PI)throw new ArgumentException("Circular link lap must fit within a half turn. Increase the column diameter or provide a separate closure detail.");
double[] diameters={6,8,10,12,16,20,25,32,40};int diameterIndex=Array.IndexOf(diameters,D);if(diameterIndex<0)throw new ArgumentException("Choose a supported circular link diameter from 6 to 40 mm.");
// Compares the inside radius (radius - D/2) with the minimum for the standard; outside BS it is 3D
// for grade "Y" and 2D otherwise, so 145 ≥ 30 passes for D 10 grade Y.
double minimumRadius=bs?new[]{12,16,20,24,32,70,87,112,140}[diameterIndex]:(bar.Grade=="Y"?3:2)*D;if(radius-D/2<minimumRadius)throw new ArgumentException("Circular link diameter is too small for the minimum bend radius.");
bar.Closed=false;bar.Standard=p.SchedulingStandard;bar.ShapeCode=bs?"75":"99";bar.Shape=bs?"BS75":"CircularLink";bar.Origin=centre;bar.BendRadius=radius;
bar.Dimensions=new List<double>{outsideDiameter,lap};
// Two bulge-1 vertices trace a full circle, and the repeated start point then carries bulge
// tan(angle/4), sweeping the lap arc on past the start.
bar.Vertices=new List<Vertex>{new Vertex(centre+new V3(radius,0,0),1),new Vertex(centre+new V3(-radius,0,0),1),new Vertex(centre+new V3(radius,0,0),Math.Tan(angle/4)),new Vertex(centre+new V3(radius*Math.Cos(angle),radius*Math.Sin(angle),0),0)};
bar.DetailingMetrics["CIRCULAR_LINK_LAP"]=lap;
bar.Remarks="Circular link with project lap "+lap+" mm; confirm lap adequacy against the project design. "+(bs?"BS 8666:2020 shape 75; A is outside diameter, B is lap.":"SANS shape 99 dimensioned circular detail; A is outside diameter, B is arc lap; cutting length from true centreline geometry, rounded up to 50 mm; fabrication review required.");
if(bs){bar.Detailing.BritishShapeCode="75";bar.Detailing.BritishShapeDimensions=new List<double>{outsideDiameter,lap};bar.Detailing.FreeDimension="";}
WizardBars.CheckStockLength(bar);
}}}
