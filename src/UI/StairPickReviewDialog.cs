/*
 * A modal window for confirming a picked stair flight. From it the user accepts the flight,
 * returns to the plan or section pick, or cancels. Three slab-thickness fields are seeded from the
 * flight. Each edit runs Refresh, which writes the values into the flight through TryPrepare,
 * validates a one-flight layout and redraws the preview and status line. The flight object is
 * changed in place while the window is open, whichever button closes it. The caller reads Decision
 * after a true dialog result; Cancel sets no Decision and closes with false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ObtaVio.Core;
using ObtaVio.Geometry;

namespace ObtaVio.UI
{
    public sealed class StairPickReviewDialog : Window
    {
        /// <summary>
        /// Receives the waist point and both landing thicknesses each time TryPrepare succeeds in
        /// parsing them.
        /// </summary>
        readonly ExistingStairFlight flight;
        /// <summary>
        /// Used only for validation and the preview, never changed here.
        /// </summary>
        readonly DogLegStairParameters parameters;
        /// <summary>
        /// Optional; only its Beams are used, so the preview and checks can see the supporting
        /// beams.
        /// </summary>
        readonly ExistingStairLayout context;
        /// <summary>
        /// Read by position in TryPrepare: 0 is the waist, 1 the lower landing and 2 the upper
        /// landing, so the list order must stay as built.
        /// </summary>
        readonly List<ParameterField> fields;
        readonly StairPreview preview;
        readonly TextBlock status;
        readonly Button use;
        /// <summary>
        /// Set only by the Use, plan-again and section-again buttons.
        /// </summary>
        public StairPickDecision Decision { get; private set; }

        public StairPickReviewDialog(ExistingStairFlight flight,
            DogLegStairParameters parameters,
            ExistingStairLayout context = null)
        {
            this.flight = flight; this.parameters = parameters;
            this.context = context;
            Title = "OBTAVIO — Check this flight";
            Icon = Branding.Logo;
            // The width is the smaller of 1100 and 94% of the work area, for example 962.56 on a
            // 1024-wide work area; MinWidth and MinHeight then set floors of 850 and 600.
            Width = Math.Min(1100,
                SystemParameters.WorkArea.Width * 0.94);
            Height = Math.Min(780,
                SystemParameters.WorkArea.Height * 0.92);MinWidth = 850; MinHeight = 600;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.WhiteSmoke;

            DockPanel layout = new DockPanel { Margin = new Thickness(16) };
            Content = layout;
            StackPanel header = new StackPanel();
            header.Children.Add(Branding.WithLogo(new TextBlock
            {
                Text = "Does this match your flight?", FontSize = 25
            }, 44));
            header.Children.Add(new TextBlock
            {
                Text = "Check the highlighted plan, the side view and the two slab thicknesses. You can choose either view again.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 10)
            });
            DockPanel.SetDock(header, Dock.Top); layout.Children.Add(header);

            DockPanel foot = new DockPanel();
            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // IsDefault lets Enter press it. The window closes only if TryPrepare passes;
            // otherwise its error stays in the status line and the dialog stays open.
            use = Button("Use this flight", "Use"); use.IsDefault = true;
            use.Click += delegate
            {
                if (TryPrepare())
                {
                    Decision = StairPickDecision.Use;
                    DialogResult = true;
                }
            };
            // Both re-pick buttons close at once without validating and leave the new pick to the
            // caller.
            Button again = Button("Pick plan again", "PlanAgain");
            again.Click += delegate
            {
                Decision = StairPickDecision.PlanAgain; DialogResult = true;
            };
            Button again2 = Button("Pick section again", "SectionAgain");
            again2.Click += delegate
            {
                Decision = StairPickDecision.SectionAgain; DialogResult = true;
            };
            Button cancel = Button("Cancel flight", "Cancel");
            // IsCancel makes Esc close the window with a false result.
            cancel.IsCancel = true;
            buttons.Children.Add(again);
            buttons.Children.Add(again2);
            buttons.Children.Add(use);
            buttons.Children.Add(cancel);
            // Inside foot the buttons dock to the bottom and the status text fills the space above
            // them. Foot is docked before main is added, so main, as the last child, fills what is
            // left.
            DockPanel.SetDock(buttons, Dock.Bottom); foot.Children.Add(buttons);
            status = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4, 8, 4, 10)
            };
            foot.Children.Add(status);
            DockPanel.SetDock(foot, Dock.Bottom); layout.Children.Add(foot);

            Grid main = new Grid();
            main.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(280) });
            main.ColumnDefinitions.Add(new ColumnDefinition());
            layout.Children.Add(main);
            StackPanel inputs = new StackPanel
            {
                Margin = new Thickness(0, 0, 15, 0)
            };
            // Each field is a required decimal that does not allow zero, seeded from the flight's
            // current waist and landing thicknesses.
            fields = new List<ParameterField>
            {
                WizardFields.Number("Waist", "Sloping stair slab thickness mm",
                    ExistingStair.Waist(flight), false, false),
                WizardFields.Number("Landing", "Lower flat landing thickness mm",
                    ExistingStairSection.Thickness(flight, false), false, false),
                WizardFields.Number("UpperLanding", "Upper flat landing thickness mm",
                    ExistingStairSection.Thickness(flight, true),
                    false, false)};
            foreach (ParameterField item in fields)
            {
                WizardFields.Add(inputs, item, "ObtaVio.StairPick.");
                // Every change to a field reruns the whole check and preview.
                item.PropertyChanged += delegate { Refresh(); };
            }
            inputs.Children.Add(new TextBlock
            {
                Text = "Use the concrete slab thicknesses shown on the drawing. The sloping slab thickness is measured square to its slope.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4, 14, 4, 12)
            });
            // The guide is fixed at the SectionLine step, which highlights the sloping slab that
            // the waist thickness belongs to.
            StairPickDiagram guide = new StairPickDiagram
            {
                Step = StairPickStep.SectionLine, Height = 190
            };
            inputs.Children.Add(guide);
            main.Children.Add(inputs);
            preview = new StairPreview
            {
                HorizontalPadding = 500,
                IncludeTextExtents = true,
                ShowAllNotes = true
            };
            Grid.SetColumn(preview, 1); main.Children.Add(preview);
            // Fills the preview and status before the window is first shown.
            Refresh();
        }

        /// <summary>
        /// Automation ids share the "ObtaVio.StairPick." prefix used for the input fields.
        /// </summary>
        static Button Button(string text, string key)
        {
            Button button = new Button
            {
                Content = text,
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(4)
            };
            AutomationProperties.SetAutomationId(button,
                "ObtaVio.StairPick." + key);
            return button;
        }

        /// <summary>
        /// Any exception from parsing, from WaistPoint or from Validate becomes the status text and
        /// a false result. Earlier assignments stay in place, so a bad upper-landing entry still
        /// leaves the new waist point and lower thickness on the flight. Soffit must hold at least
        /// three points.
        /// </summary>
        public bool TryPrepare()
        {
            try
            {
                // Invariant culture, so a decimal point is expected whatever the user's locale.
                double waist = double.Parse(fields[0].Normalize(),
                    CultureInfo.InvariantCulture);
                flight.WaistPoint = StairPickGeometry.WaistPoint(
                    flight.Soffit[1], flight.Soffit[2], waist);
                flight.LowerLandingThickness = double.Parse(
                    fields[1].Normalize(), CultureInfo.InvariantCulture);
                flight.UpperLandingThickness = double.Parse(
                    fields[2].Normalize(), CultureInfo.InvariantCulture);
                // Checks the flight together with any beams taken from the context.
                ExistingStair.Validate(ReviewLayout(), parameters);
                return true;
            }
            catch (Exception exception)
            {
                status.Text = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// A fresh layout on every call, holding just this flight plus the context's beams or an
        /// empty beam list.
        /// </summary>
        ExistingStairLayout ReviewLayout()
        {
            return new ExistingStairLayout
            {
                Flights = new List<ExistingStairFlight> { flight },
                Beams = context?.Beams ?? new List<StairSupportBeam>()
            };
        }

        /// <summary>
        /// When TryPrepare fails, the preview is cleared, its error shows in red and Use is
        /// disabled. When it passes, the full preview is tried; an ArgumentException falls back to
        /// a mapping-only preview, and Use stays enabled. Other exceptions are not caught here. The
        /// null guard skips calls made while the constructor has not yet created the preview.
        /// </summary>
        void Refresh()
        {
            if (preview == null) return;
            if (TryPrepare())
            {
                try
                {
                    preview.Scene = ExistingStair.Preview(ReviewLayout(),
                        parameters, null, "All");
                }
                catch (ArgumentException exception)
                {
                    // Here the flight itself is acceptable but its full preview failed, so Use
                    // stays enabled and connections are left to the stair window.
                    preview.Scene = ExistingStair.MappingPreview(
                        ReviewLayout(), "All");
                    status.Text = "Flight mapped. " + exception.Message +
                        " Use this flight, then set Connections " +
                        "in the stair window.";
                    status.Foreground = Brushes.DarkOrange;
                    use.IsEnabled = true;
                    preview.InvalidateVisual();
                    return;
                }
                // Formatted with "0.#" in the current culture, so a length of 1187.46 shows as
                // "1187.5" and 3200 shows as "3200".
                ExistingStair.Area area = ExistingStair.Measure(flight.Plan);
                status.Text = "Flight length in plan: " + area.Length.ToString("0.#") +
                    " mm. Stair width: " + area.Width.ToString("0.#") +
                    " mm. Check the direction before using this flight.";
                status.Foreground = Brushes.DarkSlateGray;
                use.IsEnabled = true;
            }
            else
            { preview.Scene = null; status.Foreground = Brushes.Firebrick; use.IsEnabled = false; }
            // Repaints the preview on both the success and the failure paths; the mapping path
            // repaints before its early return.
            preview.InvalidateVisual();
        }
    }
}
