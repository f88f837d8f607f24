/*
 * Regenerates a bar group's drawing annotation and maps geometry between two versions of a bar.
 * WorkflowGroupLabel writes the group label, each zone's range with ticks or arc, optional zone
 * quantities, edges of visible bars, a leader and an optional underline, reusing handles stored on
 * the group and erasing those not produced again. Placement derives a scaled rigid transform from
 * a bar's first segment and normal.
 */
using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.EditorInput; using Autodesk.AutoCAD.Geometry; using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices; using Autodesk.AutoCAD.GraphicsInterface; using ObtaVio.Core; using ObtaVio.Standards; using System; using System.IO; using System.Collections.Generic; using System.Globalization; using System.Linq; using Monitor = System.Threading.Monitor; using System.Reflection; using Ex=Autodesk.AutoCAD.Runtime.Exception; using Autodesk.AutoCAD.EditorInput; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.ApplicationServices; using Autodesk.AutoCAD.Geometry; using System.Collections.Concurrent; using ObtaVio.Scheduling; using System.Windows.Controls; using System.Text.Json; using System.Windows; using ObtaVio.Core; using System.Windows.Data; namespace ObtaVio.AutoCAD;
public static partial class Store {
    /// <summary>
    /// bars must be non-empty for bars[0]; marks join the first and last distinct marks met, e.g.
    /// A1, A2, A3 gives A1-A3.
    /// </summary>
    static void WorkflowGroupLabel(Transaction tr,Database db,BarGroup g,IList<Binding> bars,Settings settings){Layer(tr,db,"SB-RANGES",settings);var bar=g.Template.Copy();var marks=bars.Select(b=>b.Data.Mark).Distinct().ToList();if(marks.Count>1)bar.Mark=marks.First()+"-"+marks.Last();bar.Quantity=bars.Sum(b=>b.Data.Quantity);bar.Spacing=bars[0].Data.Spacing;bar.GroupId=g.Id;
        // The JSON round trip copies the settings, so the forced notation leaves the caller's
        // settings unchanged.
        var planSettings=Json.Read<Settings>(Json.Write(settings));planSettings.Notation="ReferenceDrawing";string text=ScheduleService.Label(bar,planSettings)+(g.Placement.Mode=="ABR"?" ABR":g.Placement.Mode=="Fanned"?" FAN":"")+(g.NeedsReview?" [ZONE REVIEW]":"");
        var label=ReferenceText(tr,db,g.LabelHandle,g.Id,bar,text,g.CalloutPosition??(g.Start+g.End)*.5,settings.TextHeight);g.LabelHandle=label.Handle.ToString();label.Rotation=0;
        // AnnotationHandles acts as an ordered pool: next takes the following slot, adding an
        // empty one when exhausted, and assign stores the handle written into it, so entities are
        // reused by position.
        var handles=g.AnnotationHandles??new List<string>();int used=0;Func<string>next=()=>{if(used==handles.Count)handles.Add("");return handles[used++];};Action<string>assign=value=>handles[used-1]=value;
        var previous=g.PresentationHandles.ToList();var generated=new List<string>();var sets=new Dictionary<string,List<string>>();var n=g.Template.PlaneNormal.Unit();
        // range, the leader start, is the group midpoint unless an arc zone moves it.
        var range=(g.Start+g.End)*.5;for(int zoneIndex=0;zoneIndex<g.Zones.Count;zoneIndex++){var zone=g.Zones[zoneIndex];var zoneBars=bars.Where(b=>b.Data.DetailRole=="Zone-"+zoneIndex).ToList();
            string rangeHandle=zoneIndex==0?g.RangeHandle:next();
            if(zone.ArcPoint!=null){var geometry=BarWorkflow.Arc(zone.Start,zone.ArcPoint.Value,zone.End,n);var id=ByHandle(db,rangeHandle);var rangeLine=id.IsNull||id.IsErased?null:tr.GetObject(id,OpenMode.ForWrite)as Polyline;
                // If the handle holds no polyline, any other live entity there is erased and a new
                // polyline tagged with the group id is created.
                if(rangeLine==null){if(!id.IsNull&&!id.IsErased)tr.GetObject(id,OpenMode.ForWrite).Erase();rangeLine=new Polyline();Append(tr,db,rangeLine);WriteEntity(tr,rangeLine,DerivedKey,g.Id);}
                // Bulge tan(sweep/4) bends the segment to the arc; rotating the start half the
                // sweep about the centre gives the arc midpoint.
                SetGeometry(rangeLine,new Bar{Diameter=.01,PlaneNormal=n,Vertices=new List<Vertex>{new Vertex(zone.Start,Math.Tan(geometry.Sweep/4)),new Vertex(zone.End,0)}});rangeLine.ConstantWidth=0;rangeLine.Layer="SB-RANGES";rangeHandle=rangeLine.Handle.ToString();range=geometry.Centre+BarWorkflow.Rotate(zone.Start-geometry.Centre,n,geometry.Sweep/2);}
            else{rangeHandle=AnnotationLine(tr,db,rangeHandle,g.Id,"SB-RANGES",zone.Start,zone.End);var direction=(zone.End-zone.Start).Unit();var cross=V3.Cross(n,direction).Unit()*settings.TextHeight*.2;assign(AnnotationLine(tr,db,next(),g.Id,"SB-RANGES",zone.Start-cross,zone.Start+cross));assign(AnnotationLine(tr,db,next(),g.Id,"SB-RANGES",zone.End-cross,zone.End+cross));}
            // A straight zone took three slots (range, two ticks), so its range slot is three
            // back; an arc took one.
            if(zoneIndex==0)g.RangeHandle=rangeHandle;else handles[used-(zone.ArcPoint==null?3:1)]=rangeHandle;
            if(g.Zones.Count>1){var zoneMid=(zone.Start+zone.End)*.5;var zoneLabel=ReferenceText(tr,db,next(),g.Id,bar,"("+zoneBars.Sum(b=>b.Data.Quantity)+")",zoneMid,settings.TextHeight*.8);assign(zoneLabel.Handle.ToString());}
            int fullIndex=zoneBars.Count/2;
            // Unless Representation is All, only the middle bar shows, plus the one before it for
            // ABR or Staggered; e.g. 5 bars show index 2, or 1 and 2.
            for(int i=0;i<zoneBars.Count;i++){var candidate=(Polyline)tr.GetObject(zoneBars[i].EntityId,OpenMode.ForWrite);candidate.Visible=g.Template.Representation=="All"||i==fullIndex||(g.Placement.Mode=="ABR"||g.Placement.Mode=="Staggered")&&i==Math.Max(0,fullIndex-1);candidate.ConstantWidth=0;if(candidate.Visible){string key=zoneIndex+"-"+i;g.PresentationSets.TryGetValue(key,out var oldEdges);var edges=BarEdges(tr,db,candidate,zoneBars[i].Data,g.Id,oldEdges??new List<string>(),settings,true);sets[key]=edges;generated.AddRange(edges);}}}
        // Leader segments run from range through LeaderRoute reversed to the label.
        var tip=V(AnnotationPosition(label));var elbow=new List<V3>{range};elbow.AddRange(g.LeaderRoute.AsEnumerable().Reverse());elbow.Add(tip);for(int i=1;i<elbow.Count;i++){assign(AnnotationLine(tr,db,next(),g.Id,"SB-LEADERS",elbow[i-1],elbow[i]));}
        if(settings.BarSetup.Underline)assign(AnnotationLine(tr,db,next(),g.Id,"SB-LEADERS",tip,tip+AnnotationX(AnnotationNormal(n))*AnnotationTextWidth(label)));
        foreach(string id in previous.Except(generated))EraseOwnedPresentation(tr,db,id,g.Id);g.PresentationSets=sets;g.PresentationHandles=generated;
        // Unused pool slots are erased and dropped.
        foreach(string handle in handles.Skip(used))Erase(tr,db,handle);g.AnnotationHandles=handles.Take(used).ToList();}
    public sealed class AnnotationPose{public string Handle{get;set;}public string Owner{get;set;}public V3 Position{get;set;}public V3 Normal{get;set;}public double Rotation{get;set;}}
    sealed class Placement{public V3 OldOrigin,NewOrigin,OldX,OldY,OldZ,NewX,NewY,NewZ;public double Scale;
        /// <summary>
        /// Takes v's components on the old axes, rebuilds it on the new axes and scales it.
        /// </summary>
        public V3 Vector(V3 v)=>(NewX*V3.Dot(v,OldX)+NewY*V3.Dot(v,OldY)+NewZ*V3.Dot(v,OldZ))*Scale;
        public V3 Point(V3 p)=>NewOrigin+Vector(p-OldOrigin);
        public static Placement Between(Bar before,Bar after){if(before==null||before.Vertices.Count!=after.Vertices.Count||before.Vertices.Count<2)return null;
            var o=before.Vertices[1].Point-before.Vertices[0].Point;var n=after.Vertices[1].Point-after.Vertices[0].Point;if(o.Length<1e-9||n.Length<1e-9)return null;
            // Scale is the ratio of first-segment lengths, e.g. 2 to 3 gives 1.5.
            var p=new Placement{OldOrigin=before.Vertices[0].Point,NewOrigin=after.Vertices[0].Point,OldX=o.Unit(),NewX=n.Unit(),OldZ=before.PlaneNormal.Unit(),NewZ=after.PlaneNormal.Unit(),Scale=n.Length/o.Length};p.OldY=V3.Cross(p.OldZ,p.OldX).Unit();p.NewY=V3.Cross(p.NewZ,p.NewX).Unit();
            // Null unless every vertex maps within 1e-5 of its counterpart with a matching bulge.
            return before.Vertices.Select((v,i)=>(p.Point(v.Point)-after.Vertices[i].Point).Length<1e-5&&Math.Abs(v.Bulge-after.Vertices[i].Bulge)<1e-9).All(v=>v)?p:null;}}
}
