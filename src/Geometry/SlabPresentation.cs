/*
 * Arranges a generated slab drawing in place: strokes, notes and bar detail views are shifted, by
 * bounding-box tests and title matches, into a top plan, two sections, an edge-section grid and a
 * details area. Bar labels and leaders are then placed per view name, searching downward to avoid
 * earlier labels. The final steps read the placed label positions, so they must stay after
 * placement: section titles rise above their labels, section B drops clear of section A, and
 * distribution titles go below their lowest label.
 */
using System.Linq;
using ObtaVio.Core;
namespace ObtaVio.Geometry;
public static class SlabPresentation
{
    /// <summary>
    /// The boundary polygon width, or Width without a boundary, plus a gap of at least 50 ×
    /// DrawingScale; with Width 4000, ViewGap 300 and DrawingScale 10 this is 4000 + 500 = 4500.
    /// </summary>
    public static double TopPlanOffset(SlabParameters p) => (string.IsNullOrWhiteSpace(p.Boundary) ? p.Width : SlabPolygon.Parse(p.Boundary).Width) + System.Math.Max(p.ViewGap, 50*p.DrawingScale);
    /// <summary>
    /// Shifts paths, range paths, dots, label and leader by one delta, keeping each bulge, so a
    /// view's label stays attached to its bars.
    /// </summary>
    static void Move(RebarDetailView v, V3 delta)
    {
        v.Paths = v.Paths.Select(path=>path.Select(q=>new Vertex(q.Point+delta,q.Bulge)).ToList()).ToList();
        v.RangePaths = v.RangePaths.Select(path=>path.Select(q=>new Vertex(q.Point+delta,q.Bulge)).ToList()).ToList();
        v.Dots = v.Dots.Select(q=>q+delta).ToList(); v.LabelPosition += delta; v.LeaderPoint += delta;
    }
    public static StairScene Apply(StairScene scene, SlabParameters p)
    {
        // The mode is checked up front because it later picks the visible path limit and the mode
        // note text.
        if (p.PlanDisplay != "Schematic" && p.PlanDisplay != "FullMesh") throw new System.ArgumentException("Choose Schematic or FullMesh slab plans.");
        double a = p.Width, c = p.Length;
        // A boundary polygon overrides Width and Length, so its bounding size drives every offset
        // below.
        if (!string.IsNullOrWhiteSpace(p.Boundary)) { var b=SlabPolygon.Parse(p.Boundary); a=b.Width; c=b.Height; }
        double txt = p.DrawingScale * 2.5, gap = a + p.ViewGap;
        // txt is the text height behind all label spacing; lower is the x from which strokes count
        // as section geometry, and upper is the y band holding section B before it moves.
        double shift = TopPlanOffset(p), lower = 2 * gap + p.ViewGap, upper = 2 * p.Thickness + p.ViewGap;
        // Section B sits below section A by the thickness plus at least 1600 or eight text
        // heights.
        var plan = new V3(shift-gap, 0, 0); var boundary = -p.ViewGap-600; var sectionB = boundary-p.Thickness-System.Math.Max(1600.0, 8*txt);
        var sectionA = new V3(shift-lower, boundary, 0);var sectionBV = new V3(shift-lower, sectionB-upper, 0); var details = new V3(0, 3000, 0);
        foreach(var s in scene.Strokes){
            // Strokes right of lower go to section A if they lie within the slab depth below zero,
            // or to section B if inside the upper band; strokes over the plan footprint, with 101
            // tolerance, go to the plan; strokes far below go to details. Anything else keeps a
            // zero delta.
            double x0=s.Points.Min(v=>v.Point.X),y0=s.Points.Min(v=>v.Point.Y),y1=s.Points.Max(v=>v.Point.Y); V3 delta=new V3();
            if(x0>=lower-1e-6){if(y0>=-p.Thickness-1e-6&&y1<=1e-6) delta=sectionA;else if(y0>=upper-p.Thickness-1e-6&&y1<=upper+1e-6)delta=sectionBV;}
            else if(x0>=gap-101&&s.Points.Max(v=>v.Point.X)<=gap+a+101&&y0>=-101)delta=plan;
            else if(y1<=-p.ViewGap-2500)delta=details;
            s.Points=s.Points.Select(v=>new Vertex(v.Point+delta,v.Bulge)).ToList();
        }
        // Titles are matched by text first; an untitled note joins details only when low and left
        // of lower, and the edge U-bar title is set 400 above the first edge-section row.
        foreach(var n in scene.Notes){if(n.Text=="TOP REINFORCEMENT PLAN")n.Position+=plan;else if(n.Text.StartsWith("SECTION A"))n.Position+=sectionA;else if(n.Text.StartsWith("SECTION B")||n.Text.StartsWith("Section longitudinal"))n.Position+=sectionBV;else if(n.Position.Y<=-p.ViewGap-2500&&n.Position.X<lower)n.Position+=details;else if(n.Text.StartsWith("EDGE U-BAR"))n.Position=new V3(shift,sectionB-p.Thickness-1800,0);}
        int i=0;
        // Edge sections fill columns 1000 apart, aligning each view's left-most x and top-most y
        // to its cell; the column uses the counter before its increment and the row uses it after.
        // Only Top plan moves, and Schematic limits both plans to three visible paths.
        foreach(var b in scene.Bars)foreach(var v in b.DetailViews){
            v.AnnotationScale=p.DrawingScale; v.ThinLines=true; v.OrthogonalLeader=true; v.ReferencePresentation=true;
            if(v.Name=="Section A-A")Move(v,sectionA); else if(v.Name=="Section B-B")Move(v,sectionBV); else if(v.Name=="Reinforcement detail plan")Move(v,details);
            else if(v.Name=="Edge section"){double ex=v.Paths.SelectMany(x=>x).Min(q=>q.Point.X),ey=v.Paths.SelectMany(x=>x).Max(q=>q.Point.Y);Move(v,new V3(shift+(i++%3)*1000-ex,sectionB-p.Thickness-2200-(i/3)*(p.Thickness+1000)-ey,0));}
            else if(v.Name=="Bottom plan"||v.Name=="Top plan")
                {if(v.Name=="Top plan")Move(v,plan); v.MaxVisiblePaths=p.PlanDisplay=="Schematic"?3:0;}
        }
        // Every reinforcement note gets a deliberately offset leader and a small final
        // search to avoid text collisions.
        foreach(var name in scene.Bars.SelectMany(b=>b.DetailViews).Select(v=>v.Name).Distinct()){
        // Grouping by view name means overlap checks and top/bottom ranks only compare labels
        // within one view.
        var items=scene.Bars.SelectMany(b=>b.DetailViews.Where(v=>v.Name==name).Select(v=>new{Bar=b,View=v})).ToList();
        var labels=new System.Collections.Generic.List<System.Tuple<double,double,double,double>>(); int hi=0,lo=0;
        // Views are taken left to right by their first path point, or first dot when they have no
        // paths.
        foreach(var item in items.OrderBy(v=>v.View.Paths.Count>0?v.View.Paths[0][0].Point.X:v.View.Dots[0].X)){
            var bar=item.Bar;var view=item.View;V3 anchor;bool horizontal=true;
            // A mostly horizontal middle path anchors at its right end, otherwise at its lower
            // end; path-less views use the middle dot.
            if(view.Paths.Count>0){var path=view.Paths[view.Paths.Count/2];horizontal=System.Math.Abs(path.Last().Point.X-path[0].Point.X)>=System.Math.Abs(path.Last().Point.Y-path[0].Point.Y);
                anchor=horizontal?(path[0].Point.X>path.Last().Point.X?path[0].Point:path.Last().Point):(path[0].Point.Y<path.Last().Point.Y?path[0].Point:path.Last().Point);}
            else anchor=view.Dots[view.Dots.Count/2];
            // Width counts quantity, mark and position-code characters plus 10, at least 9, at
            // 0.65 text heights each.
            double width=System.Math.Max(9,bar.Quantity.ToString().Length+bar.Mark.Length+bar.PositionCode.Length+10)*txt*.65;
            V3 label;
            // Section labels stack 2.2 text heights apart, TOP bars above the section level and
            // others below its underside, each with its own rank; the anchor moves to the first
            // path's midpoint.
            if(name.StartsWith("Section ")){double baseY=name=="Section A-A"?boundary:sectionB;bool top=bar.Location=="TOP";int rank=top?hi++:lo++;
                anchor=view.Paths.Count>0?(view.Paths[0][0].Point+view.Paths[0].Last().Point)*.5:anchor;label=new V3(anchor.X,top?baseY+2*txt+rank*2.2*txt:baseY-p.Thickness-2*txt-rank*2.2*txt,0);}
            else label=horizontal?anchor+new V3(2*txt,.5*txt,0):anchor+new V3(0,-2*txt,0);
            // Boxes are 1.4 text heights tall, padded by one; a colliding label steps down 2.6
            // text heights at most items.Count + 2 times.
            int tries=0;while(labels.Any(r=>label.X<r.Item3+txt&&label.X+width>r.Item1-txt&&label.Y<r.Item4+txt&&label.Y+1.4*txt>r.Item2-txt)&&tries++<items.Count+2)label.Y-=2.6*txt;
            labels.Add(System.Tuple.Create(label.X,label.Y,label.X+width,label.Y+1.4*txt));view.LabelPosition=label;view.LeaderPoint=anchor;
        }
        }
        scene.Notes.Add(new StairNote{Text=p.PlanDisplay=="Schematic"?"SCHEMATIC PLANS - representative bars shown; quantities include all stations":"FULL MESH PLANS - all reinforcement stations shown",Position=new V3(0,c+1400,0)});
        // Section titles only rise, to three text heights above their highest label.
        foreach(var note in scene.Notes.Where(n=>n.Text.StartsWith("SECTION A")||n.Text.StartsWith("SECTION B"))){string section=note.Text.StartsWith("SECTION A")?"Section A-A":"Section B-B";var viewsForSection=scene.Bars.SelectMany(b=>b.DetailViews).Where(v=>v.Name==section).ToList();if(viewsForSection.Count>0)note.Position.Y=System.Math.Max(note.Position.Y,viewsForSection.Max(v=>v.LabelPosition.Y)+3*txt);}
        // Preserve a readable clear space between the two section details when Notes grow.
        var aLabels=scene.Bars.SelectMany(b=>b.DetailViews).Where(v=>v.Name=="Section A-A").ToList();var bLabels=scene.Bars.SelectMany(b=>b.DetailViews).Where(v=>v.Name=="Section B-B").ToList();var bNote=scene.Notes.FirstOrDefault(n=>n.Text.StartsWith("SECTION B"));
        // If section B's title lies less than four text heights below section A's lowest label,
        // path or dot, section B views, edge sections, strokes in section B's band and their
        // titles all move down together.
        if(aLabels.Count>0&&bLabels.Count>0&&bNote!=null){double aBottom=aLabels.Min(v=>System.Math.Min(v.LabelPosition.Y,v.Paths.SelectMany(path=>path).Select(q=>q.Point.Y).Concat(v.Dots.Select(q=>q.Y)).DefaultIfEmpty(v.LabelPosition.Y).Min()));double shiftB=System.Math.Min(0,aBottom-4*txt-bNote.Position.Y);if(shiftB<0){foreach(var v in bLabels)Move(v,new V3(0,shiftB,0));foreach(var v in scene.Bars.SelectMany(b=>b.DetailViews).Where(v=>v.Name=="Edge section"))Move(v,new V3(0,shiftB,0));foreach(var s in scene.Strokes.Where(s=>s.Points.All(v=>v.Point.X>=shift-1e-6&&v.Point.Y>=sectionB-p.Thickness-1e-6&&v.Point.Y<=sectionB+1e-6)))s.Points=s.Points.Select(v=>new Vertex(v.Point+new V3(0,shiftB,0),v.Bulge)).ToList();foreach(var note in scene.Notes.Where(n=>n.Text.StartsWith("SECTION B")||n.Text.StartsWith("Section longitudinal")||n.Text.StartsWith("EDGE U-BAR")))note.Position.Y+=shiftB;}}
        var distributionViews=scene.Bars.SelectMany(b=>b.DetailViews).Where(v=>v.IsDistributionPlan).ToList();
        // Titles go four text heights below the lower of -c - ViewGap and the lowest distribution
        // label.
        if(distributionViews.Count>0){double topY=System.Math.Min(-c-p.ViewGap,distributionViews.Min(v=>v.LabelPosition.Y))-4*txt;foreach(var note in scene.Notes.Where(n=>n.Text.Contains("REINFORCEMENT DETAILS - PLAN"))){note.Position.Y=topY;}foreach(var note in scene.Notes.Where(n=>n.Text.StartsWith("B1/B2 bottom"))){note.Position.Y=topY-3*txt;}}
        // Seal runs once every position is final.
        WizardBars.Seal(scene);return scene;
    }
}
