/*
 * Shows a WPF window where the user reviews the mapped flights, landings and beams of an existing
 * stair, edits reinforcement parameters and watches a live preview. Field edits, checkbox toggles,
 * combo-box choices and grid selection all call Refresh. Refresh parses the fields, builds and
 * validates a scene through PrepareScene, then calls ShowResult or ShowFailure and redraws the
 * highlighted preview. Accept closes the window with DialogResult true only after TryPrepare
 * succeeds. The action buttons close it with DialogResult false through Request, which leaves
 * PickRequest and SelectedId for the caller. Several controls write straight into the caller's
 * layout object, so those changes remain after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Core = ObtaVio.Core;
using Geometry = ObtaVio.Geometry;
namespace ObtaVio.UI
{
    public sealed class ExistingStairDialog : Window
    {
        /// <summary>
        /// Switches button captions between place and update wording, and shows the reset checkbox
        /// only when true.
        /// </summary>
        private readonly bool editing;
        private readonly CheckBox allowWarnings;
        private readonly Expander warningPanel;
        private readonly TextBox warningText;
        private readonly StairPreview preview;
        private readonly TextBlock status;
        private readonly Button accept;
        private readonly DataGrid mapping;
        private readonly CheckBox reset;
        /// <summary>
        /// Per-bar edits passed to scene building, unless the reset checkbox is ticked, in which
        /// case null is passed instead.
        /// </summary>
        private readonly List<Core.BarSetEdit> edits;
        /// <summary>
        /// Optional callback run after scene validation; any non-null string it returns becomes a
        /// validation error.
        /// </summary>
        private readonly Func<string> sourceCheck;
        public List<ParameterField> Fields { get; }
        public Core.ExistingStairLayout Layout { get; }
        public Core.DogLegStairParameters Result { get; private set; }
        /// <summary>
        /// Starts empty so callers can read it before any scene has been built.
        /// </summary>
        public IReadOnlyList<Geometry.StairPlacementIssue> PlacementIssues { get; private set; } = new List<Geometry.StairPlacementIssue>();
        /// <summary>
        /// Key of the action button that closed the dialog; stays null when the dialog closes
        /// through accept or cancel.
        /// </summary>
        public string PickRequest { get; private set; }
        public string SelectedId { get; private set; }
        public bool ResetIndividualEdits => reset.IsChecked == true;
        public string ValidationMessage => status.Text;
        /// <summary>
        /// Must match one of the scope combo items; "All" corresponds to its initial SelectedIndex
        /// of 0.
        /// </summary>
        private string previewScope = "All";
        public ExistingStairDialog(
            Core.ExistingStairLayout layout,
            Core.DogLegStairParameters initial,
            IEnumerable<Core.BarSetEdit> changes = null,
            bool editing = false,
            Func<string> sourceCheck = null,
            bool resetEdits = false,
            IEnumerable<string> automaticMappingNotes = null)
        {
            Layout = layout;
            // A null sequence becomes an empty list; ToList gives the dialog its own list.
            edits = (changes ?? Enumerable.Empty<Core.BarSetEdit>()).ToList();
            this.sourceCheck = sourceCheck;
            this.editing = editing;
            // Only parameters named here get editors; every other field from StairInputs.Fields is
            // dropped. The three label overrides below use First, which throws if one of those
            // names is missing.
            var properties = new[] { "SchedulingStandard","Member","Cover","Waist","LandingThickness",
                "MainDiameter","MainSpacing","TopDiameter","TopSpacing","TopArrangement","SupportExtension","LandingAnchorage","BendRadius",
                "DistributionDiameter","DistributionSpacing","LandingMainDiameter",
                "LandingMainSpacing","LandingSecondaryDiameter","LandingSecondarySpacing" };
            Fields = StairInputs.Fields(initial).Where(f => properties.Contains(f.PropertyName)).ToList();
            Fields.First(f => f.PropertyName == "LandingThickness").Label = "Flat landing slab thickness for new regions mm";
            Fields.First(f => f.PropertyName == "Waist").Label = "Sloping stair slab thickness for new flights mm";
            Fields.First(f => f.PropertyName == "LandingAnchorage").Label = "Straight anchorage into flat landings mm";

            Title = "OBTAVIO - Reinforce existing stair"; Icon = Branding.Logo;
            // Caps the size at 1400 x 940 or a share of the work area; for example, a 1280-wide
            // work area gives a width of 1216.
            Width = Math.Min(1400, SystemParameters.WorkArea.Width * 0.95); Height = Math.Min(940, SystemParameters.WorkArea.Height * 0.94);
            MinWidth = 1000; MinHeight = 680;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brushes.WhiteSmoke;
            var root = new DockPanel { Margin = new Thickness(16) }; Content = root;
            var header = new StackPanel();
            header.Children.Add(Branding.WithLogo(new TextBlock { Text = "Reinforce existing stair plans and sections", FontSize = 24 }, 44));
            header.Children.Add(new TextBlock { Text = "Start with Find stairs in drawing: select the existing PLAN and SECTION together, review the matches, then place reinforcement. Manual flight and landing picks remain available.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) });
            DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
            var buttons = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            accept = ActionButton(editing ? "Update reinforcement" : "Place reinforcement", "Accept"); accept.IsDefault = true;
            // A failed TryPrepare leaves the dialog open, shows the error in status and disables
            // accept.
            accept.Click += (_, __) => { if (TryPrepare()) DialogResult = true; };
            // Cancel is docked right before accept, so it ends up rightmost and accept sits to its
            // left.
            var cancel = ActionButton("Cancel", "Cancel"); cancel.IsCancel = true; DockPanel.SetDock(cancel, Dock.Right); buttons.Children.Add(cancel);
            DockPanel.SetDock(accept, Dock.Right); buttons.Children.Add(accept);
            // Status is the last child of the button bar, so it fills the width left over by the
            // two buttons.
            status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin= new Thickness(4,0,14,0), VerticalAlignment = VerticalAlignment.Center}; buttons.Children.Add(status); DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons);
            reset = new CheckBox { Content = "Reset individual bar edits", IsChecked = resetEdits, Visibility = editing ? Visibility.Visible : Visibility.Collapsed, Margin=new Thickness(4)};
            DockPanel.SetDock(reset, Dock.Bottom); root.Children.Add(reset);
            // Toggling reset rebuilds the scene with or without the stored per-bar edits.
            reset.Checked += (_, __) => Refresh(); reset.Unchecked += (_, __) => Refresh();
            allowWarnings = new CheckBox { Content = "Allow placement with detailing warnings", IsChecked = layout.AllowPlacementWithWarnings, Margin=new Thickness(4,6,4,6)};
            AutomationProperties.SetAutomationId(allowWarnings, "ObtaVio.ExistingStair.AllowWarnings");
            allowWarnings.ToolTip = "Place editable reinforcement using the entered dimensions. Unresolved checks stay attached to its bars and remain visible in review.";
            DockPanel.SetDock(allowWarnings, Dock.Bottom); root.Children.Add(allowWarnings);
            // Writes the flag into the shared layout, which PrepareScene's validation then reads.
            allowWarnings.Checked += (_, __) => { Layout.AllowPlacementWithWarnings = true; Refresh(); };
            allowWarnings.Unchecked += (_, __) => { Layout.AllowPlacementWithWarnings = false; Refresh(); };
            warningText = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 120, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Foreground = Brushes.Firebrick, Margin = new Thickness(4) };
            warningPanel = new Expander { Header = "Detailing warnings", Content = warningText, IsExpanded = true, Visibility = Visibility.Collapsed }; DockPanel.SetDock(warningPanel, Dock.Bottom); root.Children.Add(warningPanel);
            var body = new Grid(); body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });
            body.ColumnDefinitions.Add(new ColumnDefinition()); root.Children.Add(body);
            var tabs = new TabControl { Margin = new Thickness(0, 0, 12, 0) }; body.Children.Add(tabs);
            var data = new StackPanel { Margin = new Thickness(8) };
            // Detect closes the dialog through Request and needs no selected row.
            var detect = ActionButton("Find stairs in drawing", "Detect"); detect.HorizontalAlignment = HorizontalAlignment.Stretch; detect.FontWeight = FontWeights.SemiBold; detect.Click += (_,__) => Request("Detect"); data.Children.Add(detect);
            var actions = new WrapPanel();
            // Each tuple is a caption and a key; the key is both the automation-id suffix and the
            // PickRequest string.
            foreach (var item in new[] { ("Add flight", "Flight"), ("Add landing", "Landing"), ("Add support beam", "Beam"), ("Connections", "Connections"), ("Beam settings", "BeamSettings"), ("Re-pick selected", "Repick"), ("Edit slab sizes", "Thickness"), ("Remove selected", "Remove") })
            { var b = ActionButton(item.Item1, item.Item2); var request=item.Item2; b.Click += (_,__) => Request(request); actions.Children.Add(b); }
            data.Children.Add(actions);
            // Rows list flights first, then landings, then beams. A flight shows waist and slab
            // thicknesses only when its soffit has exactly four entries; otherwise it prompts for
            // a section pick. Connection notes are appended when a beam id is set or either
            // landing end is not "Straight".
            var rows = layout.Flights.Select(f => new ExistingStairRow { Id=f.Id, Kind="Flight", Name=f.Name, Plan=Describe(f.Plan), Section=f.Soffit.Count==4 ? "Waist " + Geometry.ExistingStair.Waist(f).ToString("0.#") + " / slabs " + Geometry.ExistingStairSection.Thickness(f,false).ToString("0.#") + " / " + Geometry.ExistingStairSection.Thickness(f,true).ToString("0.#") + " mm" + (string.IsNullOrEmpty(f.LowerBeamId) && string.IsNullOrEmpty(f.UpperBeamId) ? "" : "; beam connection") + (f.LowerLandingEnd != "Straight" || f.UpperLandingEnd != "Straight" ? "; bent landing end" : "") : "Pick a section" })
                .Concat(layout.Landings.Select(l => new ExistingStairRow { Id=l.Id, Kind="Landing", Name=l.Name, Plan=Describe(l.Plan), Section=l.Thickness.ToString("0.#") + " mm / " + (l.HasSection ? "plan + section" : "plan") }))
                    .Concat(layout.Beams.Select(b => new ExistingStairRow { Id = b.Id, Kind = "Beam", Name = b.Name, Plan = Describe(b.Plan), Section = b.Width.ToString("0.#") + " x " + b.Depth.ToString("0.#") + " mm" })).ToList();
            // Single selection, because Request and Highlight each use one selected row id.
            mapping = new DataGrid { ItemsSource=rows, AutoGenerateColumns=false, IsReadOnly=true, CanUserAddRows=false, Height=270,
                SelectionMode=DataGridSelectionMode.Single, Margin=new Thickness(0,8,0,8) };
            foreach (var c in new[] { ("Region", "Name"), ("Plan mm", "Plan"), ("Slab sizes / view", "Section") })
                mapping.Columns.Add(new DataGridTextColumn { Header=c.Item1, Binding=new System.Windows.Data.Binding(c.Item2), MinWidth=105 });
            AutomationProperties.SetAutomationId(mapping, "ObtaVio.ExistingStair.Mappings");
            data.Children.Add(mapping);
            var notes = automaticMappingNotes?.ToList() ?? new List<string>();
            if (notes.Count > 0) data.Children.Add(new TextBlock {Text=string.Join(Environment.NewLine, notes), Foreground=Brushes.DarkGreen,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(4,6,4,6)});
            data.Children.Add(new TextBlock { Text="Plan bars", Margin=new Thickness(0,8,0,3)});
            // If layout.PlanDisplay is neither listed value, the combo starts with nothing
            // selected. Choosing an item writes it back into the layout.
            var display = new ComboBox { ItemsSource = new[] { "Representative", "All" }, SelectedItem = layout.PlanDisplay, MinHeight=30 };
            display.SelectionChanged += (_, __) => { layout.PlanDisplay=(string)display.SelectedItem; Refresh(); };
            data.Children.Add(display);
            data.Children.Add(new TextBlock{Text="Beam connection detail", Margin=new Thickness(0,8,0,3)});
            // Maps scale 2 to index 2 and 1 to index 1; any other value selects "None" (index 0).
            // The handler stores the index itself, so "None" saves 0.
            var details = new ComboBox { ItemsSource=new[]{"None","1:1","2:1"}, SelectedIndex=layout.ConnectionDetailScale == 2 ? 2 : layout.ConnectionDetailScale == 1 ? 1 : 0, MinHeight=30 };
            AutomationProperties.SetAutomationId(details, "ObtaVio.ExistingStair.ConnectionDetail");
            details.SelectionChanged += (_,__)=>{layout.ConnectionDetailScale=details.SelectedIndex; Refresh();}; data.Children.Add(details);
            data.Children.Add(new TextBlock { Text = "Find stairs reads repeated treads from lines, polylines and blocks. Select the plan, section and support outlines together; the plan may be above or below the section. Review each highlighted match before using it.\n\nSelect a flight and choose Connections for straight or bent landing ends, or attach its actual lower or upper support beam. Select the beam row to change its cage in Beam settings. Both stay in this stair when you reopen it.\n\nEdit slab sizes sets the lower and upper landing thicknesses separately.\n\nFor manual mapping, Add flight opens the PLAN/SECTION picture guide. B goes back; Esc cancels the unfinished pick.\n\nBent-end checks establish geometric fit. Development length, bend bearing and reinforcement adequacy require project verification.", TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,12,0,0)});
            tabs.Items.Add(new TabItem { Header="Your stairs", Content=new ScrollViewer { Content=data, VerticalScrollBarVisibility=ScrollBarVisibility.Auto } });
            foreach (var tab in new[] { "Geometry", "Flights", "Landings" })
            {
                var panel = new StackPanel { Margin = new Thickness(8) };
                // Fields are grouped by their Section; a field whose Section is not one of these
                // three tabs gets no editor. Every field change triggers a refresh.
                foreach (var f in Fields.Where(f => f.Section == tab)) { WizardFields.Add(panel, f, "ObtaVio.ExistingStair."); f.PropertyChanged += (_, __) => Refresh(); }
                tabs.Items.Add(new TabItem { Header = tab == "Geometry" ? "Concrete sizes" : tab == "Flights" ? "Flight steel" : "Landing steel", Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
            }
            var livePanel = new DockPanel();
            var previewHelp = new TextBlock { Text="LIVE OVERLAY PREVIEW — selected plan and section edges in grey; reinforcement and linked callouts in colour. Wheel to zoom, drag to pan, double-click to fit.", TextWrapping=TextWrapping.Wrap, Margin=new Thickness(4,0,4,8)};
            DockPanel.SetDock(previewHelp, Dock.Top); livePanel.Children.Add(previewHelp);
            var scopes = new ComboBox { ItemsSource=new[] {"All","Plans","Sections","Connections"}, SelectedIndex=0, Margin=new Thickness(4,0,4,8), MinHeight=30};
            AutomationProperties.SetAutomationId(scopes, "ObtaVio.ExistingStair.PreviewScope");
            scopes.SelectionChanged += (_,__)=>{previewScope=(string)scopes.SelectedItem;Refresh();}; DockPanel.SetDock(scopes,Dock.Top); livePanel.Children.Add(scopes);
            // The preview is created after all controls that can raise change events. Until this
            // point, Refresh returns early.
            preview = new StairPreview { DrawingTextHeight=layout.AnnotationHeight, ShowCallouts=true, ShowAllNotes=true, HorizontalPadding=600, IncludeTextExtents=true };
            livePanel.Children.Add(preview);
            Grid.SetColumn(livePanel, 1); body.Children.Add(livePanel);
            mapping.SelectionChanged += (_, __) => Refresh();
            // The first refresh sets the status text, the warning panel and whether accept is
            // enabled.
            Refresh();
        }
        /// <summary>
        /// Returns the measured length x width of a plan area. Any exception from measuring, such
        /// as an unpicked plan, yields "Pick plan".
        /// </summary>
        private static string Describe(Core.StairPlanArea area)
        {
            try { var m = Geometry.ExistingStair.Measure(area); return m.Length.ToString("0.#") + " x " + m.Width.ToString("0.#"); }
            catch { return "Pick plan"; }
        }
        private static Button ActionButton(string text, string key)
        { var b = new Button { Content=text, Padding = new Thickness(10,7,10,7), Margin=new Thickness(3)}; AutomationProperties.SetAutomationId(b, "ObtaVio.ExistingStair." + key); return b; }
        /// <summary>
        /// Parses the fields first, so Result holds the current values when the caller handles the
        /// pick. Flight, Landing, Detect and Beam work without a selected row; every other key
        /// requires one. Any failure shows its message and keeps the dialog open. Success closes
        /// the dialog with DialogResult false.
        /// </summary>
        private void Request(string request)
        {
            try { Result = StairInputs.Parse(Fields); var selected = mapping.SelectedItem as ExistingStairRow;
                if (request != "Flight" && request != "Landing" && request != "Detect" && request != "Beam" && selected == null) throw new ArgumentException("Select a mapped flight, landing or beam first.");
                SelectedId = selected?.Id; PickRequest = request; DialogResult = false; }
            catch (Exception ex) { status.Text = ex.Message; }
        }
        /// <summary>
        /// Throws on any invalid input. Fields are parsed, then the full scene is built, then
        /// validated against the scheduling standard and the warnings flag. The source callback
        /// runs last, so it is only consulted for a scene that already validated.
        /// </summary>
        private Geometry.StairScene PrepareScene()
        {
            Result = StairInputs.Parse(Fields);
            var full = Geometry.ExistingStair.Build(Layout, Result,
                ResetIndividualEdits ? null : edits);
            ExistingStairInputs.ValidateScene(full, Result.SchedulingStandard, Layout.AllowPlacementWithWarnings); var sourceMessage = sourceCheck?.Invoke(); if (sourceMessage != null) throw new ArgumentException(sourceMessage);
            return full;
        }
        /// <summary>
        /// Publishes the scene's issues and adjusts the UI. For example, 3 issues give the header
        /// "3 detailing warnings — review required" and the caption "Place with warnings" (or
        /// "Update with warnings" when editing). Accept stays enabled either way.
        /// </summary>
        private void ShowResult(Geometry.StairScene full)
        {
            PlacementIssues = full.PlacementIssues.ToList();
            warningPanel.Visibility = PlacementIssues.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            warningPanel.Header = PlacementIssues.Count + " detailing warnings — review required";
            warningText.Text = string.Join(Environment.NewLine + Environment.NewLine,
                PlacementIssues.Select(i => i.Message));
            accept.Content = PlacementIssues.Count > 0
                ? (editing ? "Update with warnings" : "Place with warnings")
                : (editing ? "Update reinforcement" : "Place reinforcement");
            accept.IsEnabled = true;
            // The mass total comes from a schedule built with default Settings rather than project
            // settings.
            var rows = new Scheduling.ScheduleService().Build(full.Bars, new Core.Settings());
            status.Foreground = PlacementIssues.Count > 0 ? Brushes.Firebrick : Brushes.DarkSlateGray;
            status.Text = PlacementIssues.Count > 0
                ? PlacementIssues.Count + " unresolved detailing warnings. Reinforcement will be placed using the entered dimensions; review the warning list above."
                : Layout.Flights.Count + " mapped flights / " + Layout.Landings.Count + " landing regions / " + Layout.Beams.Count + " beams / " +
                  full.Bars.Count + " physical bar sets, counted once. " +
                  rows.Sum(r => r.TotalMass).ToString("0.##") + " kg. Verify connection development and reinforcement design.";
        }
        /// <summary>
        /// Clears any earlier issues and disables accept, so a failed state cannot be accepted. The
        /// failure message goes into status.
        /// </summary>
        private void ShowFailure(Exception e)
        {
            PlacementIssues = new List<Geometry.StairPlacementIssue>();
            warningPanel.Visibility = Visibility.Collapsed;
            status.Foreground = Brushes.Firebrick;
            status.Text = e.Message;
            accept.IsEnabled = false;
            accept.Content = editing ? "Update reinforcement" : "Place reinforcement";
        }
        /// <summary>
        /// Builds two scenes: the validated full scene from PrepareScene drives ShowResult, and a
        /// separate preview scene is built for the chosen scope. If anything throws, the preview
        /// falls back to the mapping-only outlines. The selected row is highlighted in either case.
        /// </summary>
        private void Refresh()
        {
            if (preview == null) return;
            try { var checkedScene=PrepareScene(); preview.Scene = Geometry.ExistingStair.Preview(Layout, Result,
                    ResetIndividualEdits ? null : edits, previewScope); ShowResult(checkedScene); }
            catch (Exception e) { preview.Scene = Geometry.ExistingStair.MappingPreview(Layout, previewScope); ShowFailure(e); }
            Geometry.ExistingStair.Highlight(preview.Scene, Layout, (mapping.SelectedItem as ExistingStairRow)?.Id, previewScope); preview.InvalidateVisual();
        }
        /// <summary>
        /// Validates and updates status and warnings without touching the preview; accept calls it
        /// before closing.
        /// </summary>
        public bool TryPrepare()
        {
            try { ShowResult(PrepareScene()); return true; }
            catch (Exception e) { ShowFailure(e); return false; }
        }
    }
}
