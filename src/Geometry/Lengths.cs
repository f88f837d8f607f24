/*
 * Supplies the length and placement arithmetic for bars: arc-aware polyline lengths from bulged
 * vertices, bar area and mass per length, rounding to an increment, and even spreading of bars
 * across a zone inside cover. FitCover picks the fewest bars that do not exceed a maximum spacing
 * and passes that count to Compute.
 */
using System;
using System.Linq;
using ObtaVio.Core;
namespace ObtaVio.Geometry{
public static class Lengths{
/// <summary>
/// A bulge b spans the angle 4·atan|b| with radius chord·(1+b²)/(4|b|). For example, b = tan(22.5°)
/// on a 35.36 chord gives radius 25 and arc length 39.27.
/// </summary>
public static double Segment(Vertex a,Vertex b){double chord=(b.Point-a.Point).Length;if(Math.Abs(a.Bulge)<1e-12)return chord;double span=4*Math.Atan(Math.Abs(a.Bulge));return chord*(1+a.Bulge*a.Bulge)/(4*Math.Abs(a.Bulge))*span;}
public static double BarLength(Bar bar){bar.Validate();double total=0;for(int i=0;i<bar.Vertices.Count-1;i++)total+=Segment(bar.Vertices[i],bar.Vertices[i+1]);if(bar.Closed)total+=Segment(bar.Vertices.Last(),bar.Vertices[0]);if(total<=1e-8)throw new ArgumentException("Bar length is zero.");return total;}
public static double Area(double diameter){if(diameter<=0)throw new ArgumentException("Diameter must be positive.");return Math.PI*diameter*diameter/4;}
/// <summary>
/// With the diameter in mm and the density in kg/m³, the result is kg per metre; for example, 12 mm
/// at 7850 gives 0.888.
/// </summary>
public static double UnitMass(double diameter,double density){if(density<=0)throw new ArgumentException("Density must be positive.");return Area(diameter)*density/1000000;}
/// <summary>Rounds up by default, or nearest when rounding nearest.</summary>
public static double Round(double value,double increment,string mode){if(!Bar.Finite(value)||value<0||!Bar.Finite(increment)||increment<=0)throw new ArgumentException("Invalid length/rounding increment.");double scaled=value/increment;double rounded=mode=="Nearest"?Math.Round(scaled,MidpointRounding.AwayFromZero):Math.Ceiling(scaled-1e-10);return rounded*increment;}
}
/// <summary>
/// Result of spreading bars across a zone, with the first offset measured from the zone's start to
/// the first bar centre.
/// </summary>
public class Distribution{
public double FirstOffset{get;set;}
public double Usable{get;set;}
public double ActualSpacing{get;set;}
public double EndResidual{get;set;}
public int Count{get;set;}
/// <summary>Uses the maximum spacing unless exact count is locked.</summary>
public static Distribution FitCover(double extent,double cover,double diameter,double maximumSpacing,bool lockCount=false,int quantity=0){
var baseline=Compute(extent,cover,diameter,maximumSpacing,lockCount,quantity);
if(lockCount)return baseline;
// Use the fewest bars whose equal spacing does not exceed the maximum.
int n=baseline.Usable<=1e-8||baseline.Usable<diameter?1:(int)Math.Ceiling(baseline.Usable/maximumSpacing-1e-9)+1;
// For example, extent 3000, cover 50, diameter 10 and maximum 200 give usable 2890, n = 16 and an
// actual spacing of 192.67.
return Compute(extent,cover,diameter,maximumSpacing,true,n);
}
public static Distribution Compute(double extent,double cover,double diameter,double spacing,bool lockCount=false,int quantity=0){
if(!Bar.Finite(extent)||extent<0||!Bar.Finite(cover)||cover<0||!Bar.Finite(diameter)||diameter<=0||!Bar.Finite(spacing)||spacing<=0)throw new ArgumentException("Invalid distribution dimensions.");
// Usable is the span between the first and last bar centres, and a tiny negative value from
// rounding is clamped to zero. Unlocked counts take one bar per whole spacing plus the first.
double clear=cover+diameter/2,usable=extent-2*clear;if(usable<-1e-8)throw new ArgumentException("The zone is too narrow for cover and diameter.");usable=Math.Max(0,usable);int count=lockCount?quantity:(int)Math.Floor(usable/spacing+1e-9)+1;if(count<1||count>10000)throw new ArgumentException("Bar count must be between 1 and 10000.");
// A single bar is centred, with half the usable span as its residual. Locked counts divide the
// usable span evenly, while unlocked counts keep the given spacing and leave the remainder at the
// far end.
double actual=lockCount?(count==1?0:usable/(count-1)):spacing;if(count>1&&actual<diameter)throw new ArgumentException("Bars overlap: spacing is smaller than the diameter.");return new Distribution{Count=count,Usable=usable,FirstOffset=count==1?clear+usable/2:clear,ActualSpacing=actual,EndResidual=count==1?usable/2:Math.Max(0,usable-actual*(count-1))};}
}
}
