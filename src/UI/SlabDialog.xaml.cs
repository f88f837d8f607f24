/*
 * Shows a slab reinforcement window with the slab parameter fields in four tabs on the left and a
 * live drawing preview on the right. Every field change, and every toggle of the reset box, reruns
 * Refresh. Refresh parses and validates the fields, rebuilds the scene from the parameters plus
 * the saved bar edits, and reports the outcome in the footer. SelectPreview then cuts that
 * complete scene down to the view chosen in the combo box. The dialog closes with DialogResult
 * true in two ways: through the accept button once TryPrepare succeeds, or through the boundary
 * button with SelectBoundaryRequested set and a Result parsed by the non-strict call.
 */
namespace ObtaVio.UI;
using System.Windows.Automation; using System.Windows.Controls; using ObtaVio.Core;
public sealed class SlabDialog:System.Windows.Window{
 public System.Collections.Generic.List<ParameterField> Fields{get;private set;} public SlabParameters Result{get;private set;}
 /// <summary>
 /// Filled only by a successful TryPrepare: each key of a field rebuilt from Result, mapped to its
 /// normalized text.
 /// </summary>
 public System.Collections.Generic.Dictionary<string,string> Values{get;private set;}
 /// <summary>
 /// A checkbox with no checked state reads as false, so saved edits are kept.
 /// </summary>
 public bool ResetIndividualEdits{get=>reset.IsChecked.GetValueOrDefault();set=>reset.IsChecked=value;}
 /// <summary>
 /// Set only by the boundary button, so a caller can tell a boundary-pick close from a normal
 /// accept.
 /// </summary>
 public bool SelectBoundaryRequested{get;private set;}
 /// <summary>
 /// Copied into a list at construction, with null treated as empty, so later changes to the
 /// caller's sequence do not reach the preview.
 /// </summary>
 private readonly System.Collections.Generic.List<BarSetEdit> savedEdits;
 private readonly CheckBox reset;
 private readonly StairPreview preview; private readonly TextBlock status; private readonly System.Windows.Controls.Button accept;
 private readonly ComboBox viewChoice;
 /// <summary>
 /// The last scene that passed validation; SelectPreview filters this and never rebuilds it.
 /// </summary>
 private Geometry.StairScene completeScene;
 public SlabDialog(SlabParameters initial,bool editing=false,System.Collections.Generic.IEnumerable<BarSetEdit> edits=null){
   savedEdits=System.Linq.Enumerable.ToList(edits??System.Linq.Enumerable.Empty<BarSetEdit>());
   Icon=Branding.Logo;Title="OBTAVIO - Slab reinforcement";Width=System.Math.Min(1350,System.Windows.SystemParameters.WorkArea.Width*.94);Height=System.Math.Min(920,System.Windows.SystemParameters.WorkArea.Height*.92);MinWidth=1000;MinHeight=650;WindowStartupLocation=System.Windows.WindowStartupLocation.CenterOwner;Background=System.Windows.Media.Brushes.WhiteSmoke;
   Fields=SlabInputs.Fields(initial);var root=new DockPanel{Margin=new System.Windows.Thickness(16)};var title=Branding.WithLogo(new TextBlock{Text=editing?"Edit slab plans and sections":"Slab reinforcement - plans and sections",FontSize=23,Margin=new System.Windows.Thickness(0,0,0,10)},44);DockPanel.SetDock(title,Dock.Top);root.Children.Add(title);
   // Refresh runs on every toggle because the preview is built with saved edits only while the box
   // is unchecked.
   reset=new CheckBox{Content="Reset individual bar edits when updating this detail",Margin=new System.Windows.Thickness(4,6,4,6),Visibility=editing?System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed};DockPanel.SetDock(reset,Dock.Bottom);root.Children.Add(reset);reset.Checked+=(s,e)=>Refresh();reset.Unchecked+=(s,e)=>Refresh();
   // The dialog closes only when TryPrepare succeeds; otherwise its message stays in the status
   // text.
   var footer=new DockPanel{Margin=new System.Windows.Thickness(0,10,0,0)};accept=new System.Windows.Controls.Button{Content=editing?"Update slab":"Pick detail position",IsDefault=true,MinWidth=145,Padding=new System.Windows.Thickness(12,8,12,8),Margin=new System.Windows.Thickness(6)};AutomationProperties.SetAutomationId(accept,"ObtaVio.Slab.Accept");accept.Click+=(s,e)=>{if(TryPrepare())DialogResult=true;};
   var cancel=new System.Windows.Controls.Button{Content="Cancel",IsCancel=true,Padding=new System.Windows.Thickness(16,8,16,8),Margin=new System.Windows.Thickness(6)};DockPanel.SetDock(cancel,Dock.Right);footer.Children.Add(cancel);DockPanel.SetDock(accept,Dock.Right);footer.Children.Add(accept);status=new TextBlock{TextWrapping=System.Windows.TextWrapping.Wrap,VerticalAlignment=System.Windows.VerticalAlignment.Center};footer.Children.Add(status);DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);
   var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new System.Windows.GridLength(410)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new System.Windows.GridLength(1,System.Windows.GridUnitType.Star)});
   var tabs=new TabControl{Margin=new System.Windows.Thickness(0,0,12,0)};foreach(string section in new[]{"Geometry","Bottom","Top","Edges"}){var panel=new StackPanel{Margin=new System.Windows.Thickness(8)};
    // Parses with false rather than the true used by Refresh and TryPrepare, and copies the raw
    // Boundary text unchanged; any parse error goes to the status line and the dialog stays open.
    if(section=="Geometry"){var draw=new System.Windows.Controls.Button{Content="Select closed slab boundary from drawing",Padding=new System.Windows.Thickness(8),Margin=new System.Windows.Thickness(0,0,0,8)};AutomationProperties.SetAutomationId(draw,"ObtaVio.Slab.SelectBoundary");draw.Click+=(s,e)=>{try{Result=SlabInputs.Parse(Fields,false);Result.Boundary=System.Linq.Enumerable.First(Fields,f=>f.PropertyName=="Boundary").Value;SelectBoundaryRequested=true;DialogResult=true;}catch(System.Exception x){status.Text=x.Message;}};panel.Children.Add(draw);}
    // Each field redraws the preview on change; these handlers exist before the preview is
    // created, which is why Refresh guards against a null preview.
    foreach(ParameterField field in System.Linq.Enumerable.Where(Fields,f=>f.Section==section)){WizardFields.Add(panel,field,"ObtaVio.Slab.");field.PropertyChanged+=(s,e)=>Refresh();}
    panel.Children.Add(new TextBlock{Text=section=="Geometry"?"Select a closed straight-edge polyline, or enter boundary vertices in mm. Leave boundary blank for a rectangle. Polygon extents are derived automatically.":section=="Top"?"Choose a full top mat or support strips at slab edges. Polygon strips extend inward along the X/Y reinforcement directions.":section=="Bottom"?"OneWay creates X main reinforcement. TwoWay also creates Y reinforcement with its own size and spacing.":"Optional U-bars follow each perimeter edge and omit stations that cannot maintain corner cover. Project reinforcement and anchorage require design input.",TextWrapping=System.Windows.TextWrapping.Wrap,Margin=new System.Windows.Thickness(0,12,0,8),Foreground=System.Windows.Media.Brushes.DarkSlateGray});tabs.Items.Add(new TabItem{Header=section,Content=new System.Windows.Controls.ScrollViewer{Content=panel,VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto}});}
   grid.Children.Add(tabs);var right=new DockPanel();var heading=new TextBlock{Text="LIVE PREVIEW - bottom/top plans, sections A-A/B-B and reinforcement detail plan",TextWrapping=System.Windows.TextWrapping.Wrap,Margin=new System.Windows.Thickness(4,0,4,8)};DockPanel.SetDock(heading,Dock.Top);right.Children.Add(heading);viewChoice=new ComboBox{ItemsSource=new[]{"All views","Bottom plan","Top plan","Reinforcement detail plan","Sections"},SelectedIndex=0,MinHeight=29,Margin=new System.Windows.Thickness(4,0,4,8)};AutomationProperties.SetAutomationId(viewChoice,"ObtaVio.Slab.PreviewView");DockPanel.SetDock(viewChoice,Dock.Top);right.Children.Add(viewChoice);viewChoice.SelectionChanged+=(s,e)=>SelectPreview();preview=new StairPreview{ShowCallouts=true,ActualBarSizes=true};right.Children.Add(preview);Grid.SetColumn(right,1);grid.Children.Add(right);root.Children.Add(grid);Content=root;Refresh();
 }
 /// <summary>
 /// When a boundary is entered, the derived Width and Length are written back in round-trip
 /// invariant form, and only when the text differs, so a second pass writes nothing. In the status
 /// text, a bar area of 113.1 mm² at 200 mm spacing gives 113.1*1000/200 = 565.5 mm²/m. On any
 /// error the preview is cleared and accept is disabled until the input parses again.
 /// </summary>
 void Refresh(){if(preview==null)return;foreach(var field in Fields)field.IsEnabled=SlabInputs.Enabled(field,Fields);try{var p=SlabInputs.Parse(Fields,true);if(!string.IsNullOrWhiteSpace(p.Boundary))foreach(var name in new[]{"Width","Length"}){var f=System.Linq.Enumerable.First(Fields,x=>x.PropertyName==name);var value=(name=="Width"?p.Width:p.Length).ToString("R",System.Globalization.CultureInfo.InvariantCulture);if(f.Value!=value)f.Value=value;}SlabInputs.Validate(p);preview.Scene=Geometry.SlabDetail.Build(p,ResetIndividualEdits?null:savedEdits);WizardFields.ValidateScene(preview.Scene);completeScene=preview.Scene;SelectPreview();status.Foreground=System.Windows.Media.Brushes.DarkSlateGray;status.Text=completeScene.Bars.Count+" physical sets, counted once in schedules. Bottom X steel "+(Geometry.Lengths.Area(p.BottomXDiameter)*1000/p.BottomXSpacing).ToString("0.##")+" mm²/m. Individual bar edits are retained when the slab is updated.";accept.IsEnabled=true;}catch(System.Exception ex){preview.Scene=null;status.Foreground=System.Windows.Media.Brushes.Firebrick;status.Text=ex.Message;accept.IsEnabled=false;}preview.InvalidateVisual();}
 /// <summary>
 /// Keeps only the detail views whose name matches the choice; "Sections" matches names starting
 /// with "Section" plus "Edge section". DetailViews is reassigned on each Copy() result rather than
 /// on the source bar, and bars left with no views are dropped. If no points remain, the full scene
 /// is shown instead. Strokes survive only if every point lies inside the bar extents padded by 300
 /// in X and 500 in Y, so X from 0 to 6000 keeps strokes within -300 to 6300. A stroke with no
 /// points passes that test. Notes match on "SECTION" or on the upper-cased choice as a prefix,
 /// such as "BOTTOM PLAN".
 /// </summary>
 void SelectPreview(){if(preview==null||completeScene==null)return;var choice=viewChoice.SelectedItem as string;if(choice=="All views"){preview.Scene=completeScene;preview.InvalidateVisual();return;}var scene=new Geometry.StairScene();System.Func<string,bool> include=name=>choice=="Sections"?name.StartsWith("Section")||name=="Edge section":name==choice;foreach(var sourceBar in completeScene.Bars){var bar=sourceBar.Copy();bar.DetailViews=System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(bar.DetailViews,v=>include(v.Name)));if(bar.DetailViews.Count>0)scene.Bars.Add(bar);}var points=System.Linq.Enumerable.ToList(System.Linq.Enumerable.SelectMany(scene.Bars,b=>System.Linq.Enumerable.SelectMany(b.DetailViews,v=>System.Linq.Enumerable.Concat(System.Linq.Enumerable.SelectMany(System.Linq.Enumerable.Concat(v.Paths,v.RangePaths),path=>System.Linq.Enumerable.Select(path,p=>p.Point)),v.Dots))));if(points.Count==0){preview.Scene=completeScene;preview.InvalidateVisual();return;}double minX=System.Linq.Enumerable.Min(points,p=>p.X)-300,maxX=System.Linq.Enumerable.Max(points,p=>p.X)+300,minY=System.Linq.Enumerable.Min(points,p=>p.Y)-500,maxY=System.Linq.Enumerable.Max(points,p=>p.Y)+500;scene.Strokes.AddRange(System.Linq.Enumerable.Where(completeScene.Strokes,s=>System.Linq.Enumerable.All(s.Points,p=>p.Point.X>=minX&&p.Point.X<=maxX&&p.Point.Y>=minY&&p.Point.Y<=maxY)));scene.Notes.AddRange(System.Linq.Enumerable.Where(completeScene.Notes,n=>choice=="Sections"?n.Text.Contains("SECTION"):n.Text.StartsWith(choice.ToUpperInvariant())));preview.Scene=scene;preview.InvalidateVisual();}
 /// <summary>
 /// Repeats the Refresh checks, including a full scene build that is only validated and then
 /// discarded, before filling Result and Values. Any exception, including a duplicate key in
 /// ToDictionary, becomes the status text and returns false.
 /// </summary>
 public bool TryPrepare(){try{Result=SlabInputs.Parse(Fields,true);SlabInputs.Validate(Result);WizardFields.ValidateScene(Geometry.SlabDetail.Build(Result,ResetIndividualEdits?null:savedEdits));Values=System.Linq.Enumerable.ToDictionary(SlabInputs.Fields(Result),f=>f.Key,f=>f.Normalize());return true;}catch(System.Exception ex){status.Text=ex.Message;return false;}}
}
