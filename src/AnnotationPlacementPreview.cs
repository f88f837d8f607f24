/*
 * Drags a recoloured clone of an annotation entity to the picked point, drawing either a leader to
 * a fixed tip or, when a range vector is given, a range line below the text. The constructor seeds
 * the position from the source, Sampler passes each new point to Update, and WorldDraw renders the
 * result; callers read Position afterwards, and Dispose frees the clone and leader.
 */
using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.EditorInput; using Autodesk.AutoCAD.Geometry; using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices; using Autodesk.AutoCAD.GraphicsInterface; using ObtaVio.Core; using ObtaVio.Standards; using System; using System.IO; using System.Collections.Generic; using System.Globalization; using System.Linq; using Monitor = System.Threading.Monitor; using System.Reflection; using Ex=Autodesk.AutoCAD.Runtime.Exception; using Autodesk.AutoCAD.EditorInput; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.ApplicationServices; using Autodesk.AutoCAD.Geometry; using System.Collections.Concurrent; using ObtaVio.Scheduling; using System.Windows.Controls; using System.Text.Json; using System.Windows; using ObtaVio.Core; using System.Windows.Data; namespace ObtaVio.AutoCAD;
public sealed class AnnotationPlacementPreview : DrawJig, IDisposable {
    readonly Entity text;readonly Leader leader;readonly Point3d tip;readonly bool reference;readonly V3? range;Point3d position;
    public Point3d Position=>position;
    /// <summary>
    /// Cloning keeps the source unmoved while dragging; the arrowhead is 0.55 of the text height,
    /// e.g. 1.1 for height 2.
    /// </summary>
    public AnnotationPlacementPreview(Entity source,Point3d anchor,bool reference,V3? range){text=(Entity)source.Clone();text.ColorIndex=reference?3:2;leader=new Leader{ColorIndex=1,HasArrowHead=true,Dimasz=Store.AnnotationHeight(text)*.55};Store.LeaderAppearance(leader,Commands.DrawingSettings());tip=anchor;this.reference=reference;this.range=range;Update(Store.AnnotationPosition(source));}
    /// <summary>
    /// The first call appends the leader vertices and later calls overwrite them by index; with a
    /// range the leader is never given vertices.
    /// </summary>
    void Update(Point3d point){position=point;Store.SetAnnotationPosition(text,point);if(range!=null)return;var points=reference?Store.CalloutLeaderPoints(text,tip):new[]{tip,point};if(leader.NumVertices==0)foreach(var value in points)leader.AppendVertex(value);else for(int i=0;i<points.Length;i++)leader.SetVertexAt(i,points[i]);}
    /// <summary>
    /// An unchanged point returns NoChange so no redraw happens.
    /// </summary>
    protected override SamplerStatus Sampler(JigPrompts prompts){var point=prompts.AcquirePoint(new JigPromptPointOptions("\nPlace callout text (picked reinforcement point is the leader tip): "){UserInputControls=UserInputControls.Accept3dCoordinates});if(point.Status!=PromptStatus.OK)return SamplerStatus.Cancel;if(point.Value.IsEqualTo(position))return SamplerStatus.NoChange;Update(point.Value);return SamplerStatus.OK;}
    protected override bool WorldDraw(WorldDraw draw){draw.Geometry.Draw(text);if(range==null){draw.Geometry.Draw(leader);return true;}
        // x follows the text rotation within the annotation plane and y is perpendicular to it in
        // that plane.
        V3 n=Store.AnnotationNormal(Store.V(Store.AnnotationNormalOf(text))),x=Store.V(new Vector3d(Math.Cos(Store.AnnotationRotation(text)),Math.Sin(Store.AnnotationRotation(text)),0).TransformBy(Matrix3d.PlaneToWorld(Store.AnnotationNormalOf(text)))),y=V3.Cross(n,x).Unit();
        // The range is centred half a text width along x and a quarter of the text height below,
        // e.g. width 10 and height 2 give position+5x-0.5y.
        V3 corner=Store.V(position)+x*(Store.AnnotationTextWidth(text)/2)-y*Store.AnnotationHeight(text)*.25;V3 a=corner-range.Value*.5,b=corner+range.Value*.5;draw.SubEntityTraits.Color=1;draw.Geometry.WorldLine(Store.P(a),Store.P(b));draw.SubEntityTraits.Color=6;
        foreach(V3 p in new[]{a,b})draw.Geometry.WorldLine(Store.P(p-y*Store.AnnotationHeight(text)*.18),Store.P(p+y*Store.AnnotationHeight(text)*.18));return true;}
    public void Dispose(){text.Dispose();leader.Dispose();}
}
