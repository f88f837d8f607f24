/*
 * Recognises a dog-leg stair from straight drawing segments that hold both a plan view and a
 * section view, and builds its flights, support beams and landings into an ExistingStairLayout.
 * Detect first finds repeated tread strips in plan, then reads each steep segment as a flight
 * soffit and pairs it with a stepped tread profile, with beam or landing edges at both ends, and
 * with a plan strip. Options are ranked per soffit, and each strip is given to one flight at most.
 * Landings are then found as closed plan rectangles touched by flight ends without a beam.
 * RepairSharedLandings may move those ends onto a shared landing, after which landings are found
 * again; Find wraps Detect and, only when the drawing as given fails, retries in rotated frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;

namespace ObtaVio.Geometry;
public sealed class StairDrawingDetection
{
    /// <summary>
    /// Rotation in radians that Find applied to the segments before the kept detection; it stays 0
    /// when Detect succeeds on the unrotated input.
    /// </summary>
    public double FrameRotation { get; set; }
    public ExistingStairLayout Layout { get; set; } = new ExistingStairLayout();
    public List<StairPlanStrip> PlanStrips { get; set; } = new List<StairPlanStrip>();
    /// <summary>
    /// User-facing messages; Find and Detect each insert a summary at index 0, so the newest
    /// summary comes first.
    /// </summary>
    public List<string> Notes { get; set; } = new List<string>();
    /// <summary>
    /// Every automatic change is also written to Notes, so this list is a subset of those messages.
    /// </summary>
    public List<string> AutomaticCorrections { get; set; } = new List<string>();
    /// <summary>
    /// Returns Detect's result at once if the unrotated segments work; rotations are tried only
    /// after an ArgumentException, and that first exception is rethrown if no rotation succeeds
    /// either.
    /// </summary>
    public static StairDrawingDetection Find(IEnumerable<StairPickSegment> source, DogLegStairParameters p)
    {
        var all = source.ToList();
        ArgumentException first;
        try { return Detect(all,p); }
        catch(ArgumentException e){ first=e; }
        // Candidate angles are the three quarter turns plus both directions of every straight
        // segment longer than 100, normalised into [0, 2π) and rounded to 3 decimals. The 8 most
        // frequent angles are kept. Rounding makes every value in a group equal, so the median
        // pick is just that angle. The final filter drops angle 0, which Detect already tried.
        var angles=new[]{Math.PI/2,Math.PI,3*Math.PI/2}
            .Concat(all.Where(s=>!s.Curved && (s.End-s.Start).Length>100)
                .SelectMany(s=>{double a=Math.Atan2(s.End.Y-s.Start.Y,s.End.X-s.Start.X);return new[]{a,a+Math.PI};})
                .Select(a=>((a%(2*Math.PI))+2*Math.PI)%(2*Math.PI))
                .Select(a=>Math.Round(a,3))
                .GroupBy(a=>a).OrderByDescending(g=>g.Count()).Take(8).Select(g=>g.OrderBy(a=>a).ElementAt(g.Count()/2)))
            .Where(a=>Math.Abs(Math.Sin(a))>1e-5 || Math.Cos(a)<0).Distinct().ToList();
        StairDrawingDetection best=null;
        foreach(var angle in angles)
        {
            double c=Math.Cos(angle),s=Math.Sin(angle);
            // Rotates each point by -angle. With angle π/2 (c=0, s=1), the point (0,1000) becomes
            // (1000,0), so a vertical run in the drawing becomes horizontal for Detect.
            Func<V3,V3> turn=q=>new V3(q.X*c+q.Y*s,-q.X*s+q.Y*c,q.Z);
            // Copies each segment with its Handle and Signature unchanged, so source references
            // still point at the drawing's own entities.
            var attempt=all.Select(v=>new StairPickSegment{Start=turn(v.Start),End=turn(v.End),Curved=v.Curved,Handle=v.Handle,Signature=v.Signature}).ToList();
            try
            {
                var found=Detect(attempt,p);
                // The weighting puts flights first, then beams, then landings. For example, 2
                // flights, 1 beam and 1 landing score 211, which beats 1 flight with 5 beams and 9
                // landings at 159. A tie keeps the earlier angle because only a strictly higher
                // score replaces best.
                if(best!=null && found.Layout.Flights.Count*100+found.Layout.Beams.Count*10+found.Layout.Landings.Count<=
                   best.Layout.Flights.Count*100+best.Layout.Beams.Count*10+best.Layout.Landings.Count) continue;
                found.FrameRotation=angle;best=found;
            }
            catch(ArgumentException){}
        }
        if(best==null) throw first;
        string note="Automatically aligned the stair drawing frame by "+(best.FrameRotation*180/Math.PI).ToString("0.#")+" degrees. Original drawing objects are unchanged.";
        best.Notes.Insert(0,note);best.AutomaticCorrections.Add(note);return best;
    }
    /// <summary>
    /// Runs only the tread-strip search, with the same straight-segment filter and 5000-segment
    /// limit as Detect.
    /// </summary>
    public static List<StairPlanStrip> FindPlanStrips(IEnumerable<StairPickSegment> source)
    {
        var all=source.Where(s=>!s.Curved && (s.End-s.Start).Length>.0001).ToList();
        if(all.Count>5000) throw new ArgumentException("Select the stair outlines only (at most 5000 straight segments).");
        return Strips(all);
    }
    /// <summary>
    /// Tolerance of 1 on the cross coordinate; segments of length 1 or less count as neither flat
    /// nor vertical.
    /// </summary>
    private static bool Flat(StairPickSegment s)=>!s.Curved && Math.Abs(s.Start.Y-s.End.Y)<1 && (s.End-s.Start).Length>1;
    private static bool Vertical(StairPickSegment s)=>!s.Curved && Math.Abs(s.Start.X-s.End.X)<1 && (s.End-s.Start).Length>1;
    private static double X0(StairPickSegment s)=>Math.Min(s.Start.X,s.End.X);
    private static double X1(StairPickSegment s)=>Math.Max(s.Start.X,s.End.X);
    private static double Y0(StairPickSegment s)=>Math.Min(s.Start.Y,s.End.Y);
    private static double Y1(StairPickSegment s)=>Math.Max(s.Start.Y,s.End.Y);
    /// <summary>
    /// Endpoint match tolerance of 2 drawing units, shared by the profile grouping and beam reuse.
    /// </summary>
    private static bool Near(V3 a,V3 b)=>(a-b).Length<2;
    /// <summary>
    /// Distance of x outside the interval [a, b], or 0 inside it. For example, Outside(5, 0, 3) is
    /// 2.
    /// </summary>
    private static double Outside(double x,double a,double b)=>Math.Max(0,Math.Max(a-x,x-b));
    /// <summary>
    /// Segments without a handle are dropped, and repeated handles collapse to one reference that
    /// keeps the first segment's signature.
    /// </summary>
    private static List<StairSourceReference> Refs(IEnumerable<StairPickSegment> segments)=>
        segments.Where(s=>!string.IsNullOrEmpty(s.Handle)).GroupBy(s=>s.Handle)
            .Select(g=>new StairSourceReference{Handle=g.Key,Signature=g.First().Signature}).ToList();
    /// <summary>
    /// Adds only references whose handle is not already in refs, so repeated merges never duplicate
    /// a handle.
    /// </summary>
    private static void Merge(List<StairSourceReference> refs,IEnumerable<StairSourceReference> more)
    {
        foreach(var s in more)
            if(!refs.Any(r=>r.Handle==s.Handle))refs.Add(s);
    }
    /// <summary>
    /// Groups vertical tread lines of at least 500 length that share their bottom and top Y within
    /// 2 of the group's first line. It then finds evenly spaced runs inside each group.
    /// </summary>
    private static List<StairPlanStrip> Strips(List<StairPickSegment> all)
    {
        var groups=new List<List<StairPickSegment>>();
        foreach(var segment in all.Where(s=>Vertical(s)&&Y1(s)-Y0(s)>=500))
        {
            var group=groups.FirstOrDefault(t=>Math.Abs(Y0(t[0])-Y0(segment))<2&&Math.Abs(Y1(t[0])-Y1(segment))<2);
            if(group==null)groups.Add(new List<StairPickSegment>{segment});else group.Add(segment);
        }
        var result=new List<StairPlanStrip>();
        foreach(var g in groups)
        {
            // Uses Start.X; a vertical segment's two ends differ in X by less than 1.
            var xs=g.Select(s=>s.Start.X).Distinct().OrderBy(x=>x).ToList();
            // Only neighbour gaps between 100 and 600 count as tread goings, and the pitch is
            // their upper median. For xs 0, 250, 500, 750, 2000, 2250, 2500, the 1250 gap is
            // ignored and the pitch is 250.
            var gaps=xs.Skip(1).Select((x,i)=>x-xs[i]).Where(d=>d>=100&&d<=600).OrderBy(d=>d).ToList();
            if(gaps.Count<2)continue;
            double pitch=gaps[gaps.Count/2];
            // Chooses the origin that puts the most positions on a grid of spacing pitch, within 2
            // units. Lines off that grid are dropped as noise.
            double best=xs.OrderByDescending(o=>xs.Count(x=>Math.Abs((x-o)/pitch-Math.Round((x-o)/pitch))*pitch<2)).First();
            var aligned=xs.Where(x=>Math.Abs((x-best)/pitch-Math.Round((x-best)/pitch))*pitch<2).ToList();
            var runs=new List<List<double>>();
            foreach(var position in aligned)
            {
                // A jump larger than 1.5 pitches starts a new run. In the example, 750 to 2000
                // splits the lines into two runs of four, so two strips result.
                if(runs.Count==0||position-runs.Last().Last()>pitch*1.5)runs.Add(new List<double>{position});else runs.Last().Add(position);
            }
            // Runs need at least three treads. Bottom and Top come from the first matching tread,
            // which is valid because the whole group shares Y within 2.
            foreach(var run in runs.Where(r=>r.Count>=3))
            {
                var treads=g.Where(s=>run.Any(x=>Math.Abs(x-s.Start.X)<2)).ToList();
                result.Add(new StairPlanStrip{Name="Plan strip "+(result.Count+1),Bottom=Y0(treads[0]),Top=Y1(treads[0]),
                    Left=run.Min(),Right=run.Max(),Going=pitch,Sources=Refs(treads)});
            }
        }
        return result;
    }
    /// <summary>
    /// Used when a flight end has neither a beam nor a stored edge. It looks for a long horizontal
    /// line near the end point and moves the end onto the slope's meeting point with that line.
    /// </summary>
    private static void InferCap(StairSectionChoice choice,bool upper,List<StairPickSegment> all)
    {
        var point=upper?choice.Upper:choice.Lower;
        var slope=(choice.Upper-choice.Lower).Unit();
        // sign points away from the flight along X at this end. For a flight rising to the right,
        // the upper end gives +1 and the lower end gives -1.
        double sign=Math.Sign(slope.X)*(upper?1:-1);
        // Candidates are flat lines at least 600 long within 350 vertically of the end. Join comes
        // from ExistingStairSection.Intersection, given the horizontal line through the candidate
        // and the slope line through the end point.
        var caps=all.Where(s=>Flat(s)&&X1(s)-X0(s)>=600&&Math.Abs(s.Start.Y-point.Y)<=350)
            .Select(s=>new{Segment=s,Join=ExistingStairSection.Intersection(new V3(0,s.Start.Y,0),new V3(1,0,0),point,slope)})
            .Where(c=>Outside(c.Join.X,X0(c.Segment),X1(c.Segment))<=500&&sign*((sign>0?X1(c.Segment):X0(c.Segment))-c.Join.X)>100)
            .OrderBy(c=>Math.Abs(c.Join.Y-point.Y)*3+Outside(c.Join.X,X0(c.Segment),X1(c.Segment))).ToList();
        if(caps.Count==0)return;
        var cap=caps[0];
        // The outer edge is placed at the candidate's far end on the outward side, at Join's
        // height.
        var edge=new V3(sign>0?X1(cap.Segment):X0(cap.Segment),cap.Join.Y,0);
        if(upper){choice.Upper=cap.Join;choice.UpperEdge=edge;}
        else{choice.Lower=cap.Join;choice.LowerEdge=edge;}
        Merge(choice.Sources,Refs(new[]{cap.Segment}));
    }
    /// <summary>
    /// Finds the nearest nearly horizontal line (slope within 1% of its length, or within 2) over
    /// 600 long that spans the band's midpoint and lies 80 to 600 above the join. If join.Y is 1000
    /// and such a line sits at 1180, the thickness is 180; with no such line the fallback is used.
    /// </summary>
    private static double Thickness(V3 join,V3 outside,List<StairPickSegment> all,double fallback)
    {
        double middle=(join.X+outside.X)/2;
        var depths=all.Where(s=>!s.Curved&&X1(s)-X0(s)>600&&Math.Abs(s.End.Y-s.Start.Y)<Math.Max(2,(s.End-s.Start).Length*.01)
                &&Outside(middle,X0(s),X1(s))<2&&Y0(s)-join.Y>80&&Y1(s)-join.Y<600)
            .Select(s=>Y0(s)-join.Y).OrderBy(x=>x).ToList();
        return depths.Count!=0?Math.Floor(depths[0]+.01):fallback;
    }
    /// <summary>
    /// Throws ArgumentException if the flight's soffit midpoint lies more than one going plus 2
    /// outside the strip, or if the strip's Y range differs by more than 2 from the flight's own
    /// support beam.
    /// </summary>
    public void ApplyStrip(ExistingStairFlight f,StairPlanStrip strip)
    {
        if(Outside((f.Soffit[1].X+f.Soffit[2].X)/2,strip.Left-strip.Going,strip.Right+strip.Going)>2)
            throw new ArgumentException("This plan strip is not aligned with the selected section. Choose the corresponding strip, or use manual flight mapping for displaced views.");
        var beam=Layout.Beams.FirstOrDefault(b=>b.Id==f.LowerBeamId||b.Id==f.UpperBeamId);
        if(beam!=null)
        {
            var area=ExistingStair.Measure(beam.Plan);
            if(Math.Abs(area.Start.Y-strip.Bottom)>2||Math.Abs(area.Start.Y+area.Length-strip.Top)>2)
                throw new ArgumentException("This strip does not contain the detected support beam. Choose the highlighted beam's plan strip.");
        }
        // The plan runs along X from the lower join to the upper join at the strip bottom, and its
        // width point sets the strip height.
        f.Plan=new StairPlanArea{Start=new V3(f.Soffit[1].X,strip.Bottom,0),End=new V3(f.Soffit[2].X,strip.Bottom,0),WidthPoint=new V3(f.Soffit[1].X,strip.Top,0)};
        Merge(f.Sources,strip.Sources);
    }
    /// <summary>
    /// Returns true when the spans, sorted by start, chain without a gap over 2 from start until
    /// the reach is within 2 of end. For example, (0,300) and (301,700) cover 0 to 700. With no
    /// spans it always returns false.
    /// </summary>
    private static bool Covers(IEnumerable<Tuple<double,double>> spans,double start,double end)
    {
        double reach=start;
        foreach(var span in spans.OrderBy(s=>s.Item1))
        {
            // Spans that end before the current reach add nothing and are skipped, so they cannot
            // cause a false gap.
            if(span.Item2<reach)continue;
            if(span.Item1>reach+2)return false;
            reach=Math.Max(reach,span.Item2);
            if(reach>=end-2)return true;
        }
        return false;
    }
    /// <summary>
    /// Searches the plan band spanned by all strips for rectangles of at least 600 by 600, built
    /// from pairs of distinct vertical X values and pairs of flat Y values. The loops are quartic
    /// in the number of distinct coordinates.
    /// </summary>
    private void Landings(List<StairPickSegment> all)
    {
        if(PlanStrips.Count==0)return;
        double y0=PlanStrips.Min(s=>s.Bottom),y1=PlanStrips.Max(s=>s.Top);
        var edges=all.Where(s=>!s.Curved&&Y0(s)>=y0-2&&Y1(s)<=y1+2&&(Flat(s)||Vertical(s))).ToList();
        var xs=edges.Where(s=>Vertical(s)).Select(s=>Math.Round(s.Start.X,3)).Distinct().OrderBy(x=>x).ToList();
        var ys=edges.Where(s=>Flat(s)).Select(s=>Math.Round(s.Start.Y,3)).Distinct().OrderBy(y=>y).ToList();
        var found=new List<ExistingStairLanding>();
        for(int i=0;i<xs.Count;i++)for(int j=i+1;j<xs.Count;j++)
        {
            double left=xs[i],right=xs[j];
            if(right-left<600)continue;
            for(int h=0;h<ys.Count;h++)for(int k=h+1;k<ys.Count;k++)
            {
                double bottom=ys[h],top=ys[k];
                if(top-bottom<600)continue;
                Func<double,bool> flatCovered=y=>Covers(edges.Where(s=>Flat(s)&&Math.Abs(s.Start.Y-y)<2).Select(s=>Tuple.Create(X0(s),X1(s))),left,right);
                Func<double,bool> verticalCovered=x=>Covers(edges.Where(s=>Vertical(s)&&Math.Abs(s.Start.X-x)<2).Select(s=>Tuple.Create(Y0(s),Y1(s))),bottom,top);
                // All four sides must be fully drawn, as checked by Covers.
                if(!flatCovered(bottom)||!flatCovered(top)||!verticalCovered(left)||!verticalCovered(right))continue;
                // A vertical line inside the rectangle overlapping more than half its height means
                // tread lines cross it, so the rectangle is treated as part of a flight rather
                // than a landing.
                if(edges.Any(s=>Vertical(s)&&s.Start.X>left+2&&s.Start.X<right-2&&Math.Min(top,Y1(s))-Math.Max(bottom,Y0(s))>(top-bottom)*.5))continue;
                var caps=new List<Tuple<ExistingStairFlight,bool>>();
                // Only flight ends without a beam can rest on a landing. An end counts when its
                // band midpoint falls inside the rectangle's X range and its plan overlaps the
                // rectangle by more than 100 in Y.
                foreach(var flight in Layout.Flights)foreach(bool upper in new[]{false,true})
                {
                    if(ExistingStairSection.Beam(Layout,flight,upper)!=null)continue;
                    var join=flight.Soffit[upper?2:1];var outside=flight.Soffit[upper?3:0];
                    var area=ExistingStair.Measure(flight.Plan);
                    if(Outside((join.X+outside.X)/2,left,right)<2&&Math.Min(top,area.Start.Y+area.Width)-Math.Max(bottom,area.Start.Y)>100)
                        caps.Add(Tuple.Create(flight,upper));
                }
                if(caps.Count==0)continue;
                double start=left,end=right;
                // With a single flight touching the rectangle, the landing is trimmed to start at
                // that flight's join on its outward side, so it does not overlap the flight. With
                // two or more, the full rectangle is kept.
                if(caps.Count==1)
                {
                    var only=caps[0].Item1;
                    var join=only.Soffit[caps[0].Item2?2:1];var outside=only.Soffit[caps[0].Item2?3:0];
                    if(outside.X<join.X)end=Math.Min(end,join.X);else start=Math.Max(start,join.X);
                }
                if(end-start<100)continue;
                var firstCap=caps[0];
                // The section level comes from the first touching flight's join, and the thickness
                // is the thinnest value that ExistingStairSection.Thickness gives over all
                // touching ends.
                double level=firstCap.Item1.Soffit[firstCap.Item2?2:1].Y;
                double thickness=caps.Min(cap=>ExistingStairSection.Thickness(cap.Item1,cap.Item2));
                found.Add(new ExistingStairLanding
                {
                    Name="Landing "+(found.Count+1),
                    Plan=new StairPlanArea{Start=new V3(start,bottom,0),End=new V3(end,bottom,0),WidthPoint=new V3(start,top,0)},
                    Thickness=thickness,
                    HasSection=true,
                    SectionStart=new V3(start,level,0),
                    SectionEnd=new V3(end,level,0),
                    ConcreteSide=new V3(start,level+thickness,0),
                    Sources=Refs(edges.Where(s=>(Vertical(s)&&(Math.Abs(s.Start.X-left)<2||Math.Abs(s.Start.X-right)<2))||(Flat(s)&&(Math.Abs(s.Start.Y-bottom)<2||Math.Abs(s.Start.Y-top)<2))))
                });
            }
        }
        // Larger rectangles are placed first, and any candidate overlapping an existing landing by
        // more than 2 in both axes is skipped. Nested and overlapping rectangles therefore leave
        // only the largest, and kept landings are renumbered in order.
        foreach(var landing in found.OrderByDescending(l=>ExistingStair.Measure(l.Plan).Length*ExistingStair.Measure(l.Plan).Width))
        {
            var area=ExistingStair.Measure(landing.Plan);
            if(Layout.Landings.Any(l=>{var other=ExistingStair.Measure(l.Plan);
                return Math.Min(other.Start.X+other.Length,area.Start.X+area.Length)>Math.Max(other.Start.X,area.Start.X)+2
                    && Math.Min(other.Start.Y+other.Width,area.Start.Y+area.Width)>Math.Max(other.Start.Y,area.Start.Y)+2;}))continue;
            landing.Name="Landing "+(Layout.Landings.Count+1);
            Layout.Landings.Add(landing);
        }
    }
    /// <summary>
    /// Throws ArgumentException when there are too many segments, no plan strips or no complete
    /// flight. Errors from individual soffits are collected into Notes instead.
    /// </summary>
    public static StairDrawingDetection Detect(IEnumerable<StairPickSegment> source, DogLegStairParameters p)
    {
        var all=source.Where(s=>!s.Curved && (s.End-s.Start).Length>.0001).ToList();
        if(all.Count>5000) throw new ArgumentException("Select the stair outlines only (at most 5000 straight segments).");
        var result=new StairDrawingDetection{PlanStrips=Strips(all)};
        result.Layout.ConnectionDetailScale=2;
        if(result.PlanStrips.Count==0) throw new ArgumentException("No repeated stair treads were found in PLAN. Select the stair plan and section together. Straight lines and polylines are both supported.");
        var profiles=TreadProfiles(all);
        // Segments with more than 200 run and 100 rise are treated as possible soffit lines, taken
        // bottom first.
        var slopes=all.Where(s=>Math.Abs(s.End.X-s.Start.X)>200 && Math.Abs(s.End.Y-s.Start.Y)>100)
            .OrderBy(s=>Math.Min(s.Start.Y,s.End.Y)).ToList();
        var options=new List<FlightOption>();
        int number=0;
        foreach(var slope in slopes)
        {
            try
            {
                // Reads the section around the slope's midpoint; ReadSection failures become notes
                // for that slope only.
                var section=StairPickGeometry.ReadSection(new[]{slope},all,(slope.Start+slope.End)*.5);
                var profile=ProfileFor(section,profiles);
                if(profile==null) continue;
                var lowerBeams=SupportBeams(section.Lower,all,result.PlanStrips);
                var upperBeams=SupportBeams(section.Upper,all,result.PlanStrips);
                bool candidate=false;
                foreach(var strip in result.PlanStrips)
                {
                    bool goingOverlap=Outside((section.Lower.X+section.Upper.X)/2,strip.Left-strip.Going,strip.Right+strip.Going)<=2;
                    if(!goingOverlap)continue;
                    var lowerMatch=lowerBeams.Where(b=>ReferenceEquals(b.Strip,strip)).OrderByDescending(b=>b.Confidence).FirstOrDefault();
                    var upperMatch=upperBeams.Where(b=>ReferenceEquals(b.Strip,strip)).OrderByDescending(b=>b.Confidence).FirstOrDefault();
                    // If support beams were found at an end but none in this strip's band, the
                    // strip does not belong to this flight and is skipped.
                    if(lowerBeams.Count>0 && lowerMatch==null)continue;
                    if(upperBeams.Count>0 && upperMatch==null)continue;
                    // The JSON round trip gives each strip its own copy of the section, so edges
                    // set for one strip do not leak into the next.
                    var attempt=Json.Read<StairSectionChoice>(Json.Write(section));
                    var direction=Math.Sign(attempt.Upper.X-attempt.Lower.X);
                    // The outer edge is the beam face on the side away from the flight. For a
                    // flight rising to the right (direction > 0), the lower edge is the beam's
                    // left face at SectionOrigin.X, and the upper edge is its right face at
                    // SectionOrigin.X plus Width.
                    if(lowerMatch!=null)attempt.LowerEdge=new V3(lowerMatch.Beam.SectionOrigin.X+(direction<0?lowerMatch.Beam.Width:0),attempt.Lower.Y,0);
                    else if(!attempt.LowerEdge.HasValue)InferCap(attempt,false,all);
                    if(upperMatch!=null)attempt.UpperEdge=new V3(upperMatch.Beam.SectionOrigin.X+(direction>0?upperMatch.Beam.Width:0),attempt.Upper.Y,0);
                    else if(!attempt.UpperEdge.HasValue)InferCap(attempt,true,all);
                    if(!attempt.LowerEdge.HasValue || !attempt.UpperEdge.HasValue)continue;
                    var axis=(attempt.Upper-attempt.Lower).Unit();
                    // The normal is flipped to point upward so that positive distances measure
                    // height above the soffit.
                    var normal=new V3(-axis.Y,axis.X,0);if(normal.Y<0)normal*=-1;
                    double axisLength=(attempt.Upper-attempt.Lower).Length;
                    var points=profile.SelectMany(t=>new[]{t.Start,t.End}).Where(q=>V3.Dot(q-attempt.Lower,axis)>=0 && V3.Dot(q-attempt.Lower,axis)<=axisLength && V3.Dot(q-attempt.Lower,normal)>80).ToList();
                    if(points.Count==0)continue;
                    // The waist is the smallest distance, rounded down, from the soffit line to a
                    // profile point more than 80 above it within the soffit's length.
                    double at=Math.Floor(points.Min(q=>V3.Dot(q-attempt.Lower,normal))+.001);
                    var flight=new ExistingStairFlight
                    {
                        Name="Flight "+(number+1),
                        Soffit=new List<V3>{attempt.LowerEdge.Value,attempt.Lower,attempt.Upper,attempt.UpperEdge.Value},
                        WaistPoint=StairPickGeometry.WaistPoint(attempt.Lower,attempt.Upper,at),
                        LandingThickness=p.LandingThickness,
                        LowerLandingThickness=lowerMatch!=null?(double?)null:Thickness(attempt.Lower,attempt.LowerEdge.Value,all,p.LandingThickness),
                        UpperLandingThickness=upperMatch!=null?(double?)null:Thickness(attempt.Upper,attempt.UpperEdge.Value,all,p.LandingThickness),
                        Sources=attempt.Sources
                    };
                    Merge(flight.Sources,Refs(profile));
                    // Score is the sum of the beam confidences at both ends, so it runs from 0 to
                    // 4.
                    options.Add(new FlightOption{Slope=slope,Flight=flight,Strip=strip,Lower=lowerMatch,Upper=upperMatch,Score=(lowerMatch?.Confidence??0)+(upperMatch?.Confidence??0)});
                    candidate=true;
                }
                // number only advances when a slope gives at least one option, so flight names
                // stay consecutive.
                if(candidate)number++;else result.Notes.Add("An inclined section has steps, but its landing/support edges or matching plan strip are incomplete. Check the highlighted concrete and beam outlines.");
            }
            catch(ArgumentException e){result.Notes.Add(e.Message);}
        }
        var used=new HashSet<StairPlanStrip>();
        // Soffits with the strongest beam evidence choose first. Each takes its best unused strip,
        // with ties broken by the smallest offset between the strip centre and the flight centre.
        foreach(var cut in options.GroupBy(o=>o.Slope).OrderByDescending(g=>g.Max(o=>o.Score)))
        {
            var chosen=cut.Where(o=>!used.Contains(o.Strip)).OrderByDescending(o=>o.Score).ThenBy(o=>Math.Abs((o.Strip.Left+o.Strip.Right-o.Flight.Soffit[1].X-o.Flight.Soffit[2].X)/2)).FirstOrDefault();
            if(chosen==null)continue;
            var flight=chosen.Flight;
            // AddSupport reuses a matching beam already in the layout, so two flights on one beam
            // share its id.
            var lowerBeam=result.AddSupport(chosen.Lower);
            var upperBeam=result.AddSupport(chosen.Upper);
            flight.LowerBeamId=lowerBeam?.Id??"";
            flight.UpperBeamId=upperBeam?.Id??"";
            result.Layout.Flights.Add(flight);
            result.ApplyStrip(flight,chosen.Strip);
            used.Add(chosen.Strip);
        }
        if(result.Layout.Flights.Count==0) throw new ArgumentException("Found "+result.PlanStrips.Count+" plan tread strip(s), but no complete section flight. "+string.Join(" ",result.Notes.Distinct().Take(2))+" Select the section's stepped top, sloping underside and support outlines together; their entities do not need to be joined.");
        result.Landings(all);
        // Moving a flight end changes its soffit points, and landing detection depends on those
        // points, so landings are rebuilt from scratch.
        if(result.RepairSharedLandings(all))
        {
            result.Layout.Landings.Clear();
            result.Landings(all);
        }
        // Reference lines are every drawing segment whose handle was used by any detected element.
        // IsPlan marks those lying within the strips' Y band, with a tolerance of 2.
        var handles=new HashSet<string>(result.Layout.Flights.SelectMany(f=>f.Sources).Concat(result.Layout.Landings.SelectMany(l=>l.Sources)).Concat(result.Layout.Beams.SelectMany(b=>b.Sources)).Select(s=>s.Handle));
        double planBottom=result.PlanStrips.Min(s=>s.Bottom),planTop=result.PlanStrips.Max(s=>s.Top);
        result.Layout.ReferenceLines=all.Where(s=>handles.Contains(s.Handle))
            .Select(s=>{var q=new StairReferenceLine{Start=s.Start,End=s.End};
                q.IsPlan=Math.Min(s.Start.Y,s.End.Y)>=planBottom-2 && Math.Max(s.Start.Y,s.End.Y)<=planTop+2;return q;}).ToList();
        result.Notes.Insert(0,"Check each highlighted flight against its plan strip. Plan may be above or below section; lines and polylines may be mixed. Review inferred support bands. No reinforcement design is inferred.");
        return result;
    }
    private static List<List<StairPickSegment>> TreadProfiles(List<StairPickSegment> all)
    {
        var remaining=new HashSet<StairPickSegment>(all.Where(s=>(Vertical(s) && Y1(s)-Y0(s)>60 && Y1(s)-Y0(s)<400)
            || (Flat(s) && X1(s)-X0(s)>100 && X1(s)-X0(s)<600)));
        var result=new List<List<StairPickSegment>>();
        while(remaining.Count>0)
        {
            var first=remaining.First();remaining.Remove(first);
            // The queue gives a breadth-first fill; the order does not change the resulting group.
            var group=new List<StairPickSegment>{first};var stack=new Queue<StairPickSegment>();stack.Enqueue(first);
            while(stack.Count>0)
            {
                var current=stack.Dequeue();
                foreach(var s in remaining.Where(s=>Near(s.Start,current.Start)||Near(s.End,current.Start)||Near(s.Start,current.End)||Near(s.End,current.End)).ToList()){remaining.Remove(s);group.Add(s);stack.Enqueue(s);}
            }
            if(group.Count(Vertical)>=3 && group.Count(Flat)>=3)result.Add(group);
        }
        return result;
    }
    /// <summary>
    /// Each profile is cut down to segments with an endpoint above the soffit, 80 to 600 along its
    /// normal and within its length. The surviving profile closest to the soffit line is returned,
    /// or null when none keeps three risers and three treads.
    /// </summary>
    private static List<StairPickSegment> ProfileFor(StairSectionChoice section,List<List<StairPickSegment>> profiles)
    {
        var axis=(section.Upper-section.Lower).Unit();var normal=new V3(-axis.Y,axis.X,0);if(normal.Y<0)normal*=-1;
        double axisLength=(section.Upper-section.Lower).Length;
        Func<V3,bool> near=q=>V3.Dot(q-section.Lower,axis)>0 && V3.Dot(q-section.Lower,axis)<axisLength && V3.Dot(q-section.Lower,normal)>80 && V3.Dot(q-section.Lower,normal)<600;
        return profiles.Select(g=>g.Where(s=>near(s.Start)||near(s.End)).ToList()).Where(g=>g.Count(Vertical)>=3 && g.Count(Flat)>=3).OrderBy(g=>g.SelectMany(s=>new[]{s.Start,s.End}).Where(near).Min(q=>V3.Dot(q-section.Lower,normal))).FirstOrDefault();
    }
    /// <summary>
    /// Looks for a rectangular beam section whose inner vertical face passes through the flight end
    /// at.
    /// </summary>
    private static List<BeamMatch> SupportBeams(V3 at,List<StairPickSegment> all,List<StairPlanStrip> strips)
    {
        var raw=new List<BeamMatch>();
        // The face must lie on at.X, span at.Y, and be more than 100 tall.
        foreach(var face in all.Where(s=>Vertical(s)&&Math.Abs(s.Start.X-at.X)<2&&at.Y>=Y0(s)-2&&at.Y<=Y1(s)+2&&Y1(s)-Y0(s)>100))
        {
            double bottom=Y0(face),faceTop=Y1(face);
            foreach(var underside in all.Where(s=>Flat(s)&&Math.Abs(s.Start.Y-bottom)<2&&(Math.Abs(X0(s)-at.X)<2||Math.Abs(X1(s)-at.X)<2)))
            {
                // The underside starts at the face bottom with one end on at.X. Its width must be
                // 150 to 3000, and other is its far end.
                double left=X0(underside),right=X1(underside),width=right-left;if(width<150||width>3000)continue;
                double other=Math.Abs(left-at.X)<2?right:left;
                var side=all.FirstOrDefault(s=>Vertical(s)&&Math.Abs(s.Start.X-other)<2&&Math.Abs(Y0(s)-bottom)<2&&Y1(s)>=faceTop-2&&Y1(s)>at.Y+40);
                if(side==null)continue;
                double top=Y1(side),depth=top-bottom;
                // The depth must be at least the smaller of 200 and 30% of the width. A 300 wide
                // beam therefore needs a depth of at least 90.
                if(depth<Math.Min(200,width*.3)||depth>3000)continue;
                var shelf=all.Where(s=>Flat(s)&&Math.Abs(s.Start.Y-top)<2).ToList();
                bool sideCovers=Covers(shelf.Select(s=>Tuple.Create(X0(s),X1(s))),left,right);
                // The top is accepted when its horizontal line covers the full width, or else as a
                // roof: the face ends at the flight end, the top is within 600 above it, and a
                // top-level line reaches the far side for at least min(100, 30% of the width).
                bool roof=Math.Abs(faceTop-at.Y)<2 && top-at.Y<600 && shelf.Any(s=>Outside(other,X0(s),X1(s))<2 && Math.Min(right,X1(s))-Math.Max(left,X0(s))>=Math.Min(100,width*.3));
                if(!sideCovers && !roof)continue;
                foreach(var strip in strips)
                {
                    // Beam ends may lie up to 1.5 goings beyond the strip's tread lines.
                    double depthAllowance=strip.Going*1.5;
                    if(Outside(at.X,strip.Left-depthAllowance,strip.Right+depthAllowance)>2)continue;
                    var plan=all.Where(s=>(Flat(s)||Vertical(s))&&Y0(s)>=strip.Bottom-2&&Y1(s)<=strip.Top+2).ToList();
                    bool top2=Covers(plan.Where(s=>Vertical(s)&&Math.Abs(s.Start.X-left)<2).Select(s=>Tuple.Create(Y0(s),Y1(s))),strip.Bottom,strip.Top);
                    bool bottom2=Covers(plan.Where(s=>Vertical(s)&&Math.Abs(s.Start.X-right)<2).Select(s=>Tuple.Create(Y0(s),Y1(s))),strip.Bottom,strip.Top);
                    bool end1=Covers(plan.Where(s=>Flat(s)&&Math.Abs(s.Start.Y-strip.Bottom)<2).Select(s=>Tuple.Create(X0(s),X1(s))),left,right);
                    bool end2=Covers(plan.Where(s=>Flat(s)&&Math.Abs(s.Start.Y-strip.Top)<2).Select(s=>Tuple.Create(X0(s),X1(s))),left,right);
                    // In plan, a beam needs both side lines (top2, bottom2) over the strip height,
                    // or one side line plus both end lines across its width. Both sides give
                    // confidence 2; the other case gives 1.
                    if(!(top2&&bottom2) && !((top2||bottom2)&&(end1&&end2)))continue;
                    var evidence=new[]{face,underside,side}.Concat(shelf).Concat(plan.Where(s=>(Vertical(s)&&(Math.Abs(s.Start.X-left)<2||Math.Abs(s.Start.X-right)<2))||(Flat(s)&&(Math.Abs(s.Start.Y-strip.Bottom)<2||Math.Abs(s.Start.Y-strip.Top)<2))));
                    // Plan Start to End runs along the strip height at the left face, and
                    // WidthPoint sets the beam width along X.
                    var beam=new StairSupportBeam{Width=width,Depth=depth,SectionOrigin=new V3(left,bottom,0),
                        Plan=new StairPlanArea{Start=new V3(left,strip.Bottom,0),End=new V3(left,strip.Top,0),WidthPoint=new V3(right,strip.Bottom,0)},
                        Sources=Refs(evidence)};
                    raw.Add(new BeamMatch{Beam=beam,Strip=strip,Confidence=(top2&&bottom2)?2:1});
                }
            }
        }
        // Identical beams found through several faces or undersides collapse into one per strip,
        // keeping the higher confidence.
        return raw.GroupBy(m=>m.Strip.Name+"/"+Math.Round(m.Beam.SectionOrigin.X,2)+"/"+Math.Round(m.Beam.SectionOrigin.Y,2)+"/"+Math.Round(m.Beam.Width,2)+"/"+Math.Round(m.Beam.Depth,2))
            .Select(g=>g.OrderByDescending(m=>m.Confidence).First()).ToList();
    }
    /// <summary>
    /// Reuses a beam whose section origin, size and plan Y range match within 2. Otherwise it names
    /// and adds the new beam, and a confidence of 1 adds a warning note.
    /// </summary>
    private StairSupportBeam AddSupport(BeamMatch match)
    {
        if(match==null)return null;
        var beam=match.Beam;
        var existing=Layout.Beams.FirstOrDefault(v=>Near(v.SectionOrigin,beam.SectionOrigin)&&Math.Abs(v.Width-beam.Width)<2&&Math.Abs(v.Depth-beam.Depth)<2&&Math.Abs(v.Plan.Start.Y-beam.Plan.Start.Y)<2&&Math.Abs(v.Plan.End.Y-beam.Plan.End.Y)<2);
        if(existing!=null)return existing;
        beam.Name="Support beam "+(Layout.Beams.Count+1);Layout.Beams.Add(beam);
        if(match.Confidence==1)Notes.Add(beam.Name+": its plan band follows the measured section width and the matching flight strip. Check the highlighted support band before using this layout.");
        return beam;
    }
    /// <summary>
    /// Merges flat lines at exactly this level (within 0.1) that lie inside the landing extended by
    /// one going. Neighbouring lines join into one run when they are no more than 2 apart.
    /// </summary>
    private static List<FloorRun> FloorRuns(IEnumerable<StairPickSegment> all,double level,double left,double right,double going)
    {
        var runs=new List<FloorRun>();
        foreach(var s in all.Where(s=>Flat(s)&&Math.Abs(s.Start.Y-level)<.1&&X0(s)>=left-going-2&&X1(s)<=right+going+2).OrderBy(X0))
        {
            if(runs.Count==0 || X0(s)>runs.Last().Right+2)runs.Add(new FloorRun{Left=X0(s),Right=X1(s)});
            var run=runs.Last();run.Right=Math.Max(run.Right,X1(s));run.Segments.Add(s);
        }
        return runs;
    }
    /// <summary>
    /// Tries to extend each flight end without a beam onto the single landing whose section level
    /// and plan match it. It returns true when any soffit was changed.
    /// </summary>
    public bool RepairSharedLandings(IEnumerable<StairPickSegment> source)
    {
        var all=source.Where(s=>!s.Curved && (s.End-s.Start).Length>.0001).ToList();bool changed=false;
        var profiles=TreadProfiles(all);
        foreach(var f in Layout.Flights)foreach(bool upper in new[]{false,true})
        {
            if(f.Soffit.Count!=4 || ExistingStairSection.Beam(Layout,f,upper)!=null)continue;
            int join=upper?2:1,outside=upper?3:0;
            var oldJoin=f.Soffit[join];var oldOutside=f.Soffit[outside];
            var area=ExistingStair.Measure(f.Plan);
            // Only plans laid along the drawing axes are handled: area.X must have no Y component,
            // and area.Y must be the unit Y direction within .001.
            if(Math.Abs(area.X.Y)>.001 || Math.Abs(area.Y.X)>.001 || Math.Abs(area.Y.Y-1)>.001)continue;
            var strip=PlanStrips.FirstOrDefault(s=>Math.Abs(s.Bottom-area.Start.Y)<2 && Math.Abs(s.Top-s.Bottom-area.Width)<2);if(strip==null)continue;
            double going=strip.Going,sign=Math.Sign(f.Soffit[2].X-f.Soffit[1].X)*(upper?1:-1);
            // True when the current band between join and outer edge is longer than 1.5 goings
            // plus 2.
            bool existingBandTooShort=Math.Abs(oldJoin.X-oldOutside.X)>going*1.5+2;
            // Looks for a short tread line in a section profile at the join's level that overlaps
            // the current band by more than 20 and touches a riser. Such a line shows that the end
            // stops at a tread rather than a landing underside.
            bool sectionTreadendUsable=profiles.Any(profile=>profile.Any(s=>Flat(s)
                && Math.Abs(s.Start.Y-oldJoin.Y)<2 && X1(s)-X0(s)<=going*1.5
                && Math.Min(X1(s),Math.Max(oldJoin.X,oldOutside.X))-Math.Max(X0(s),Math.Min(oldJoin.X,oldOutside.X))>20
                && profile.Any(v=>Vertical(v)&&(Near(v.Start,s.Start)||Near(v.End,s.Start)||Near(v.Start,s.End)||Near(v.End,s.End)))));
            if(existingBandTooShort && !sectionTreadendUsable)continue;
            var axis=(f.Soffit[2]-f.Soffit[1]).Unit();
            var matches=new List<LandingMatch>();
            foreach(var landing in Layout.Landings.Where(l=>l.HasSection))
            {
                var L=ExistingStair.Measure(landing.Plan);
                double left=L.Start.X,right=L.Start.X+L.Length;
                if(Math.Abs(L.X.Y)>.001 || Math.Abs(L.Y.X)>.001 || Math.Abs(L.Y.Y-1)>.001 ||
                   Math.Min(L.Start.Y+L.Width,area.Start.Y+area.Width)-Math.Max(L.Start.Y,area.Start.Y)<area.Width-2)continue;
                // inside is the landing edge facing the flight, and far is the opposite edge.
                double inside=sign>0?left:right,far=sign>0?right:left;
                // Covers the case where the outer edge already sits at the landing's far edge but
                // the join sits at a tread level, not the landing level. The end is then re-cut
                // even though the outer edge is not on the inside edge.
                bool formedEndTooShort=existingBandTooShort && sectionTreadendUsable && Math.Abs(oldOutside.X-far)<2 && Math.Abs(landing.SectionStart.Y-oldJoin.Y)>2;
                if(Math.Abs(oldOutside.X-inside)>2 && !formedEndTooShort)continue;
                if(Math.Abs(oldJoin.X-inside)>going*1.5+2)continue;
                double level=landing.SectionStart.Y;
                // The landing section must be level, and its level must lie within one landing
                // thickness of the join. A level change of more than 2 is allowed only with a
                // usable tread end.
                if(Math.Abs(landing.SectionEnd.Y-level)>2 || Math.Abs(level-oldJoin.Y)>landing.Thickness+2)continue;
                if(Math.Abs(level-oldJoin.Y)>2 && !sectionTreadendUsable)continue;
                // The join moves along the soffit to the landing level. With a slope of 0.6 and
                // the join at (1000,500), level 440 moves it to (900,440). At the lower end of a
                // flight rising right, sign is -1, so this counts as outward.
                var joinPoint=ExistingStairSection.Intersection(new V3(0,level,0),new V3(1,0,0),oldJoin,axis);
                // The new join may not move back into the flight by more than 2, and it must stay
                // within 1.5 goings of both the old join and the landing's inside edge.
                if(sign*(joinPoint.X-oldJoin.X)<-2||Math.Abs(joinPoint.X-oldJoin.X)>going*1.5+2||Math.Abs(joinPoint.X-inside)>going*1.5+2)continue;
                var runs=FloorRuns(all,level,left,right,going)
                    .Where(run=>run.Right-run.Left>=600 && Math.Min(run.Right,right)-Math.Max(run.Left,left)>=Math.Min(600,L.Length*.5)
                        && Math.Abs((sign>0?run.Right:run.Left)-far)<=going+2).ToList();
                if(runs.Count==0)continue;
                // The outer edge goes to whichever lies further outward, the far edge or the
                // farthest floor run.
                double outsideX=sign>0?Math.Max(far,runs.Max(run=>run.Right)):Math.Min(far,runs.Min(run=>run.Left));
                // The change is made only if it lengthens the band by more than 2, unless the
                // tread-end case applies.
                if(sign*(outsideX-joinPoint.X)<=Math.Abs(oldOutside.X-oldJoin.X)+2 && !formedEndTooShort)continue;
                matches.Add(new LandingMatch{Landing=landing,Join=joinPoint,Outside=new V3(outsideX,level,0),Evidence=runs.SelectMany(run=>run.Segments).ToList()});
            }
            // Matches with the same join and outer point count once. If several distinct matches
            // remain, the end is left unchanged and a note is added.
            var unique=matches.GroupBy(m=>Math.Round(m.Join.X,2)+"/"+Math.Round(m.Join.Y,2)+"/"+Math.Round(m.Outside.X,2)).Select(g=>g.First()).ToList();
            if(unique.Count!=1)
            {
                if(unique.Count>1)Notes.Add(f.Name+": more than one shared landing could match this end. Check its mapping; no automatic extension was made.");
                continue;
            }
            var match=unique[0];
            // The waist is read before the soffit moves, so the new waist point keeps the same
            // thickness.
            double waist=ExistingStair.Waist(f);
            f.Soffit[join]=match.Join;
            f.Soffit[outside]=match.Outside;
            f.WaistPoint=StairPickGeometry.WaistPoint(f.Soffit[1],f.Soffit[2],waist);
            if(upper)f.UpperLandingThickness=match.Landing.Thickness;else f.LowerLandingThickness=match.Landing.Thickness;
            Merge(f.Sources,match.Landing.Sources);Merge(f.Sources,Refs(match.Evidence));
            // ApplyStrip rebuilds the plan from the moved joins. It throws if the result no longer
            // fits the strip or its beam.
            ApplyStrip(f,strip);
            string detail=f.Name+" / "+(upper?"upper":"lower")+" end: automatically matched "+match.Landing.Name+" using its plan boundary and section underside; "+
                (sectionTreadendUsable?"short tread-level":"partial underside")+" edge corrected.";
            AutomaticCorrections.Add(detail);Notes.Add(detail);
            changed=true;
        }
        return changed;
    }
    /// <summary>
    /// One possible pairing of a soffit segment with a plan strip, ranked by Score during selection
    /// in Detect.
    /// </summary>
    private sealed class FlightOption
    {
        public StairPickSegment Slope;public ExistingStairFlight Flight;public StairPlanStrip Strip;
        public BeamMatch Lower,Upper;public int Score;
    }
    /// <summary>
    /// A beam found for one strip, with confidence 2 when both plan side lines are drawn and 1
    /// otherwise.
    /// </summary>
    private sealed class BeamMatch
    {
        public StairSupportBeam Beam;public StairPlanStrip Strip;public int Confidence;
    }
    /// <summary>
    /// A candidate shared landing for one flight end, with the new join and outer points and the
    /// floor lines that support it.
    /// </summary>
    private sealed class LandingMatch
    {
        public ExistingStairLanding Landing;public V3 Join,Outside;public List<StairPickSegment> Evidence;
    }
    /// <summary>
    /// A merged horizontal extent at one level, with the segments that form it.
    /// </summary>
    private sealed class FloorRun
    {
        public double Left,Right;public List<StairPickSegment> Segments=new List<StairPickSegment>();
    }
}
