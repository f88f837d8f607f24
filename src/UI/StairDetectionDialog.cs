/*
 * A WPF window lets the user check a detected stair layout: pick a flight, match it to a plan
 * strip, edit three slab thicknesses and see the result in a preview. Selecting a flight fills the
 * controls while refreshes are held off, and then each later edit calls Refresh. Refresh runs
 * TryPrepare, which writes the field values back into the flight and validates the layout, and
 * then rebuilds the preview scene. The Use button runs TryPrepare once more and returns the
 * detection's layout as Result. StairInputs maps DogLegStairParameters properties to labelled form
 * fields by reflection, parses the fields back into a new parameters object, and checks bend radii
 * against a scheduling-standard minimum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.Standards;

namespace ObtaVio.UI
{
    /// <summary>
    /// Drawing-highlight editor. The selected flight strip and support beams are shown on
    /// the real PLAN preview before a component can be produced.
    /// </summary>
    public sealed class StairDetectionDialog : Window
    {
        /// <summary>
        /// Passed to validation and preview; this class only reads it.
        /// </summary>
        private readonly DogLegStairParameters parameters;
        private readonly ListBox flights;
        private readonly ComboBox strip;
        private readonly TextBox waist, lower, upper;
        private readonly StairPreview preview;
        private readonly TextBlock status;
        private readonly Button use;
        /// <summary>
        /// True while LoadFlight fills the controls, so the SelectionChanged and TextChanged
        /// handlers don't call Refresh on half-loaded values.
        /// </summary>
        private bool loading;

        /// <summary>
        /// Set only when Use succeeds; it is the same layout object Detection holds, with the
        /// dialog's edits already written into its flights.
        /// </summary>
        public ExistingStairLayout Result { get; private set; }
        public StairDrawingDetection Detection { get; }
        public string StatusMessage => status.Text;

        public StairDetectionDialog(StairDrawingDetection detection, DogLegStairParameters p)
        {
            Detection = detection;
            parameters = p;
            Title = "OBTAVIO - Check detected stairs"; Icon = Branding.Logo;
            // The smaller of 1400 and 95% of the work area; a work area 1280 wide gives 1216.
            Width = Math.Min(1400, SystemParameters.WorkArea.Width * 0.95);
            Height = Math.Min(930, SystemParameters.WorkArea.Height * 0.94);
            MinWidth = 950; MinHeight = 620; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.WhiteSmoke;
            var root = new DockPanel { Margin = new Thickness(16) };
            Content = root;
            var header = new StackPanel();
            header.Children.Add(Branding.WithLogo(new TextBlock { Text = "Check the stairs found in your drawing", FontSize = 24 }, 44));
            header.Children.Add(new TextBlock { Text = "Choose each flight and check its yellow highlighted plan strip. Slab sizes and support beams are measured from the selected outlines. Correct any match before using it.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) });
            DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);

            var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            use = new Button { Content = "Use this layout", Padding = new Thickness(15, 8, 15, 8), Margin = new Thickness(4), IsDefault = true };
            // TryPrepare writes the fields into the selected flight and validates; only on success
            // are Result and DialogResult set, which closes the window.
            System.Windows.Automation.AutomationProperties.SetAutomationId(use, "ObtaVio.StairDetect.Use"); use.Click += (_, _) => { if (TryPrepare()) { Result = detection.Layout; DialogResult = true; } };
            var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(15, 8, 15, 8), Margin = new Thickness(4) };
            // Cancel is added first with Dock.Right so it sits rightmost and Use sits to its left;
            // status is added last, so it fills the remaining width.
            DockPanel.SetDock(cancel, Dock.Right); footer.Children.Add(cancel);
            DockPanel.SetDock(use, Dock.Right); footer.Children.Add(use);
            status = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            footer.Children.Add(status);
            DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);

            // The left column holds the controls at a fixed 330 wide; the second column takes the
            // rest for the preview.
            var body = new Grid(); body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) }); body.ColumnDefinitions.Add(new ColumnDefinition());
            root.Children.Add(body);
            var side = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            flights = new ListBox { ItemsSource = detection.Layout.Flights, DisplayMemberPath = nameof(ExistingStairFlight.Name), Height = 155 };
            System.Windows.Automation.AutomationProperties.SetAutomationId(flights, "ObtaVio.StairDetect.Flights");
            side.Children.Add(flights);
            side.Children.Add(new TextBlock { Text = "Matching flight in PLAN", Margin = new Thickness(0, 12, 0, 4) });
            strip = new ComboBox { ItemsSource = detection.PlanStrips, DisplayMemberPath = nameof(StairPlanStrip.Label), MinHeight = 32 };
            System.Windows.Automation.AutomationProperties.SetAutomationId(strip, "ObtaVio.StairDetect.PlanStrip");
            side.Children.Add(strip);
            waist = Field(side, "Sloping slab thickness mm", "Waist");
            lower = Field(side, "Lower flat slab thickness mm", "Lower");
            upper = Field(side, "Upper flat slab thickness mm", "Upper");
            // Detection notes are separated by blank lines, and a fixed closing remark is
            // appended.
            var notes = new TextBlock { Text = string.Join("\n\n", detection.Notes) + "\n\nThe next window lets you edit Connections and Beam settings. Bent ends are checked for geometric fit; reinforcement design and development length are not inferred.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
            side.Children.Add(notes);
            body.Children.Add(new ScrollViewer { Content = side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            preview = new StairPreview { DrawingTextHeight = detection.Layout.AnnotationHeight, ShowCallouts = false, HorizontalPadding = 400, IncludeTextExtents = true };
            Grid.SetColumn(preview, 1);
            body.Children.Add(preview);

            // Handlers are wired only after every control and the preview exist.
            flights.SelectionChanged += (_, _) => LoadFlight();
            strip.SelectionChanged += (_, _) => Refresh();
            foreach (var box in new[] { waist, lower, upper }) box.TextChanged += (_, _) => Refresh();
            // Selecting index 0 fires SelectionChanged and so LoadFlight; with no flights, Refresh
            // is called directly so the status and preview are still set.
            if (detection.Layout.Flights.Count > 0) flights.SelectedIndex = 0; else Refresh();
        }

        /// <summary>
        /// Adds a label and a text box to the panel; the key becomes the suffix of the box's
        /// automation id.
        /// </summary>
        private static TextBox Field(Panel panel, string label, string key)
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 10, 0, 4) });
            var box = new TextBox { MinHeight = 30 };
            System.Windows.Automation.AutomationProperties.SetAutomationId(box, "ObtaVio.StairDetect." + key);
            panel.Children.Add(box);
            return box;
        }

        private void LoadFlight()
        {
            if (flights.SelectedItem is not ExistingStairFlight flight) return;
            loading = true;
            try
            {
                var area = ExistingStair.Measure(flight.Plan);
                // Picks the first strip whose Bottom is within 2 of the measured area's Start.Y
                // and whose height (Top - Bottom) is within 2 of the area's Width. Area start Y
                // 1200 and width 1000 matches a strip from 1201 to 2200. With no match the
                // selection becomes null, and TryPrepare then reports that a strip must be chosen.
                strip.SelectedItem = Detection.PlanStrips.FirstOrDefault(s => Math.Abs(s.Bottom - area.Start.Y) < 2 && Math.Abs((s.Top - s.Bottom) - area.Width) < 2);
                // Formatted with at most three decimals and the invariant culture (175 gives
                // "175", 150.25 gives "150.25"), matching the invariant parse in TryPrepare.
                waist.Text = ExistingStair.Waist(flight).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                lower.Text = ExistingStairSection.Thickness(flight, false).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                upper.Text = ExistingStairSection.Thickness(flight, true).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            }
            finally { loading = false; }
            // A single Refresh after all four controls are set, instead of one per change; the
            // finally block has already cleared the flag.
            Refresh();
        }

        /// <summary>
        /// Returns false and shows the message in Firebrick on any exception, including a
        /// FormatException from double.Parse on non-numeric text. With no flight selected, it only
        /// validates the layout.
        /// </summary>
        public bool TryPrepare()
        {
            try
            {
                if (flights.SelectedItem is ExistingStairFlight flight)
                {
                    if (strip.SelectedItem is not StairPlanStrip selectedStrip)
                        throw new ArgumentException("Choose a plan strip for this flight.");
                    // The strip is applied first; the waist point is then computed from soffit
                    // points 1 and 2 and the parsed waist thickness.
                    Detection.ApplyStrip(flight, selectedStrip);
                    flight.WaistPoint = StairPickGeometry.WaistPoint(flight.Soffit[1], flight.Soffit[2], double.Parse(waist.Text, System.Globalization.CultureInfo.InvariantCulture));
                    // These values are written into the flight before Validate runs, so they stay
                    // on the flight even when validation then fails.
                    flight.LowerLandingThickness = double.Parse(lower.Text, System.Globalization.CultureInfo.InvariantCulture);
                    flight.UpperLandingThickness = double.Parse(upper.Text, System.Globalization.CultureInfo.InvariantCulture);
                }
                // Checks the whole layout against the parameters and throws on failure.
                ExistingStair.Validate(Detection.Layout, parameters);
                return true;
            }
            catch (Exception exception) { status.Text = exception.Message; status.Foreground = Brushes.Firebrick; return false; }
        }

        private void Refresh()
        {
            // Skipped while LoadFlight is filling the controls or before the preview exists.
            if (loading || preview == null) return;
            // TryPrepare has already shown the error; Use stays disabled and the preview is blank
            // until a later edit succeeds.
            if (!TryPrepare()) { use.IsEnabled = false; preview.Scene = null; preview.InvalidateVisual(); return; }
            try
            {
                // If building the full scene or checking it against the scheduling standard
                // throws, the catch shows the simpler mapping preview in orange, and Use stays
                // enabled.
                preview.Scene = ExistingStair.Preview(Detection.Layout, parameters);
                ExistingStairInputs.ValidateScene(preview.Scene, parameters.SchedulingStandard);
                // Two corrections with 2 flights, 3 landings and 4 beams give "2 automatic layout
                // adjustments. 2 flights / 3 landings / 4 support beams. Check each match, then
                // use this layout."
                status.Text = (Detection.AutomaticCorrections.Count == 0 ? "" : $"{Detection.AutomaticCorrections.Count} automatic layout adjustments. ") + $"{Detection.Layout.Flights.Count} flights / {Detection.Layout.Landings.Count} landings / {Detection.Layout.Beams.Count} support beams. Check each match, then use this layout.";
                status.Foreground = Brushes.DarkSlateGray;
            }
            catch (Exception exception)
            {
                preview.Scene = ExistingStair.MappingPreview(Detection.Layout);
                status.Text = "Layout mapped. " + exception.Message + " You can adjust Connections and Beam settings in the next window.";
                status.Foreground = Brushes.DarkOrange;
            }
            // Marks the selected flight's Id in the scene, or passes null when no flight is
            // selected; this runs after either branch.
            ExistingStair.Highlight(preview.Scene, Detection.Layout, (flights.SelectedItem as ExistingStairFlight)?.Id);
            use.IsEnabled = true;
            preview.InvalidateVisual();
        }
    }

    /// <summary>General stair parameter model for the standard-design dialog.</summary>
    public static class StairInputs
    {
        /// <summary>
        /// Each row is section, property name and label; the row order sets the form order, and
        /// every property name must be a public property of DogLegStairParameters.
        /// </summary>
        private static readonly string[][] Map =
        {
            new[]{"Geometry","SchedulingStandard","Drawing scheduling standard"}, new[]{"Geometry","Member","Member name"}, new[]{"Geometry","TotalRise","Top landing level mm"}, new[]{"Geometry","HalfLandingLevel","Half landing level mm"}, new[]{"Geometry","LowerRisers","Lower flight number of risers"}, new[]{"Geometry","UpperRisers","Upper flight number of risers"}, new[]{"Geometry","Going","Tread going mm"}, new[]{"Geometry","FlightWidth","Clear flight width mm"}, new[]{"Geometry","WellGap","Well gap between flights mm"}, new[]{"Geometry","BottomLanding","Bottom landing length mm"}, new[]{"Geometry","HalfLanding","Half landing length mm"}, new[]{"Geometry","TopLanding","Top landing length mm"}, new[]{"Geometry","Waist","Waist thickness normal to flight mm"}, new[]{"Geometry","LandingThickness","Landing slab thickness mm"}, new[]{"Geometry","Cover","Nominal cover mm"}, new[]{"Geometry","ViewGap","Space between views mm"},
            new[]{"Flights","MainDiameter","Flight bottom bar diameter mm"}, new[]{"Flights","MainSpacing","Flight bottom maximum spacing across width mm"}, new[]{"Flights","TopDiameter","Flight top bar diameter mm"}, new[]{"Flights","TopSpacing","Flight top maximum spacing across width mm"}, new[]{"Flights","TopArrangement","Top reinforcement layout"}, new[]{"Flights","SupportExtension","Top support extension along flight mm"}, new[]{"Flights","LandingAnchorage","Main anchorage into each landing mm"}, new[]{"Flights","BendRadius","Flight centreline bend radius mm"}, new[]{"Flights","DistributionDiameter","Flight distribution bar diameter mm"}, new[]{"Flights","DistributionSpacing","Flight distribution maximum spacing on slope mm"},
            new[]{"Landings","LandingMainDiameter","Landing main X diameter mm"}, new[]{"Landings","LandingMainSpacing","Landing main X maximum spacing mm"}, new[]{"Landings","LandingSecondaryDiameter","Landing secondary Y diameter mm"}, new[]{"Landings","LandingSecondarySpacing","Landing secondary Y maximum spacing mm"},
            new[]{"Edges","EdgeBars","Include free-edge U-bars"}, new[]{"Edges","EdgeDiameter","Edge U-bar diameter mm"}, new[]{"Edges","EdgeSpacing","Edge U-bar maximum spacing mm"}, new[]{"Edges","EdgeLeg","Edge U-bar centreline leg mm"}, new[]{"Edges","EdgeBendRadius","Edge U-bar centreline radius mm"}
        };

        /// <summary>
        /// Kind comes from the property type: int gives Integer, double gives Number, anything else
        /// gives Text. Values are converted with the invariant culture, every field is required,
        /// and only WellGap and Cover allow zero. The label also serves as the key.
        /// </summary>
        public static List<ParameterField> Fields(DogLegStairParameters parameters) =>
            Map.Select(item =>
            {
                var p = typeof(DogLegStairParameters).GetProperty(item[1])!;
                string kind = p.PropertyType == typeof(int) ? "Integer" : p.PropertyType == typeof(double) ? "Number" : "Text";
                var result = new ParameterField { Key = item[2], Label = item[2], PropertyName = item[1], Section = item[0], Kind = kind, Value = Convert.ToString(p.GetValue(parameters), System.Globalization.CultureInfo.InvariantCulture)!, Required = true, AllowZero = item[1] == nameof(DogLegStairParameters.WellGap) || item[1] == nameof(DogLegStairParameters.Cover) };
                // SchedulingStandard is shown but not editable, while TopArrangement and EdgeBars
                // become fixed-choice fields.
                if (item[1] == nameof(DogLegStairParameters.SchedulingStandard)) result.Kind = "ReadOnly";
                if (item[1] == nameof(DogLegStairParameters.TopArrangement)) { result.Kind = "Choice"; result.Choices = new[] { "SupportZones", "Continuous" }; }
                if (item[1] == nameof(DogLegStairParameters.EdgeBars)) { result.Kind = "Choice"; result.Choices = new[] { "Yes", "No" }; }
                return result;
            }).ToList();

        /// <summary>
        /// Starts from a new DogLegStairParameters, so properties with no matching field keep their
        /// defaults.
        /// </summary>
        public static DogLegStairParameters Parse(IEnumerable<ParameterField> fields)
        {
            var p = new DogLegStairParameters();
            foreach (var field in fields)
            {
                var prop = typeof(DogLegStairParameters).GetProperty(field.PropertyName)!;
                string value = field.Normalize();
                // Converts each field's normalized text to the property type with the invariant
                // culture ("12" becomes int 12); text that can't be converted throws.
                prop.SetValue(p, Convert.ChangeType(value, prop.PropertyType, System.Globalization.CultureInfo.InvariantCulture));
            }
            return p;
        }

        public static void Validate(DogLegStairParameters p)
        {
            // The built geometry must pass the scene check before any radius is tested.
            WizardFields.ValidateScene(DogLegStair.Build(p));
            var service = new StandardService();
            // The minimum centreline radius is the standard's minimum inner radius plus half the
            // bar diameter. BS 8666:2020 uses BritishShapes; any other standard uses the "Y"
            // allowance. If the inner minimum for a 12 bar were 24, the limit would be 30.
            Func<double, double> minRadius = d => p.SchedulingStandard == "BS 8666:2020"
                ? BritishShapes.MinimumRadius(d) + d / 2
                : service.Allowances(d, "Y").InternalRadius + d / 2;
            // A flight bend must suit both the bottom and the top bar, so the larger limit
            // applies.
            double minFlight = Math.Max(minRadius(p.MainDiameter), minRadius(p.TopDiameter));
            if (p.BendRadius < minFlight) throw new ArgumentException($"Flight centreline radius must be at least {minFlight} mm for {p.SchedulingStandard}.");
            // Edge U-bar radii are checked only when EdgeBars is "Yes".
            if (p.EdgeBars == "Yes" && p.EdgeBendRadius < minRadius(p.EdgeDiameter))
                throw new ArgumentException("Edge U-bar radius is below the selected scheduling-standard minimum.");
        }
    }
}
