/*
 * Builds a WPF dialog for entering dog-leg stair parameters in four tabbed sections, next to a
 * live preview. Any field change or toggle of the reset box re-parses and validates every field,
 * rebuilds the stair scene and its schedule, and writes a summary to the status line. If any step
 * throws, the scene is cleared, the message is shown and the accept button is disabled. Accepting
 * runs TryPrepare, which repeats parse, validate and build, then stores the parameters and
 * normalized values before closing with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.Scheduling;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
namespace ObtaVio.UI {
public sealed class StairDialog:Window{
    /// <summary>
    /// Set only by the existing-layout button, which also closes with DialogResult false, so
    /// callers need this flag to tell that close apart from a cancel.
    /// </summary>
    public bool ExistingLayoutRequested{get;private set;}
    /// <summary>
    /// Copied once into a list, so a null argument becomes empty and every later build sees the
    /// same edit set.
    /// </summary>
    readonly List<BarSetEdit> savedEdits;
    public List<ParameterField> Fields{get;private set;}
    /// <summary>
    /// Result and Values are assigned only when TryPrepare succeeds and stay null otherwise.
    /// </summary>
    public DogLegStairParameters Result{get;private set;}
    public Dictionary<string,string>Values{get;private set;}
    readonly CheckBox reset; readonly StairPreview preview; readonly TextBlock status; readonly Button accept;
    /// <summary>
    /// Only an explicit check counts, so an unchecked or indeterminate box keeps the saved edits;
    /// when true, builds receive null instead of savedEdits.
    /// </summary>
    public bool ResetIndividualEdits=>reset.IsChecked==true;
    public StairDialog(DogLegStairParameters initial,bool editing=false,IEnumerable<BarSetEdit>edits=null){
        savedEdits=(edits??Enumerable.Empty<BarSetEdit>()).ToList();
        // Size is capped by the work area, e.g. a 1280-wide work area gives 1280 × 0.94 = 1203.2,
        // under the 1350 cap.
        Icon=Branding.Logo;Title="OBTAVIO — Dog-leg stair reinforcement";Width=Math.Min(1350,SystemParameters.WorkArea.Width*.94);Height=Math.Min(920,SystemParameters.WorkArea.Height*.92);MinWidth=1000;MinHeight=650;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=Brushes.WhiteSmoke;
        Fields=StairInputs.Fields(initial);
        var outer=new DockPanel{Margin=new Thickness(16)};
        if(!editing){
            var existing=new Button{Content="Reinforce an existing plan and section…",Padding=new Thickness(12,8,12,8),HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,10)};
            AutomationProperties.SetAutomationId(existing,"ObtaVio.Stair.ExistingLayout");
            // Assigning DialogResult closes the modal dialog.
            existing.Click+=delegate{ExistingLayoutRequested=true;DialogResult=false;};
            DockPanel.SetDock(existing,Dock.Top);outer.Children.Add(existing);
        }
        var title=Branding.WithLogo(new TextBlock{Text=editing?"Edit linked stair detail":"Dog-leg stair — reinforcement plans and sections",FontSize=23,Margin=new Thickness(0,0,0,10)},44);
        DockPanel.SetDock(title,Dock.Top);outer.Children.Add(title);
        reset=new CheckBox{Content="Reset individual bar edits when updating this detail",Margin=new Thickness(4,6,4,6),Visibility=editing?Visibility.Visible:Visibility.Collapsed};
        // Docked to the bottom before the button row, so it sits below it; toggling re-runs
        // Refresh so the preview shows the stair with or without saved edits.
        DockPanel.SetDock(reset,Dock.Bottom);outer.Children.Add(reset);reset.Checked+=delegate{Refresh();};reset.Unchecked+=delegate{Refresh();};
        var bottom=new DockPanel{Margin=new Thickness(0,10,0,0)};
        accept=new Button{Content=editing?"Update linked detail":"Pick detail position",MinWidth=160,Padding=new Thickness(12,8,12,8),Margin=new Thickness(6),IsDefault=true};
        AutomationProperties.SetAutomationId(accept,"ObtaVio.Stair.Accept");
        // The dialog closes only when TryPrepare succeeds; otherwise the error stays in the status
        // line and the dialog remains open.
        accept.Click+=delegate{if(TryPrepare())DialogResult=true;};
        var cancel=new Button{Content="Cancel",IsCancel=true,Padding=new Thickness(16,8,16,8),Margin=new Thickness(6)};
        // Cancel is docked first so it is rightmost, with accept to its left; the status text,
        // added last, fills the rest of the row.
        DockPanel.SetDock(cancel,Dock.Right);bottom.Children.Add(cancel);
        DockPanel.SetDock(accept,Dock.Right);bottom.Children.Add(accept);
        status=new TextBlock{TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(6)};bottom.Children.Add(status);
        DockPanel.SetDock(bottom,Dock.Bottom);outer.Children.Add(bottom);
        var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(430)});grid.ColumnDefinitions.Add(new ColumnDefinition());
        var tabs=new TabControl{Margin=new Thickness(0,0,12,0)};
        // Fields whose Section matches none of these four names get no input control.
        foreach(var section in new[]{"Geometry","Flights","Landings","Edges"}){
            var panel=new StackPanel{Margin=new Thickness(8)};
            foreach(var f in Fields.Where(f=>f.Section==section)){
                panel.Children.Add(new TextBlock{Text=f.Label,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,7,0,3)});
                FrameworkElement input;
                // Choice fields get a combo box and all others a text box, both bound two-way to
                // Value and updated on every change, so typing triggers Refresh keystroke by
                // keystroke.
                if(f.Kind=="Choice"){var cb=new ComboBox{ItemsSource=f.Choices,MinHeight=29};cb.SetBinding(Selector.SelectedItemProperty,new Binding("Value"){Source=f,Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged});input=cb;}
                else{var tb=new TextBox{Padding=new Thickness(5),MinHeight=29,IsReadOnly=f.Kind=="ReadOnly"};tb.SetBinding(TextBox.TextProperty,new Binding("Value"){Source=f,Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged});input=tb;}
                AutomationProperties.SetAutomationId(input,"ObtaVio.Stair."+f.PropertyName);AutomationProperties.SetName(input,f.Label);
                panel.Children.Add(input);f.PropertyChanged+=delegate{Refresh();};
            }
            string help=section=="Geometry"?"Flight runs = (risers − 1) × going. Riser heights follow the entered landing levels.":section=="Flights"?"Anchorage and support-zone lengths are project design inputs. Straight bars use code 20; inclined junction bends retain measured, dimensioned geometry.":section=="Landings"?"These inputs generate both faces in both directions in the bottom, half and top landings. Flight anchorage bars are additional to the landing meshes.":"U-bars are generated along exposed front/back and side edges, including the half-landing well nose when it has room.";
            panel.Children.Add(new TextBlock{Text=help,TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DarkSlateGray,Margin=new Thickness(0,14,0,8)});
            tabs.Items.Add(new TabItem{Header=section,Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});
        }
        grid.Children.Add(tabs);
        var right=new DockPanel();
        var caption=new TextBlock{Text="LIVE DETAIL PREVIEW   |   Blue: bottom   Green: top   Grey: concrete\nBottom plan • Top plan • Flight sections A-A / B-B • Half-landing section C-C",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(4,0,4,8)};
        DockPanel.SetDock(caption,Dock.Top);right.Children.Add(caption);preview=new StairPreview();right.Children.Add(preview);
        Grid.SetColumn(right,1);grid.Children.Add(right);outer.Children.Add(grid);Content=outer;Refresh();
    }
    void Refresh(){
        // Guards against handlers firing during construction, before the preview exists; status
        // and accept are created before it, so this one check covers all three.
        if(preview==null)return;
        // Riser heights divide each level difference by its riser count, e.g. a half-landing level
        // of 1500 over 9 lower risers shows 166.67 mm; the mass sums TotalMass over all schedule
        // rows.
        try{var p=StairInputs.Parse(Fields);StairInputs.Validate(p);preview.Scene=DogLegStair.Build(p,ResetIndividualEdits?null:savedEdits);var rows=new ScheduleService().Build(preview.Scene.Bars,new Settings());status.Foreground=Brushes.DarkSlateGray;status.Text=preview.Scene.Bars.Count+" physical bar sets / linked views counted once. Lower riser "+(p.HalfLandingLevel/p.LowerRisers).ToString("0.##")+" mm; upper riser "+((p.TotalRise-p.HalfLandingLevel)/p.UpperRisers).ToString("0.##")+" mm. "+rows.Sum(r=>r.TotalMass).ToString("0.##")+" kg before final mark allocation.";accept.IsEnabled=true;}
        catch(Exception ex){preview.Scene=null;status.Foreground=Brushes.Firebrick;status.Text=ex.Message;accept.IsEnabled=false;}
        // Runs on both paths, so a cleared scene after an error is repainted too.
        preview.InvalidateVisual();
    }
    /// <summary>
    /// The scene built here is discarded; the build only ensures the same exceptions as the preview
    /// stop acceptance. Values maps each field Key to its Normalize output.
    /// </summary>
    public bool TryPrepare(){try{var p=StairInputs.Parse(Fields);StairInputs.Validate(p);DogLegStair.Build(p,ResetIndividualEdits?null:savedEdits);Result=p;Values=Fields.ToDictionary(f=>f.Key,f=>f.Normalize());return true;}catch(Exception ex){status.Foreground=Brushes.Firebrick;status.Text=ex.Message;return false;}}
}
}
