/*
 * Attaches reinforcement bars to a member record and carries that record onto bar entities, bar
 * groups and generated beam details. Selected expands picked entities to every bar that shares an
 * id, group or detail with them. Apply validates the request, rewrites the chosen bars, replaces
 * the member in settings, updates group templates, regenerates details and reconciles the store,
 * all inside the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using ObtaVio.Core;
namespace ObtaVio.AutoCAD;
public static class MemberAssignment
{
    public static List<Binding> Selected(Transaction tr,Database db,IEnumerable<ObjectId> ids)
    {
        var all = Store.Bars(tr,db);
        var selected = ids.Select(id => Store.ResolveSelection(tr, db, id)).Where(b => b is not null).Select(b => b!.Data).ToList();
        // Picks that resolve to null are dropped. Empty group or detail ids never match, so an
        // ungrouped bar pulls in only itself.
        return all.Where(b => selected.Any(s => s.Id == b.Data.Id || (!string.IsNullOrEmpty(s.GroupId) && s.GroupId == b.Data.GroupId) || (!string.IsNullOrEmpty(s.DetailId) && s.DetailId == b.Data.DetailId))).ToList();
    }
    public static void Apply(Transaction tr,Database db,IEnumerable<string> barIds,MemberRecord member,bool editing)
    {
        member.Validate();
        var settings=Store.Settings(tr,db);settings.Members??=new();
        var bars=Store.Bars(tr,db);
        var ids=new HashSet<string>(barIds);
        // When editing, the passed ids are ignored and the bars already carrying member.Id are
        // chosen instead.
        var chosen=bars.Where(b=>editing?b.Data.MemberId==member.Id:ids.Contains(b.Data.Id)).ToList();
        if(chosen.Count==0)throw new ArgumentException("No reinforcement belongs to this selection/member.");
        // This check covers both assigned and passed bars, and it rejects the call before anything
        // is written.
        if(bars.Where(b=>b.Data.MemberId==member.Id||ids.Contains(b.Data.Id)).Where(b=>!string.IsNullOrWhiteSpace(b.Data.DetailId)).Select(b=>b.Data.DetailId).Distinct().Count()>1)
            throw new ArgumentException("Assign one representative wizard detail per member record. Separately drawn physical beams need separate records with quantity 1.");
        foreach(var binding in chosen)
        {
            var d=binding.Data;
            // For example, quantity 6 with multiplier 4 leaves 2 and throws, while quantity 8
            // passes.
            if(d.Quantity%d.MemberMultiplier!=0)throw new ArgumentException("Review the legacy multiplier for "+d.Mark+" before assigning it.");
            d.MemberId=member.Id;d.Version=2;d.Member=member.Name;
            Store.WriteEntity(tr,tr.GetObject(binding.EntityId,OpenMode.ForWrite),"OBTAVIO_BAR_V1",Json.Write(d));
        }
        // Removing by id before adding keeps one record per member id, so editing replaces the
        // record rather than duplicating it.
        settings.Members.RemoveAll(m=>m.Id==member.Id);
        settings.Members.Add(member);
        Store.SaveSettings(tr,db,settings);
        foreach(var group in Store.Groups(tr,db))
            if(chosen.Any(b=>b.Data.GroupId==group.Id))
            {
                group.Template.Version=2;group.Template.MemberId=member.Id;group.Template.Member=member.Name;Store.SaveGroup(tr,db,group);
            }
        foreach(var detail in BeamService.Definitions(tr,db).Where(d=>chosen.Any(b=>b.Data.DetailId==d.Id)))
        {
            detail.Parameters.Member=member.Name;
            detail.Parameters.MemberCount=member.Quantity;
            // Each detail used by a chosen bar is regenerated with the new member name and count.
            BeamService.Generate(tr,db,detail,false);
        }
        Store.Reconcile(tr,db);
    }
}
