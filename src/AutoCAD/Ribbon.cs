/*
 * Builds the OBTAVIO ribbon tab and sends a command line when a button is pressed. `Ensure` adds
 * the tab once, and `CreateTab` fills panels through three helpers. `Large` adds one big button,
 * and `Stack` turns pipe-separated strings into a column of small buttons. Every button passes
 * through `Button` and shares one `RibbonCommand` handler. When pressed, that handler sends the
 * button's stored command name to the active document.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;

namespace ObtaVio.AutoCAD;

public static class Ribbon
{
    /// <summary>
    /// All buttons share this one handler, which reads the command from the button it receives.
    /// </summary>
    static readonly RibbonCommand Handler = new();
    public static void Ensure()
    {
        // If the ribbon does not exist yet, nothing is added. If a tab with this Id is already
        // present, nothing is added either, so repeated calls never create a second tab.
        var ribbon = ComponentManager.Ribbon; if (ribbon == null || ribbon.Tabs.Any(t => t.Id == "OBTAVIO_2D")) return; ribbon.Tabs.Add(CreateTab());
    }

    public static RibbonTab CreateTab()
    {
        var tab = new RibbonTab { Id = "OBTAVIO_2D", Title = "OBTAVIO 2D" };
        // The launch panel has an empty title and one large button whose text is hidden, so only
        // its icon shows.
        var launch = Panel(tab, string.Empty); var launchButton = Button("OBTAVIO", "OBTAVIO", "Open OBTAVIO reinforcement properties and schedules.", true); launchButton.ShowText = false; launch.Items.Add(launchButton);

        // Workflow order: place bars, organise them into groups, edit details,
        // choose standard shapes, check reinforcement, annotate the drawing,
        // then schedule, validate and run discipline wizards.
        var draw = Panel(tab, "Draw Rebar"); Large(draw, "Add\nBar", "SBARADD", "Open bar parameters with editable SANS shape code, live preview and reinforcement calculator, then place the bar."); Large(draw, "Draw\nBar", "SBAR", "Draw directly by picking start/end points. Use the ShapeCode option for supported SANS shapes; Diameter, Type and Quantity set this bar.");
        Large(draw, "Bent\nBar", "SBARSHAPE", "Choose a geometric shape and place reinforcement."); Large(draw, "Link /\nStirrup", "SBARLINK", "Create an editable reinforcement link.");
        var arrange = Panel(tab, "Rebar Groups"); Large(arrange, "Bar\nZone", "SBARGROUP", "Distribute parallel bars using cover and spacing controls.");
        Stack(arrange, "Stagger|SBARSTAGGER|Create alternating staggered reinforcement.", "Reverse|SBARREVERSE|Distribute bars with alternating returns.", "Stepped|SBARSTEP|Create a zone with varying bar lengths.");
        Stack(arrange, "Fan bars|SBARFAN|Distribute reinforcement in a fan pattern.", "Section bars|SBARSECTION|Draw bar section dots along a slab or stair section, with a parallel range line, editable quantity/spacing and real scheduled bar length.");
        // The Edit Rebar panel is created here, but the next two rows still go into `arrange`.
        // Those rows appear in Rebar Groups because items land in the panel passed in, not the one
        // made last.
        var refine = Panel(tab, "Edit Rebar");
        Stack(arrange, "Multizone|SBARMULTIZONE|Add linked ranges with a common schedule and leader.", "Expand bars|SBAREXPANDBARS|Toggle representative and all-bar display.");
        Stack(arrange, "Add range|SBARZONEADD|Add a linked range to grouped reinforcement.", "Move range|SBARZONERANGE|Repick the limits of a selected range.", "Remove range|SBARZONEREMOVE|Remove one range from a multizone group.");
        Large(refine, "Bar\nProperties", "SBAREDIT", "Select reinforcement and edit its persistent properties.");
        Stack(refine, "Drawing view|SBARVIEW|Show top, bottom, front, back, left or right without changing the scheduled bending shape.", "Curtailment|SBARCURTAIL|Add or remove drawing markers at bar ends. Use dimensions or grips to change cutting length.");
        Stack(refine, "Renumber|SBARRENUMBER|Renumber schedule marks in the current drawing.", "Split zones|SBARZONEEXPLODE|Separate multizone ranges into independently editable groups.", "Delete|SBARDELETE|Delete a selected bar or its parent group.");
        // This panel gets no variable because it holds just this single button.
        Large(Panel(tab, "Bar Shapes"), "Bar\nshapes", "SBARSHAPES", "Open the shape catalogue for this drawing code. Set the code once using Drawing code.");
        var provided = Panel(tab, "Reinforcement Checks (Optional)"); Large(provided, "Check\nreinforcement", "SBARCHECK", "Compare one numerical requirement with the reinforcement provided. This is separate from scheduling.");
        Stack(provided, "Material inputs|SBARDETAILINPUTS|Shared material values and minimum cover for optional checks.", "Advanced checks|SBARDETAILCHECKS|Review code-based checks for a selected reinforcement set.");
        var annotate = Panel(tab, "Annotation"); Large(annotate, "Bar\nCallout", "SBARANNOTATE", "Pick the leader tip on reinforcement, then place a reference-style callout with a live preview.");
        Stack(annotate, "Drawing review|SBARREVIEW|Find overlapping callouts, missing labels, disconnected leaders and scheduling issues. Preview and approve corrections before changing the drawing.", "Drawing style|SBARSTYLE|Apply the reference drawing style or restore the standard presentation.", "Synchronize|SBARUPDATE|Refresh reinforcement metadata, labels and schedules.");
        var schedule = Panel(tab, "Schedules");
        Stack(schedule, "Assign to member|SBARMEMBER|Assign selected reinforcement or a whole wizard detail to an explicit member record and physical member count.", "Edit member|SBAREDITMEMBER|Change the number of identical physical members and refresh schedules.", "Highlight member|SBARHIGHLIGHTMEMBER|Select the reinforcement belonging to a member record.");
        Large(schedule, "Bending\nSchedule", "SBARSCHEDULE", "Insert a native schedule with quantities, lengths and masses.");
        // The fourth field names an icon different from the command, so this OBTAVIO button uses
        // the palette icon.
        Stack(schedule, "Live palette|OBTAVIO|Open the dockable properties and schedule palette.|OBTAVIO_PALETTE", "Export|SBAREXPORT|Export the current schedule as CSV or XLSX.", "Validate|SBARVALIDATE|Check identifiers, mark conflicts and implemented standard rules.");
        var wizards = Panel(tab, "Detailing Wizards"); Stack(wizards, "Beam|SBARBEAM|Generate a basic beam reinforcement detail.", "Slab|SBARSLAB|Generate a basic slab reinforcement arrangement.", "Column|SBARCOLUMN|Generate a rectangular column reinforcement detail.");
        Stack(wizards, "Retaining wall|SBARWALL|Generate linked cantilever retaining wall sections, elevations and base reinforcement.", "Footing|SBARFOOTING|Generate a rectangular footing reinforcement arrangement.", "Stair|SBARSTAIR|Generate a dog-leg detail or choose Reinforce an existing plan and section to map flights and landings onto existing drawings.");
        var settings = Panel(tab, "Settings");
        Large(settings, "Drawing\ncode", "SBARCODE", "Select SANS or British once for the drawing. New reinforcement and checking defaults inherit the selection.");
        Large(settings, "Bar\nSetup", "SBARSETUP", "Set persistent bar defaults, colours, fonts and label formats.");
        Large(settings, "Drawing\nSettings", "SBARSETTINGS", "Set drawing defaults, text height, rounding and notation.");
        // The Licence manager button is added to Settings after the stacked row, so it is placed
        // last in that panel.
        Stack(settings, "Bend allowances|SBARSANSINFO|Look up SANS bend and hook allowances.", "Mark scope|SBARDETAILRULES|Advanced project settings, including member or schedule mark scope.", "Issue schedule|SBARISSUE|Issue after scheduling and fabrication checks."); Large(settings, "Licence manager", "SBARLICENSE", "Sign in, start your 30-day trial, refresh your licence or release a seat.");
        return tab;
    }

    /// <summary>
    /// Each panel joins the tab as soon as it is created, so panels appear in the order of their
    /// `Panel` calls.
    /// </summary>
    static RibbonPanelSource Panel(RibbonTab tab, string title)
    { var source = new RibbonPanelSource { Title = title }; tab.Panels.Add(new RibbonPanel { Source = source }); return source; }
    /// <summary>
    /// When no icon name is given, both image sizes are looked up under the command name.
    /// </summary>
    static RibbonButton Button(string label, string command, string description, bool large, string icon = null)
    {
        // Give each control an explicit command-specific Id.
        return new RibbonButton { Id = "OBTAVIO_" + command + "_" + label.Replace("\n", "_").Replace(" ", "_"), Text = label, ShowText = true, ShowImage = true, Size = large ? RibbonItemSize.Large : RibbonItemSize.Standard, Orientation = large ? Orientation.Vertical : Orientation.Horizontal, Image = RibbonIcons.Small(icon ?? command), LargeImage = RibbonIcons.Create(icon ?? command), ToolTip = new RibbonToolTip { Title = label.Replace('\n',' '), Content = description + "\nCommand: " + command }, CommandParameter = command, CommandHandler = Handler };
    }
    static void Large(RibbonPanelSource panel, string label, string command, string description) => panel.Items.Add(Button(label, command, description, true));
    /// <summary>
    /// Each item must hold at least label, command and description separated by pipes; an optional
    /// fourth part names the icon. With fewer than three parts, indexing throws. Row breaks go
    /// between items, not before the first, so the buttons stack in one column.
    /// </summary>
    static void Stack(RibbonPanelSource panel, params string[] items)
    { var row=new RibbonRowPanel(); for(int i=0;i<items.Length;i++){var part=items[i].Split('|'); if(i>0)row.Items.Add(new RibbonRowBreak()); row.Items.Add(Button(part[0],part[1],part[2],false, part.Length>3?part[3]:null));} panel.Items.Add(row); }
    sealed class RibbonCommand : ICommand
    {
        /// <summary>
        /// A button only runs while a document is active.
        /// </summary>
        public bool CanExecute(object p) => Application.DocumentManager.MdiActiveDocument != null;
        /// <summary>
        /// Two cancel characters come before the command name, and the trailing space enters it.
        /// The button's `CommandParameter` holds the command name set in `Button`.
        /// </summary>
        public void Execute(object p) { if (p is RibbonButton button && CanExecute(p)) Application.DocumentManager.MdiActiveDocument.SendStringToExecute("\x03\x03" + button.CommandParameter + " ", true, false, true); }
        /// <summary>
        /// This event never fires, so the ribbon is never told to re-check `CanExecute`; `Execute`
        /// checks it again itself.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }
    }
}
