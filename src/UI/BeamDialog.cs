/*
 * Hosts the beam reinforcement dialog: it lays out the parameter editors, a live elevation preview
 * and a single-section detail preview, and turns the edited fields into the dialog's result. Any
 * field change or toggle of the reset box calls Refresh, which parses and validates the fields,
 * rebuilds the scene and updates the section list, status text and accept button. RefreshSection
 * then cuts one named section out of the rebuilt scene. On accept, TryPrepare repeats the parse,
 * validate and build steps, and only closes the dialog when they succeed; Result and Values are
 * the outputs the caller reads afterwards.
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

namespace ObtaVio.UI
{
    public sealed class BeamDialog : Window
    {
        /// <summary>
        /// Bar-set edits carried over from the existing detail; they are passed to BeamDetail.Build
        /// unless the reset box is ticked.
        /// </summary>
        private readonly List<BarSetEdit> savedEdits;
        private readonly ComboBox sectionChoice;
        private readonly StairPreview sectionPreview;
        private readonly CheckBox reset;
        public List<ParameterField> Fields { get; private set; }
        public BeamParameters Result { get; private set; }
        public Dictionary<string, string> Values { get; private set; }
        private readonly StairPreview preview;
        private readonly TextBlock status;
        private readonly Button accept;
        /// <summary>
        /// An indeterminate or null check state counts as false, so saved edits are kept by
        /// default.
        /// </summary>
        public bool ResetIndividualEdits { get { return reset.IsChecked.GetValueOrDefault(); } }

        public BeamDialog(BeamParameters initial, bool editing = false, IEnumerable<BarSetEdit> edits = null)
        {
            // A null edits argument becomes an empty list, so later builds never receive null
            // unless a reset is requested.
            savedEdits = (edits ?? Enumerable.Empty<BarSetEdit>()).ToList();
            Icon = Branding.Logo;
            Title = "OBTAVIO - Beam reinforcement";
            // Each dimension takes the smaller of a fixed size and a share of the work area, e.g.
            // a 1280-wide work area gives min(1350, 1203.2) = 1203.2.
            Width = Math.Min(1350, SystemParameters.WorkArea.Width * 0.94); Height = Math.Min(920, SystemParameters.WorkArea.Height * 0.92);
            MinWidth = 1000; MinHeight = 650; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = System.Windows.Media.Brushes.WhiteSmoke;
            Fields = BeamInputs.Fields(initial);
            DockPanel body = new DockPanel { Margin = new Thickness(16) };
            FrameworkElement heading = Branding.WithLogo(new TextBlock
            {
                Text = editing ? "Edit beam elevation and sections" : "Beam reinforcement - elevation and sections",
                FontSize = 23, Margin = new Thickness(0, 0, 0, 10) });
            DockPanel.SetDock(heading, Dock.Top);
            body.Children.Add(heading);

            reset = new CheckBox
            {
                Content = "Reset individual bar edits when updating this detail",
                Margin = new Thickness(4, 6, 4, 6),
                Visibility = editing ? Visibility.Visible : Visibility.Collapsed
            };
            DockPanel.SetDock(reset, Dock.Bottom);
            body.Children.Add(reset);
            // Toggling the box rebuilds the preview either with the saved edits or without them.
            reset.Checked += delegate { Refresh(); }; reset.Unchecked += delegate { Refresh(); };

            DockPanel buttons = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            accept = new Button { Content = editing ? "Update beam" : "Pick detail position", IsDefault = true, MinWidth = 145, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(6) };
            AutomationProperties.SetAutomationId(accept, "ObtaVio.Beam.Accept");
            // DialogResult is set, closing the dialog, only when TryPrepare succeeds; on failure
            // the window stays open with the error in the status text.
            accept.Click += delegate { if (TryPrepare()) DialogResult = true; };
            Button cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(6) };
            // Cancel is docked right before accept, so it sits at the far right with accept to its
            // left.
            DockPanel.SetDock(cancel, Dock.Right); buttons.Children.Add(cancel);
            DockPanel.SetDock(accept, Dock.Right); buttons.Children.Add(accept);
            // Status is added without a dock, so as the last child it fills the remaining width
            // beside the buttons.
            status = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }; buttons.Children.Add(status);
            DockPanel.SetDock(buttons, Dock.Bottom); body.Children.Add(buttons);

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(410) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            TabControl sections = new TabControl { Margin = new Thickness(0, 0, 12, 0) };
            // Fields whose Section matches none of these three names get no editor.
            foreach (string section in new[] {"Geometry", "Reinforcement", "Links"})
            {
                StackPanel stack = new StackPanel { Margin = new Thickness(8) };
                foreach (ParameterField field in Fields.Where(f => f.Section == section))
                {
                    WizardFields.Add(stack, field, "ObtaVio.Beam.");
                    // Every field edit triggers a full rebuild of the preview.
                    field.PropertyChanged += delegate { Refresh(); };
                }
                // The same help text is appended to each of the three tabs.
                stack.Children.Add(new TextBlock
                {
                    Text = "Enter support centre spans separated by commas. Continuous beams show additional support top bars and curtailed span bottom bars. Reinforcement sets remain editable after placement.",
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 8), Foreground = System.Windows.Media.Brushes.DarkSlateGray });
                sections.Items.Add(new TabItem { Header = section, Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
            } grid.Children.Add(sections);
            DockPanel right = new DockPanel();
            TextBlock note = new TextBlock
            {
                Text = "LIVE PREVIEW - supports, spans, curtailment, midspan and support sections. Wheel to zoom, drag to pan, double-click to fit.",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 0, 4, 8)
            };
            DockPanel.SetDock(note, Dock.Top); right.Children.Add(note);
            preview = new StairPreview { ReferencePaper = true, ShowAllNotes = true };
            TabControl views = new TabControl();
            views.Items.Add(new TabItem { Header = "Elevation and sections", Content = preview });
            sectionChoice = new ComboBox { Margin = new Thickness(8), MinHeight = 29 };
            sectionPreview = new StairPreview { ReferencePaper = true, ShowAllNotes = true, ActualBarSizes = true, HorizontalPadding = 100 };
            DockPanel detail = new DockPanel();
            DockPanel.SetDock(sectionChoice, Dock.Top); detail.Children.Add(sectionChoice);
            detail.Children.Add(sectionPreview);
            sectionChoice.SelectionChanged += delegate { RefreshSection(); };
            views.Items.Add(new TabItem { Header = "Section detail", Content = detail });
            right.Children.Add(views);
            Grid.SetColumn(right, 1); grid.Children.Add(right);
            // Refresh runs once here after every control exists, giving the initial preview.
            body.Children.Add(grid); Content = body; Refresh();
        }

        private void Refresh()
        {
            // Handlers attached earlier in the constructor can call this before the preview
            // exists; the guard skips work until it does.
            if (preview == null) return;
            try
            {
                BeamParameters p = BeamInputs.Parse(Fields);
                // Text height is set before validation and scales with the drawing scale, e.g.
                // scale 20 gives 50.
                preview.DrawingTextHeight = p.DrawingScale * 2.5;
                sectionPreview.DrawingTextHeight = p.DrawingScale * 2.5;
                BeamInputs.Validate(p);
                preview.Scene = BeamDetail.Build(p, ResetIndividualEdits ? null : savedEdits);
                WizardFields.ValidateScene(preview.Scene);
                string selected = sectionChoice.SelectedItem as string;
                // Section names come from notes ending in " SECTION" with those 8 characters
                // removed, e.g. "A-A SECTION" gives "A-A".
                sectionChoice.ItemsSource = preview.Scene.Notes.Where(n => n.Text.EndsWith(" SECTION")).Select(n => n.Text.Substring(0, n.Text.Length - 8)).ToList();
                // Replacing ItemsSource clears the selection, so the previous name is restored; if
                // it no longer exists the first entry is chosen.
                sectionChoice.SelectedItem = selected;
                if (sectionChoice.SelectedIndex < 0) sectionChoice.SelectedIndex = 0;
                RefreshSection();
                status.Foreground = System.Windows.Media.Brushes.DarkSlateGray;
                status.Text = preview.Scene.Bars.Count + " physical sets. Select reinforcement and run SBAREDIT to edit a set; SBARBEAMEDIT updates beam parameters.";
                accept.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // Any parse, validation or build failure clears both previews and disables accept
                // until the input is valid again.
                preview.Scene = null; sectionPreview.Scene = null; sectionPreview.InvalidateVisual();
                status.Foreground = System.Windows.Media.Brushes.Firebrick; status.Text = ex.Message; accept.IsEnabled = false;
            }
            preview.InvalidateVisual();
        }

        private void RefreshSection()
        {
            // Does nothing when there is no scene (after a failed Refresh) or no section chosen.
            if (sectionPreview == null || preview.Scene == null || sectionChoice.SelectedItem == null) return;
            string name = (string)sectionChoice.SelectedItem;
            StairScene source = preview.Scene;
            // Single expects exactly one note with this text and throws on none or duplicates.
            StairNote note = source.Notes.Single(n => n.Text == name + " SECTION");
            StairScene detail = new StairScene();
            detail.Notes.Add(note);
            // Picks closed strokes lying wholly below Y -1000 whose leftmost X equals the note's
            // X, then keeps the one whose top is nearest three text heights below the note; e.g.
            // scale 20 and note Y -2000 give a target top of -2150.
            detail.Strokes.AddRange(source.Strokes.Where(s => s.Closed && s.Points.All(v => v.Point.Y < -1000) && Math.Abs(s.Points.Min(v => v.Point.X) - note.Position.X) < 1e-6)
                .OrderBy(s => Math.Abs(s.Points.Max(v => v.Point.Y) - (note.Position.Y - 3 * BeamInputs.Parse(Fields).DrawingScale * 2.5))).Take(1));
            foreach (Bar bar in source.Bars)
            {
                Bar copy = bar.Copy();
                // Only detail views named after the section, or the section plus " link", survive;
                // bars left with none are omitted.
                copy.DetailViews = copy.DetailViews.Where(v => v.Name == name || v.Name == name + " link").ToList();
                if (copy.DetailViews.Count > 0) detail.Bars.Add(copy);
            }
            sectionPreview.Scene = detail; sectionPreview.InvalidateVisual();
        }

        /// <summary>
        /// Result is assigned before validation, so a failed call still leaves the parsed but
        /// rejected parameters in Result.
        /// </summary>
        public bool TryPrepare()
        {
            try
            {
                Result = BeamInputs.Parse(Fields);
                BeamInputs.Validate(Result);
                WizardFields.ValidateScene(BeamDetail.Build(Result, ResetIndividualEdits ? null : savedEdits));
                // Values maps each field key to its normalized text; a duplicate key makes
                // ToDictionary throw, which is reported like any other failure.
                Values = Fields.ToDictionary(f => f.Key, f => f.Normalize());
                return true;
            }
            catch (Exception ex) { status.Text = ex.Message; return false; }
        }
    }
}
