/*
 * A WPF dialog, built entirely in code, gathers a reinforcing bar's shape code, grade, diameter,
 * A–F dimensions and placement options, then validates them and hands the caller a prepared Bar.
 * The constructor works on a copy of the incoming bar inside a WorkspaceViewModel and on a Json
 * round-trip of the placement options. It binds editors to that model and switches code lists,
 * labels and checks between British and SANS behaviour using StandardService.IsBritish. Accept
 * runs TryPrepare, which reads the placement controls, scans the visual tree for binding errors,
 * normalises the bar for its standard, checks its evaluated length and stores it in Result. A side
 * calculator derives area, spacing or diameter and can push values into the model. After
 * DialogResult becomes true, callers read Result, Placement, UseExistingDetail and
 * LastBarLength/LastBarOffset.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using ObtaVio.Core;
using ObtaVio.Standards;

namespace ObtaVio.UI
{
    public class AddBarDialog : Window
    {
        /// <summary>
        /// These two boxes exist only when editing a group whose Pattern is "Step". Otherwise they
        /// stay null, and ReadPlacement uses that null to skip reading them.
        /// </summary>
        TextBox lastLength, lastOffset;
        public WorkspaceViewModel Model { get; private set; }
        public Bar Result { get; private set; }
        public bool UseExistingDetail { get; private set; }
        public BarPlacementOptions Placement { get; private set; }
        /// <summary>
        /// Set only by ReadPlacement when the last-bar boxes exist. Otherwise they remain null.
        /// </summary>
        public double? LastBarLength { get; private set; }
        public double? LastBarOffset { get; private set; }
        /// <summary>
        /// All of these are assigned by PlacementPanel, so handlers that touch them must not run
        /// before that call in the constructor.
        /// </summary>
        ComboBox placementMode, measured, control, display;
        TextBox locked, multiplier, step, stagger;
        CheckBox deduct;
        /// <summary>
        /// Fixed once from the initial bar. It chooses the shape and type lists, the radius label,
        /// the existing-detail button and the validation branch in TryPrepare.
        /// </summary>
        readonly bool british;

        public AddBarDialog(Bar initial, bool draw = false, BarPlacementOptions options = null, bool editing = false, BarGroup editingGroup = null)
        {
// A null argument becomes fresh defaults. The dialog then edits the object Json.Read returns, not
// the argument itself.
Placement = Json.Read<BarPlacementOptions>(Json.Write(options ?? new BarPlacementOptions()));
            british = StandardService.IsBritish(initial);
            Icon = Branding.Logo;
            Title = draw ? "OBTAVIO — Draw Bar" : "OBTAVIO — Add Bar";
            Width = 820; Height = 950;
            MinWidth = 620; MinHeight = 650;
            // Caps the 950-pixel height at the screen's work area so the window fits on smaller
            // displays.
            MaxHeight = SystemParameters.WorkArea.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.WhiteSmoke;
            // The first callback routes back into Accept, and the other two do nothing.
            Model = new WorkspaceViewModel(b => { Accept(); }, () => { }, s => { }) { UseInsertionDefaults = true };
            // The model edits initial.Copy(). TryPrepare copies Model.Selected again before
            // normalising, so the caller's bar is not written by this dialog.
            Model.Selected = initial.Copy();
            Model.Status = "Choose a shape code and dimensions, then pick its position in the drawing.";
            DataContext = Model;
            Model.PropertyChanged += (s, e) =>
            {
                // When the shape code changes, the picked dimension defaults to B (index 1) for
                // British code 21 or SANS code 38, and to A otherwise. The null check is needed
                // because this handler is attached before PlacementPanel creates the measured
                // combo.
                if (measured != null && e.PropertyName == nameof(WorkspaceViewModel.ShapeCode))
                    measured.SelectedIndex = (british ? Model.ShapeCode == "21" : Model.ShapeCode == "38") ? 1 : 0;
            };
            var root = new DockPanel { Margin = new Thickness(14) };
            var heading = Branding.WithLogo(new TextBlock
            {
                Text = draw ? "Draw reinforcement" : "Add reinforcement",
                FontSize = 21, Margin = new Thickness(0, 0, 0, 8)
            }, 44);
            DockPanel.SetDock(heading, Dock.Top); root.Children.Add(heading);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // IsDefault lets Enter trigger Accept. The label prefers the editing text, then the
            // draw text.
            var ok = new Button { Content = editing ? "Update group" : draw ? "Draw bar" : "Add bar", IsDefault = true, MinWidth = 105, Padding = new Thickness(15, 8, 15, 8), Margin = new Thickness(5) };
            AutomationProperties.SetAutomationId(ok, "ObtaVio.AddBar.Accept");
            ok.Click += (s, e) => Accept();
            var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 90, Padding = new Thickness(15, 8, 15, 8), Margin = new Thickness(5) };
            // Offered only for British bars that are not being edited. It closes the dialog with
            // DialogResult true but leaves Result null, so callers must test UseExistingDetail
            // first.
            if (british && !editing)
            {
                var existing = new Button { Content = "Use existing detail...", Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(5) };
                existing.Click += (s, e) => { UseExistingDetail = true; DialogResult = true; };
                actions.Children.Add(existing);
            }
            actions.Children.Add(ok); actions.Children.Add(cancel);
            // Dock order matters: heading at the top, actions at the bottom, status docked just
            // above the actions, and the scroll viewer added last fills the remaining space. The
            // heading is root child 0, which the editing branch relies on.
            DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
            var status = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkRed,
                Margin = new Thickness(5, 8, 5, 8)
            };
            status.SetBinding(TextBlock.TextProperty, new Binding(nameof(WorkspaceViewModel.Status)));
            DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(status);

            var fields = new StackPanel();
            fields.Children.Add(PlacementPanel());
            // Stepped groups also expose the last bar's gross length and start offset, prefilled
            // in invariant culture to match the invariant parse in ReadPlacement.
            if (editingGroup?.Pattern == "Step")
            {
                var last = new WrapPanel();
                last.Children.Add(new TextBlock { Text = "Last gross bar length mm", Margin = new Thickness(0, 4, 8, 4) });
                lastLength = new TextBox { Text = editingGroup.EndLength.ToString(CultureInfo.InvariantCulture), Width = 100 };
                last.Children.Add(lastLength);
                last.Children.Add(new TextBlock { Text = "Last start offset mm", Margin = new Thickness(16, 4, 8, 4) });
                lastOffset = new TextBox { Text = editingGroup.EndStartOffset.ToString(CultureInfo.InvariantCulture), Width = 100 };
                last.Children.Add(lastOffset);
                fields.Children.Add(last);
            }
            var preview = new ShapePreview(Model, true) { Height = 245, Margin = new Thickness(0, 0, 0, 12) };
            fields.Children.Add(preview);
            var top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
            top.ColumnDefinitions.Add(new ColumnDefinition());
            var calculator = Calculator();
            Grid.SetColumn(calculator, 0); top.Children.Add(calculator);
            var parameters = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
            Grid.SetColumn(parameters, 1); top.Children.Add(parameters);
            parameters.Children.Add(new TextBlock
            {
                Text = "Bar parameters", FontSize = 17, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            });
            // Editable combos bind Text, so any code can be typed. TryPrepare later rejects codes
            // the standard does not support.
            Combo(parameters, "Shape code", nameof(WorkspaceViewModel.ShapeCode),
                british
                    ? BritishShapes.Codes
                    : StandardService.SupportedCodes, true);
            // Type is a fixed pick list, so it binds SelectedItem and cannot be typed.
            Combo(parameters, "Type", nameof(WorkspaceViewModel.Grade),
                british
                    ? new[] { "H", "A", "B", "C", "D", "S", "X" }
                    : new[] { "Y", "R" }, false);
            Combo(parameters, "Diameter mm", nameof(WorkspaceViewModel.Diameter), new[] { "6", "8", "10", "12", "16", "20", "25", "32", "40" }, true);
            Field(parameters, british ? "Internal R mm (12/67)" : "Internal R mm (51)",
                nameof(WorkspaceViewModel.InternalRadius),
                nameof(WorkspaceViewModel.SpecifiedRadius));
            var guidance = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.DarkSlateGray,
                Margin = new Thickness(0, 5, 0, 8)
            };
            guidance.SetBinding(TextBlock.TextProperty, new Binding(nameof(WorkspaceViewModel.ShapeGuidance)));
            parameters.Children.Add(guidance);
            Field(parameters, "Bar mark", nameof(WorkspaceViewModel.Mark));
            FrameworkElement singleQuantity = null;
            // Field returns the whole row, so visibility can hide the label and the box together.
            singleQuantity = Field(parameters, "Quantity",
                nameof(WorkspaceViewModel.Quantity));
            // Quantity applies only to a Single placement. placementMode already exists because
            // PlacementPanel ran earlier in the constructor.
            Action quantityVisible = () => singleQuantity.Visibility =
                (string)placementMode.SelectedItem == "Single"
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            placementMode.SelectionChanged += (s, e) => quantityVisible();
            quantityVisible();
            Field(parameters, "Cover mm", nameof(WorkspaceViewModel.Cover));
            Field(parameters, "Spacing mm", nameof(WorkspaceViewModel.Spacing));
            Combo(parameters, "Tag", nameof(WorkspaceViewModel.PositionCode), new[] { "T1", "T2", "B1", "B2", "T1+B1", "T2+B2", "NEAR", "FAR" }, true);
            Field(parameters, "Member", nameof(WorkspaceViewModel.Member));
            Combo(parameters, "Location", nameof(WorkspaceViewModel.Location), new[] { "TOP", "BOTTOM", "NEAR", "FAR", "LINKS" }, false);
            Combo(parameters, "Drawing view", nameof(WorkspaceViewModel.DrawingView), new[] { "Top", "Bottom", "Front", "Back", "Left", "Right" }, false);
            Combo(parameters, "Curtailment ends", nameof(WorkspaceViewModel.Curtailment), new[] { "None", "First", "Last", "Both" }, false);
            var axisPanel = new WrapPanel();
            // Six dimension boxes are enabled by position against the current code's dimension
            // count; an unknown code gives a count of 0 and disables all of them. For example, a
            // code with three dimensions enables A, B and C.
            foreach (string name in new[] { "A", "B", "C", "D", "E", "F" })
            {
                var box = new StackPanel { Width = 105, Margin = new Thickness(0, 7, 7, 0) };
                box.Children.Add(new TextBlock { Text = name + " mm" });
                var editor = Editor(name);
                box.Children.Add(editor);
                Action updateEnabled = () =>
                {
                    int count = british
                        ? BritishShapes.Codes.Contains(Model.ShapeCode) ? BritishShapes.DimensionCount(Model.ShapeCode) : 0
                        : StandardService.SupportedCodes.Contains(Model.ShapeCode)
                            ? StandardService.DimensionCount(Model.ShapeCode)
                            : 0;
                    // Subtracting 65 (the character code of 'A') maps 'A'..'F' to 0..5. So 'D'
                    // gives 3, and D is enabled only when count is at least 4.
                    box.IsEnabled = name[0] - 65 < count;
                };
                // Recomputed on every model property change, not only ShapeCode, so it stays
                // current however the code is set.
                Model.PropertyChanged += (s, e) => updateEnabled();
                updateEnabled();
                axisPanel.Children.Add(box);
            }
            parameters.Children.Add(axisPanel);
            // British bars get optional steel specification and drawing reference fields,
            // collapsed by default.
            if (british)
            {
                var expander = new StackPanel();
                Field(expander, "Steel specification", nameof(WorkspaceViewModel.SteelSpecification));
                Field(expander, "Drawing reference", nameof(WorkspaceViewModel.FabricationReference));
                parameters.Children.Add(new Expander
                {
                    Header = "Fabrication information (optional now)",
                    IsExpanded = false,
                    Content = expander,
                    Margin = new Thickness(0, 10, 0, 0)
                });
            }
            fields.Children.Add(top);
            fields.Children.Add(new TextBlock
            {
                Text = british
                    ? "BS 8666:2020 external bending dimensions. Special/spatial shapes use an existing detail. Fabrication checks remain available in Schedule."
                    : "SANS external bending dimensions. Single bar/set insertion; quantity records the number represented. Unsupported codes are blocked.",
                Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0)
            });
            // In edit mode the heading is swapped by removing root child 0, which is the original
            // heading because it was added first. Placement mode is frozen so only bar parameters
            // change.
            if (editing)
            {
                heading = Branding.WithLogo(new TextBlock
                {
                    Text = "Edit grouped reinforcement",
                    FontSize = 21,
                    Margin = new Thickness(0, 0, 0, 8)
                }, 44);
                root.Children.RemoveAt(0);
                DockPanel.SetDock(heading, Dock.Top);
                root.Children.Insert(0, heading);
                placementMode.IsEnabled = false;
                Model.Status = "Edit the bar parameters below. Changes update the complete group and its schedule.";
            }
            // Added last so the DockPanel gives it all the space left between the docked heading
            // and the footer.
            root.Children.Add(new ScrollViewer { Content = fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
        }

        /// <summary>
        /// Builds the placement row, assigns the placement controls to their fields and wires their
        /// enable rules. The constructor calls it before anything else reads those fields.
        /// </summary>
        FrameworkElement PlacementPanel()
        {
            var panel = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            // This local Field shadows the static one. It adds a labelled stack to this panel and
            // returns the editor itself, not the row.
            FrameworkElement Field(string label, FrameworkElement editor)
            {
                var box = new StackPanel { Margin = new Thickness(0, 0, 10, 6) };
                box.Children.Add(new TextBlock { Text = label });
                box.Children.Add(editor);
                panel.Children.Add(box);
                return editor;
            }
            // The selection comes from Placement.Mode, so the dialog reopens with the caller's
            // previous mode.
            placementMode = new ComboBox { ItemsSource = new[] { "Single", "Group", "ABR", "Staggered", "Stepped", "Fanned", "Multizone" }, SelectedItem = Placement.Mode, MinWidth = 130 };
            Field("Bar to add", placementMode);
            measured = new ComboBox { ItemsSource = new[] { "A", "B", "C", "D", "E", "F" }, SelectedIndex = Placement.MainDimension, MinWidth = 75 };
            Field("Picked dimension", measured);
            control = new ComboBox { ItemsSource = new[] { "Spacing", "Quantity" }, SelectedIndex = Placement.LockQuantity ? 1 : 0, MinWidth = 100 };
            Field("Distribution", control);
            // Creates a labelled text box prefilled with the given value and adds it to the row.
            Func<string, string, TextBox> text = (label, value) => { var box = new TextBox { Text = value, MinWidth = 75 }; Field(label, box); return box; };
            locked = text("Locked count", Placement.Quantity.ToString());
            multiplier = text("No. of members", Placement.MemberMultiplier.ToString());
            step = text("Step mm", Placement.Step.ToString(CultureInfo.InvariantCulture));
            stagger = text("Stagger offset mm", Placement.Stagger.ToString(CultureInfo.InvariantCulture));
            display = new ComboBox { ItemsSource = new[] { "Representative", "All" }, SelectedItem = Placement.Display, MinWidth = 130 };
            Field("Drawing display", display);
            deduct = new CheckBox { Content = "Apply cover", IsChecked = Placement.ApplyCover, Margin = new Thickness(0, 17, 0, 0) };
            panel.Children.Add(deduct);
            // Single mode disables distribution, locked count and display. Locked count needs the
            // Quantity distribution (index 1). Step is only for Stepped and stagger only for
            // Staggered. ReadPlacement checks these IsEnabled flags to decide whether to parse the
            // text or use fixed values.
            Action enabled = () =>
            {
                string mode = placementMode.SelectedItem as string;
                control.IsEnabled = mode != "Single";
                locked.IsEnabled = mode != "Single" && control.SelectedIndex == 1;
                step.IsEnabled = mode == "Stepped";
                stagger.IsEnabled = mode == "Staggered";
                display.IsEnabled = mode != "Single";
            };
            // Both combos re-run the rules, because locked count depends on mode and distribution
            // together.
            placementMode.SelectionChanged += (s, e) => enabled();
            control.SelectionChanged += (s, e) => enabled();
            enabled();
            AutomationProperties.SetAutomationId(placementMode, "ObtaVio.AddBar.PlacementMode");
            AutomationProperties.SetAutomationId(measured, "ObtaVio.AddBar.MeasuredDimension");
            return panel;
        }

        /// <summary>
        /// Copies the control values into Placement. Disabled boxes are ignored in favour of 5, 50
        /// and 200, whatever text they hold. Any parse failure throws, and TryPrepare catches it
        /// and shows the message in Model.Status. Placement is already partly updated by then.
        /// </summary>
        void ReadPlacement()
        {
            Placement.Mode = (string)placementMode.SelectedItem;
            Placement.MainDimension = measured.SelectedIndex;
            Placement.LockQuantity = control.SelectedIndex == 1;
            Placement.Quantity = locked.IsEnabled ? int.Parse(locked.Text, CultureInfo.InvariantCulture) : 5;
            // The member multiplier box is never disabled, so it is always parsed.
            Placement.MemberMultiplier = int.Parse(multiplier.Text, CultureInfo.InvariantCulture);
            Placement.Step = step.IsEnabled ? double.Parse(step.Text, CultureInfo.InvariantCulture) : 50;
            Placement.Stagger = stagger.IsEnabled ? double.Parse(stagger.Text, CultureInfo.InvariantCulture) : 200;
            Placement.ApplyCover = deduct.IsChecked == true;
            Placement.Display = (string)display.SelectedItem;
            // Called only after every placement field is assigned.
            Placement.Validate();
            if (lastLength != null)
            {
                LastBarLength = double.Parse(lastLength.Text,
                    CultureInfo.InvariantCulture);
                LastBarOffset = double.Parse(lastOffset.Text,
                    CultureInfo.InvariantCulture);
                // The last length must be finite and above zero. The offset only has to be finite,
                // so zero or negative offsets pass.
                if (!Core.Bar.Finite(LastBarLength.Value)
                    || LastBarLength <= 0
                    || !Core.Bar.Finite(LastBarOffset.Value))
                    throw new ArgumentException(
                        "Enter a positive last bar length and finite start offset.");
            }
        }

        /// <summary>
        /// Updates the model on every keystroke. With ValidatesOnExceptions, a conversion failure
        /// or a throwing setter flags the box as invalid instead of crashing, and Errors later
        /// detects that flag.
        /// </summary>
        static TextBox Editor(string property)
        {
            var box = new TextBox { Padding = new Thickness(5), MinWidth = 65 };
            AutomationProperties.SetAutomationId(box, "ObtaVio.AddBar." + property);
            box.SetBinding(TextBox.TextProperty, new Binding(property)
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                ValidatesOnExceptions = true
            });
            return box;
        }

        /// <summary>
        /// The optional enabled argument binds the whole row's IsEnabled to another model property,
        /// as the internal radius row does with SpecifiedRadius.
        /// </summary>
        static FrameworkElement Field(Panel panel, string label, string property, string enabled = null)
        {
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(145) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            var box = Editor(property); Grid.SetColumn(box, 1); grid.Children.Add(box);
            if (enabled != null) grid.SetBinding(IsEnabledProperty, new Binding(enabled));
            panel.Children.Add(grid);
            return grid;
        }

        /// <summary>
        /// Editable combos bind Text so typed values reach the model, and fixed lists bind
        /// SelectedItem. Text search is off so typing does not jump to a list entry.
        /// </summary>
        static void Combo(Panel panel, string label, string property, string[] values, bool editable)
        {
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(145) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            var box = new ComboBox { ItemsSource = values, IsEditable = editable, MinHeight = 29, IsTextSearchEnabled = false };
            AutomationProperties.SetAutomationId(box, "ObtaVio.AddBar." + property);
            box.SetBinding(editable ? ComboBox.TextProperty : Selector.SelectedItemProperty, new Binding(property)
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                ValidatesOnExceptions = true
            });
            Grid.SetColumn(box, 1); grid.Children.Add(box);
            panel.Children.Add(grid);
        }

        /// <summary>
        /// Depth-first walk of the visual tree that stops at the first element with a validation
        /// error.
        /// </summary>
        static bool Errors(DependencyObject node)
        {
            if (Validation.GetHasError(node)) return true;
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int index = 0; index < count; index++)
                if (Errors(VisualTreeHelper.GetChild(node, index))) return true;
            return false;
        }

        /// <summary>
        /// Returns false with bar null whenever any step throws, putting the exception message in
        /// Model.Status for the user. It returns true only after every check passes.
        /// </summary>
        public bool TryPrepare(out Bar bar)
        {
            bar = null;
            try
            {
                // Placement is read first, so a bad placement number is reported before a
                // highlighted field error.
                ReadPlacement();
                if (Errors(this)) throw new ArgumentException("Correct the highlighted numeric field before inserting.");
                Bar prepared = Model.Selected.Copy();
                // A null code becomes an empty string, which then fails the lookup or the SANS
                // support check.
                prepared.ShapeCode = (prepared.ShapeCode ?? "").Trim();
                if (british)
                {
                    BritishShapeRule rule = BritishShapes.Get(prepared.ShapeCode);
                    // Shapes that cannot be generated point the user to the existing-detail
                    // button.
                    if (!rule.CanGenerate)
                        throw new ArgumentException("Shape " + prepared.ShapeCode +
                            " needs an existing dimensioned drawing. Click Use existing detail.");
                    prepared.Standard = "BS 8666:2020";
                    // Codes 00 and 01 map to "Straight". Any other code is prefixed, so "21"
                    // becomes "BS21".
                    prepared.Shape = prepared.ShapeCode == "00" || prepared.ShapeCode == "01"
                        ? "Straight" : "BS" + prepared.ShapeCode;
                    // Take drops dimension values beyond the code's count. A shorter list stays
                    // short, and the picked-dimension check below catches it when it matters.
                    prepared.Dimensions = prepared.Dimensions
                        .Take(BritishShapes.DimensionCount(prepared.ShapeCode)).ToList();
                    prepared.BendRadius = Model.Radius;
                    prepared.Detailing.FreeDimension = rule.FreeDimension;
                }
                else
                {
                    if (!StandardService.SupportedCodes.Contains(prepared.ShapeCode))
                        throw new ArgumentException("Unsupported SANS shape code.");
                    prepared.Standard = "SANS 282:2011";
                    prepared.Shape = StandardService.ShapeForCode(prepared.ShapeCode);
                    prepared.Dimensions = prepared.Dimensions
                        .Take(StandardService.DimensionCount(prepared.ShapeCode)).ToList();
                }
                // TOP and LINKS have their own layers, and every other location, including NEAR,
                // FAR or null, goes to the bottom layer.
                prepared.Layer = prepared.Location == "TOP" ? "SB-REBAR-TOP"
                    : prepared.Location == "LINKS" ? "SB-LINKS" : "SB-REBAR-BOTTOM";
                // Geometry is reset to the world origin and the XY plane with a +Z normal.
                prepared.Origin = new V3(0, 0, 0);
                prepared.AxisX = new V3(1, 0, 0); prepared.AxisY = new V3(0, 1, 0); prepared.PlaneNormal = new V3(0, 0, 1);
                // For example, a shape with two dimensions and picked dimension C (index 2) fails
                // here.
                if (Placement.MainDimension >= prepared.Dimensions.Count)
                    throw new ArgumentException("Choose an enabled picked dimension.");
                // Configure runs before Validate so validation sees the configured bar.
                new StandardService().Configure(prepared); prepared.Validate();
                LengthEvaluation length = new StandardService().Evaluate(prepared, new Settings());
                // Whichever of geometry and cutting length is larger must not exceed 13,000 mm.
                // The 0.000001 margin lets a bar of exactly 13,000 mm pass despite floating-point
                // rounding.
                if (Math.Max(length.GeometryLength, length.CuttingLength) > 13000.000001)
                    throw new ArgumentException("Bar exceeds the 13,000 mm maximum length.");
                bar = prepared; return true;
            }
            catch (Exception error) { Model.Status = error.Message; return false; }
        }

        /// <summary>
        /// Focus is cleared first so the focused editor finishes its edit before values are read.
        /// The dialog closes only when TryPrepare succeeds.
        /// </summary>
        void Accept()
        {
            System.Windows.Input.Keyboard.ClearFocus();
            if (TryPrepare(out Bar bar)) { Result = bar; DialogResult = true; }
        }

        /// <summary>
        /// Modes use area per metre = π·d²/4·1000/s. For example, d 12 and s 150 give
        /// 113.097·1000/150 ≈ 753.982 mm²/m. Spacing inverts this, so d 12 and A 754 give about
        /// 149.997 mm. Diameter is √(4·A·s/(1000·π)), so A 754 and s 150 give √(452400/3141.59) ≈
        /// 12.0 mm.
        /// </summary>
        GroupBox Calculator()
        {
            var panel = new StackPanel { Margin = new Thickness(8) };
            var mode = new ComboBox
            {
                ItemsSource = new[] { "Area of reinforcement", "Spacing", "Diameter" },
                SelectedIndex = 0,
                Margin = new Thickness(0, 0, 0, 10)
            };
            panel.Children.Add(mode);
            Func<string, string, TextBox> input = (label, value) =>
            {
                panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 3) });
                var box = new TextBox { Text = value, Padding = new Thickness(5) };
                panel.Children.Add(box);
                return box;
            };
            var diameter = input("Diameter mm", "12");
            var spacing = input("Spacing mm", "150");
            var area = input("Area mm²/m", "754");
            var output = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 8)
            };
            panel.Children.Add(output);
            // Shared by the Calculate and Use handlers. calculatedMode stays at -1 while the last
            // calculation failed, so Use knows not to apply anything.
            double result = 0;
            int calculatedMode = -1;
            Action calculateOnly = () =>
            {
                try
                {
                    Func<TextBox, double> read = box =>
                    {
                        // Calculator inputs parse in the current culture, unlike the placement
                        // boxes, which use invariant culture.
                        double value = double.Parse(box.Text, CultureInfo.CurrentCulture);
                        if (!Core.Bar.Finite(value) || value <= 0)
                            throw new ArgumentException("Use positive calculator values.");
                        return value;
                    };
                    int requestedMode = mode.SelectedIndex;
                    if (requestedMode == 0)
                        result = Math.PI * Math.Pow(read(diameter), 2) / 4 * 1000 / read(spacing);
                    else if (requestedMode == 1)
                        result = Math.PI * Math.Pow(read(diameter), 2) / 4 * 1000 / read(area);
                    else
                        result = Math.Sqrt(4 * read(area) * read(spacing) / (1000 * Math.PI));
                    // Set only after a successful calculation, so the mode and result always
                    // belong together.
                    calculatedMode = requestedMode;
                    string unit = requestedMode == 0 ? " mm²/m" : " mm";
                    output.Text = result.ToString("0.###", CultureInfo.CurrentCulture) + unit;
                }
                catch (Exception error) { calculatedMode = -1; output.Text = error.Message; }
            };
            var buttons = new WrapPanel();
            var calculate = new Button
            {
                Content = "Calculate",
                Padding = new Thickness(9, 6, 9, 6),
                Margin = new Thickness(0, 0, 5, 0)
            };
            calculate.Click += (s, e) => calculateOnly();
            buttons.Children.Add(calculate);
            var use = new Button { Content = "Use", Padding = new Thickness(12, 6, 12, 6) };
            // Use recalculates first. It then writes spacing for mode 1, a rounded-up nominal
            // diameter for mode 2, or copies the diameter and spacing inputs for the area mode.
            use.Click += (s, e) =>
            {
                calculateOnly();
                if (calculatedMode < 0) return;
                try
                {
                    if (calculatedMode == 1) Model.Spacing = result;
                    else if (calculatedMode == 2)
                    {
                        double[] sizes = { 6, 8, 10, 12, 16, 20, 25, 32, 40 };
                        // Takes the smallest nominal size not below the result, so 13.2 gives 16.
                        // A result above 40 finds none, and FirstOrDefault returns 0.
                        double nominal = sizes.FirstOrDefault(size => size >= result);
                        if (nominal == 0)
                            throw new ArgumentException(
                                "Calculated diameter exceeds available nominal sizes.");
                        Model.Diameter = nominal;
                        Model.Status = "Using nominal diameter " + nominal +
                            " mm (rounded up from " + result.ToString("0.###") + " mm).";
                    }
                    else
                    {
                        // In area mode the inputs themselves are applied, since the area was
                        // derived from them.
                        Model.Diameter = double.Parse(diameter.Text, CultureInfo.CurrentCulture);
                        Model.Spacing = double.Parse(spacing.Text, CultureInfo.CurrentCulture);
                    }
                    Model.Selected = Model.Selected;
                }
                catch (Exception error) { Model.Status = error.Message; }
            };
            buttons.Children.Add(use);
            panel.Children.Add(buttons);
            panel.Children.Add(new TextBlock
            {
                Text = "Area is steel area per metre of distribution width.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.DimGray,
                Margin = new Thickness(0, 14, 0, 0)
            });
            return new GroupBox { Header = "Reinforcement calculator", Content = panel, VerticalAlignment = VerticalAlignment.Top };
        }
    }
}
