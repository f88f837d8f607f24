/*
 * Shows a modal editor for one reinforcement member of type T. The dialog builds one tab per field
 * section, then redraws a preview scene whenever a field or the reset box changes. Refresh turns
 * the fields into a T, asks the supplied factory for a StairScene, checks it, and fills the view
 * list. SelectView then cuts that full scene down to the chosen view. On accept, TryPrepare parses
 * and checks everything again, and only on success does it publish Result and the normalized
 * Values and close the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ObtaVio.Core;
using ObtaVio.Geometry;

namespace ObtaVio.UI {
 public sealed class MemberDialog<T> : Window where T:new() {
  /// <summary>
  /// fullScene is the last scene that built without error. SelectView filters it for display, so
  /// Refresh must assign it before calling SelectView.
  /// </summary>
  readonly ComboBox viewChoice; StairScene fullScene;
  readonly CheckBox reset; readonly StairPreview preview; readonly TextBlock status; readonly Button accept;
  readonly Func<T,IEnumerable<BarSetEdit>,StairScene> build; readonly List<BarSetEdit> saved;
  public List<ParameterField> Fields {get;private set;}
  public T Result {get;private set;}
  public Dictionary<string,string> Values {get;private set;}
  public bool ResetIndividualEdits{get{return reset.IsChecked.GetValueOrDefault();}}
  public MemberDialog(string kind,T initial,Func<T,IEnumerable<BarSetEdit>,StairScene> factory,bool editing=false,IEnumerable<BarSetEdit> edits=null){
   build=factory;saved=new List<BarSetEdit>(edits??Enumerable.Empty<BarSetEdit>());
   Fields=MemberInputs.Fields(initial);
   Icon=Branding.Logo;
   Title="OBTAVIO - "+kind+" reinforcement";
   Width=Math.Min(1350,SystemParameters.WorkArea.Width*.94);Height=Math.Min(920,SystemParameters.WorkArea.Height*.92);MinWidth=950;MinHeight=620;
   WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=Brushes.WhiteSmoke;
   var shell=new DockPanel{Margin=new Thickness(16)};
   var heading=Branding.WithLogo(new TextBlock{Text=(editing?"Edit ":"")+kind+" reinforcement",FontSize=23,Margin=new Thickness(0,0,0,10)},44);DockPanel.SetDock(heading,Dock.Top);shell.Children.Add(heading);
   var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
   accept=new Button{Content=editing?"Update detail":"Pick detail position",IsDefault=true,Padding=new Thickness(16,8,16,8),Margin=new Thickness(6)};AutomationProperties.SetAutomationId(accept,"ObtaVio."+kind+".Accept");
   // The dialog closes with a true result only when TryPrepare succeeds; otherwise it stays open
   // and shows the error text.
   accept.Click+=(s,e)=>{if(TryPrepare())DialogResult=true;};
   var cancel=new Button{Content="Cancel",IsCancel=true,Padding=new Thickness(16,8,16,8),Margin=new Thickness(6)};
   buttons.Children.Add(accept);buttons.Children.Add(cancel);DockPanel.SetDock(buttons,Dock.Bottom);shell.Children.Add(buttons);
   reset=new CheckBox{Content="Reset individual bar edits when updating the detail",Visibility=editing?Visibility.Visible:Visibility.Collapsed};
   DockPanel.SetDock(reset,Dock.Bottom);shell.Children.Add(reset);reset.Checked+=(s,e)=>Refresh();reset.Unchecked+=(s,e)=>Refresh();
   status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(4,8,4,8)};DockPanel.SetDock(status,Dock.Bottom);shell.Children.Add(status);
   var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(400)});grid.ColumnDefinitions.Add(new ColumnDefinition());
   var tabs=new TabControl{Margin=new Thickness(0,0,12,0)};
   foreach(var section in Fields.Select(f=>f.Section).Distinct()) {
    var panel=new StackPanel{Margin=new Thickness(8)};
    foreach(var field in Fields.Where(f=>f.Section==section)) {
     WizardFields.Add(panel,field,"ObtaVio."+kind+".");
     // Every field edit rebuilds the whole preview, including changes raised while
     // WizardFields.Add is wiring the field.
     field.PropertyChanged+=(s,e)=>Refresh();
    }
    panel.Children.Add(new TextBlock{Text=(typeof(T)==typeof(RetainingWallParameters)?"Cantilever wall: soil is on the heel side. Enter the specified reinforcement and anchorage; counts follow spacing. SBAREDIT edits linked sets. This wizard does not calculate earth pressures, sliding, overturning or bearing.":"Project reinforcement and anchorage inputs. Edit generated sets with SBAREDIT; the whole-detail editor retains those edits. Geometric closed links and starter bends require project closure/anchorage review."),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,14,0,0),Foreground=Brushes.DarkSlateGray});
    tabs.Items.Add(new TabItem{Header=section,Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});
   }
   grid.Children.Add(tabs);
   // Retaining walls include text extents and draw annotation strokes and notes per view; other
   // member types do not.
   preview=new StairPreview{IncludeTextExtents=typeof(T)==typeof(RetainingWallParameters),ShowAllNotes=true,ActualBarSizes=true,ReferencePaper=true};
   var right=new DockPanel();
   viewChoice=new ComboBox{MinHeight=29,Margin=new Thickness(4,0,4,8)};
   viewChoice.SelectionChanged+=(s,e)=>SelectView();
   DockPanel.SetDock(viewChoice,Dock.Top);right.Children.Add(viewChoice);right.Children.Add(preview);Grid.SetColumn(right,1);grid.Children.Add(right);
   shell.Children.Add(grid);Content=shell;Refresh();
  }
  void Refresh(){
   // Change handlers are attached before the preview exists, so Refresh does nothing until the
   // constructor has created it.
   if(preview==null)return;
   foreach(var f in Fields)f.IsEnabled=MemberInputs.Enabled<T>(f,Fields);
   // With reset checked, null is passed instead of the saved bar edits, so the factory builds the
   // detail without them. Any parse, build or validation error falls through to the catch, which
   // clears the preview and disables accept.
   try{var p=MemberInputs.Parse<T>(Fields);fullScene=build(p,ResetIndividualEdits?null:saved);WizardFields.ValidateScene(fullScene);
    // T must expose a DrawingScale property. For example, a scale of 20 gives a preview text
    // height of 50.
    preview.DrawingTextHeight=Convert.ToDouble(typeof(T).GetProperty("DrawingScale").GetValue(p))*2.5;
    var selected=viewChoice.SelectedItem as string;
    // Views named "Elevation links" are listed as "Elevation", and SelectView matches both names
    // for that entry.
    viewChoice.ItemsSource=new[]{"All views"}.Concat(fullScene.Bars.SelectMany(b=>b.DetailViews).Select(v=>v.Name=="Elevation links"?"Elevation":v.Name).Distinct()).ToList();
    // The list is rebuilt on every refresh, so the earlier choice is restored when it still
    // exists. Otherwise the selection falls back to index 0, "All views".
    viewChoice.SelectedItem=selected;if(viewChoice.SelectedIndex<0)viewChoice.SelectedIndex=0;SelectView();
    // The count comes from the scene currently shown, which may be a single-view subset.
    accept.IsEnabled=true;status.Foreground=Brushes.DarkSlateGray;status.Text=preview.Scene.Bars.Count+" physical sets, counted once. Use SBAREDIT to edit a bar set. Wheel to zoom; drag to pan.";
   }catch(Exception ex){preview.Scene=null;accept.IsEnabled=false;status.Foreground=Brushes.Firebrick;status.Text=ex.Message;}
   preview.InvalidateVisual();
  }
  void SelectView(){
   if(fullScene==null||viewChoice.SelectedItem==null)return;var name=(string)viewChoice.SelectedItem;
   if(name=="All views"){preview.Scene=fullScene;preview.InvalidateVisual();return;}
   var s=new StairScene();
   // Each bar's DetailViews list is replaced on b0.Copy() rather than on the bar in fullScene, and
   // bars with no matching view are left out.
   foreach(var b0 in fullScene.Bars){var b=b0.Copy();b.DetailViews=b.DetailViews.Where(v=>v.Name==name||(name=="Elevation"&&v.Name=="Elevation links")).ToList();if(b.DetailViews.Count>0)s.Bars.Add(b);}
   if(typeof(T)==typeof(RetainingWallParameters)){
    s.Strokes.AddRange(fullScene.Strokes.Where(x=>x.ViewName==name));
    s.Notes.AddRange(fullScene.Notes.Where(x=>x.ViewName==name));
    preview.Scene=s;preview.InvalidateVisual();return;
   }
   // For non-wall members, strokes and notes carry no usable view name. So they are chosen by
   // position against the bounds of every path point and dot in the kept bars.
   var pts=s.Bars.SelectMany(b=>b.DetailViews).SelectMany(v=>v.Paths.SelectMany(p=>p.Select(q=>q.Point)).Concat(v.Dots)).ToList();
   if(pts.Count>0){
    // The bounds are padded 800 on the left, right and bottom and 1000 on the top. For example,
    // bar points spanning X 0..3000 and Y 0..2000 give a window of X -800..3800 and Y -800..3000.
    // A stroke is kept if any one of its points falls inside.
    double minX=pts.Min(q=>q.X)-800,maxX=pts.Max(q=>q.X)+800,minY=pts.Min(q=>q.Y)-800,maxY=pts.Max(q=>q.Y)+1000;
    s.Strokes.AddRange(fullScene.Strokes.Where(x=>x.Points.Any(v=>v.Point.X>=minX&&v.Point.X<=maxX&&v.Point.Y>=minY&&v.Point.Y<=maxY)));
    s.Notes.AddRange(fullScene.Notes.Where(x=>x.Position.X>=minX&&x.Position.X<=maxX&&x.Position.Y>=minY&&x.Position.Y<=maxY));
   }
   preview.Scene=s;preview.InvalidateVisual();
  }
  public bool TryPrepare() {
   try {
    Result=MemberInputs.Parse<T>(Fields);
    WizardFields.ValidateScene(build(Result,ResetIndividualEdits?null:saved));
    // Values is read back from fields rebuilt from the parsed Result and keyed by Key, so it holds
    // normalized text and not the raw input.
    Values=MemberInputs.Fields(Result).ToDictionary(f=>f.Key,f=>f.Normalize());
    return true;
   } catch(Exception ex) {status.Text=ex.Message;return false;}
  }
 }
}
