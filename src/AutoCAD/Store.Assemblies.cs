/*
 * Keeps AutoCAD groups in step with reinforcement bars and their bar-group definitions, and brings
 * records up to date after native drawing edits. ReconcileAssemblies collects each owner's bar and
 * derived entities, then erases stale or duplicate groups and creates, fills and tags the rest.
 * AdoptAssemblyCopies gives groups made entirely of cloned bars new ids and a moved copy of the
 * definition, then restamps the bars to this drawing. FollowGroupPlacements passes a move applied
 * to a whole group back into its definition through MoveGroup, and SectionDotLabel draws section
 * dots in place of the bar polylines.
 */
using System; using System.Collections.Generic; using System.Linq;
using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry;
using ObtaVio.Core; using ObtaVio.Geometry; using AcadTransaction = Autodesk.AutoCAD.DatabaseServices.Transaction;
namespace ObtaVio.AutoCAD {
public static partial class Store {
/// <summary>
/// When onlyOwners is given, only groups and bars of those owners are touched.
/// </summary>
static void ReconcileAssemblies(AcadTransaction tr, Database db, IList<Binding> bars, ISet<string>? onlyOwners = null) {
    // desired maps each owner key to its bars' entity ids; entities tagged as derived from that
    // owner are added next.
    var desired = bars.Where(b => onlyOwners == null || onlyOwners.Contains(AssemblyOwner(b.Data)))
        .GroupBy(b => AssemblyOwner(b.Data)).ToDictionary(g => g.Key, g => new HashSet<ObjectId>(g.Select(b => b.EntityId)));
    foreach (var id in Entities(tr, db)) { var obj = tr.GetObject(id, OpenMode.ForRead); var owner = ReadEntity(tr, obj, DerivedKey); if (owner != null && desired.TryGetValue(owner, out var wanted)) wanted.Add(id); }
    // Entries are copied to a list first because the loop below removes entries from the
    // dictionary, which must not change while it is being enumerated.
    var dict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead); var existing = new Dictionary<string, Group>(); var entries = new List<DBDictionaryEntry>(); foreach (DBDictionaryEntry e in dict) entries.Add(e);
    var defs = Groups(tr, db).ToDictionary(g => g.Id);
    foreach (var entry in entries) { if (tr.GetObject(entry.Value, OpenMode.ForRead) is not Group g) continue; var owner = ReadEntity(tr, g, AssemblyKey); if (owner == null || onlyOwners != null && !onlyOwners.Contains(owner)) continue;
        // A tagged group is erased when its owner has no bars, when an earlier group already
        // claimed that owner, or when none of its members are still wanted; otherwise it is kept
        // for reuse.
        if (!desired.ContainsKey(owner) || existing.ContainsKey(owner) || !g.GetAllEntityIds().Any(id => desired[owner].Contains(id))) { if (!dict.IsWriteEnabled) dict.UpgradeOpen(); dict.Remove(entry.Key); g.UpgradeOpen(); g.Erase(); } else existing.Add(owner, g); }
    foreach (var item in desired) {
        // A new group's dictionary name is built from the first 24 characters of the owner key in
        // upper case, with _1, _2 and so on appended until unused; e.g. owner "ab12" gives
        // SB_AB12, or SB_AB12_1 if that name exists.
        if (!existing.TryGetValue(item.Key, out var g)) { var baseName="SB_"+item.Key.Substring(0,Math.Min(24,item.Key.Length)).ToUpperInvariant(); var name=baseName; for(var n=1;dict.Contains(name);n++) name=baseName+"_"+n; if(!dict.IsWriteEnabled) dict.UpgradeOpen(); g=new Group("OBTAVIO reinforcement "+item.Key,true); dict.SetAt(name,g); tr.AddNewlyCreatedDBObject(g,true); WriteEntity(tr,g,AssemblyKey,item.Key);}
        // remove holds erased or unwanted members and add holds wanted ids not yet live, so a
        // group that already matches needs no write.
        var existingIds=g.GetAllEntityIds(); var live=new HashSet<ObjectId>(existingIds.Where(id=>!id.IsErased)); var remove=existingIds.Where(id=>id.IsErased||!item.Value.Contains(id)).ToArray(); var add=item.Value.Except(live).ToArray();
        if (remove.Length!=0||add.Length!=0||!g.Selectable){if(!g.IsWriteEnabled)g.UpgradeOpen();foreach(var id in remove)g.Remove(id);foreach(var id in add)g.Append(id);g.Selectable=true;}
        // The serialised definition stored here lets AdoptAssemblyCopies rebuild the prototype
        // when no definition with that id is loaded; it is rewritten only when the text differs.
        if(defs.TryGetValue(item.Key,out var def)){ var json=Json.Write(def); if(ReadEntity(tr,g,AssemblyDefinitionKey)!=json) WriteEntity(tr,g,AssemblyDefinitionKey,json);} }
}
/// <summary>
/// A bar counts as a clone when its recorded handle is not its entity's own handle, or when it
/// carries a drawing id from another drawing.
/// </summary>
static bool IsClone(AcadTransaction tr,Database db,Binding binding)=>binding.Data.GeometryHandle != binding.EntityId.Handle.ToString() || (!string.IsNullOrEmpty(binding.Data.DrawingId)&&binding.Data.DrawingId!=db.FingerprintGuid.ToString());

/// <summary>
/// A group is adopted only when it has bar members and every one of them is a clone.
/// </summary>
static void AdoptAssemblyCopies(AcadTransaction tr, Database db, IList<Binding> bars, IList<BarGroup> groups) {
    var dict=(DBDictionary)tr.GetObject(db.GroupDictionaryId,OpenMode.ForRead);
    foreach(DBDictionaryEntry entry in dict){ if(tr.GetObject(entry.Value,OpenMode.ForRead) is not Group source) continue;
        var owner=ReadEntity(tr,source,AssemblyKey); var ids=new HashSet<ObjectId>(source.GetAllEntityIds().Where(id=>!id.IsErased));
        var members=bars.Where(b=>ids.Contains(b.EntityId)).ToList(); if(members.Count==0||members.Any(b=>!IsClone(tr,db,b)))continue;
        // An untagged group takes its owner from its bars, but only when they all name one owner.
        if(owner==null){ var owners=members.Select(b=>AssemblyOwner(b.Data)).Distinct().ToList(); if(owners.Count!=1)continue; owner=owners[0]; }
        var derived=ids.Select(id=>tr.GetObject(id,OpenMode.ForRead) as Entity).Where(e=>e!=null&&ReadEntity(tr,e,DerivedKey)==owner).ToList();
        // The prototype is the loaded definition with the owner id, or else the JSON stored on the
        // group; with neither, only a lone bar outside any bar group is adopted, taking its label,
        // leader and section handles from the first derived text, Leader and Polyline.
        var prototype=groups.FirstOrDefault(g=>g.Id==owner); if(prototype==null){ var definitionJson=ReadEntity(tr,source,AssemblyDefinitionKey); if(definitionJson!=null) prototype=Json.Read<BarGroup>(definitionJson); }
        string copyId=Guid.NewGuid().ToString("N");
        // The placement maps the first member's previous geometry onto its current geometry; if it
        // cannot be found the group is skipped.
        if(prototype!=null){ var placement=Placement.Between(members[0].Previous??members[0].Data,members[0].Data); if(placement==null)continue;
            // The JSON round trip gives a separate copy; it keeps only a label found among the
            // derived entities, clears other presentation handles and gets a fresh template at
            // version 1.
            var copy=Json.Read<BarGroup>(Json.Write(prototype)); copy.Id=copyId; MoveGroup(copy,placement); copy.LabelHandle=derived.FirstOrDefault(e=>e is MText||e is DBText)?.Handle.ToString()??""; copy.RangeHandle=""; copy.AnnotationHandles.Clear();copy.PresentationHandles.Clear();copy.ReferenceAnnotationInitialized=copy.LabelHandle!="";copy.Template.MemberId="";copy.Template.Version=1;copy.Template.Id=Guid.NewGuid().ToString("N");copy.Template.GroupId=copyId;
            groups.Add(copy); SaveGroup(tr,db,copy);
            foreach(var b in members){ b.Data.Id=Guid.NewGuid().ToString("N"); b.Data.GroupId=copyId; b.Data.LabelHandle=""; b.Data.LeaderHandle=""; b.Data.SectionHandle=""; }
        } else { if(members.Count!=1||!string.IsNullOrEmpty(members[0].Data.GroupId))continue; var bar=members[0].Data; bar.Id=copyId;bar.GroupId="";bar.LabelHandle=derived.FirstOrDefault(e=>e is MText||e is DBText)?.Handle.ToString()??"";bar.LeaderHandle=derived.OfType<Leader>().FirstOrDefault()?.Handle.ToString()??"";bar.SectionHandle=derived.OfType<Polyline>().FirstOrDefault()?.Handle.ToString()??""; }
        foreach(var e in derived) WriteEntity(tr,e,DerivedKey,copyId);
        // Storing the entity's own handle and this drawing's fingerprint makes IsClone false for
        // these bars afterwards, and GroupPlacementFollowed keeps FollowGroupPlacements from
        // moving the new definition a second time.
        foreach(var b in members){ b.Data.MemberId="";b.Data.Version=1;b.Data.DetailId="";b.Data.GeometryHandle=b.EntityId.Handle.ToString();b.Data.DrawingId=db.FingerprintGuid.ToString();WriteEntity(tr,tr.GetObject(b.EntityId,OpenMode.ForWrite),BarKey,Json.Write(b.Data)); b.GroupPlacementFollowed=true; }
        WriteEntity(tr,source,AssemblyKey,copyId); // transfer assembly identity to new OBTAVIO-owned copy
    }
}
/// <summary>Recover movements made with plain MOVE/rotate/mirror/scale or AutoCAD editing paths before clearing derived geometry.</summary>
static void FollowGroupPlacements(AcadTransaction tr, Database db, IList<Binding> bars, IList<BarGroup> groups){ foreach(var group in groups){var members=bars.Where(b=>b.Data.GroupId==group.Id).ToList();if(members.Count==0||members.Any(b=>!b.Changed||b.GroupPlacementFollowed))continue;var placement=Placement.Between(members[0].Previous,members[0].Data);if(placement==null)continue;
 // Every member must keep its vertex count, and each previous vertex, once mapped by the
 // placement, must lie within 1e-5 of its current vertex; if one bar was stretched while the rest
 // moved, the definition is left unchanged.
 if(members.Any(b=>b.Previous==null||b.Previous.Vertices.Count!=b.Data.Vertices.Count||b.Previous.Vertices.Where((v,i)=>(placement.Point(v.Point)-b.Data.Vertices[i].Point).Length>1e-5).Any()))continue;
 MoveGroup(group,placement);SaveGroup(tr,db,group);foreach(var b in members)b.GroupPlacementFollowed=true;}}
/// <summary>
/// Points go through placement.Point, directions through placement.Vector and are then
/// renormalised, and lengths are multiplied by placement.Scale; e.g. at scale 2 a step of 200
/// becomes 400. Bulges are kept as they are, and any scale more than 1e-8 away from 1 also calls
/// ClearStandardAfterNativeEdit on the template.
/// </summary>
static void MoveGroup(BarGroup group,Placement placement){group.PrototypeStart=placement.Point(group.PrototypeStart);if(group.CalloutPosition!=null)group.CalloutPosition=placement.Point(group.CalloutPosition.Value);group.LeaderRoute=group.LeaderRoute.Select(placement.Point).ToList();foreach(var zone in group.Zones){zone.Start=placement.Point(zone.Start);zone.End=placement.Point(zone.End);if(zone.ArcPoint!=null)zone.ArcPoint=placement.Point(zone.ArcPoint.Value);}group.EndStartOffset*=placement.Scale;group.Placement.Step*=placement.Scale;group.Placement.Stagger*=placement.Scale;group.Start=placement.Point(group.Start);group.End=placement.Point(group.End);group.Direction=placement.Vector(group.Direction).Unit();group.Length*=placement.Scale;group.EndLength*=placement.Scale;group.Stagger*=placement.Scale;group.ReturnLength*=placement.Scale;group.RequestedSpacing*=placement.Scale;group.SectionRangeOffset*=placement.Scale;var b=group.Template;b.Origin=placement.Point(b.Origin);b.AxisX=placement.Vector(b.AxisX).Unit();b.AxisY=placement.Vector(b.AxisY).Unit();b.PlaneNormal=placement.Vector(b.PlaneNormal).Unit();b.Vertices=b.Vertices.Select(v=>new Vertex(placement.Point(v.Point),v.Bulge)).ToList();b.Dimensions=b.Dimensions.Select(d=>d*placement.Scale).ToList();b.BendRadius*=placement.Scale;b.Cover*=placement.Scale;if(Math.Abs(placement.Scale-1)>1e-8)ClearStandardAfterNativeEdit(b);}
/// <summary>
/// Places one dot at each bar position in the distribution from Start to End. Each dot reuses a
/// polyline by its handle, and a new one is made where the handle is missing or erased, or where
/// the polyline belongs to another group.
/// </summary>
static void SectionDotLabel(AcadTransaction tr, Database db, BarGroup group, IList<Binding> bars, Settings settings)
    { var dist=Distribution.Compute((group.End-group.Start).Length,group.Template.Cover,group.Template.Diameter,group.RequestedSpacing,group.LockQuantity,group.LockedQuantity); var dir=(group.End-group.Start).Unit(); var ids=group.PresentationHandles??new List<string>();
      // Each dot is a closed two-vertex polyline with bulge 1, which is a circle of centreline
      // radius d/4, drawn with width d/2 so it fills a disc of diameter d; e.g. d=16 puts vertices
      // 4 either side of the point with width 8. The point is moved into the polyline's plane,
      // whose Z becomes the elevation.
      Layer(tr,db,group.Template.Layer,settings); for(var i=0;i<dist.Count;i++){var handle=i<ids.Count?ids[i]:""; var id=ByHandle(db,handle); var pl=id.IsNull||id.IsErased?null:tr.GetObject(id,OpenMode.ForWrite) as Polyline; if(pl==null||ReadEntity(tr,pl,DerivedKey)!=group.Id){pl=new Polyline();pl.SetDatabaseDefaults(db);Append(tr,db,pl);WriteEntity(tr,pl,DerivedKey,group.Id);} pl.Normal=D(group.Template.PlaneNormal); var world=P(group.Start+dir*(dist.FirstOffset+i*dist.ActualSpacing)); var point=world.TransformBy(Matrix3d.WorldToPlane(pl.Normal)); pl.Elevation=point.Z; double d=group.Template.Diameter; var pts=new[]{new Point2d(point.X-d/4,point.Y),new Point2d(point.X+d/4,point.Y)}; for(var n=0;n<2;n++) if(pl.NumberOfVertices<=n) pl.AddVertexAt(n,pts[n],1,d/2,d/2); else {pl.SetPointAt(n,pts[n]);pl.SetBulgeAt(n,1);} pl.Closed=true;pl.ConstantWidth=d/2;pl.Layer=group.Template.Layer;pl.Visible=true; if(i<ids.Count) ids[i]=pl.Handle.ToString(); else ids.Add(pl.Handle.ToString()); }
      // Surplus handles are erased, so a drop from 8 bars to 6 removes the last two dots.
      foreach(var h in ids.Skip(dist.Count)) Erase(tr,db,h); group.PresentationHandles=ids.Take(dist.Count).ToList();
      // Settings are cloned before Notation is changed, so the caller's object stays unchanged.
      var notation=Json.Read<Settings>(Json.Write(settings));notation.Notation="ReferenceDrawing";ReferenceGroupLabel(tr,db,group,bars,notation);
      // The bar polylines are hidden so that the dots show the section.
      foreach(var b in bars){var pl=(Polyline)tr.GetObject(b.EntityId,OpenMode.ForWrite);pl.Visible=false;}}
}}
