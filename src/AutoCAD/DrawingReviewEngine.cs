/*
 * Builds a review of reinforcement callouts in the drawing's current space and applies corrections
 * the user approves. Scan turns each ungrouped bar, each detail view of a bar, and each group into
 * a review target with its expected callout text and an editable flag. It then measures visible
 * text, curves, leaders, blocks, tables and dimensions into labels and strokes, checks each
 * target's callout and leader, and adds layout, schedule and identity findings before hashing
 * everything into a fingerprint. Apply takes a session from Scan on the same database and rescans
 * in a new transaction. It refuses to act if the fingerprint changed, moves and regenerates
 * callouts, scans again, and commits only if no new annotation clash appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.Scheduling;

namespace ObtaVio.AutoCAD;

/// <summary>
/// Every read happens through the transaction passed in, so the objects it returns are valid only
/// while that transaction is open.
/// </summary>
public static class DrawingReviewEngine {
  /// <summary>
  /// An entity counts as visible only if its own flag is set and its layer is neither off nor
  /// frozen.
  /// </summary>
  static bool Visible(Transaction tr, Entity entity) { var layer=(LayerTableRecord)tr.GetObject(entity.LayerId,OpenMode.ForRead);return entity.Visible&&!layer.IsOff&&!layer.IsFrozen; }
  static bool Unlocked(Transaction tr, Entity entity) { return !((LayerTableRecord)tr.GetObject(entity.LayerId,OpenMode.ForRead)).IsLocked; }
  /// <summary>
  /// Resolves a stored handle to an entity only if it still exists, lies in the current space, and
  /// carries the given owner id in its derived tag; otherwise it returns null, so callers treat a
  /// stale, moved or foreign handle like a missing one.
  /// </summary>
  static Entity? Owned(Transaction tr,Database db,string handle,string owner){var id=Store.ByHandle(db,handle);if(id.IsNull||id.IsErased)return null;var e=tr.GetObject(id,OpenMode.ForRead) as Entity;return e!=null&&e.OwnerId==db.CurrentSpaceId&&Store.ReadEntity(tr,e,"OBTAVIO_DERIVED_V1")==owner?e:null;}
  static bool Text(Entity entity)=>entity is MText||entity is DBText;
  /// <summary>
  /// Reference labels are built from settings written to JSON and read back, with Notation set to
  /// ReferenceDrawing on the result, so the settings passed in are not the object assigned to.
  /// </summary>
  static string Label(Bar bar,Settings settings,bool reference){ if(!reference) return ScheduleService.Label(bar,settings); var copy=Json.Read<Settings>(Json.Write(settings));copy.Notation="ReferenceDrawing";return ScheduleService.Label(bar,copy);}    
  /// <summary>
  /// Returns four world-space corners in the order min-min, max-min, max-max, min-max in the text's
  /// own frame, so corner 1 minus corner 0 runs along the baseline.
  /// </summary>
  static V3[] Corners(Entity text){
    if(text is MText mt)return mt.GetBoundingPoints().Cast<Point3d>().Select(Store.V).ToArray();
    var t=(DBText)text;var normal=t.Normal;var insertion=t.Position;var rotation=t.Rotation;
    // Builds the text's local frame: rotation about Z, then the plane of its normal, then
    // displacement to the insertion point.
    var toWorld=Matrix3d.Displacement(insertion-Point3d.Origin)*Matrix3d.PlaneToWorld(normal)*Matrix3d.Rotation(rotation,Vector3d.ZAxis,Point3d.Origin);
    // Moving a clone into that frame makes GeometricExtents an axis-aligned box that hugs rotated
    // text; the corners are then mapped back to world coordinates.
    using var copy=(DBText)t.Clone();copy.TransformBy(toWorld.Inverse());var e=copy.GeometricExtents;
    return new[]{new Point3d(e.MinPoint.X,e.MinPoint.Y,0),new Point3d(e.MaxPoint.X,e.MinPoint.Y,0),new Point3d(e.MaxPoint.X,e.MaxPoint.Y,0),new Point3d(e.MinPoint.X,e.MaxPoint.Y,0)}.Select(p=>Store.V(p.TransformBy(toWorld))).ToArray();
  }
  public static DrawingReviewSession Scan(Database db) { using var tr=db.TransactionManager.StartTransaction();return Scan(tr,db); }
  static DrawingReviewSession Scan(Transaction tr,Database db){
    var session=new DrawingReviewSession{Database=db,Report=new DrawingReviewReport{Space=db.CurrentSpaceId.Handle.ToString()}};
    var report=session.Report;var settings=Store.Settings(tr,db);
    // Only bars whose entity sits in the current space are reviewed; groups are kept only if at
    // least one such bar belongs to them, so members[0] below always exists.
    var bars=Store.Bars(tr,db).Where(b=>((Entity)tr.GetObject(b.EntityId,OpenMode.ForRead)).OwnerId==db.CurrentSpaceId).ToList();
    var groups=Store.Groups(tr,db).Where(g=>bars.Any(b=>b.Data.GroupId==g.Id)).ToList();
    // Ids that occur on more than one bar, for example after copying.
    var duplicatesIds=bars.GroupBy(b=>b.Data.Id).Where(g=>g.Count()>1).Select(g=>g.Key).ToHashSet();
    var all=((BlockTableRecord)tr.GetObject(db.CurrentSpaceId,OpenMode.ForRead)).Cast<ObjectId>().Where(id=>!id.IsErased).Select(id=>tr.GetObject(id,OpenMode.ForRead) as Entity).Where(e=>e!=null)!.Cast<Entity>().ToList();
    // Maps each owner id found on derived entities to whether all of those entities are on
    // unlocked layers.
    var unlocked=all.Where(e=>Store.ReadEntity(tr,e,"OBTAVIO_DERIVED_V1")!=null).GroupBy(e=>Store.ReadEntity(tr,e,"OBTAVIO_DERIVED_V1")!).ToDictionary(g=>g.Key,g=>g.All(e=>Unlocked(tr,e)));
    // An owner with no derived entities counts as unlocked.
    bool Owner(string owner)=>!unlocked.ContainsKey(owner)||unlocked[owner];
    // A bar is editable only if its derived entities and its own layer are unlocked, its geometry
    // is unchanged, and its id is unique. A duplicated id gets "/handle" appended, so keys stay
    // unique; for example, id B1 on handles 2A and 2B gives B1/2A and B1/2B.
    foreach(var binding in bars.Where(b=>string.IsNullOrEmpty(b.Data.GroupId))){var b=binding.Data;var editable=Owner(b.Id)&&Unlocked(tr,(Entity)tr.GetObject(binding.EntityId,OpenMode.ForRead))&&!binding.Changed&&!duplicatesIds.Contains(b.Id);var targetKey=b.Id+(duplicatesIds.Contains(b.Id)?"/"+binding.EntityId.Handle.ToString():"");
      // Without detail views, one target uses the handles stored on the bar. Each detail view gets
      // its own target, keyed key/viewName. Its label and leader are found through the detail-view
      // tag "name/label" or "name/leader". Its expected text is the stored leader text for that
      // view, or a reference-notation label when that text is blank.
      if(b.DetailViews.Count==0)session.Targets.Add(targetKey,new ReviewTarget{Key=targetKey,Owner=b.Id,Binding=binding,Label=b.LabelHandle,Leader=b.LeaderHandle,Expected=Label(b,settings,false),Editable=editable});
      else foreach(var view in b.DetailViews){var prefix=view.Name+"/";var label=all.FirstOrDefault(e=>Store.ReadEntity(tr,e,"OBTAVIO_DERIVED_V1")==b.Id&&Store.ReadEntity(tr,e,"OBTAVIO_DETAIL_VIEW_V1")==prefix+"label");var leader=all.FirstOrDefault(e=>Store.ReadEntity(tr,e,"OBTAVIO_DERIVED_V1")==b.Id&&Store.ReadEntity(tr,e,"OBTAVIO_DETAIL_VIEW_V1")==prefix+"leader");b.LeaderTexts.TryGetValue(view.Name,out var stored);session.Targets.Add(targetKey+"/"+view.Name,new ReviewTarget{Key=targetKey+"/"+view.Name,Owner=b.Id,Binding=binding,View=view,Label=label?.Handle.ToString(),Leader=leader?.Handle.ToString(),Expected=string.IsNullOrWhiteSpace(stored)?Label(b,settings,true):stored!,Editable=editable});} }
    // The prototype copies the template, or else the first member's data, and sums member
    // quantities. With a template shape, more than one distinct mark gives "first-last" in member
    // order (A1, A2, A3 gives A1-A3), and spacing comes from the first member.
    foreach(var group in groups){var members=bars.Where(b=>b.Data.GroupId==group.Id).ToList();var proto=(group.UseTemplateShape?group.Template:members[0].Data).Copy();proto.Quantity=members.Sum(b=>b.Data.Quantity);if(group.UseTemplateShape){var marks=members.Select(b=>b.Data.Mark).Distinct().ToList();proto.Mark=marks.Count>1?marks.First()+"-"+marks.Last():marks[0];proto.Spacing=members[0].Data.Spacing;}
      // The placement suffix applies only to template-shape groups: ABR gives " ABR", Fanned gives
      // " FAN", anything else nothing.
      var suffix=group.UseTemplateShape?(group.Placement.Mode=="ABR"?" ABR":group.Placement.Mode=="Fanned"?" FAN":""):"";
      // Template-shape groups have no leader handle here; other groups treat their range line as
      // the leader. A group needing review expects " [ZONE REVIEW]" at the end of its text.
      session.Targets.Add(group.Id,new ReviewTarget{Key=group.Id,Owner=group.Id,Group=group,Binding=members[0],Label=group.LabelHandle,Leader=group.UseTemplateShape?null:group.RangeHandle,Expected=Label(proto,settings,group.UseTemplateShape||group.Pattern=="SectionDots")+suffix+(group.NeedsReview?" [ZONE REVIEW]":""),Editable=Owner(group.Id)&&members.All(b=>!b.Changed&&Unlocked(tr,(Entity)tr.GetObject(b.EntityId,OpenMode.ForRead)))});}
    // Only visible entities feed the labels and strokes used for layout analysis.
    foreach(var entity in all.Where(e=>Visible(tr,e))){
      var handle=entity.Handle.ToString();var owner=Store.ReadEntity(tr,entity,"OBTAVIO_DERIVED_V1");
      try{
        // Degenerate text (fewer than four corners or a baseline shorter than 1e-8) is thrown here
        // and caught below as a limitation.
        if(Text(entity)){var bounds=Corners(entity);if(bounds.Length<4||(bounds[1]-bounds[0]).Length<1e-8)throw new InvalidOperationException("Empty text bounds");
          // Text that matches no target is still recorded as an obstacle, with null owner and
          // CanMove false.
          var target=session.Targets.Values.FirstOrDefault(t=>t.Label==handle);var label=new ReviewLabel{Handle=handle,Space=report.Space,Owner=target?.Owner,Member=target?.Binding.Data.Member,Mark=target?.Binding.Data.Mark,Text=Store.AnnotationPlainText(entity),Position=Store.V(Store.AnnotationPosition(entity)),Normal=Store.V(Store.AnnotationNormalOf(entity)),Height=Store.AnnotationHeight(entity),Corners=bounds,CanMove=target?.Editable==true,OrthogonalLeader=target?.View?.OrthogonalLeader==true,DirectLeader=target?.Group?.UseTemplateShape==true,LeaderRoute=target?.Group?.LeaderRoute??target?.Binding.Data.LeaderRoute??new()};
          // A bar label is tied to its own leader handle; a group label is tied to the group's
          // annotation handles plus its range handle.
          if(target!=null)label.AnnotationHandles=target.Group==null?new(){target.Leader}:target.Group.AnnotationHandles.Concat(new[]{target.Group.RangeHandle}).ToList();
          // Leader tips come from the view's saved leader point, from zone midpoints for template
          // groups, or from the first vertex of the owned leader.
          if(target?.View!=null)label.LeaderTips.Add(target.View.LeaderPoint);
          else if(target?.Group?.UseTemplateShape==true)foreach(var zone in target.Group.Zones)label.LeaderTips.Add((zone.Start+zone.End)*.5);
          else if(target!=null&&Owned(tr,db,target.Leader,target.Owner)is Leader leader&&leader.NumVertices>0)label.LeaderTips.Add(Store.V(leader.VertexAt(0)));
          report.Labels.Add(label);
        }else if(entity is Line line)AddStroke(report,handle,owner,entity,Store.V(line.StartPoint),Store.V(line.EndPoint),0);
        else if(entity is Leader leader)for(var i=1;i<leader.NumVertices;i++)AddStroke(report,handle,owner,entity,Store.V(leader.VertexAt(i-1)),Store.V(leader.VertexAt(i)),0);
        else if(entity is Curve curve){var polyline=entity as Polyline;var count=polyline!=null?polyline.NumberOfVertices-(polyline.Closed?0:1):1;for(var v=0;v<count;v++){
          var start=entity is Polyline?v:curve.StartParam;var end=entity is Polyline?v+1:curve.EndParam;
          // Straight polyline segments need one stroke. Arcs use ceil(parameter span × 16),
          // clamped to 16..720: a bulged polyline segment (span 1) gives 16, and a circle from 0
          // to 2π gives ceil(100.53) = 101.
          var segments=entity is Line?1:(polyline!=null&&Math.Abs(polyline.GetBulgeAt(v))<1e-9?1:Math.Min(720,Math.Max(16,(int)Math.Ceiling(Math.Abs(end-start)*16))));
          // Stroke width is the largest of the polyline's constant width and the segment's start
          // and end widths; other curves get 0.
          var width=polyline!=null?Math.Max(polyline.ConstantWidth,Math.Max(polyline.GetStartWidthAt(v),polyline.GetEndWidthAt(v))):0;
          var a=curve.GetPointAtParameter(start);for(var s=1;s<=segments;s++){var b=curve.GetPointAtParameter(start+(end-start)*s/segments);AddStroke(report,handle,owner,entity,Store.V(a),Store.V(b),width);a=b;}}}
        else if(entity is BlockReference or Table or Dimension){var e=entity.GeometricExtents;var a=Store.V(e.MinPoint);var b=Store.V(e.MaxPoint);
          // Blocks, tables and dimensions become rectangular obstacles from their extents, but
          // only when those extents are flat within 0.01 in Z.
          if(Math.Abs(a.Z-b.Z)<.01)report.Labels.Add(new ReviewLabel{Handle=handle,Space=report.Space,Text=entity is Dimension?"Dimension":"Block / table",Position=a,Normal=new V3(0,0,1),Corners=new[]{a,new V3(b.X,a.Y,a.Z),b,new V3(a.X,b.Y,a.Z)},Height=settings.TextHeight});
        }
      }catch(Autodesk.AutoCAD.Runtime.Exception){report.Limitations.Add($"Could not measure entity {handle} ({entity.GetType().Name}).");}
      catch(InvalidOperationException){report.Limitations.Add($"Could not measure text {handle}.");}
    }
    // Each target is checked for a missing, hidden or stale callout and then for its leader or
    // range line.
    foreach(var target in session.Targets.Values){
      // Handles lists only the non-empty label, leader and bar handles.
      var text=Owned(tr,db,target.Label,target.Owner);var leaderEntity=Owned(tr,db,target.Leader,target.Owner);var handles=new[]{target.Label,target.Leader,target.Binding.EntityId.Handle.ToString()}.Where(h=>!string.IsNullOrEmpty(h)).ToList();
      // Findings made through Add are warnings that are fixable only when the target is editable;
      // otherwise the action asks for unlocking or manual repair.
      void Add(string code,string message,string action)=>report.Findings.Add(new DrawingReviewFinding{Code=code,Level="Warning",Owner=target.Owner,TargetKey=target.Key,Handle=target.Label,Handles=handles,Member=target.Binding.Data.Member,Mark=target.Binding.Data.Mark,Message=message,CanFix=target.Editable,Action=target.Editable?action:"Unlock reinforcement layers and synchronize, or repair manually."});
      // A null or non-text entity fails Text, and continue skips the remaining checks for that
      // target.
      if(!Text(text)){Add("LABEL_MISSING","Reinforcement callout is missing or no longer attached.","Recreate the callout from its reinforcement data.");continue;}
      // Added directly rather than through Add, so this finding gets no TargetKey or Level here.
      if(!Visible(tr,text))report.Findings.Add(new DrawingReviewFinding{Code="LABEL_HIDDEN",Member=target.Binding.Data.Member,Mark=target.Binding.Data.Mark,Owner=target.Owner,Handle=target.Label,Handles=handles,Message="Callout is hidden or on an off/frozen layer.",Action="Show the callout or its layer if it is needed in this detail."});
      // A view callout whose text differs from its rendered marker is treated as custom wording
      // and not flagged; any other text that differs from Expected is stale.
      var rendered=Store.ReadEntity(tr,text,"OBTAVIO_LABEL_RENDERED_V1");if(!(target.View!=null&&rendered!=null&&Store.AnnotationPlainText(text)!=rendered)&&Store.AnnotationPlainText(text)!=target.Expected)Add("LABEL_STALE","Callout wording differs from the reinforcement data.","Refresh the callout from the saved bar fields; retain saved custom wording.");
      if(target.Group==null){
        if(leaderEntity is not Leader leader||leader.NumVertices<2){Add("LEADER_MISSING","Callout leader is missing or no longer attached.","Recreate and attach the callout leader.");continue;}
        // Tolerance is a quarter of text height but at least 0.1; height 2.5 gives 0.625. The last
        // two leader vertices are the ones that should touch the callout.
        var tolerance=Math.Max(.1,Store.AnnotationHeight(text)*.25);var start=leader.VertexAt(leader.NumVertices-1);var first=leader.VertexAt(leader.NumVertices-2);
        var bounds=Corners(text);var x=(bounds[1]-bounds[0]).Unit();var y=V3.Cross(Store.V(Store.AnnotationNormalOf(text)),x).Unit();var p=Store.V(Store.AnnotationPosition(text));
        // Measures distance to the baseline segment from p along x for the text's width. Only
        // overshoot beyond either end counts along x, plus the offset along y: with width 10, a
        // local point at (12, 3) gives sqrt(2² + 3²) ≈ 3.61.
        double Distance(Point3d point){var d=Store.V(point)-p;return Math.Sqrt(Math.Pow(Math.Max(0,Math.Max(-V3.Dot(d,x),V3.Dot(d,x)-Store.AnnotationTextWidth(text))),2)+Math.Pow(V3.Dot(d,y),2));}
        // True when neither of the last two vertices lies within tolerance of the callout.
        var reservedLine=Math.Min(Distance(start),Distance(first))>tolerance;
        // The flag set here raises LEADER_DETACHED. For a view, it is set when the leader's far
        // end is off the saved leader point; otherwise when the far end is off the bar polyline.
        // The bar entity is cast to Polyline here.
        var connected=target.View!=null?(reservedLine|leader.VertexAt(0).DistanceTo(Store.P(target.View.LeaderPoint))>tolerance):(reservedLine|((Polyline)tr.GetObject(target.Binding.EntityId,OpenMode.ForRead)).GetClosestPointTo(leader.VertexAt(0),false).DistanceTo(leader.VertexAt(0))>tolerance);
        if(connected)Add("LEADER_DETACHED","Leader does not connect to its callout or reinforcement anchor.","Reconnect the leader to the saved reinforcement anchor and callout.");
      }else if(target.Group.UseTemplateShape){if(!all.Any(e=>Store.ReadEntity(tr,e,"OBTAVIO_DERIVED_V1")==target.Owner&&e.Layer=="SB-LEADERS"&&e is Line))Add("LEADER_MISSING","Group callout leader is missing.","Recreate the group's callout leader.");}else if(leaderEntity==null)Add("RANGE_MISSING","Group range line is missing.","Recreate the group's range annotation.");
    }
    DrawingReviewLayout.Analyze(report);
    // Fixable findings from layout analysis that lack a target key are linked to the target whose
    // label handle matches.
    foreach(var finding in report.Findings.Where(f=>f.CanFix&&f.TargetKey==null))finding.TargetKey=session.Targets.Values.FirstOrDefault(t=>t.Label==finding.Handle)?.Key;
    // Fixable findings sharing a target key are merged into one, preferring the one carrying a
    // move Delta. Their distinct messages are joined and their handles united, and the rest are
    // removed; ToList materializes the groups before report.Findings is changed.
    foreach(var cut in report.Findings.Where(f=>f.CanFix).GroupBy(f=>f.TargetKey).Where(g=>g.Count()>1).ToList()){var dot=cut.FirstOrDefault(f=>f.Delta.HasValue);var first=dot??cut.First();first.Message=string.Join(" ",cut.Select(f=>f.Message).Distinct());first.Action=(dot?.Action??"Refresh this callout and its leader from the saved reinforcement data.")+(dot!=null?" Refresh this callout's data.":"");first.Handles=cut.SelectMany(f=>f.Handles).Distinct().ToList();foreach(var f in cut.Where(f=>!ReferenceEquals(f,first)))report.Findings.Remove(f);}
    // Schedule diagnostics run only when bar ids are unique; an ArgumentException from them
    // becomes a limitation.
    if(bars.Select(b=>b.Data.Id).Distinct().Count()==bars.Count)
      try{foreach(var finding in ScheduleDiagnostics.Analyze(bars.Select(b=>b.Data),settings))report.Findings.Add(new DrawingReviewFinding{Code=finding.Code,Level=finding.Severity,Member=finding.Member,Mark=finding.Marks,Message=finding.Message,Action="Review and edit the affected reinforcement.",Handles=bars.Where(b=>finding.BarIds.Contains(b.Data.Id)).Select(b=>b.EntityId.Handle.ToString()).ToList()});}
      catch(ArgumentException ex){report.Limitations.Add("Schedule checks could not complete: "+ex.Message);}
    else report.Findings.Add(new DrawingReviewFinding{Code="IDENTITY_DUPLICATE",Level="Error",Message="Copied reinforcement has duplicate identifiers.",Action="Synchronize the drawing, then run Drawing review again."});
    // Coincident bars are visible bars whose JSON of layer, diameter, closed flag and vertices
    // match exactly, so any coordinate difference separates them.
    foreach(var g in bars.Where(b=>Visible(tr,(Entity)tr.GetObject(b.EntityId,OpenMode.ForRead))).GroupBy(b=>Json.Write(new object[]{b.Data.Layer,b.Data.Diameter,b.Data.Closed,b.Data.Vertices})).Where(g=>g.Count()>1))
      report.Findings.Add(new DrawingReviewFinding{Code="COINCIDENT_BARS",Level="Warning",Member=string.Join(", ",g.Select(b=>b.Data.Member).Distinct()),Mark=string.Join(", ",g.Select(b=>b.Data.Mark).Distinct()),Handles=g.Select(b=>b.EntityId.Handle.ToString()).ToList(),Message="Multiple bar entities occupy the same geometry on the same layer.",Action="Check whether these are intentional separate sets or an accidental duplicate before deleting anything."});
    foreach(var binding in bars.Where(b=>b.Changed))report.Findings.Add(new DrawingReviewFinding{Code="GEOMETRY_CHANGED",Member=binding.Data.Member,Mark=binding.Data.Mark,Handles=new(){binding.EntityId.Handle.ToString()},Message="Native bar geometry changed since its saved detailing data.",Action="Synchronize and review the bar shape before correcting annotations."});
    foreach(var g in groups.Where(g=>g.NeedsReview))report.Findings.Add(new DrawingReviewFinding{Code="ZONE_REVIEW",Member=g.Template.Member,Mark=g.Template.Mark,Handles=bars.Where(b=>b.Data.GroupId==g.Id).Select(b=>b.EntityId.Handle.ToString()).ToList(),Message="A reinforcement range needs review after a geometry edit.",Action="Edit the group and confirm its ranges, quantity and spacing."});
    // Derived entities whose owner is neither a bar nor a group in this space are reported as
    // orphans.
    var known=new HashSet<string>(bars.Select(b=>b.Data.Id).Concat(groups.Select(g=>g.Id)));
    foreach(var e in all.Where(e=>Store.ReadEntity(tr,e,"OBTAVIO_DERIVED_V1")!=null&&!known.Contains(Store.ReadEntity(tr,e,"OBTAVIO_DERIVED_V1")!)))report.Findings.Add(new DrawingReviewFinding{Code="ORPHAN_ANNOTATION",Handles=new(){e.Handle.ToString()},Message="Detail entity has no reinforcement owner in this space.",Action="Review the entity before removing or reattaching it."});
    // The fingerprint covers drawing identity, space, settings, bar data, groups, measured labels
    // and strokes, targets and limitations; Apply compares it to detect any change since the
    // review.
    report.Fingerprint=PortableHash.Text(Json.Write(new object[]{db.FingerprintGuid,report.Space,settings,bars.Select(b=>new object[]{b.EntityId.Handle.ToString(),b.Data}),groups,report.Labels,report.Strokes,session.Targets.Values.Select(t=>new object[]{t.Key,t.Label,t.Leader,t.Expected,t.Editable}),report.Limitations}));
    return session;
  }
  /// <summary>
  /// A stroke is marked as annotation when it is a Leader or lies on SB-LEADERS or SB-RANGES.
  /// </summary>
  static void AddStroke(DrawingReviewReport report,string handle,string? owner,Entity entity,V3 a,V3 b,double width)=>report.Strokes.Add(new ReviewStroke{Handle=handle,Owner=owner,Space=report.Space,Start=a,End=b,Width=width,Annotation=entity is Leader||entity.Layer=="SB-LEADERS"||entity.Layer=="SB-RANGES"});
  /// <summary>
  /// An empty selection returns 0 before any transaction opens. Counts differ when an id matches no
  /// finding, and either that or a non-fixable finding throws.
  /// </summary>
  public static int Apply(Database db,DrawingReviewSession original,IEnumerable<string> approvedIds)
   {if(original.Database!=db)throw new InvalidOperationException("Review belongs to another drawing. Scan again.");var ids=new HashSet<string>(approvedIds);if(ids.Count==0)return 0;var approved=original.Report.Findings.Where(f=>ids.Contains(f.Id)).ToList();if(approved.Count!=ids.Count||approved.Any(f=>!f.CanFix))throw new InvalidOperationException("Select only proposed corrections from this review.");
    // Throwing before Commit disposes the transaction, so nothing it changed is kept.
    using var tr=db.TransactionManager.StartTransaction();var current=Scan(tr,db);if(current.Report.Fingerprint!=original.Report.Fingerprint)throw new InvalidOperationException("Drawing changed after the review. Scan again before applying corrections.");
    var settings=Store.Settings(tr,db);var bars=Store.Bars(tr,db);var owners=approved.Select(f=>f.Owner).Distinct().ToHashSet();
    // Each move shifts the label by Delta; Single throws unless exactly one target owns that
    // label. A view move also stores the new position in the bar record, and a group move saves
    // the group's callout position.
    foreach(var move in approved.Where(f=>f.Delta!=null)){var target=current.Targets.Values.Single(t=>t.Label==move.Handle);var entity=Owned(tr,db,target.Label,target.Owner)!;entity.UpgradeOpen();var p=Store.AnnotationPosition(entity)+Store.D(move.Delta.Value);Store.SetAnnotationPosition(entity,p);if(target.View!=null){target.View.LabelPosition=Store.V(p);Store.WriteEntity(tr,tr.GetObject(target.Binding.EntityId,OpenMode.ForWrite),"OBTAVIO_BAR_V1",Json.Write(target.Binding.Data));}if(target.Group!=null){target.Group.CalloutPosition=Store.V(p);Store.SaveGroup(tr,db,target.Group);}}
    // Bars are read again because the moves above may have rewritten bar records.
    bars=Store.Bars(tr,db);
    // A group owner regenerates its group label from its members. A bar owner repairs its labels
    // for the detail views named by its approved findings; its main target has no view and is
    // filtered out.
    foreach(var owner in owners){var group=Store.Groups(tr,db).FirstOrDefault(g=>g.Id==owner);if(group!=null)Store.GroupLabel(tr,db,group,bars.Where(b=>b.Data.GroupId==owner).ToList(),settings);else{var binding=bars.Single(b=>b.Data.Id==owner);var names=approved.Where(f=>f.Owner==owner).Select(f=>current.Targets[f.TargetKey!].View?.Name).Where(n=>n!=null).ToHashSet();Store.RepairReviewLabels(tr,db,binding,settings,names!);}}
    Store.FinishDrawingReview(tr,db,owners,approved.Select(f=>f.TargetKey).ToHashSet(),current);
    var final=Scan(tr,db);
    // New clash pairs are those found after regeneration that were not present before it.
    var before=ClashPairs(current.Report);var after=ClashPairs(final.Report);
    // Throwing here leaves the transaction uncommitted, so the moves and regeneration are
    // discarded.
    if(after.Except(before).Any())throw new InvalidOperationException("The regenerated detail would create another annotation clash ("+string.Join(", ",after.Except(before).Take(5))+"). No corrections were saved. Reposition this callout manually.");
    foreach(var move in approved.Where(f=>f.Delta!=null))if(final.Report.Findings.Any(f=>f.Code=="ANNOTATION_CLASH"&&f.Handle==move.Handle))throw new InvalidOperationException("A proposed position is no longer clear after reconnecting its leader. No corrections were saved; review the callout manually.");
    // Commit happens only after both clash checks pass; the result is the number of approved
    // findings.
    tr.Commit();return approved.Count;}
  /// <summary>
  /// Pairs each clash finding's handle with each other handle, in ordinal order, so 2A against 1F
  /// and 1F against 2A both give "1F/2A".
  /// </summary>
  static HashSet<string> ClashPairs(DrawingReviewReport report)=>report.Findings.Where(f=>f.Code=="ANNOTATION_CLASH").SelectMany(f=>f.Handles.Where(h=>h!=f.Handle).Select(h=>string.CompareOrdinal(h,f.Handle)<0?h+"/"+f.Handle:f.Handle+"/"+h)).ToHashSet();
}
