/*
 * Shows a drawing review report in a window: a grid of findings with a tick column, before and
 * after previews of the selected finding, and buttons to tick every fixable finding, locate one in
 * the drawing or apply the ticked ones. The caller reads the outcome once the window closes:
 * LocateFinding set with DialogResult false asks to show that finding in the drawing, while
 * ApprovedIds with DialogResult true lists the corrections to make. The window edits no drawing
 * data; it only toggles Selected on findings, and approval must pass the ConfirmCorrections
 * prompt.
 */
using System; using System.Collections.Generic; using System.Linq;
using System.Windows; using System.Windows.Controls; using System.Windows.Media; using ObtaVio.Geometry;

namespace ObtaVio.UI;
public sealed class DrawingReviewDialog : Window {
    private readonly TextBlock description;
    private readonly ReviewPane before, after;
    public DrawingReviewReport Report { get; }
    public DrawingReviewFinding? LocateFinding { get; private set; }
    public DataGrid Issues { get; }
    /// <summary>
    /// Stays empty unless TryApprove succeeds.
    /// </summary>
    public List<string> ApprovedIds { get; private set; } = [];
    /// <summary>
    /// Takes the number of ticked corrections and returns whether to go on; the constructor
    /// installs a message box that defaults to No, and the public setter lets callers swap it.
    /// </summary>
    public Func<int, bool> ConfirmCorrections { get; set; }
    public DrawingReviewDialog(DrawingReviewReport report, string? status = null) {
        Report = report; Title = "OBTAVIO - Drawing review";
        Width = 1250; Height = 830; MinWidth = 980; MinHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brushes.WhiteSmoke;

        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;
        var header = new StackPanel();
        header.Children.Add(Branding.WithLogo(new TextBlock { Text = "Drawing review", FontSize = 26 }, 44));
        header.Children.Add(new TextBlock { Text = report.Findings.Count == 0
            ? "No issues found by the available checks in the current drawing space."
            : report.Findings.Count + " issues found in the current drawing space; " +
              report.FixCount + " have proposed corrections.", Margin = new Thickness(0, 10, 0, 4), FontSize = 15 });
        header.Children.Add(new TextBlock {
            Text = "Select an issue to preview it. Tick the corrections you want, then choose Apply selected. Nothing changes until you confirm.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12)
        });
        if (status != null) header.Children.Add(new TextBlock { Text = status, Foreground = Brushes.DarkGreen, Margin = new Thickness(0, 0, 0, 8) });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        // The footer is docked before the body is added, because the DockPanel gives its last
        // child, the body, the remaining space.
        var footer = new StackPanel { };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        description = new TextBlock { Text = "Select an issue to see its proposed action.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10), MinHeight = 38 };
        footer.Children.Add(description);
        var commands = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        footer.Children.Add(commands);
        var all = Button("Select proposed fixes", "ObtaVio.Review.SelectFixes");
        // Ticks exactly the fixable findings and unticks the rest; Refresh redraws the rows so the
        // boxes match.
        all.Click += (_, _) => { foreach (var candidate in report.Findings) candidate.Selected = candidate.CanFix; Issues.Items.Refresh(); };
        commands.Children.Add(all);
        var find = Button("Find in drawing", "ObtaVio.Review.Locate");
        // Issues is assigned later in the constructor, which works because the handler reads it
        // only on click; setting DialogResult to false closes the window.
        find.Click += (_, _) => { if (Issues.SelectedItem is DrawingReviewFinding finding && finding.Handles.Count > 0) { LocateFinding = finding; DialogResult = false; } };
        commands.Children.Add(find);
        var approve = Button("Apply selected…", "ObtaVio.Review.Apply");
        approve.Click += (_, _) => TryApprove();
        commands.Children.Add(approve);
        var close = Button("Close", "ObtaVio.Review.Close"); close.IsCancel = true; commands.Children.Add(close);
        // One correction reads "correction", three read "corrections".
        ConfirmCorrections = count => MessageBox.Show(this,
            "Apply " + count + " selected correction" + (count == 1 ? "" : "s") + "?\n\nThe affected callouts and leaders will be updated. Use AutoCAD Undo to undo this batch.",
            "Correct drawing details", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;

        var body = new Grid();
        // The grid gets 1.1 of 2.1 star units, about 52% of the height, and the previews the rest.
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.1, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(body);
        Issues = new DataGrid { ItemsSource = report.Findings, AutoGenerateColumns = false,
            CanUserAddRows = false, CanUserDeleteRows = false, SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow, HeadersVisibility = DataGridHeadersVisibility.Column, RowHeaderWidth = 0 };
        System.Windows.Automation.AutomationProperties.SetAutomationId(Issues, "ObtaVio.Review.Issues");
        var checker = new FrameworkElementFactory(typeof(CheckBox));
        // A tick reaches Selected at once instead of when the cell loses focus.
        checker.SetBinding(CheckBox.IsCheckedProperty, new System.Windows.Data.Binding("Selected") { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
        checker.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding("CanFix"));
        checker.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        Issues.Columns.Add(new DataGridTemplateColumn { Header = "Correct", CellTemplate = new DataTemplate { VisualTree = checker }, Width = 65 });
        // Each pair is a header and its bound property; Message and Action share spare width with
        // a 300 minimum, Member gets at least 105, others at least 65.
        foreach (var pair in new[] { new[] { "Level", "Level" }, new[] { "Member", "Member" }, new[] { "Mark", "Mark" },
            new[] { "Issue", "Message" }, new[] { "Proposed action", "Action" } }) {
            var text = new Style(typeof(TextBlock)); text.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            text.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4)));
            Issues.Columns.Add(new DataGridTextColumn { Header = pair[0], Binding = new System.Windows.Data.Binding(pair[1]), IsReadOnly = true,
                ElementStyle = text, MinWidth = pair[1] is "Message" or "Action" ? 300 : pair[1] == "Member" ? 105 : 65,
                Width = pair[1] is "Message" or "Action" ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto });
        }
        body.Children.Add(Issues);
        var previewGrid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        previewGrid.ColumnDefinitions.Add(new ColumnDefinition()); previewGrid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetRow(previewGrid, 1); body.Children.Add(previewGrid);
        // The flag separates the current-detail pane from the proposed-correction pane.
        before = new ReviewPane(report, false); after = new ReviewPane(report, true);
        previewGrid.Children.Add(new GroupBox { Header = "Current detail", Content = before, Margin = new Thickness(0, 0, 6, 0) });
        var proposed = new GroupBox { Header = "Proposed correction", Content = after, Margin = new Thickness(6, 0, 0, 0) };
        Grid.SetColumn(proposed, 1); previewGrid.Children.Add(proposed);
        // With no selection both previews get null and the description falls back to a prompt.
        Issues.SelectionChanged += (_, _) => { var f = Issues.SelectedItem as DrawingReviewFinding; description.Text = f == null ? "Select an issue." : f.Message + " " + f.Action; before.Finding = f; after.Finding = f; };
        if (report.Limitations.Count > 0) {
            var details = new Expander { Header = report.Limitations.Count + " items could not be fully checked", Content = new TextBlock { Text = string.Join("\n", report.Limitations.Distinct()), TextWrapping = TextWrapping.Wrap, MaxHeight = 100 }, Margin = new Thickness(0,8,0,0) };
            // Placed above the description and buttons; repeated limitation texts are listed once.
            footer.Children.Insert(0, details);
        }
        // Done after the handler is attached, so the description and previews are filled on
        // opening.
        if (report.Findings.Count > 0) Issues.SelectedIndex = 0;
    }
    /// <summary>
    /// The automation id gives UI automation a stable name for each command.
    /// </summary>
    private static Button Button(string caption, string id) {
        var b = new Button { Content = caption, Padding = new Thickness(16, 9, 16, 9), Margin = new Thickness(5, 0, 0, 0), MinWidth = 90 };
        System.Windows.Automation.AutomationProperties.SetAutomationId(b, id);
        return b;
    }
    public bool TryApprove() {
        // Commits pending cell and row edits so a fresh tick reaches Selected before the list is
        // read.
        Issues.CommitEdit(DataGridEditingUnit.Cell, true); Issues.CommitEdit(DataGridEditingUnit.Row, true);
        // A ticked finding that cannot be fixed is ignored.
        var selected = Report.Findings.Where(f => f.Selected && f.CanFix).Select(f => f.Id).ToList();
        if (selected.Count == 0) { description.Text = "Tick at least one proposed correction first."; return false; }
        // A declined prompt leaves ApprovedIds and the window unchanged.
        if (!ConfirmCorrections(selected.Count)) return false;
        ApprovedIds = selected;
        // Setting DialogResult on a window that is not shown throws, so it is set only while
        // visible and TryApprove also works on a window never displayed.
        if (IsVisible) DialogResult = true;
        return true;
    }
}
