/*
 * Builds a WPF workspace in code, and binds each control by property name to the
 * WorkspaceViewModel set as DataContext. The constructor picks one of two layouts. When newShape
 * is true it shows a single compact Properties tab; otherwise it shows Bar, Schedule and Tools
 * tabs whose selected index is bound to WorkspaceTab. The helpers Text, Button and Field create
 * the repeated controls, and Button and Field also give them automation ids under an "ObtaVio."
 * prefix. The grids colour their rows with data triggers. Selecting or clicking again on a
 * schedule issue calls the view model's LocateIssue.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace ObtaVio.UI;

public class WorkspaceControl : UserControl
{
    /// <summary>
    /// Builds the Bar tab as two parts that swap on HasSelection: a hint message shown when nothing
    /// is selected, and the editor shown when a bar is selected. The vm argument is used only for
    /// ShapePreview; every other binding resolves through the DataContext inherited from the
    /// control.
    /// </summary>
    private static StackPanel BarPanel(WorkspaceViewModel vm)
    {
        var p = new StackPanel { Margin = new Thickness(10) };
        p.Children.Add(Branding.WithLogo(Text("Bar properties", 20), 44));
        var empty = Text("Select a OBTAVIO bar in the drawing to edit its properties. Open Schedule to review all bars.", 14);
        // The style collapses the hint only when HasSelection is exactly true, so a false or
        // unresolved value leaves the hint visible.
        var emptyStyle = new System.Windows.Style(typeof(TextBlock));
        var hidden = new DataTrigger { Binding = new Binding("HasSelection"), Value = true };
        hidden.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));
        emptyStyle.Triggers.Add(hidden);
        empty.Style = emptyStyle;
        p.Children.Add(empty);

        var editor = new StackPanel();
        System.Windows.Automation.AutomationProperties.SetAutomationId(editor, "ObtaVio.SelectedBarEditor");
        // BooleanToVisibilityConverter maps false to Collapsed, so the editor takes no space while
        // the hint shows.
        editor.SetBinding(VisibilityProperty, new Binding("HasSelection") { Converter = new BooleanToVisibilityConverter() });
        var selected = Text("", 15); selected.SetBinding(TextBlock.TextProperty, new Binding("SelectedBarSummary")); editor.Children.Add(selected);
        // Each pair is a label and a view-model property name, and the rows appear in array order.
        // For example, "Bar mark" binds to Mark.
        foreach (var f in new[] { new[] { "Member", "Member" }, new[] { "Bar mark", "Mark" }, new[] { "Steel grade", "Grade" }, new[] { "Diameter (mm)", "Diameter" }, new[] { "Quantity", "Quantity" }, new[] { "Spacing (mm)", "Spacing" }, new[] { "Position", "PositionCode" } }) Field(editor, f[0], f[1]);
        var shapeSummary = Text("", 12); shapeSummary.SetBinding(TextBlock.TextProperty, new Binding("SelectedShapeSummary")); editor.Children.Add(shapeSummary);

        var adv = new StackPanel { Margin = new Thickness(4) };
        adv.Children.Add(Text("Use the member wizard to change linked beam, column, footing or slab geometry. These fields are for individual bar adjustments.", 12));
        Field(adv, "Cover (mm)", "Cover"); Field(adv, "Location", "Location");
        adv.Children.Add(Text("Scheduling standard", 12));
        // The selected text is written back to Standard, so the view model receives one of these
        // three literal strings.
        var std = new ComboBox { ItemsSource = new[] { "Geometry only", "SANS 282:2011", "BS 8666:2020" }, Margin = new Thickness(5) }; std.SetBinding(Selector.SelectedItemProperty, new Binding("Standard") { Mode = BindingMode.TwoWay }); adv.Children.Add(std);
        // The third argument binds the radius box's IsEnabled to SpecifiedRadius, so the box is
        // read-only unless that value is true.
        Field(adv, "Shape code", "ShapeCode"); Field(adv, "Internal R (51)", "InternalRadius", "SpecifiedRadius");
        // Unlike the fixed list in the compact layout, the shape choices come from
        // AvailableShapes. The combo can be used only while GeometryOnly is true.
        var shape = new ComboBox { Margin = new Thickness(5) }; shape.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("AvailableShapes")); shape.SetBinding(Selector.SelectedItemProperty, new Binding("Shape") { Mode = BindingMode.TwoWay }); shape.SetBinding(IsEnabledProperty, new Binding("GeometryOnly")); adv.Children.Add(shape);
        // Creates six dimension rows; for example, "C (mm)" binds to property C.
        foreach (var d in new[] { "A", "B", "C", "D", "E", "F" }) Field(adv, d + " (mm)", d);
        Field(adv, "Bend radius", "Radius", "GeometryOnly");
        var rep = new ComboBox { ItemsSource = new[] { "Auto", "Full", "Representative", "Section" }, Margin = new Thickness(5) }; rep.SetBinding(Selector.SelectedItemProperty, new Binding("Representation") { Mode = BindingMode.TwoWay }); adv.Children.Add(Text("Drawing display", 12)); adv.Children.Add(rep);
        var inc = new CheckBox { Content = "Include in schedule", Margin = new Thickness(6) }; inc.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Included") { Mode = BindingMode.TwoWay }); adv.Children.Add(inc);
        editor.Children.Add(new Expander { Header = "Shape, dimensions and other settings", IsExpanded = false, Content = adv, Margin = new Thickness(5) });
        // The Apply button sits outside both expanders, so it stays visible when they are
        // collapsed.
        editor.Children.Add(Button("Apply changes", "ApplyCommand"));
        editor.Children.Add(new Expander { Header = "Shape preview", IsExpanded = false, Content = new ShapePreview(vm), Margin = new Thickness(5) });
        p.Children.Add(editor);
        return p;
    }

    /// <summary>
    /// Takes no view model; its command and text bindings resolve once the panel is placed in a tab
    /// under this control's DataContext.
    /// </summary>
    private static StackPanel ToolsPanel()
    {
        var p = new StackPanel { Margin = new Thickness(10) };
        var code = Text("", 12); code.SetBinding(TextBlock.TextProperty, new Binding("DrawingCodeSummary")); p.Children.Add(code);
        p.Children.Add(Button("Drawing code", "CodeSetupCommand"));
        p.Children.Add(Text("Bar shapes", 18));
        p.Children.Add(Text("Create or schedule a bar using a standard shape catalogue.", 12));
        var row = new WrapPanel();
        row.Children.Add(Button("Bar shapes", "ShapeCatalogueCommand"));
        row.Children.Add(Button("Bar setup", "BarSetupCommand"));
        p.Children.Add(row);
        p.Children.Add(Text("Drawing review", 18));
        p.Children.Add(Text("Find annotation clashes and detailing issues. Preview and approve corrections before changing the drawing.", 12));
        p.Children.Add(Button("Review drawing", "DrawingReviewCommand"));
        p.Children.Add(Text("Optional reinforcement checks", 18));
        p.Children.Add(Text("Compare a requirement with the reinforcement provided. These checks are separate from scheduling.", 12));
        p.Children.Add(Button("Check reinforcement", "ReinforcementCheckCommand"));
        var advanced = new StackPanel();
        advanced.Children.Add(Text("Shared settings for advanced code-based reinforcement checks.", 12));
        advanced.Children.Add(Button("Material and cover inputs", "DetailingDefaultsCommand"));
        p.Children.Add(new Expander { Header = "Advanced checking setup", IsExpanded = false, Content = advanced, Margin = new Thickness(5) });
        return p;
    }

    /// <summary>
    /// Shared text factory: a wrapping TextBlock with a margin of 6 and a default font size of 13.
    /// </summary>
    private static TextBlock Text(string text, double size = 13)
        => new() { Text = text, FontSize = size, Margin = new Thickness(6), TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// The automation id is "ObtaVio." plus the command name. Field boxes use the same prefix
    /// with a property name, so a command and a property with the same name would give duplicate
    /// ids.
    /// </summary>
    private static Button Button(string text, string command)
    {
        var b = new Button { Content = text, Margin = new Thickness(4), Padding = new Thickness(8, 5, 8, 5) };
        // The id has the form "ObtaVio.RefreshCommand", which UI automation can use to find the
        // button.
        System.Windows.Automation.AutomationProperties.SetAutomationId(b, "ObtaVio." + command);
        // Binds Command to the view-model property with the same name. If that property does not
        // resolve, Command stays null and clicking does nothing.
        b.SetBinding(ButtonBase.CommandProperty, new Binding(command));
        return b;
    }

    /// <summary>
    /// Adds a labelled text box row to the given panel. The caption is fixed at 110 units wide so
    /// the boxes line up, and the optional enabled name binds the box's IsEnabled.
    /// </summary>
    private static void Field(Panel panel, string label, string property, string? enabled = null)
    {
        var row = new DockPanel { Margin = new Thickness(4) };
        var caption = new TextBlock { Text = label, Width = 110, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(caption);
        var box = new TextBox { MinWidth = 130, Padding = new Thickness(4) };
        System.Windows.Automation.AutomationProperties.SetAutomationId(box, "ObtaVio." + property);
        System.Windows.Automation.AutomationProperties.SetName(box, label);
        // Name and LabeledBy let screen readers announce the caption with the box.
        System.Windows.Automation.AutomationProperties.SetLabeledBy(box, caption);
        // PropertyChanged pushes every keystroke to the source, so typing "12" sets the property
        // to "1" and then "12". ValidatesOnExceptions shows an error border when conversion or the
        // setter throws.
        box.SetBinding(TextBox.TextProperty, new Binding(property) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, ValidatesOnExceptions = true });
        if (enabled != null) box.SetBinding(IsEnabledProperty, new Binding(enabled));
        row.Children.Add(box);
        panel.Children.Add(row);
    }

    public WorkspaceControl(WorkspaceViewModel vm, bool newShape = false)
    {
        // DataContext is set first, so every binding created below resolves against vm.
        DataContext = vm;
        var tabs = new TabControl();
        // Only the tabbed layout binds WorkspaceTab. Tabs are added in the order Bar, Schedule,
        // Tools, so the index maps 0, 1 and 2 to them.
        if (!newShape) tabs.SetBinding(Selector.SelectedIndexProperty, new Binding("WorkspaceTab") { Mode = BindingMode.TwoWay });
        if (newShape)
        {
            var editor = new StackPanel { Margin = new Thickness(6) };
            editor.Children.Add(Branding.WithLogo(Text("OBTAVIO 2D", 21), 44));
            editor.Children.Add(Text("Smart reinforcement properties", 15));
            // The compact editor shows Cover and Location directly instead of inside an advanced
            // expander.
            foreach (var f in new[] { new[] { "Member", "Member" }, new[] { "Mark", "Mark" }, new[] { "Type / grade", "Grade" }, new[] { "Diameter mm", "Diameter" }, new[] { "Quantity", "Quantity" }, new[] { "Spacing mm", "Spacing" }, new[] { "Cover mm", "Cover" }, new[] { "Location", "Location" } })
                Field(editor, f[0], f[1]);
            var shape = new ComboBox { Margin = new Thickness(5) };
            // This layout uses a fixed list of five shape names, and the selected name is written
            // back to Shape.
            shape.ItemsSource = new[] { "Straight", "L", "U", "RectangularLink", "CircularLink" };
            shape.SetBinding(Selector.SelectedItemProperty, new Binding("Shape") { Mode = BindingMode.TwoWay });
            shape.SetBinding(IsEnabledProperty, new Binding("GeometryOnly"));
            editor.Children.Add(shape);
            // The centreline radius box is enabled only while GeometryOnly is true, matching the
            // shape combo above.
            Field(editor, "A mm", "A"); Field(editor, "B mm", "B"); Field(editor, "C mm", "C"); Field(editor, "Centreline r mm", "Radius", "GeometryOnly");
            Field(editor, "Position T1/B1...", "PositionCode");
            var inc = new CheckBox { Content = "Include in schedule", Margin = new Thickness(6) }; inc.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Included") { Mode = BindingMode.TwoWay }); editor.Children.Add(inc);
            var preview = new TextBlock { Margin = new Thickness(6), TextWrapping = TextWrapping.Wrap }; preview.SetBinding(TextBlock.TextProperty, new Binding("Preview")); editor.Children.Add(preview);
            editor.Children.Add(new ShapePreview(vm));
            // Uses Text's default size of 13 for this longer note.
            editor.Children.Add(Text("SANS codes 20/37/38/39/51/52/53/54/55/60/72 use external dimensions and 50 mm upward cutting increments. Select code 60 or 72 explicitly for its modelled end anchorages; geometric loops are not converted automatically."));
            tabs.Items.Add(new TabItem { Header = "Properties", Content = new ScrollViewer { Content = editor, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        }
        else
            tabs.Items.Add(new TabItem { Header = "Bar", Content = new ScrollViewer { Content = BarPanel(vm), VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });

        // DockPanel fills its last child with the remaining space. The toolbar, filter and checks
        // are docked top in the order they are added, and the schedule grid comes last.
        var grid = new DockPanel();
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal };
        toolbar.Children.Add(Button("Refresh", "RefreshCommand"));
        toolbar.Children.Add(Button("All CSV", "ExportCsvCommand"));
        toolbar.Children.Add(Button("All XLSX", "ExportXlsxCommand"));
        DockPanel.SetDock(toolbar, Dock.Top); grid.Children.Add(toolbar);

        var filter = new TextBox { Margin = new Thickness(5), ToolTip = "Filter member, mark or shape" };
        // The filter writes Filter on every keystroke rather than when the box loses focus.
        filter.SetBinding(TextBox.TextProperty, new Binding("Filter") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        DockPanel.SetDock(filter, Dock.Top); grid.Children.Add(filter);

        if (!newShape)
        {
            // Schedule checks appear only in the tabbed layout and start expanded.
            var checks = new Expander
            {
                Header = "Schedule checks — click an issue to find its bars",
                IsExpanded = true,
                Margin = new Thickness(4)
            };
            var panel = new StackPanel();
            var summary = Text("", 12);
            summary.SetBinding(TextBlock.TextProperty, new Binding("IssueSummary"));
            panel.Children.Add(summary);
            var issues = new DataGrid
            {
                IsReadOnly = true,
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                SelectionMode = DataGridSelectionMode.Single,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                MinHeight = 90,
                MaxHeight = 230,
                RowHeaderWidth = 0
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(issues, "ObtaVio.ScheduleIssues");
            // Each pair is a column header and the issue property it shows. Message gets a fixed
            // width of 320 and the other columns size automatically.
            foreach (var c in new[]
                     {
                         new[] { "Level", "Severity" }, new[] { "Member", "Member" },
                         new[] { "Marks", "Marks" }, new[] { "Bars", "BarCount" },
                         new[] { "Issue / action", "Message" }
                     })
                issues.Columns.Add(new DataGridTextColumn
                {
                    Header = c[0], Binding = new Binding(c[1]),
                    Width = c[1] == "Message" ? new DataGridLength(320) : DataGridLength.Auto
                });
            // Rows whose Severity equals "Error" are tinted MistyRose and rows equal to "Warning"
            // are tinted LemonChiffon; any other value keeps the default background.
            var issueStyle = new Style(typeof(DataGridRow));
            var error = new DataTrigger { Binding = new Binding("Severity"), Value = "Error" };
            error.Setters.Add(new Setter(BackgroundProperty, System.Windows.Media.Brushes.MistyRose));
            issueStyle.Triggers.Add(error);
            var warning = new DataTrigger { Binding = new Binding("Severity"), Value = "Warning" };
            warning.Setters.Add(new Setter(BackgroundProperty, System.Windows.Media.Brushes.LemonChiffon));
            issueStyle.Triggers.Add(warning);
            issues.RowStyle = issueStyle;
            issues.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Issues"));
            // This handler runs only when the selection changes, which covers the first click on a
            // row. The item is cast with "as", so anything that is not a ScheduleIssue reaches
            // LocateIssue as null.
            issues.SelectionChanged += (_, e) =>
            {
                if (e.AddedItems.Count > 0) vm.LocateIssue(e.AddedItems[0] as ObtaVio.Scheduling.ScheduleIssue);
            };
            // Clicking a row that is already selected does not raise SelectionChanged, so this
            // handler repeats the locate. The preview event fires before selection updates. A
            // click on a new row therefore finds IsSelected false here and is handled only by
            // SelectionChanged, so LocateIssue is not called twice.
            issues.PreviewMouseLeftButtonDown += (_, e) =>
            {
                // Walks up the visual tree from the clicked element, such as a cell's TextBlock,
                // to its DataGridRow. Clicks on headers or empty space reach null and are ignored.
                var source = e.OriginalSource as DependencyObject;
                while (source != null && source is not DataGridRow)
                    source = System.Windows.Media.VisualTreeHelper.GetParent(source);
                if (source is DataGridRow row && row.IsSelected)
                    vm.LocateIssue(row.Item as ObtaVio.Scheduling.ScheduleIssue);
            };
            panel.Children.Add(issues);
            checks.Content = panel;
            DockPanel.SetDock(checks, Dock.Top);
            grid.Children.Add(checks);
        }

        // A read-only grid with sortable columns; users cannot add rows.
        var data = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, CanUserSortColumns = true };
        // Each triple is a header, a property and a format, and an empty format means no
        // formatting. With "0.###", 1234.5 shows as "1234.5" and 12 shows as "12". With "0.00", a
        // mass of 3.14159 shows as "3.14".
        foreach (var c in new[] { new[] { "Member", "Member", "" }, new[] { "Mark", "Mark", "" }, new[] { "Shape", "ShapeDisplay", "" }, new[] { "Shape code", "ShapeCodeDisplay", "" }, new[] { "Diameter mm", "Diameter", "0.###" }, new[] { "Members", "MemberMultiplier", "0" }, new[] { "Bars / member", "QuantityPerMember", "0" }, new[] { "Total bars", "Quantity", "0" }, new[] { "Bending dims mm", "Dimensions", "" }, new[] { "Cut mm", "CuttingLength", "0.###" }, new[] { "Mass kg", "TotalMass", "0.00" }, new[] { "Status", "StatusText", "" }, new[] { "Next step", "NextAction", "" } })
            data.Columns.Add(new DataGridTextColumn { Header = c[0], Binding = new Binding(c[1]) { StringFormat = string.IsNullOrEmpty(c[2]) ? null : c[2] } });
        data.ToolTip = "Select a row for its dimensions and calculation details. Click a schedule check above to locate the bar.";
        // The detail template shows the row's Remarks, wrapped at 850 units wide, under the
        // selected row only.
        var detailText = new FrameworkElementFactory(typeof(TextBlock));
        detailText.SetBinding(TextBlock.TextProperty, new Binding("Remarks"));
        detailText.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        detailText.SetValue(MaxWidthProperty, 850d);
        detailText.SetValue(MarginProperty, new Thickness(8));
        data.RowDetailsTemplate = new DataTemplate { VisualTree = detailText };
        data.RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.VisibleWhenSelected;
        data.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        grid.Children.Add(data);
        // The Schedule and Tools tabs are added only in the tabbed layout, after Bar, which keeps
        // the WorkspaceTab index mapping.
        if (!newShape) tabs.Items.Add(new TabItem { Header = "Schedule", Content = grid });
        if (!newShape) tabs.Items.Add(new TabItem { Header = "Tools", Content = new ScrollViewer { Content = ToolsPanel(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });

        // A row is tinted MistyRose if any of Conflict, StandardInputInvalid or HasErrors is true.
        // The "Review needed" trigger is added last, and when several triggers set Background the
        // last matching one wins. A row with a conflict whose status is "Review needed" therefore
        // shows LemonChiffon.
        var style = new Style(typeof(DataGridRow));
        foreach (var property in new[] { "Conflict", "StandardInputInvalid", "HasErrors" })
        {
            var trigger = new DataTrigger { Binding = new Binding(property), Value = true };
            trigger.Setters.Add(new Setter(BackgroundProperty, System.Windows.Media.Brushes.MistyRose));
            style.Triggers.Add(trigger);
        }
        var review = new DataTrigger { Binding = new Binding("StatusText"), Value = "Review needed" };
        review.Setters.Add(new Setter(BackgroundProperty, System.Windows.Media.Brushes.LemonChiffon));
        style.Triggers.Add(review);
        data.RowStyle = style;

        // The status line is docked at the bottom before the tabs are added, so the tabs, as the
        // last child, fill the rest.
        var root = new DockPanel();
        var status = new TextBlock { Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap };
        status.SetBinding(TextBlock.TextProperty, new Binding("Status"));
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        root.Children.Add(tabs);
        Content = root;
    }
}
