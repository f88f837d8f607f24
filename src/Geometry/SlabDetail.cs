/*
 * Builds a reinforced-slab drawing scene from slab parameters and optional per-role bar edits. It
 * checks the inputs, then draws two plan outlines, two section outlines and their labels. It then
 * generates straight bottom and top bar sets and optional edge U-bars, each with its own section
 * and plan views. Last, it adds a combined distribution plan and runs the scene through standard,
 * capture, seal and presentation steps. A non-blank Boundary hands the whole job to the
 * irregular-slab builder instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;

namespace ObtaVio.Geometry;

public static class SlabDetail
{
    public static StairScene Build(SlabParameters p, IEnumerable<BarSetEdit>? changes = null)
    {
        // The hand-off happens before any validation here, so irregular slabs are checked only by
        // that builder.
        if (!string.IsNullOrWhiteSpace(p.Boundary)) return IrregularSlabDetail.Build(p, changes);
        var edits = (changes ?? Enumerable.Empty<BarSetEdit>()).ToList();
        if (string.IsNullOrWhiteSpace(p.Member)) throw new ArgumentException("Enter a slab member name.");
        // Every double property is checked by reflection: any value Bar.Finite rejects, and any
        // negative value, fails. Zero fails too, except for Cover.
        foreach (var v in typeof(SlabParameters).GetProperties().Where(v =>v.PropertyType==typeof(double)))
        {
            var n=(double)v.GetValue(p)!;if(!Bar.Finite(n)||n<0||n==0&&v.Name!="Cover")throw new ArgumentException(v.Name+" must be positive and finite.");
        }
        if (!new[] { "OneWay", "TwoWay" }.Contains(p.BottomArrangement) ||
            !new[] { "None", "SupportStrips", "FullMat" }.Contains(p.TopArrangement) ||
            !new[] { "Yes", "No" }.Contains(p.EdgeBars)) throw new ArgumentException("Choose the slab reinforcement arrangements.");
        if (p.ViewGap<500) throw new ArgumentException("Use at least 500 mm separation between views.");
        // Both strips must leave a gap across the shorter side: with Width 3000 and Length 4000, a
        // SupportWidth of 1500 gives 3000 >= 3000 and is rejected.
        if (p.TopArrangement == "SupportStrips" && 2 * p.SupportWidth >= Math.Min(p.Width, p.Length))
            throw new ArgumentException("Top support strips overlap; reduce their width or choose FullMat.");

        // The governing cover is the largest of the base cover and every edited cover;
        // DefaultIfEmpty keeps Max from throwing when there are no edits.
        double cover = Math.Max(p.Cover, edits.Select(e => e.Cover ?? p.Cover).DefaultIfEmpty(p.Cover).Max());
        var edit = (string role) => WizardBars.Edit(edits, role);
        var diameter = (string role, double d) => WizardBars.Diameter(edit(role), d);
        // The largest edited edge diameter over all four sides is used, so the checks below hold
        // for whichever side is heaviest.
        double edgeD = p.EdgeBars == "Yes" ? new[] { "Edge-Left", "Edge-Right", "Edge-Bottom", "Edge-Top" }
            .Max(r => diameter(r, p.EdgeDiameter)) : 0;
        double bottomX = diameter("Bottom-X", p.BottomXDiameter);
        double bottomY = p.BottomArrangement == "TwoWay" ? diameter("Bottom-Y", p.BottomYDiameter) : 0;
        double topX = p.TopArrangement == "None" ? 0 : new[] { "Top-X", "Top-X-Left", "Top-X-Right" }.Max(r => diameter(r, p.TopXDiameter));
        double topY = p.TopArrangement == "None" ? 0 : new[] { "Top-Y", "Top-Y-Bottom", "Top-Y-Top" }.Max(r => diameter(r, p.TopYDiameter));
        // Example: cover 25, no edge bars, bottom 12 and 10, no top layers gives 50 + 22 = 72, so
        // the thickness must exceed 72.
        if (p.Thickness <= 2 * cover + 2 * edgeD + bottomX + bottomY + topX + topY)
            throw new ArgumentException("Slab thickness does not clear cover and the selected reinforcement layers.");
        if (Math.Min(p.Width, p.Length) <= 2 * cover + 2 * Math.Max(bottomX, Math.Max(topX, edgeD)))
            throw new ArgumentException("The slab is too small for the selected cover and bars.");

        // The top plan sits one Width plus ViewGap to the right of the bottom plan, and the
        // sections start one more gap past it. Section A-A spans y -Thickness..0; B-B spans
        // Thickness+ViewGap..2*Thickness+ViewGap.
        var scene=new StairScene();double shift=p.Width+p.ViewGap,sectionX=2*shift+p.ViewGap;
        Action<double,double,double,double> rect=(x,y,w,h)=>scene.Strokes.Add(new()
        {Closed=true,Points=new(){new(new(x,y,0),0),new(new(x+w,y,0),0),new(new(x+w,y+h,0),0),new(new(x,y+h,0),0)}});
        Action<string,V3> note=(text,at)=>scene.Notes.Add(new(){Text=text,Position=at});
        rect(0,0,p.Width,p.Length);rect(shift,0,p.Width,p.Length);
        rect(sectionX,-p.Thickness,p.Width,p.Thickness);rect(sectionX,p.Thickness+p.ViewGap,p.Length,p.Thickness);
        note("BOTTOM REINFORCEMENT PLAN",new(0,p.Length+650,0));note("TOP REINFORCEMENT PLAN",new(shift,p.Length+650,0));
        note("SECTION A-A / MID Y",new(sectionX,650,0));
        note("SECTION B-B / MID X",new(sectionX,p.Thickness+p.ViewGap+800,0));
        note($"{p.Member} / {p.Width} x {p.Length} / THICKNESS {p.Thickness} / COVER {p.Cover}",new(0,p.Length+1050,0));
        // These counters count top and bottom label placements, pushing each later label farther
        // from the slab so labels do not stack.
        int below=0,above=0;
        // Draws the mid-length A and mid-width B cut lines on both plans, matching where the
        // section views are taken.
        foreach(var off in new[]{0.0,shift})
        {
            scene.Strokes.Add(new(){Layer="SB-DIMENSIONS",Points=new(){new(new(off-100,p.Length/2,0),0),new(new(off+p.Width+100,p.Length/2,0),0)}});
            scene.Strokes.Add(new(){Layer="SB-DIMENSIONS",Points=new(){new(new(off+p.Width/2,-100,0),0),new(new(off+p.Width/2,p.Length+100,0),0)}});
            note("A",new(off-220,p.Length/2,0));note("A",new(off+p.Width+140,p.Length/2,0));
            note("B",new(off+p.Width/2,p.Length+180,0));note("B",new(off+p.Width/2,-220,0));
        }

        // The leader points at the middle vertex of the first path, or at the middle dot when no
        // path is given, so each call needs at least one of them.
        Action<Bar,string,List<List<Vertex>>,List<V3>,V3> view=(bar,name,paths,dots,label)=>
        {
            var current=new RebarDetailView{Name=name,Paths=paths??new(),Dots=dots??new(),
                LabelPosition=label};
            current.LeaderPoint=current.Paths.Count>0?current.Paths[0][current.Paths[0].Count/2].Point:
                current.Dots[current.Dots.Count/2];
            bar.DetailViews.Add(current);
        };
        // Axis 0 bars lie along X and are spaced over Length; axis 1 bars lie along Y and are
        // spaced over Width. From/to give the extent across the bar's own span.
        Action<string,bool,int,double,double> pattern=(role,top,axis,from,to)=>
        {
            var bar=edit(role);double d=diameter(role,top?axis==0?p.TopXDiameter:p.TopYDiameter:axis==0?p.BottomXDiameter:p.BottomYDiameter);
            double cv=bar.Cover??p.Cover;double pos=cv+edgeD;
            double spacing=top?axis==0?p.TopXSpacing:p.TopYSpacing:axis==0?p.BottomXSpacing:p.BottomYSpacing;
            double runLength=axis==0?p.Length:p.Width;
            // Ends at a slab edge are pulled in by cover, edge-bar diameter and half a bar;
            // interior strip ends stay as given. Example: Width 3000, cover 25, d 12, no edge bars
            // gives a = 31 and c = 2969.
            double width=axis==0?p.Width:p.Length;double a=from==0?pos+d/2:from,c=to==width?to-pos-d/2:to;
            // The straight length is floored to 10 mm (2938 becomes 2930) before
            // WizardBars.Corners applies the edit. Only its first two points are used as the bar.
            var basePath=WizardBars.Corners(new[]{new V3(a,0,0),new V3(a+Cut(c-a),0,0)},bar);
            var derivedDirection=basePath[1]-basePath[0];
            double length=(derivedDirection).Length;
            if(bar.ReviewMemberFit)
            {
                var baseStart=basePath[0];
                var baseEnd=basePath[1];
                // The fit check allows 1e-6 of rounding at each end.
                bool fits=baseStart.X>=pos+d/2-1e-6&&baseEnd.X<=width-pos-d/2+1e-6;
                WizardBars.RequireFit(fits,bar,
                    role+": edited bar ends exceed slab boundary or cover.");
            }
            var stations=WizardBars.DistributeCover(bar,runLength,pos,d,spacing);
            // Axis 1 bars sit one axis-0 diameter farther from their face, inside the axis 0
            // layer. Top levels hang down from y 0; bottom levels rise from -Thickness.
            double y=pos+d/2+(axis==1?top?topX:bottomX:0);
            double level=top?-y:-p.Thickness+y;double sx=sectionX;
            // Axis 0 bars are drawn in section A-A (top face at y 0), and axis 1 bars in section
            // B-B (top face at 2*Thickness+ViewGap).
            double sy=axis==0?0:p.Thickness*2+p.ViewGap;
            var path=basePath.Select(q=>new Vertex(new(sx+q.X,sy+level,0),0)).ToList();
            var bar0=new Bar{Member=p.Member,Mark="1",DetailRole=role,Diameter=d,Grade="Y",
                Quantity=stations.Count,Spacing=stations.ActualSpacing,Cover=cv,Location=top?"TOP":"BOTTOM",
                PositionCode=(top?"T":"B")+(axis+1),Layer=top?"SB-REBAR-TOP":"SB-REBAR-BOTTOM",
                Shape="Straight",Standard="SANS 282:2011",ShapeCode="20",Dimensions=new(){length},
                Origin=path[0].Point,Vertices=path};
            WizardBars.Finish(bar0,bar,path.Select(v=>v.Point),bar0.BendRadius,spacing);scene.Bars.Add(bar0);
            List<List<Vertex>> runs=new();
            // Each station becomes one plan line of the bar's length, offset into the top plan for
            // top bars.
            for(int i=0;i<stations.Count;i++)
            {
                double station=stations.FirstOffset+i*stations.ActualSpacing;
                V3 start=axis==0?new(basePath[0].X,station,0):new(station,basePath[0].X,0);
                V3 offset=start+new V3(top?shift:0,0,0);
                runs.Add(new(){new(offset,0),new(offset+(axis==0?new(length,0,0):new(0,length,0)),0)});
            }
            view(bar0,axis==0?"Section A-A":"Section B-B",new(){path},null,
                new(sectionX,sy+level+(top?350:-350)-(top?above++:below++)*180,0));
            // Only bars crossing the mid-line of their span show as dots in the other section.
            // Support strips never do, since the strip-width check keeps SupportWidth below half
            // the span.
            double x=width/2;if(x>=basePath[0].X-1e-8&&x<=basePath[1].X+1e-8)
            {
                double otheryAtMid=axis==0?p.Thickness*2+p.ViewGap:0;
                var sectionDots=Enumerable.Range(0,stations.Count).Select(i=>
                    new V3(sectionX+stations.FirstOffset+i*stations.ActualSpacing,otheryAtMid+level,0)).ToList();
                view(bar0,axis==0?"Section B-B":"Section A-A",null,
                    sectionDots,new(sectionX+runLength+200,otheryAtMid+level+(top?350:-350),0));
            }
            view(bar0,top?"Top plan":"Bottom plan",runs,null,
                new(top?shift:0,-450-(top?above++:below++)*200,0));
        };

        // Call order fixes the order of scene.Bars, and with it the label stagger and each bar's
        // drawingIndex later on.
        pattern("Bottom-X",false,0,0,p.Width);
        if(p.BottomArrangement=="TwoWay")pattern("Bottom-Y",false,1,0,p.Length);
        if(p.TopArrangement=="FullMat")
        {
            pattern("Top-X",true,0,0,p.Width);pattern("Top-Y",true,1,0,p.Length);
        }
        if(p.TopArrangement=="SupportStrips")
        {
            pattern("Top-X-Left",true,0,0,p.SupportWidth);
            pattern("Top-X-Right",true,0,p.Width-p.SupportWidth,p.Width);
            pattern("Top-Y-Bottom",true,1,0,p.SupportWidth);
            pattern("Top-Y-Top",true,1,p.Length-p.SupportWidth,p.Length);
        }
        if(p.EdgeBars=="Yes")
        {
            int index=0;
            // a and b are the edge's end points and inward is the unit normal pointing into the
            // slab. Each call draws its fabrication section 1000 to the right of the previous one.
            Action<string,V3,V3,V3> edgeU=(role,a,b,inward)=>
            {
                var r=edit(role);double cv=r.Cover??p.Cover,rad=r.Radius??p.EdgeRadius;
                double d=diameter(role,p.EdgeDiameter);
                // The U height fills the thickness between covers less one diameter.
                double h=p.Thickness-2*cv-d;
                if(p.EdgeLeg>Math.Min(p.Width,p.Length)-2*cv-d)
                    throw new ArgumentException("Edge U-bar legs do not fit the slab.");
                // The U opens toward +X, with legs of EdgeLeg at heights 0 and h.
                var profile=WizardBars.Corners(new[]{new V3(p.EdgeLeg,h,0),new V3(0,h,0),
                    new V3(0,0,0),new V3(p.EdgeLeg,0,0)},r);
                var at=new V3(sectionX+(index++)*1000,-1800,0);
                var path=DogLegStair.Fillet(profile,rad).Select(v=>new Vertex(v.Point+at,v.Bulge)).ToList();
                var stations=WizardBars.DistributeCover(r,(b-a).Length,cv,d,p.EdgeSpacing);
                var bar=new Bar{Member=p.Member,Mark="1",DetailRole=role,Diameter=d,
                    Quantity=stations.Count,Spacing=stations.ActualSpacing,Cover=cv,Shape="Custom",
                    PositionCode="EDGE",Vertices=path,Origin=path[0].Point,
                    AxisX=(path[1].Point-path[0].Point).Unit()};
                bar.AxisY=V3.Cross(bar.PlaneNormal,bar.AxisX);
                WizardBars.Finish(bar,r,profile.Select(q=>q+at),rad,p.EdgeSpacing);scene.Bars.Add(bar);
                view(bar,"Edge section",new(){path},null,at+new V3(0,-250,0));
                // Longitudinal distribution is drawn in both plans at
                // exactly the fabricated station positions.
                double legSpan=profile.Max(q=>q.X)-profile.Min(q=>q.X);
                var direction=(b-a).Unit();
                // Pass 0 draws into the bottom plan and pass 1 into the top plan, both at the same
                // stations.
                for(int swim=0;swim<2;swim++)
                {
                    var runs=new List<List<Vertex>>();
                    for(int i=0;i<stations.Count;i++)
                    {
                        var start=a+direction*(stations.FirstOffset+i*stations.ActualSpacing)+
                            inward*(cv+d/2)+new V3(swim*shift,0,0);
                        runs.Add(new(){new(start,0),new(start+inward*legSpan,0)});
                    }
                    view(bar,swim==0?"Bottom plan":"Top plan",runs,null,
                        new(swim*shift,-1000-index*220,0));
                }
            };
            edgeU("Edge-Left",new(0,0,0),new(0,p.Length,0),new(1,0,0));
            edgeU("Edge-Right",new(p.Width,0,0),new(p.Width,p.Length,0),new(-1,0,0));
            edgeU("Edge-Bottom",new(0,0,0),new(p.Width,0,0),new(0,1,0));
            edgeU("Edge-Top",new(0,p.Length,0),new(p.Width,p.Length,0),new(0,-1,0));
            note("EDGE U-BAR FABRICATION SECTIONS",new(sectionX,-2300,0));
        }
        // Suppressed roles are dropped only after all views are built, so they never get a
        // distribution-plan entry.
        scene.Bars.RemoveAll(b=>edit(b.DetailRole).Suppressed);
        var offset=new V3(0,-p.Length-p.ViewGap-3000,0);
        rect(offset.X,offset.Y,p.Width,p.Length);int drawingIndex=0;
        foreach(var bar in scene.Bars)
        {
            // Edge bars have no Location set, so they use their "Bottom plan" view; every bar has
            // a matching view, or First would throw.
            var detail=bar.DetailViews.First(v=>v.Name==(bar.Location=="TOP"?"Top plan":"Bottom plan"));
            bool top=detail.Name=="Top plan";
            // t spreads the bars across the runs: with 5 bars and 11 runs, bar 1 gets t = 1/6 and
            // run round(10/6) = 2.
            double t=(++drawingIndex)/(scene.Bars.Count+1.0);int origin=(int)Math.Round((detail.Paths.Count-1)*t);
            var run=detail.Paths[origin];
            // The top-plan shift is removed so both plans map onto the single distribution plan
            // below.
            Func<V3,V3> move=q=>q-new V3(top?shift:0,0,0)+offset;
            // first and middle are the points at fraction t along the first and last runs, giving
            // the extent of the set.
            var first=move(detail.Paths.First()[0].Point*(1-t)+detail.Paths.First().Last().Point*t);
            var middle=move(detail.Paths.Last()[0].Point*(1-t)+detail.Paths.Last().Last().Point*t);
            var at=move(run[0].Point*(1-t)+run.Last().Point*t);
            var f=new RebarDetailView{Name="Reinforcement detail plan",IsDistributionPlan=true,
                Paths=new(){run.Select(q=>new Vertex(move(q.Point),q.Bulge)).ToList()},
                LeaderPoint=at,
                LabelPosition=new(bar.DetailRole.Contains("Y")?p.Width+300:-1400,offset.Y+p.Length-drawingIndex*250,0)};
            // A single run has no extent, so the range line and its 45-unit end ticks are skipped.
            if((middle-first).Length>1e-8)
            {
                var v=(middle-first).Unit();var perp=new V3(-v.Y,v.X,0)*45;
                f.RangePaths.Add(new(){new(first,0),new(middle,0)});
                f.RangePaths.Add(new(){new(first-perp,0),new(first+perp,0)});
                f.RangePaths.Add(new(){new(middle-perp,0),new(middle+perp,0)});
            }
            // Two bulge-1 arcs of radius 12 form a round marker at the bar's leader point.
            f.RangePaths.Add(new(){new(at-new V3(12,0,0),1),new(at+new V3(12,0,0),1),new(at-new V3(12,0,0),0)});
            bar.DetailViews.Add(f);
        }
        note("SLAB REINFORCEMENT DETAILS - PLAN",offset+new V3(-1400,-600,0));note("B1/B2 bottom / T1/T2 top / project reinforcement inputs",offset+new V3(-1400,-900,0));
        foreach(var b in scene.Bars)foreach(var detailView in b.DetailViews)detailView.ReferencePresentation=true;
        // Standard, capture and seal are applied in this order before presentation is applied to
        // the finished scene.
        WizardBars.ApplyStandard(scene,p.SchedulingStandard,"H");DetailingGeometry.Capture(scene,"slab",0,p.Thickness);WizardBars.Seal(scene);
        return SlabPresentation.Apply(scene,p);
    }

    /// <summary>
    /// The 1e-8 keeps a value like 2940 that came out a hair low from being floored down to 2930.
    /// </summary>
    private static double Cut(double n)=>Math.Floor((n+1e-8)/10)*10;
}
