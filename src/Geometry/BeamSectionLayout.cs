/*
 * Rearranges a beam scene's section details into a grid of up to eight per row. Each detail is
 * found by its " SECTION" note and moved by one offset together with its bar views and the closed
 * four-point stroke whose lowest edge sits 2200 below the beam. Its rebar labels are stacked to
 * the right, its link labels go below, and the curtailment table drops under the lowest label.
 */
using System;
using System.Linq;
using ObtaVio.Core;
namespace ObtaVio.Geometry{
public static class BeamSectionLayout{
public static StairScene Apply(StairScene scene,BeamParameters p){
if(p.SectionsPerRow<1||p.SectionsPerRow>8)throw new ArgumentException("Choose 1 to 8 section details per row.");
if(p.SectionGap<250)throw new ArgumentException("Use at least 250 mm clear space between section details.");
double height=p.DrawingScale*2.5;
var sectionNotes=scene.Notes.Where(n=>n.Text.EndsWith(" SECTION")).ToList();
int noteUnit(Bar b)=>b.Quantity.ToString().Length+b.Grade.Length+b.Diameter.ToString().Length+b.Mark.Length+(b.Spacing>0?b.Spacing.ToString("0.##").Length+1:0)+b.PositionCode.Length+3;
// Column pitch comes from the longest estimated bar label, taking each character as 0.85 text
// heights, or from the section title if that is wider.
double labelWidth=scene.Bars.Select(noteUnit).DefaultIfEmpty(15).Max()*height*.85,bodySpan=Math.Max(sectionNotes.Select(n=>n.Text.Length*height*.85).DefaultIfEmpty(0).Max(),p.Width+2*height+labelWidth);
var sections=sectionNotes.Select(n=>(Note:n,Label:n.Text.Substring(0,n.Text.Length-8),Views:scene.Bars.SelectMany(b=>from v in b.DetailViews where v.Name==n.Text.Substring(0,n.Text.Length-8)||v.Name==n.Text.Substring(0,n.Text.Length-8)+" link" select (Bar:b,View:v)).ToList())).ToList();
// Row pitch allows the section depth plus 2.4 text heights for each stacked rebar label. For
// example, depth 600 with four labels at height 125 gives 600+1200+625+625 = 3050.
double leaderGap=5*height,palletGap=5*height,rowPitch=p.Depth+Math.Max(sections.Select(s=>s.Views.Count(v=>v.Bar.Location!="LINKS")).DefaultIfEmpty(0).Max()*2.4*height,2*height)+leaderGap+palletGap;
// Strokes are keyed by their lowest X, which must equal a section note's X for the stroke to move
// with it. Two such strokes with the same X make ToDictionary throw.
var pairMovement=scene.Strokes.Where(s=>s.Closed&&s.Points.Count==4&&Math.Abs(s.Points.Min(v=>v.Point.Y)-(-p.Depth-2200))<1e-6).ToDictionary(s=>s.Points.Min(v=>v.Point.X));
double elevationTop=-p.Depth-Math.Max(2200,15*height);
foreach(var s in sections){int column=sections.IndexOf(s)%p.SectionsPerRow,row=sections.IndexOf(s)/p.SectionsPerRow;double x0=s.Note.Position.X,y0=-p.Depth-2200;var origin=new V3(column*(bodySpan+p.SectionGap),elevationTop-row*(rowPitch+p.SectionGap),0);var delta=origin-new V3(x0,y0,0);
if(pairMovement.TryGetValue(x0,out var pair))pair.Points=pair.Points.Select(v=>new Vertex(v.Point+delta,v.Bulge)).ToList();
s.Note.Position=origin+new V3(0,p.Depth+3*height,0);
foreach(var row2 in s.Views){var v=row2.View;v.Paths=v.Paths.Select(path=>path.Select(q=>new Vertex(q.Point+delta,q.Bulge)).ToList()).ToList();v.RangePaths=v.RangePaths.Select(path=>path.Select(q=>new Vertex(q.Point+delta,q.Bulge)).ToList()).ToList();v.Dots=v.Dots.Select(q=>q+delta).ToList();v.LeaderPoint+=delta;v.OrthogonalLeader=true;}
int rebarIndex=0;
// Rebar labels are stacked from the top down, ordered by each view's highest dot, and each leader
// snaps to that view's rightmost dot.
foreach(var row2 in s.Views.Where(v=>v.Bar.Location!="LINKS").OrderByDescending(v=>v.View.Dots.Select(q=>q.Y).DefaultIfEmpty(origin.Y).Max())){var v=row2.View;v.LeaderPoint=v.Dots.OrderByDescending(q=>q.X).First();v.LabelPosition=origin+new V3(p.Width+2*height,p.Depth-rebarIndex++*2.4*height,0);}
// Link labels start at least three text heights below the detail origin and below the last rebar
// label.
double labelTop=Math.Min(-3*height,p.Depth-Math.Max(0,rebarIndex-1)*2.4*height-3*height);
int linkIndex=0;
foreach(var row2 in s.Views.Where(v=>v.Bar.Location=="LINKS")){var v=row2.View;
v.LeaderPoint=v.Paths[0][0].Point;v.LabelPosition=origin+new V3(0,labelTop-linkIndex++*2.4*height,0);}
}
var table=scene.Notes.FirstOrDefault(n=>n.Text.StartsWith("Curtailment positions"));
if(table!=null)table.Position=new V3(0,sections.SelectMany(s=>s.Views).Select(v=>v.View.LabelPosition.Y).DefaultIfEmpty(elevationTop).Min()-4*height,0);
WizardBars.Seal(scene);return scene;}
}
}
