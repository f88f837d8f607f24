/*
 * Routes double-clicks on linked reinforcement to the quick-edit command. The handler stores the
 * document and entity in static fields and queues SBARQUICKEDIT. Edit consumes them, re-resolves
 * the binding or asks for a pick, then tries the drawing editor, the set editor and finally
 * properties.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using ObtaVio.UI;
using acadApp=Autodesk.AutoCAD.ApplicationServices.Core.Application;
namespace ObtaVio.AutoCAD
{
 public static class WizardQuickEditing
 {
  static Document owner;static Autodesk.AutoCAD.DatabaseServices.ObjectId target=Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
  public static void Install()=>acadApp.BeginDoubleClick+=DoubleClick;
  public static void Uninstall(){acadApp.BeginDoubleClick-=DoubleClick;owner=null;target=Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;}
  static void DoubleClick(object sender,EventArgs args)
  {
   var doc=Commands.Doc;if(doc==null)return;
   try
   {
    var selection=doc.Editor.SelectImplied();
    if(selection.Status!=PromptStatus.OK)return;
    using(var tr=doc.Database.TransactionManager.StartOpenCloseTransaction())
     foreach(var id in selection.Value.GetObjectIds())
     {
      var picked=Store.ResolveSelection(tr,doc.Database,id);
      // Grouped bars or bars with a resolvable wizard definition qualify; the leading cancel
      // characters end any running command before the queued one starts.
      if(picked!=null&&(!string.IsNullOrEmpty(picked.Data.GroupId)||
       (!string.IsNullOrEmpty(picked.Data.DetailId)&&WizardSetEditing.Definition(tr,doc.Database,picked.Data)!=null))){owner=doc;target=picked.EntityId;doc.SendStringToExecute("\x03\x03SBARQUICKEDIT ",true,false,true);return;}
     }
   }
   catch(Exception exception){doc.Editor.WriteMessage("\nUse SBAREDIT to edit this reinforcement: "+exception.Message);}
  }

  public static void Edit()
  {
   // The stored target is cleared at once, so it serves only one command run.
   var doc=Commands.Doc;var id=target;var sourceDocument=owner;owner=null;target=Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
   Binding binding=null;
   if(sourceDocument==doc&&!id.IsNull&&!id.IsErased)using(var tr=doc.Database.TransactionManager.StartOpenCloseTransaction())binding=Store.ResolveSelection(tr,doc.Database,id);
   if(binding==null)binding=Commands.Pick();
   if(!BarDrawingWorkflow.Edit(binding)&&!WizardSetEditing.Show(binding))Plugin.ShowProperties(binding);
  }
 }
}
