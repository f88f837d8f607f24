/*
 * Stores reinforcement member details (column, footing, retaining wall) as a JSON list in the
 * drawing's named objects dictionary, and regenerates each member's drawing from its definition.
 * Create and Edit gather parameters, then call Generate inside a transaction. Generate rebuilds
 * the scene for both the old and new definitions, migrates older wall leader texts, upserts the
 * drawing and rewrites the stored list. CreateDialog shows a modal dialog and then runs the
 * caller's action inside a PromptValueScope. While that scope is open, Read takes dialog values
 * instead of prompting at the command line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.UI;
using TextStyleTableRecord = Autodesk.AutoCAD.DatabaseServices.TextStyleTableRecord;
using DocumentApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
namespace ObtaVio.AutoCAD;
public static class MemberService {
    /// <summary>
    /// Dictionary entry under which the whole definition list is stored as one JSON string.
    /// </summary>
    const string Key = "OBTAVIO_MEMBERS_V1";
    public static List<MemberDefinition> Definitions(Transaction tr, Database db) {
        var s = Store.Read(tr,(DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId,OpenMode.ForRead),Key);
        // A drawing without the entry yields an empty list rather than null, so callers can always
        // filter and append.
        return s==null?new List<MemberDefinition>():Json.Read<List<MemberDefinition>>(s);
    }
    /// <summary>
    /// Kind selects the scene builder, and each member's bar edits are applied on top of it; any
    /// other kind throws.
    /// </summary>
    public static StairScene Build(MemberDefinition d) =>
        d.Kind=="column"?MemberDetail.Column(d.Column,d.BarEdits):
        d.Kind=="footing"?MemberDetail.Footing(d.Footing,d.BarEdits):
        d.Kind=="wall"?MemberDetail.RetainingWall(d.Wall,d.BarEdits):
        throw new ArgumentException("Unsupported member wizard.");
    public static void Generate(Transaction tr,Database db,MemberDefinition d,bool restoreErased=false){
        // The previously stored version of this member, or null on first creation, is needed for
        // migration and for diffing the old scene against the new one.
        var old=Definitions(tr,db).FirstOrDefault(v=>v.Id==d.Id);
        // Walls saved before layout version 1 have leader texts stored on the bar bindings
        // themselves rather than in the definition's bar edits.
        bool migrateDimensions=d.Kind=="wall" && old!=null && old.WallLayoutVersion<1;
        if(migrateDimensions&&!restoreErased){
            // Copies each bound bar's leader texts into the bar edit for its role, creating the
            // edit if it is missing. Texts already present in the edit are not overwritten.
            foreach(var binding in Store.Bars(tr,db).Where(v=>d.BarIds.Contains(v.Data.Id))){
                var edit=d.BarEdits.FirstOrDefault(e=>e.Role==binding.Data.DetailRole);
                if(edit==null){edit=new BarSetEdit{Role=binding.Data.DetailRole};d.BarEdits.Add(edit);}
                foreach(var old2 in binding.Data.LeaderTexts??new Dictionary<string,string>()){
                    var name=RetainingWallPresentation.ViewName(edit.Role,old2.Key);
                    if(!edit.LeaderTexts.ContainsKey(name)) edit.LeaderTexts[name]=old2.Value;
                }
            }
        }
        // ToList takes a snapshot so keys can be added and removed while iterating. When a key
        // maps to a different view name, an existing entry under that name wins and the old key is
        // dropped.
        if(d.Kind=="wall") foreach(var e in d.BarEdits) foreach(var kv in e.LeaderTexts.ToList()){
            var neutral=RetainingWallPresentation.ViewName(e.Role,kv.Key);
            if(neutral!=kv.Key){if(!e.LeaderTexts.ContainsKey(neutral)) e.LeaderTexts[neutral]=kv.Value;e.LeaderTexts.Remove(kv.Key);}
        }
        var oldScene=old==null?null:Build(old);
        // When erased sets are being restored, this step is skipped, so previously erased bar sets
        // are not kept erased.
        if(!restoreErased)WizardSetEditing.PreserveErasedSets(tr,db,d,old,oldScene);
        // The final flag is false while migrating, or when the old definition predates output
        // version 1.
        WizardSceneStore.Upsert(tr,db,d,Build(d),old,oldScene,!migrateDimensions&&(old==null||old.OutputVersion>=1));
        // The versions are stamped after the upsert, so the stored record no longer triggers
        // migration on the next Generate.
        d.OutputVersion=1;if(d.Kind=="wall") d.WallLayoutVersion=1;
        // Re-reads the list and drops every entry with this Id before appending, so the member
        // ends up stored exactly once.
        var ms=Definitions(tr,db);ms.RemoveAll(v=>v.Id==d.Id);ms.Add(d);
        Store.Write(tr,(DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId,OpenMode.ForRead),Key,Json.Write(ms));
        Store.Reconcile(tr,db);
    }
    public static void Create(string kind){
        // All three parameter sets are seeded from project defaults, but only the one matching the
        // kind is prompted and parsed.
        var d=new MemberDefinition{Kind=kind,Column=Commands.ProjectParameters<ColumnParameters>(),Footing=Commands.ProjectParameters<FootingParameters>(),Wall=Commands.ProjectParameters<RetainingWallParameters>()};
        if(kind=="column"){var fields=ObtaVio.UI.MemberInputs.Fields(d.Column);Read(fields);d.Column=ObtaVio.UI.MemberInputs.Parse<ColumnParameters>(fields);}
        else if(kind=="wall"){var fields=ObtaVio.UI.MemberInputs.Fields(d.Wall);Read(fields);d.Wall=ObtaVio.UI.MemberInputs.Parse<RetainingWallParameters>(fields);}
        else {var fields=ObtaVio.UI.MemberInputs.Fields(d.Footing);Read(fields);d.Footing=ObtaVio.UI.MemberInputs.Parse<FootingParameters>(fields);}
        // The picked point and the current frame fix the detail's origin, axes and normal, which
        // are stored on the definition.
        var f=new Frame(Commands.Point(kind+" detail origin: "));d.Origin=f.Origin;d.AxisX=f.X;d.AxisY=f.Y;d.Normal=f.N;
        using(var tr=Commands.Doc.Database.TransactionManager.StartTransaction()){
            Generate(tr,Commands.Doc.Database,d);tr.Commit();
        }Plugin.RefreshPalette();
    }
    static void Read(IEnumerable<ParameterField> fields){
        // Precedence: a value from an active PromptValueScope, then skipping SchedulingStandard,
        // then prompting by field kind.
        foreach(var f in fields)
            if(PromptValueScope.Read(f.Key,out var scoped))f.Value=scoped;
            else if(f.PropertyName=="SchedulingStandard")continue;
            else if(f.Kind=="Choice")f.Value=Commands.Keyword(f.Key,string.Join(" ",f.Choices),f.Value);
            else if(f.Kind=="Integer")f.Value=Commands.Integer(f.Key,int.Parse(f.Value)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            else if(f.Kind=="Number")f.Value=Commands.Number(f.Key,double.Parse(f.Value,System.Globalization.CultureInfo.InvariantCulture),f.AllowZero).ToString(System.Globalization.CultureInfo.InvariantCulture);
            else f.Value=Commands.Text(f.Key,f.Value);
        }
    public static void CreateDialog(string kind,Action action){
        if(kind=="column"){
            var dlg=new ObtaVio.UI.MemberDialog<ColumnParameters>("Column",Commands.ProjectParameters<ColumnParameters>(),MemberDetail.Column);
            // A cancelled or closed dialog aborts by throwing, so the action never runs.
            if(!DocumentApp.ShowModalWindow(dlg).GetValueOrDefault())throw new OperationCanceledException();
            using(new PromptValueScope(dlg.Values))action();
        }else if(kind=="wall"){
            var dlg=new ObtaVio.UI.MemberDialog<RetainingWallParameters>("Retaining wall",Commands.ProjectParameters<RetainingWallParameters>(),MemberDetail.RetainingWall);
            if(!DocumentApp.ShowModalWindow(dlg).GetValueOrDefault())throw new OperationCanceledException();
            using(new PromptValueScope(dlg.Values))action();
        }else{
            var dlg=new ObtaVio.UI.MemberDialog<FootingParameters>("Footing",Commands.ProjectParameters<FootingParameters>(),MemberDetail.Footing);
            if(!DocumentApp.ShowModalWindow(dlg).GetValueOrDefault())throw new OperationCanceledException();
            using(new PromptValueScope(dlg.Values))action();}
    }
    public static void Edit(MemberDefinition d){
        bool resetIndividualEdits;
        if(d.Kind=="column"){var dlg=new ObtaVio.UI.MemberDialog<ColumnParameters>("Column",d.Column,MemberDetail.Column,true,d.BarEdits);if(!DocumentApp.ShowModalWindow(dlg).GetValueOrDefault())return;d.Column=dlg.Result;resetIndividualEdits=dlg.ResetIndividualEdits;}
        else if(d.Kind=="wall"){var dlg=new ObtaVio.UI.MemberDialog<RetainingWallParameters>("Retaining wall",d.Wall,MemberDetail.RetainingWall,true,d.BarEdits);if(!DocumentApp.ShowModalWindow(dlg).GetValueOrDefault())return;d.Wall=dlg.Result;resetIndividualEdits=dlg.ResetIndividualEdits;}
        else {var dlg=new ObtaVio.UI.MemberDialog<FootingParameters>("Footing",d.Footing,MemberDetail.Footing,true,d.BarEdits);if(!DocumentApp.ShowModalWindow(dlg).GetValueOrDefault())return;d.Footing=dlg.Result;resetIndividualEdits=dlg.ResetIndividualEdits;}
        // Resetting individual edits clears all bar edits. It also passes restoreErased to
        // Generate, which skips both the migration and the preservation of erased sets.
        if(resetIndividualEdits)d.BarEdits.Clear();
        // Edit locks the document around its transaction, whereas Create does not.
        using(Commands.Doc.LockDocument())using(var tr=Commands.Doc.Database.TransactionManager.StartTransaction()){Generate(tr,Commands.Doc.Database,d,resetIndividualEdits);tr.Commit();}
        Plugin.RefreshPalette();
    }
}
