/*
 * Expands a reinforcement zone into bars placed along the line from Start to End. Bar.Finite and
 * the length, direction and perpendicularity checks run first, and Distribution.Compute then gives
 * the count, first offset and actual spacing. The two section patterns return a single bar that
 * stands for the whole set. Every other pattern returns one bar per position, copied from the
 * template.
 */
using System; using System.Collections.Generic; using System.Linq; using ObtaVio.Core;
namespace ObtaVio.Geometry{public static class Groups{
public static List<Bar> Build(BarGroup group){
if(!Bar.Finite((group.End-group.Start).Length) || (group.End-group.Start).Length<0.000001) throw new ArgumentException("The reinforcement zone has no width. Pick different zone start and end points.");
if(!Bar.Finite(group.Direction.Length) || group.Direction.Length<0.000001) throw new ArgumentException("The bars have no direction. Pick a bar endpoint away from the zone line.");
V3 along=(group.End-group.Start).Unit();V3 direction=group.Direction.Unit();
// Fan only needs to avoid near-parallel directions; every other pattern must be perpendicular
// within 1e-6.
if(Math.Abs(V3.Dot(along,direction))>0.999) throw new ArgumentException("Distribution and bar directions must not be parallel.");
if(group.Pattern!="Fan" && Math.Abs(V3.Dot(along,direction))>0.000001) throw new ArgumentException("Zone bars must be perpendicular to the distribution range.");
Distribution distribution=Distribution.Compute((group.End-group.Start).Length,group.Template.Cover,group.Template.Diameter,group.RequestedSpacing,group.LockQuantity,group.LockedQuantity);
if(group.Pattern=="SectionDots"){
if(!Bar.Finite(group.Length)||group.Length<=0||!Bar.Finite(group.SectionRangeOffset))throw new ArgumentException("Enter a positive out-of-section bar length and finite range offset.");
if(group.Template.Shape!="Straight")throw new ArgumentException("Section dot arrays currently represent straight bars. Use an individual bar for other shapes.");
// One bar stands for all dots, with Quantity and Spacing in place of separate copies.
Bar item=group.Template.Copy();item.Id=Guid.NewGuid().ToString("N");item.GroupId=group.Id;item.Quantity=distribution.Count;item.Spacing=distribution.ActualSpacing;item.Representation="Section";item.PlaneNormal=group.Template.PlaneNormal.Unit();
if(Math.Abs(V3.Dot(along,item.PlaneNormal))>0.000001||Math.Abs(V3.Dot(direction,item.PlaneNormal))>0.000001)throw new ArgumentException("Section limits and direction must lie in the section plane.");
item.Origin=group.Start+along*distribution.FirstOffset;item.AxisX=direction;item.AxisY=V3.Cross(item.PlaneNormal,direction).Unit();
item.Dimensions=new List<double>{group.Length};item.Closed=false;item.Vertices=new List<Vertex>{new Vertex(item.Origin,0),new Vertex(item.Origin+direction*group.Length,0)};item.Validate();
return new List<Bar>{item};}
if(group.Pattern=="SectionLinks"){
Bar item=group.Template.Copy();item.Id=Guid.NewGuid().ToString("N");item.GroupId=group.Id;item.Quantity=distribution.Count;item.Spacing=distribution.ActualSpacing;
// Pads the template dimensions with zeros so that indices 0 to 2 exist even when the template
// lists fewer.
double[] extra=System.Linq.Enumerable.Concat(item.Dimensions,new[]{0d,0d,0d}).ToArray();
// Keeps the template's Origin and axes, so the link is placed where the template already sits.
item.Vertices=Shapes.Place(Shapes.Create(item.Shape,extra[0],extra[1],extra[2],item.BendRadius),item.Origin,item.AxisX,item.AxisY);item.Closed=true;item.Validate();return new List<Bar>{item};}
if(group.Length<=0||group.EndLength<=0||group.Stagger<0)throw new ArgumentException("Invalid group bar lengths.");
List<Bar> bars=new List<Bar>();
for(int i=0;i<distribution.Count;i++){
Bar item=group.Template.Copy();item.Id=Guid.NewGuid().ToString("N");item.GroupId=group.Id;item.Quantity=1;item.Spacing=distribution.ActualSpacing;
double alongOffset=distribution.FirstOffset+i*distribution.ActualSpacing;
V3 start=group.Start+along*alongOffset;
// With DeductEndCover, the start moves inward by cover plus half the diameter, and the same amount
// comes off the far end below.
double endCover=group.DeductEndCover?group.Template.Cover+group.Template.Diameter/2:0;start=start+direction*endCover;
// t runs from 0 to 1 across the bars, and a single bar takes the midpoint, 0.5.
double t=distribution.Count==1?0.5:(double)i/(distribution.Count-1);
// Step tapers linearly, so Length 1000, EndLength 2000 and three bars give 1000, 1500 and 2000.
double taper=group.Pattern=="Step"?group.Length+(group.EndLength-group.Length)*t:group.Length;
// Stagger shortens only the odd-indexed bars, by group.Stagger.
double internalLength=taper-2*endCover;if(group.Pattern=="Stagger" && i%2==1)internalLength-=group.Stagger;
// This check runs for all patterns, Fan included, even though Fan ignores internalLength.
if(internalLength<=0)throw new ArgumentException("Stagger removes the entire bar.");
if(group.Pattern=="Fan"){
// Every fan bar runs from one common point, at Length along the direction from group.Start, to its
// own distributed start.
item.Shape="Custom";item.Vertices=new List<Vertex>{new Vertex(group.Start+direction*group.Length,0),new Vertex(start,0)};
item.Dimensions=new List<double>{(item.Vertices[1].Point-item.Vertices[0].Point).Length};
}else if(group.Pattern=="Reverse"){
// Even bars start at the zone side and odd bars start at the far end with both axes negated, so
// the L returns alternate between the two ends.
item.Shape="L";var raw=Shapes.Create("L",group.ReturnLength,internalLength,0,item.BendRadius);V3 o=i%2==0?start:start+direction*internalLength;item.Vertices=Shapes.Place(raw,o,direction*(i%2==0?1:-1),along*(i%2==0?1:-1));item.Origin=o;item.AxisX=direction*(i%2==0?1:-1);item.AxisY=along*(i%2==0?1:-1);item.Dimensions=new List<double>{group.ReturnLength,internalLength};
}else{item.Shape="Straight";item.Vertices=new List<Vertex>{new Vertex(start,0),new Vertex(start+direction*internalLength,0)};item.Dimensions=new List<double>{internalLength};}
item.PlaneNormal=V3.Cross(direction,along).Unit();
// Reverse has already set its frame, while the other patterns take it from the first and last
// vertices.
if(group.Pattern!="Reverse"){item.Origin=item.Vertices[0].Point;item.AxisX=(item.Vertices.Last().Point-item.Origin).Unit();item.AxisY=V3.Cross(item.PlaneNormal,item.AxisX).Unit();}
item.Validate();Lengths.BarLength(item);bars.Add(item);}
return bars;}}}
