/*
 * Supplies the wording and a floating help window for a step-by-step point-picking sequence, where
 * each StairPickStep maps to a heading and a prompt. StairPickInstructions turns a step into text,
 * splits steps into a plan group and a section group, and changes some prompts when a flat landing
 * is being picked instead of a flight. StairPickGuide builds a tool window holding that text above
 * a StairPickDiagram, and callers move it forward by calling SetStep once per pick. ClosedByUser
 * becomes true on any Closed event, so a caller can poll it to learn that the window is gone.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObtaVio.Geometry;

namespace ObtaVio.UI
{
    // One place for the words used in the wizard and at AutoCAD prompts.
    public static class StairPickInstructions
    {
        /// <summary>
        /// Only these three steps count as plan steps; every other step, including the final check
        /// step, gets the section heading.
        /// </summary>
        public static bool Plan(StairPickStep step) => step == StairPickStep.PlanStart ||
            step == StairPickStep.PlanEnd || step == StairPickStep.PlanWidth;
        public static string Title(StairPickStep step) => Plan(step) ? "PLAN — looking down" : "SECTION — side view";
        /// <summary>
        /// The landing flag changes only the PlanStart and PlanEnd wording; any step not listed
        /// here, such as the final review step, falls through to the default text.
        /// </summary>
        public static string Prompt(StairPickStep step, bool landing = false) => step switch
        {
            StairPickStep.PlanStart => landing ? "PLAN: Click the first corner of the flat landing." :
                "PLAN: Click a corner at the LOWER end of the stairs (where you start walking UP).",
            StairPickStep.PlanEnd => landing ? "PLAN: Click the next corner along the SAME edge." :
                "PLAN: Click the UPPER-end corner on the SAME side of the stairs.",
            StairPickStep.PlanWidth => "PLAN: Click the opposite side to show the width.",
            StairPickStep.SectionLine => "SECTION: Click the long sloping line UNDERNEATH the steps. The two ends will be found for you.",
            StairPickStep.SectionLowerEnd => "SECTION: Click the LOWER end of the sloping bottom line.",
            StairPickStep.SectionUpperEnd => "SECTION: Click the UPPER end of the SAME sloping bottom line.",
            StairPickStep.LowerLanding => "SECTION: Click the outside edge of the LOWER flat landing (orange dot in the picture).",
            StairPickStep.UpperLanding => "SECTION: Click the outside edge of the UPPER flat landing (orange dot in the picture).",
            StairPickStep.LandingSection => "SECTION: Click the bottom line of the flat landing, near the end matching plan point 1.",
            StairPickStep.LandingSide => "SECTION: Click inside the flat landing slab, above its bottom line.",
            _ => "Check the selected flight and the slab thicknesses, then use these points."
        };
    }

    // Window shown while the wizard has hidden itself and AutoCAD is waiting
    // for exactly one pick at a time.
    public sealed class StairPickGuide : Window
    {
        /// <summary>
        /// These three text blocks are created once and placed by the constructor; SetStep only
        /// rewrites their Text, so the layout stays the same from step to step.
        /// </summary>
        private readonly TextBlock title = new TextBlock { FontSize = 21, FontWeight = FontWeights.SemiBold, Foreground = Brushes.DodgerBlue };
        private readonly TextBlock prompt = new TextBlock { FontSize = 16, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        private readonly TextBlock note = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8), Foreground = Brushes.DarkSlateGray };
        private readonly StairPickDiagram diagram;
        /// <summary>
        /// Set by the Closed handler whatever closed the window, so it is true after a close from
        /// code as well.
        /// </summary>
        public bool ClosedByUser { get; private set; }

        public StairPickGuide(string name, bool landing = false)
        {
            Title = "OBTAVIO — picking help";
            Icon = Branding.Logo; Width = 460; Height = 485; MinWidth = 400; MinHeight = 430;
            // ShowActivated false keeps the window from taking keyboard focus when it is shown.
            ShowInTaskbar = false; ShowActivated = false;
            WindowStyle = WindowStyle.ToolWindow; ResizeMode = ResizeMode.CanResize;
            // Manual placement lets the Left and Top values below take effect. With a work area
            // 1920 wide, Left = 1920 - 460 - 20 = 1440; Math.Max keeps it from going left of the
            // work area on narrow screens.
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Keep away from the wizard, but leave space for the main AutoCAD window.
            Left = Math.Max(SystemParameters.WorkArea.Left,
                SystemParameters.WorkArea.Right - Width - 20);
            Top = SystemParameters.WorkArea.Top + 100;
            Background = Brushes.WhiteSmoke;
            var root = new DockPanel { Margin = new Thickness(15), Background = Brushes.WhiteSmoke };
            Content = root;
            var heading = Branding.WithLogo(new TextBlock { Text = name + " — follow the picture", FontSize = 19 }, 44);
            DockPanel.SetDock(heading, Dock.Top); root.Children.Add(heading);
            var status = new StackPanel { Margin = new Thickness(0, 12, 0, 6) };
            status.Children.Add(title); status.Children.Add(prompt);
            DockPanel.SetDock(status, Dock.Top); root.Children.Add(status);
            var foot = new StackPanel(); foot.Children.Add(note);
            foot.Children.Add(new TextBlock { Text = "Pick in the drawing. Type B for Back. Esc returns to the stair wizard.", TextWrapping = TextWrapping.Wrap, FontSize = 13 });
            DockPanel.SetDock(foot, Dock.Bottom); root.Children.Add(foot);
            // Added last, the diagram fills whatever space the top and bottom panels leave in the
            // DockPanel. Its Landing flag is set only here.
            diagram = new StairPickDiagram { Landing = landing }; root.Children.Add(diagram);
            // The handler is attached before the first SetStep, and the window always opens on
            // PlanStart with the same landing flag the diagram got.
            Closed += (s, e) => ClosedByUser = true; SetStep(StairPickStep.PlanStart, null, landing);
        }
        /// <summary>
        /// A null message shows the default note. The landing flag defaults to false, so a caller
        /// picking a landing must pass true on every call, or the plan prompts fall back to the
        /// flight wording.
        /// </summary>
        public void SetStep(StairPickStep step, string message = null, bool landing = false)
        {
            title.Text = StairPickInstructions.Title(step);
            prompt.Text = StairPickInstructions.Prompt(step, landing);
            note.Text = message ?? "The orange marker shows what to pick next.";
            // InvalidateVisual makes the diagram redraw for the new step.
            diagram.Step = step; diagram.InvalidateVisual();
        }
    }
}
