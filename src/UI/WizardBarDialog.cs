/*
 * Shows a window for editing one generated bar set through a list of parameter fields, with a live
 * shape preview beside them. Every field change re-parses the fields and passes the edit to the
 * caller's generator, which updates the preview, the status line and whether Apply is enabled.
 * Apply parses and generates once more in TryPrepare, stores Result, and closes with DialogResult
 * true only on success. Reset closes with DialogResult true and ResetEdit set, without parsing.
 * Callers therefore check ResetEdit before reading Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObtaVio.Core;
using ObtaVio.Geometry;

namespace ObtaVio.UI
{
    /// <summary>Editor for generated OBTAVIO reinforcement.</summary>
    public sealed class WizardBarDialog : Window
    {
        /// <summary>
        /// generate is the caller's preview function, and any exception it throws becomes the
        /// validation message.
        /// </summary>
        readonly Bar original; readonly BarSetEdit initial; readonly Func<BarSetEdit, Bar> generate;
        /// <summary>
        /// vm exists only to feed ShapePreview through its Selected property.
        /// </summary>
        readonly WorkspaceViewModel? vm; readonly TextBlock status; readonly Button accept;
        public List<ParameterField> Fields { get; private set; }
        /// <summary>
        /// Assigned only by TryPrepare once parsing succeeds, so it can be set even when generation
        /// then fails.
        /// </summary>
        public BarSetEdit? Result { get; private set; }
        public bool ResetEdit { get; private set; }
        public string ValidationMessage => status.Text;
        /// <summary>
        /// The Fields list is built from the bar and edit before any controls exist, and every
        /// later parse reads it.
        /// </summary>
        public WizardBarDialog(Bar bar, BarSetEdit edit, Func<BarSetEdit, Bar> preview)
        { original = bar; initial = edit; generate = preview; Fields = WizardBarInputs.Fields(bar, edit);
            // Height is the smaller of 900 and 90% of the work area, so a 768 work area gives
            // 691.2.
            Icon = (ImageSource)Branding.Logo; Title = "OBTAVIO - Edit bar set " + bar.Mark; Width = 1000; Height = Math.Min(900, SystemParameters.WorkArea.Height * .9); MinWidth = 850; MinHeight = 600; WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brushes.WhiteSmoke;
            var root = new DockPanel { Margin = new Thickness(16) };
            var top = Branding.WithLogo(new TextBlock { Text = "Bar " + bar.Mark + " - " + (string.IsNullOrWhiteSpace(bar.Wizard?.DisplayName) ? bar.DetailRole.Replace('-', ' ') : bar.Wizard!.DisplayName), FontSize = 22, Margin = new Thickness(0, 0, 0, 8) }, 44); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
            // Failed validation keeps the dialog open with the error shown.
            var footer = new DockPanel(); accept = new Button { Content = "Apply to this bar set", IsDefault = true, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(5) }; AutomationProperties.SetAutomationId(accept, "ObtaVio.WizardBar.Accept"); accept.Click += (_, _) => { if (TryPrepare()) DialogResult = true; };
            var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(5) }; var reset = new Button { Content = "Reset this set to wizard values", Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(5) };
            // Cancel is docked right first, so it sits rightmost with Apply to its left. Reset is
            // the last child and fills the remaining space.
            reset.Click += (_, _) => { ResetEdit = true; DialogResult = true; }; DockPanel.SetDock(cancel, Dock.Right); footer.Children.Add(cancel); DockPanel.SetDock(accept, Dock.Right); footer.Children.Add(accept); footer.Children.Add(reset); DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
            // Docked bottom after the footer, so the status line sits just above the buttons.
            status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 8, 4, 8) }; DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(status);
            var split = new Grid(); split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(370) }); split.ColumnDefinitions.Add(new ColumnDefinition());
            // Each field change triggers a full re-parse and regeneration through Refresh.
            var fields = new StackPanel { Margin = new Thickness(0, 0, 12, 0) }; foreach (var f in Fields) { WizardFields.Add(fields, f, "ObtaVio.WizardBar."); f.PropertyChanged += (_, _) => Refresh(); }
            split.Children.Add(new ScrollViewer { Content = fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            // The callbacks are no-ops because this model is used only for the preview.
            vm = new WorkspaceViewModel(_ => { }, () => { }, _ => { }, null, null);
            // The preview starts from a copy of the bar, and the closing Refresh replaces it with
            // the generated bar.
            vm.Selected = bar.Copy(); var right = new DockPanel(); var note = new TextBlock { Text = "Changes update the linked plans, sections, callouts and schedules. They remain in effect when the whole stair, slab or beam is edited. Leg dimensions are centreline intersection lengths for project bends.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10) }; DockPanel.SetDock(note, Dock.Top); right.Children.Add(note); right.Children.Add(new ShapePreview(vm, true) { Height = 360, VerticalAlignment = VerticalAlignment.Center }); Grid.SetColumn(right, 1); split.Children.Add(right); root.Children.Add(split); Content = root; Refresh(); }
        /// <summary>
        /// Refresh returns early while vm is unset, because field handlers are attached before vm
        /// is created. A Control value other than Spacing or Quantity disables both inputs.
        /// </summary>
        void Refresh()
        { if (vm == null) return; var control = Fields.First(f => f.Key == "Control").Value; Fields.First(f => f.Key == "Spacing").IsEnabled = control == "Spacing"; Fields.First(f => f.Key == "Quantity").IsEnabled = control == "Quantity";
            // For example, quantity 12, grade H and diameter 16 give "12H16 / cut geometry …".
            // Placement warnings switch the text to orange and append to it.
            try { var edit = WizardBarInputs.Parse(original, initial, Fields); var bar = generate(edit); vm.Selected = bar; accept.IsEnabled = true; status.Foreground = Brushes.DarkSlateGray; status.Text = edit.Suppressed ? "This bar set and its attached views will be omitted. Other reinforcement is preserved." : bar.Quantity.ToString() + bar.Grade + bar.Diameter.ToString() + " / cut geometry " + Lengths.BarLength(bar).ToString("0.##") + " mm. Apply updates this set in every linked view."; if (bar.PlacementWarnings.Count > 0) { status.Foreground = Brushes.DarkOrange; status.Text += " Review: " + string.Join("; ", bar.PlacementWarnings); } }
            catch (Exception ex) { accept.IsEnabled = false; status.Foreground = Brushes.Firebrick; status.Text = ex.Message; }
        }
        /// <summary>
        /// Generation is repeated so that a final failure blocks closing. Only the text changes
        /// here, not the colour or Apply's state.
        /// </summary>
        public bool TryPrepare()
        { try { Result = WizardBarInputs.Parse(original, initial, Fields); generate(Result); return true; } catch (Exception ex) { status.Text = ex.Message; return false; } }
    }
}
