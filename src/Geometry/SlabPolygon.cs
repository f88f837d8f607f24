/*
 * Validates a closed 2D slab outline, given as text or as points, stores it in a normalized form
 * and answers geometric queries against it. Parse splits the text into vertices and passes them to
 * Create. Create drops a repeated closing vertex and rejects outlines that have duplicate
 * vertices, touch themselves or enclose too little area. It then shifts the outline so its minimum
 * X and Y are zero and orders it so the shoelace sum is positive. Inside, ContainsSegment and Clip
 * all work on that stored outline.
 */
namespace ObtaVio.Geometry; using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Text; using ObtaVio.Core;
/// <summary>
/// Cross gives the Z part of the 2D cross product, so its sign tells which side of a the vector b
/// turns to.
/// </summary>
public sealed class SlabPolygon{const double Eps=1e-7;public List<V3> Points{get;private set;}public double Width{get;private set;}public double Height{get;private set;}static double Cross(V3 a,V3 b)=>a.X*b.Y-a.Y*b.X;
public static SlabPolygon Parse(string text){return Create(((text??"").Split(new[]{';'},StringSplitOptions.RemoveEmptyEntries)).Select(part=>{var v=part.Trim().Split(new[]{',',' ','\t'},StringSplitOptions.RemoveEmptyEntries);double x,y;if(v.Length!=2||!double.TryParse(v[0],NumberStyles.Float,CultureInfo.InvariantCulture,out x)||!double.TryParse(v[1],NumberStyles.Float,CultureInfo.InvariantCulture,out y)||!Bar.Finite(x)||!Bar.Finite(y)||Math.Abs(x)>1e9||Math.Abs(y)>1e9)throw new ArgumentException("Boundary vertices must be finite X,Y coordinates in mm, separated by semicolons.");return new V3(x,y,0);}).ToList());}
/// <summary>
/// Adjacent edges share a vertex, so they are skipped in the crossing test. For the unit-10 square
/// (0,0),(10,0),(10,10),(0,10),(0,0), the last point is dropped and cross sums to 200, twice the
/// area.
/// </summary>
public static SlabPolygon Create(IEnumerable<V3> source){var p=source.ToList();if(p.Count>1&&(p[0]-p.Last()).Length<Eps)p.RemoveAt(p.Count-1);if(p.Count<3||p.Count>128)throw new ArgumentException("A slab boundary needs 3 to 128 straight-edge vertices.");if(p.Any(q=>!Bar.Finite(q.X)||!Bar.Finite(q.Y)))throw new ArgumentException("Boundary vertices must be finite.");for(int i=0;i<p.Count;i++){if((p[(i+1)%p.Count]-p[i]).Length<Eps)throw new ArgumentException("Remove duplicate boundary vertices.");for(int j=i+1;j<p.Count;j++){if(j==i+1||i==0&&j==p.Count-1)continue;if(Intersects(p[i],p[(i+1)%p.Count],p[j],p[(j+1)%p.Count]))throw new ArgumentException("The slab boundary must not cross or touch itself.");}}double cross=Enumerable.Range(0,p.Count).Sum(i=>Cross(p[i],p[(i+1)%p.Count]));if(Math.Abs(cross)<1)throw new ArgumentException("The slab boundary must enclose an area.");double minX=p.Min(q=>q.X),minY=p.Min(q=>q.Y);p=p.Select(q=>new V3(q.X-minX,q.Y-minY,0)).ToList();if(cross<0)p.Reverse();return new SlabPolygon{Points=p,Width=p.Max(q=>q.X),Height=p.Max(q=>q.Y)};}
public string Coordinates() { return string.Join("; ", Points.Select(q => q.X.ToString("R", CultureInfo.InvariantCulture) + "," + q.Y.ToString("R", CultureInfo.InvariantCulture))); }
/// <summary>
/// The point q lies on segment ab when it is collinear with a and b and a non-positive dot product
/// puts it between them.
/// </summary>
static bool On(V3 a,V3 b,V3 q){return Math.Abs(Cross(b-a,q-a))<Eps&&V3.Dot(q-a,q-b)<=Eps;}
static bool Intersects(V3 a,V3 b,V3 c,V3 d){double o1=Cross(b-a,c-a),o2=Cross(b-a,d-a),o3=Cross(d-c,a-c),o4=Cross(d-c,b-c);return(o1*o2<0&&o3*o4<0)||On(a,b,c)||On(a,b,d)||On(c,d,a)||On(c,d,b);}
/// <summary>
/// Points on the boundary count as inside. Otherwise a ray cast toward +X flips the result at each
/// edge it crosses.
/// </summary>
public bool Inside(V3 q){bool inside=false;for(int i=0;i<Points.Count;i++){var a=Points[i];var b=Points[(i+1)%Points.Count];if(On(a,b,q))return true;if((a.Y>q.Y)!=(b.Y>q.Y)&&q.X<(b.X-a.X)*(q.Y-a.Y)/(b.Y-a.Y)+a.X)inside=!inside;}return inside;}
static double Distance(V3 p,V3 a,V3 b){var e=b-a;double t=Math.Max(0,Math.Min(1,V3.Dot(p-a,e)/V3.Dot(e,e)));return(p-a-e*t).Length;}
/// <summary>
/// The endpoints and the midpoint must all be inside. The distance between two segments that do not
/// cross is the least of the four endpoint-to-segment distances.
/// </summary>
public bool ContainsSegment(V3 a,V3 b,double clearance){if(!Inside(a)||!Inside(b)||!Inside((a+b)*.5))return false;for(int i=0;i<Points.Count;i++){var c=Points[i];var d=Points[(i+1)%Points.Count];double dist=Intersects(a,b,c,d)?0:Math.Min(Math.Min(Distance(a,c,d),Distance(b,c,d)),Math.Min(Distance(c,a,b),Distance(d,a,b)));if(dist<clearance-1e-5)return false;}return true;}
/// <summary>
/// For axis 1, X and Y are swapped, so station is then an X value. Sorted crossings pair up into
/// inside spans: on the square at station 5, the crossings 0 and 10 give the span (0,10).
/// </summary>
public List<Tuple<double,double>> Clip(int axis,double station,double clearance){Func<V3,V3> S=q=>axis==0?q:new V3(q.Y,q.X,0);var p=Points.Select(S).ToList();var x=new List<double>();for(int i=0;i<p.Count;i++){var a=p[i];var b=p[(i+1)%p.Count];if((a.Y>station)!=(b.Y>station))x.Add(a.X+(station-a.Y)*(b.X-a.X)/(b.Y-a.Y));}x.Sort();List<Tuple<double,double>> free=new List<Tuple<double,double>>();for(int i=0;i+1<x.Count;i+=2)if(x[i+1]-x[i]>Eps)free.Add(Tuple.Create(x[i],x[i+1]));if(clearance<=0)return free;
double radius=Math.Max(0,clearance-1e-8);var forbidden=new List<Tuple<double,double>>();
// A vertex forbids a chord of half-width h. With radius 3 and d 2, h is √5.
Action<V3> addPoint=q=>{double d=station-q.Y;if(Math.Abs(d)<radius){double h=Math.Sqrt(Math.Max(0,radius*radius-d*d));forbidden.Add(Tuple.Create(q.X-h,q.X+h));}};
for(int i=0;i<p.Count;i++){var a=p[i];var b=p[(i+1)%p.Count];addPoint(a);var e=b-a;double len=e.Length;double lo=-1e12,hi=1e12;bool valid=true;
// bound narrows [lo,hi] to the t where alpha·t+beta lies in [min,max]. If alpha is near zero, the
// value is constant and valid becomes false when it is out of range.
Action<double,double,double,double> bound=(alpha,beta,min,max)=>{if(Math.Abs(alpha)<1e-12){if(beta<min-Eps||beta>max+Eps)valid=false;return;}double u=(min-beta)/alpha,v2=(max-beta)/alpha;lo=Math.Max(lo,Math.Min(u,v2));hi=Math.Min(hi,Math.Max(u,v2));};
// The distance from the edge's line, scaled by len, must be at most radius.
bound(-e.Y,e.X*(station-a.Y)+e.Y*a.X,-radius*len,radius*len);
// The projection onto the edge must fall within its length, where 0..len² is the scaled range.
bound(e.X,-e.X*a.X+e.Y*(station-a.Y),0,len*len);
if(valid&&hi>lo)forbidden.Add(Tuple.Create(lo,hi));}
// Each forbidden interval is cut out of every free span, which can split one span into two.
foreach(var f in forbidden){var next=new List<Tuple<double,double>>();foreach(var r in free){if(f.Item2<=r.Item1||f.Item1>=r.Item2){next.Add(r);continue;}if(f.Item1>r.Item1+Eps)next.Add(Tuple.Create(r.Item1,f.Item1));if(f.Item2<r.Item2-Eps)next.Add(Tuple.Create(f.Item2,r.Item2));}free=next;}
// Spans shorter than 1e-5 are dropped and the rest are returned sorted by start.
return free.Where(q=>q.Item2-q.Item1>1e-5).OrderBy(q=>q.Item1).ToList();}
}
