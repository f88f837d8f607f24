/*
 * Opens the whole-detail editor for a picked bar, annotation, outline or title. Inside a read
 * transaction, the pick is resolved to a detail id and matched to a definition of the requested
 * kind. Existing-layout stairs and members go to their own editors; slabs, beams and other stairs
 * get a parameter dialog. Once the dialog is accepted, the detail is regenerated in a locked,
 * committed transaction and the palette is refreshed.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObtaVio.Core;
using ObtaVio.UI;
using System;
using System.Linq;
using acadApp=Autodesk.AutoCAD.ApplicationServices.Core.Application;
using WpfWindow=System.Windows.Window;

namespace ObtaVio.AutoCAD
{
 public static class WizardPicking
 {
  public static void Edit(string kind)
  {
   if(!Commands.IsDesktop)throw new ArgumentException("The whole-detail editor requires graphical AutoCAD.");
   var doc=Commands.Doc;
   var pick=doc.Editor.GetEntity("\nSelect a "+kind+" bar, annotation, concrete outline or title: ");
   if(pick.Status!=PromptStatus.OK)throw new OperationCanceledException();
   string id;
   WizardDefinition definition;
   using(var tr=doc.Database.TransactionManager.StartOpenCloseTransaction()){
    // If the pick resolves to no bar binding, the id is read from the stair outline data stored on
    // the entity itself.
    var pickedBinding=Store.ResolveSelection(tr,doc.Database,pick.ObjectId);id=pickedBinding?.Data.DetailId??Store.ReadEntity(tr,tr.GetObject(pick.ObjectId,OpenMode.ForRead),"OBTAVIO_STAIR_OUTLINE_V1");
    // Wall, column and footing definitions share one list, so kind is matched too; any other kind
    // falls through to stairs.
    if(kind=="wall"||kind=="column"||kind=="footing")definition=MemberService.Definitions(tr,doc.Database).FirstOrDefault(d=>d.Id==id&&d.Kind==kind);
    else if(kind=="slab")definition=SlabService.Definitions(tr,doc.Database).FirstOrDefault(d=>d.Id==id);
    else if(kind=="beam")definition=BeamService.Definitions(tr,doc.Database).FirstOrDefault(d=>d.Id==id);
    else definition=StairService.Definitions(tr,doc.Database).FirstOrDefault(d=>d.Id==id);
    if(definition==null&&kind=="stair")definition=StairService.BySource(tr,doc.Database,pick.ObjectId);
   }
   if(definition==null)throw new ArgumentException("Select an original linked "+kind+" detail.");
   bool reset;
   // These two editors return here, skipping the reset and regeneration below.
   if(definition is StairDefinition existing&&existing.ExistingLayout!=null){ExistingStairWorkflow.Edit(existing);return;}
   else if(definition is MemberDefinition member){MemberService.Edit(member);return;}
   else if(definition is SlabDefinition slab){var dialog=WizardCommands.ShowSlabDialog(slab.Parameters,true,slab.BarEdits);if(dialog==null)return;slab.Parameters=dialog.Result;reset=dialog.ResetIndividualEdits;}
   else if(definition is BeamDefinition beam){var dialog=new BeamDialog(beam.Parameters,true,beam.BarEdits);if(!acadApp.ShowModalWindow((WpfWindow)dialog).GetValueOrDefault())return;beam.Parameters=dialog.Result;reset=dialog.ResetIndividualEdits;}
   else{var stair=(StairDefinition)definition;var dialog=new StairDialog(stair.Parameters,true,stair.BarEdits);if(!acadApp.ShowModalWindow((WpfWindow)dialog).GetValueOrDefault())return;stair.Parameters=dialog.Result;reset=dialog.ResetIndividualEdits;}
   // Resetting drops per-bar edits from the definition before regeneration, and the flag is also
   // passed on to the generator.
   if(reset)definition.BarEdits.Clear();
   using(doc.LockDocument()){
    using(var tr=doc.Database.TransactionManager.StartTransaction()){
     if(definition is SlabDefinition slab)SlabService.Generate(tr,doc.Database,slab,reset);
     else if(definition is BeamDefinition beam)BeamService.Generate(tr,doc.Database,beam,reset);
     else StairService.Generate(tr,doc.Database,(StairDefinition)definition,reset);
     tr.Commit();
    }
   }
   Plugin.RefreshPalette();
  }
 }
}
