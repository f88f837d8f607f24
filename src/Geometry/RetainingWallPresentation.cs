/*
 * Rearranges a generic wall scene into four named views: a section, a stem elevation and top and
 * bottom base plans. Apply changes the scene in place. It keeps part of the section, draws
 * outlines for the other views, and renames and moves each bar detail view. It rebuilds plan
 * geometry for some bar roles, then places range marks, leaders and labels. Bounds and Shift then
 * lay the views out around the section. Layout runs last because Bounds measures the label and
 * title boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;

namespace ObtaVio.Geometry {
    // Turns the generic wall solid scene into a section with compact plan tabs
    // and dimensioned one-way plan ranges.
    public static class RetainingWallPresentation {
        public const string Section = "Section A-A",
            Stem = "Stem reinforcement elevation", Top = "Base top plan", Bottom = "Base bottom plan";

        /// <summary>
        /// Both face elevations merge into one stem view. A base plan goes to the bottom plan for
        /// "Base-Bottom…" and "Key-U" roles, and to the top plan otherwise. Any other name is
        /// returned unchanged.
        /// </summary>
        public static string ViewName(string role, string name)
        { return name == "Retained face elevation" || name == "Exposed face elevation"
            ? Stem : name == "Base plan" ? (role.StartsWith("Base-Bottom") || role == "Key-U") ? Bottom : Top : name; }
        static List<Vertex> Path(IEnumerable<V3> points) { return points.Select(q => new Vertex(q, 0)).ToList(); }
        /// <summary>
        /// Translates every part of a detail view, including its label and leader, so labels stay
        /// attached when views are moved.
        /// </summary>
        static void Move(RebarDetailView v, V3 d) {
            v.Paths = v.Paths.Select(p => p.Select(q => new Vertex(q.Point + d, q.Bulge)).ToList()).ToList();
            v.RangePaths = v.RangePaths.Select(p => p.Select(q => new Vertex(q.Point + d, q.Bulge)).ToList()).ToList();
            v.Dots = v.Dots.Select(q => q + d).ToList(); v.LabelPosition += d; v.LeaderPoint += d;
        }
        /// <summary>
        /// Estimated label width: characters of quantity, mark and position code plus 16, times
        /// 0.65h. For example, quantity 12 with mark "A1" and code "R1" gives 22 × 0.65h.
        /// </summary>
        static double TextWidth(Bar b, double h) { return (b.Quantity.ToString().Length + (b.Mark ?? "").Length + (b.PositionCode ?? "").Length + 16) * h * .65; }
        static void Rect(StairScene s, string name, double x, double y, double w, double h) { s.Strokes.Add(new StairStroke { ViewName = name, Closed = true, ColorIndex = 8,
            Points = Path(new[]{new V3(x,y,0),new V3(x+w,y,0),new V3(x+w,y+h,0),new V3(x,y+h,0)})}); }
        static void Line(StairScene s, string name, V3 a, V3 b) { s.Strokes.Add(new StairStroke { ViewName = name, ColorIndex = 8, Points = Path(new[]{a,b}) }); }
        static void Note(StairScene s, string name, string text, V3 p) { s.Notes.Add(new StairNote { ViewName = name, Text = text, Position = p, ColorIndex = 3 }); }
        public static void Apply(StairScene scene, RetainingWallParameters p) {
            if (p.PlanDisplay != "Representative" && p.PlanDisplay != "All") throw new ArgumentException("Choose Representative or All for reinforcement display.");
            // h is the text height. height is the full base width (toe + stem + heel), and top is
            // the overall wall height above the base underside.
            double h = p.DrawingScale * 2.5, height = p.Toe+p.StemThickness+p.Heel, top = p.BaseThickness+p.StemHeight;
            // Each view is moved by the negative of the matching offset, so retained, exposed and
            // plan geometry all start near the origin.
            double gap = Math.Max(1800, 16*h), elevationX = height+gap, exposedY = -top-gap, planY = -height-gap;
            // Keeps strokes 0–1 and 7 onward, dropping indices 2–6. Only the base width and stem
            // height notes survive.
            var strokes = scene.Strokes.Take(2).Concat(scene.Strokes.Skip(7)).ToList();
            var notes = scene.Notes.Where(n => n.Text.StartsWith("BASE WIDTH") || n.Text.StartsWith("STEM HEIGHT")).ToList();
            scene.Strokes.Clear(); scene.Notes.Clear(); foreach (var v in strokes) { v.ViewName = Section; scene.Strokes.Add(v); }
            foreach (var n in notes) { n.ViewName = Section; scene.Notes.Add(n); }
            // Stem elevation outline, with a line at the top of the base.
            Rect(scene, Stem, 0, 0, p.Length, top); Line(scene, Stem, new V3(0,p.BaseThickness,0), new V3(p.Length,p.BaseThickness,0));
            foreach (var name in new[]{Top,Bottom}) { Rect(scene,name,0,0,p.Length,height);
                // The two inner plan lines mark the stem faces across the base width.
                Line(scene,name,new V3(0,p.Toe,0),new V3(p.Length,p.Toe,0)); Line(scene,name,new V3(0,p.Toe+p.StemThickness,0),new V3(p.Length,p.Toe+p.StemThickness,0)); }
            foreach (var b in scene.Bars) foreach (var v in b.DetailViews) {
                string role = v.Name; v.Name = ViewName(b.DetailRole, role);
                if (role == "Retained face elevation") Move(v,new V3(-elevationX,0,0)); else if (role == "Exposed face elevation") Move(v,new V3(-elevationX,-exposedY,0)); else if (role == "Base plan") Move(v,new V3(0,-planY,0));
                // For these roles the plan is rebuilt, one path per bar station along the wall.
                // Plan X is the station and plan Y is the control point's X. A quantity of zero
                // leaves the view empty.
                if (role == "Base plan" && (b.DetailRole == "Stem-Rear-Vertical" || b.DetailRole == "Key-U")) {
                    var stations = Enumerable.Range(0,b.Quantity).Select(i => b.DetailingMetrics["DISTRIBUTION_FIRST"]+i*b.Spacing).ToList();
                    v.Dots.Clear(); v.Paths.Clear();
                    foreach (var station in stations) {
                        var full = b.Wizard.ControlPoints.Select(q => new V3(station,q.X,0)).ToList();
                        // Drops consecutive points closer than 1e-6. A bar that collapses to a
                        // single point becomes a dot.
                        var span = new List<V3>(); foreach (var q in full) if (span.Count == 0 || (q - span.Last()).Length > 1e-6) span.Add(q);
                        if (span.Count > 1) v.Paths.Add(Path(span)); else v.Dots.Add(span[0]);
                        if (station == stations[0]) WizardBars.ProjectedEnds(b, v, full);
                    }
                }
            }
            foreach (var name in new[]{Stem,Top,Bottom}) {
                var items = scene.Bars.SelectMany(b => b.DetailViews.Where(v => v.Name==name).Select(v => new {Bar=b,View=v})).ToList();
                var left = new List<Tuple<double,double,int>>(); var right = new List<Tuple<double,double,int>>();
                for (int i = 0; i < items.Count; i++) { var b=items[i].Bar; var v=items[i].View;
                    // Spreads labelling positions across items so neighbouring views mark
                    // different bars. With 3 items, item 0 gets fraction 0.35 and cross 0.375, and
                    // item 2 gets 0.65 and 0.625.
                    double fraction = .2+.6*(i+1)/(items.Count+1.0), cross = .25+.5*(i+1)/(items.Count+1.0);
                    V3 start,end,point; bool horizontal;
                    if (v.Paths.Count>0) { int idx=(int)Math.Round((v.Paths.Count-1)*fraction); var chosen=v.Paths[idx];
                        // Uses the longest leg of the chosen path. The same leg index is applied
                        // to the first and last paths to find the range ends.
                        int leg=Enumerable.Range(0,chosen.Count-1).OrderByDescending(k=>(chosen[k+1].Point-chosen[k].Point).Length).First();
                        Func<List<Vertex>,V3> label=path=>path[leg].Point+(path[leg+1].Point-path[leg].Point)*cross;
                        // horizontal is true when the bar runs more in Y than X, so its
                        // distribution runs along X. These labels go above the view; the others go
                        // below.
                        start=label(v.Paths.First()); end=label(v.Paths.Last()); point=label(chosen); horizontal=Math.Abs(chosen.Last().Point.Y-chosen[0].Point.Y)>=Math.Abs(chosen.Last().Point.X-chosen[0].Point.X);
                        if (p.PlanDisplay=="Representative") v.Paths=new List<List<Vertex>>{chosen};
                    } else { int idx=(int)Math.Round((v.Dots.Count-1)*fraction); start=v.Dots.First(); end=v.Dots.Last(); point=v.Dots[idx]; horizontal=true;
                        if (p.PlanDisplay=="Representative") v.Dots=new List<V3>{point};
                    }
                    v.RangePaths.Clear();
                    // Range mark: a line between the end bars, perpendicular ticks of half-length
                    // max(25, 0.3h), and a circle of radius max(10, 0.1h) at the labelled bar. The
                    // circle is two bulge-1 semicircles. Nothing is drawn when the range has zero
                    // length.
                    if ((end-start).Length>1e-6) { var n=V3.Cross(new V3(0,0,1),(end-start).Unit())*Math.Max(25,.3*h);
                        v.RangePaths.Add(Path(new[]{start,end})); v.RangePaths.Add(Path(new[]{start-n,start+n})); v.RangePaths.Add(Path(new[]{end-n,end+n}));
                        double a=Math.Max(10,.1*h); v.RangePaths.Add(new List<Vertex>{new Vertex(point+new V3(a,0,0),1),new Vertex(point-new V3(a,0,0),1),new Vertex(point+new V3(a,0,0),0)});
                    }
                    v.IsDistributionPlan=true; v.LeaderPoint=point;
                    // Starts the label 35% of its width left of the leader, clamped to the wall
                    // length. When the label is wider than the wall, x becomes 0.
                    double w=TextWidth(b,h), x=Math.Max(0,Math.Min(p.Length-w,point.X-w*.35));
                    // Picks the first lane with no overlap, allowing a gap of h. For example, with
                    // lane 0 holding [100, 1900] and h = 125, a label at x = 1500 overlaps, so it
                    // goes to lane 1.
                    var lanes = horizontal ? left : right; int lane=0; while(lanes.Any(r=>r.Item3==lane && x < r.Item2+h && x+w > r.Item1-h)) lane++;
                    lanes.Add(Tuple.Create(x,x+w,lane)); v.LabelPosition=new V3(x,horizontal?(name==Stem?top:height)+(2+lane*2.8)*h:-(2+lane*2.8)*h,0); }
            }
            // Front-face and longitudinal bars are labelled left of the section; all other bars
            // are labelled right of it.
            foreach (bool front in new[]{true,false}) { var items=scene.Bars.SelectMany(b=>b.DetailViews.Where(v=>v.Name==Section).Select(v=>new {Bar=b,View=v})).Where(i=>(i.Bar.DetailRole.StartsWith("Stem-Front")||i.Bar.DetailRole.EndsWith("Longitudinal"))==front).ToList();
                foreach (var item in items) { var v=item.View;
                    if (v.Paths.Count>0) { var path=v.Paths[0]; int idx=Enumerable.Range(0,path.Count-1).OrderByDescending(k=>(path[k+1].Point-path[k].Point).Length).First(); v.LeaderPoint=path[idx].Point+(path[idx+1].Point-path[idx].Point)*.4; } else v.LeaderPoint=v.Dots[v.Dots.Count/2];
                }
                // Stacks labels in leader order, each at least 3h above the previous one, so they
                // never overlap vertically.
                double last=double.NegativeInfinity; foreach (var item in items.OrderBy(i=>i.View.LeaderPoint.Y)) { double y=Math.Max(item.View.LeaderPoint.Y,last+3*h); item.View.LabelPosition=new V3(front?-8*h-TextWidth(item.Bar,h):height+3*h,y,0); last=y; }
            }
            Note(scene,Section,"TOE",new V3(0,p.BaseThickness+2*h,0)); Note(scene,Section,"HEEL",new V3(p.Toe+p.StemThickness+2*h,p.BaseThickness+2*h,0));
            // Titles are added before layout so Bounds includes them and Shift moves them with
            // their view.
            foreach (var name in new[]{Section,Stem,Top,Bottom}) { double yy=Bounds(scene,name,h)[3]; Note(scene,name,name==Section?p.Member+" / SECTION A-A":name==Stem?"STEM / BOTH FACES":name.ToUpperInvariant(),new V3(name==Section?0:0,yy+3*h,0)); }
            double l=Math.Max(800,8*h); double[] b0=Bounds(scene,Section,h), s1=Bounds(scene,Stem,h);
            // Places the stem view l to the right of the section with the tops aligned. This must
            // happen before yTop, which uses the stem's lowest point.
            Shift(scene,Stem,new V3(b0[2]+l-s1[0],b0[3]-s1[3],0));
            s1=Bounds(scene,Stem,h); double yTop=Math.Min(b0[1],s1[1])-l;
            var t=Bounds(scene,Top,h); Shift(scene,Top,new V3(b0[0]-t[0],yTop-t[3],0));
            // The bottom plan sits l to the right of the top plan, both hanging from yTop.
            t=Bounds(scene,Top,h); var bottom=Bounds(scene,Bottom,h); Shift(scene,Bottom,new V3(t[2]+l-bottom[0],yTop-bottom[3],0));
            bottom=Bounds(scene,Bottom,h); double footY=Math.Min(t[1],bottom[1])-4*h;
            // Notes with an empty view name belong to no view, so Shift never moves them.
            Note(scene,"","R = retained face   F = exposed face   T = base top   B = base bottom; 1 / 2 = bar direction",new V3(b0[0],footY,0));
            Note(scene,"",p.PlanDisplay=="Representative"
                ? "REPRESENTATIVE BARS - magenta ranges show the full distribution; schedules count every bar."
                : "ALL BARS - schedules count each physical set once.",new V3(b0[0],footY-2.5*h,0));
            Note(scene,"","Project reinforcement and anchorage inputs; check wall stability and concrete design separately.",new V3(b0[0],footY-5*h,0));
        }
        /// <summary>
        /// Returns [minX, minY, maxX, maxY] over strokes, paths, range paths, dots, and label and
        /// note boxes 1.6h above and below their anchors. A view with no points makes Min throw.
        /// </summary>
        public static double[] Bounds(StairScene s,string name,double h) {
            var pts=s.Strokes.Where(v=>v.ViewName==name).SelectMany(v=>v.Points.Select(q=>q.Point)).ToList();
            foreach(var b in s.Bars) foreach(var v in b.DetailViews.Where(v=>v.Name==name)){
                pts.AddRange(v.Paths.Concat(v.RangePaths).SelectMany(path=>path.Select(q=>q.Point))); pts.AddRange(v.Dots); pts.Add(v.LabelPosition-new V3(0,1.6*h,0)); pts.Add(v.LabelPosition+new V3(TextWidth(b,h),1.6*h,0));
            }
            foreach(var n in s.Notes.Where(n=>n.ViewName==name)) { pts.Add(n.Position-new V3(0,1.6*h,0)); pts.Add(n.Position+new V3(n.Text.Length*h*.65,1.6*h,0)); }
            return new[]{pts.Min(q=>q.X),pts.Min(q=>q.Y),pts.Max(q=>q.X),pts.Max(q=>q.Y)};
        }
        /// <summary>
        /// Moves all strokes, notes and bar views tagged with the view name, labels included.
        /// </summary>
        static void Shift(StairScene s,string name,V3 d){
            foreach(var v in s.Bars.SelectMany(b=>b.DetailViews).Where(v=>v.Name==name)) Move(v,d);
            foreach(var v in s.Strokes.Where(v=>v.ViewName==name)) v.Points=v.Points.Select(q=>new Vertex(q.Point+d,q.Bulge)).ToList();
            foreach(var n in s.Notes.Where(v=>v.ViewName==name)) n.Position+=d;
        }
    }
}
