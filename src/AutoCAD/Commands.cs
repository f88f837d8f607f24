/*
 * Implements the AutoCAD command entry points for drawing, editing, scheduling and checking
 * reinforcement bars, and the prompt helpers those commands share. Each command runs its body
 * through RunCommand or Run, which apply the licence gate, prepare the runtime and turn
 * cancellation into a quiet exit. Most edits follow one pattern: Pick resolves a selected entity
 * to a Binding, the bar or group data is changed, and then Store saves it, Store.Reconcile runs
 * and the transaction commits, all in one transaction, before Plugin.RefreshPalette runs.
 * Behaviour splits on IsDesktop: the full AutoCAD process gets WPF dialogs, and other hosts get
 * command-line prompts. The prompt helpers read a scripted answer from PromptValueScope first and
 * only prompt the editor when none is given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObtaVio.Geometry;
using ObtaVio.UI;
using Autodesk.AutoCAD.Colors;
using ObtaVio.Core;
using ObtaVio.Export;
using ObtaVio.Scheduling;
using ObtaVio.Standards;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using Vertex = ObtaVio.Core.Vertex;

namespace ObtaVio.AutoCAD
{
    /// <summary>
    /// Instance methods carrying CommandMethod are the registered commands; the static members are
    /// shared helpers that other classes in the plugin also call, such as PlaceCodeBar,
    /// WriteBarSummary and the prompt functions.
    /// </summary>
    public class Commands
    {
        [CommandMethod("SBARMULTIZONE")]
        public void MultiZone()
        {
            // The "Multizone" argument starts the shared bar-drawing workflow in multizone mode;
            // SBARADD calls the same workflow with null.
            RunCommand("SBARMULTIZONE", () => BarDrawingWorkflow.Add("Multizone"));
        }

        [CommandMethod("SBAREXPANDBARS")]
        public void ExpandBars()
        {
            // Flips a group between drawing every bar and drawing a representative bar, and
            // changes nothing for bars outside a group.
            Run(() =>
            {
                var selected = Pick();
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    // Single throws when the picked bar's GroupId matches no group, including an
                    // ungrouped bar; Run catches that exception and writes its message, and the
                    // transaction is never committed.
                    var group = Store.Groups(tr, Doc.Database).Single(g => g.Id == selected.Data.GroupId);
                    // Any value other than "All", including an empty one, becomes "All", so the
                    // first run on an unset group shows every bar.
                    group.Template.Representation = group.Template.Representation == "All" ? "Representative" : "All";
                    // The placement display is kept equal to the template representation, so both
                    // parts of the saved group agree.
                    group.Placement.Display = group.Template.Representation;
                    Store.SaveGroup(tr, Doc.Database, group);
                    Store.Reconcile(tr, Doc.Database);
                    tr.Commit();
                }
                Plugin.RefreshPalette();
            });
        }

        /// <summary>
        /// Prints a one-line summary of a bar to the command line. It uses the standard's cutting
        /// length when the standard's rules were applied, and otherwise the measured geometry
        /// length with a review note.
        /// </summary>
        public static void WriteBarSummary(Bar bar)
        {
            ObtaVio.Core.Settings settings;
            // A read-only open/close transaction is enough here because the settings are only read
            // and nothing is committed.
            using (var tr = Doc.Database.TransactionManager.StartOpenCloseTransaction())
                settings = Store.Settings(tr, Doc.Database);
            var evaluation = new ObtaVio.Standards.StandardService().Evaluate(bar, settings);
            string length = evaluation.RulesApplied
                ? "cut " + ScheduleRow.Number(evaluation.CuttingLength) + " mm"
                : "measured " + ScheduleRow.Number(evaluation.GeometryLength) + " mm — length needs review";
            // Mass is cutting length in mm times quantity, divided by 1000 to get metres, times
            // unit mass per metre. Example: 2000 mm × 3 bars / 1000 × 1.58 = 9.48, printed as
            // "9.48". The invariant culture keeps the decimal point the same on every locale.
            string mass = (evaluation.CuttingLength * bar.Quantity / 1000.0 * Lengths.UnitMass(bar.Diameter, settings.Density))
                .ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            // The mass is prefixed "approx." when no standard rules applied, because it still
            // comes from CuttingLength rather than from a scheduled value.
            Doc.Editor.WriteMessage("\nMark " + bar.Mark + " | Shape " + bar.ShapeCode + " | " + bar.Quantity + " x " + bar.Grade
                + ScheduleRow.Number(bar.Diameter) + " | " + length + " | " + (evaluation.RulesApplied ? "" : "approx. ") + mass + " kg"
                + (evaluation.MaterialValid ? "" : " | Material needs review") + ". Open Schedule for checks.");
        }

        [CommandMethod("SBARSETUP")]
        public void SetupBars()
        {
            // The dialog starts from the drawing's current settings, and the result is applied
            // only when ShowModalWindow returns true; false or null leaves the drawing unchanged.
            Run(() =>
            {
                var dialog = new BarSetupDialog(DrawingSettings());
                if (Application.ShowModalWindow(dialog) != true) return;
                ApplyBarSetup(dialog.Result);
            });
        }

        /// <summary>
        /// Copies the bar-setup colours into the per-layer colour map, saves the settings, and
        /// recolours the matching layers, all inside one transaction.
        /// </summary>
        public static void ApplyBarSetup(ObtaVio.Core.Settings s)
        {
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                // Labels take the text colour, while leaders and range lines share the leader
                // colour.
                s.LayerColors["SB-LABELS"] = s.BarSetup.TextColor;
                s.LayerColors["SB-LEADERS"] = s.BarSetup.LeaderColor;
                s.LayerColors["SB-RANGES"] = s.BarSetup.LeaderColor;
                foreach (var layer in new[] { "SB-REBAR-TOP", "SB-REBAR-BOTTOM", "SB-LINKS" })
                    s.LayerColors[layer] = s.BarSetup.BarColor;
                // Settings are saved before the layers are recoloured, so the stored map and the
                // layer colours come from the same dictionary in this transaction.
                Store.SaveSettings(tr, Doc.Database, s);
                var layers = (LayerTable)tr.GetObject(Doc.Database.LayerTableId, OpenMode.ForRead);
                // Only layers that already exist in the layer table are recoloured; map entries
                // for missing layers stay in the settings and do not create layers. Every existing
                // entry in the map is applied, not just the five set above.
                foreach (var pair in s.LayerColors.Where(p => layers.Has(p.Key)))
                    ((LayerTableRecord)tr.GetObject(layers[pair.Key], OpenMode.ForWrite))
                        .Color = Color.FromColorIndex(ColorMethod.ByAci, pair.Value);
                Store.Reconcile(tr, Doc.Database);
                tr.Commit();
            }
            Plugin.RefreshPalette();
        }

        [CommandMethod("SBARVIEW")]
        public void BarView()
        {
            Run(() =>
            {
                var b = Pick();
                // The desktop uses a choice dialog and other hosts use a keyword prompt; both
                // offer the same six views and default to the bar's current view.
                string view = IsDesktop
                    ? CommandDialogs.Choice("Bar drawing view",
                        "Choose the drawing view. The bending shape and scheduled cutting length are preserved.",
                        "View", "Top Bottom Front Back Left Right", b.Data.DrawingView, "Apply")
                    : Keyword("View", "Top Bottom Front Back Left Right", b.Data.DrawingView);
                // A null marker tells SetBarPresentation to leave the curtailment markers
                // unchanged.
                SetBarPresentation(b, view, null);
            });
        }

        [CommandMethod("SBARCURTAIL")]
        public void BarCurtailment()
        {
            Run(() =>
            {
                var b = Pick();
                // Only the marker display changes; the dialog text says that the bar length is
                // edited elsewhere.
                string marker = IsDesktop
                    ? CommandDialogs.Choice("Curtailment end markers",
                        "Choose which bar ends to mark. To change the actual bar length, use its dimensions or end grips.",
                        "Ends", "None First Last Both", b.Data.Curtailment, "Apply")
                    : Keyword("Ends", "None First Last Both", b.Data.Curtailment);
                // A null view leaves the drawing view unchanged, mirroring BarView.
                SetBarPresentation(b, null, marker);
            });
        }

        /// <summary>
        /// Applies a new view or end-marker setting to a bar or to its group template; a null
        /// argument leaves that property as it is. Wizard-linked sets are refused, and so are
        /// groups that do not use their template shape.
        /// </summary>
        public static void SetBarPresentation(Binding binding, string view, string marker)
        {
            using (var transaction = Doc.Database.TransactionManager.StartTransaction())
            {
                // The stored record is read again by entity id inside this transaction, rather
                // than using the possibly older data on the binding.
                var current = Store.Get(transaction, binding.EntityId);
                if (current.Data.DetailViews.Count > 0)
                    throw new ArgumentException("This is a linked wizard set. Choose its views in the member wizard.");
                var settings = Store.Settings(transaction, Doc.Database);
                // A GroupId that matches no group gives null, and the bar is then edited as an
                // individual bar.
                var group = Store.Groups(transaction, Doc.Database).FirstOrDefault(g => g.Id == current.Data.GroupId);
                // For a grouped bar the group template is edited, so every bar built from the
                // group gets the change.
                var bar = group == null ? current.Data : group.Template;
                if (group != null && !group.UseTemplateShape)
                    throw new ArgumentException("Use the Add Bar workflow for shape-aware group views.");
                if (view != null) bar.DrawingView = view;
                if (marker != null) bar.Curtailment = marker;
                // Validation runs after both optional changes are applied, so an invalid
                // combination throws before anything is saved.
                bar.ValidatePresentation();
                bar.InteractivePlacement = true;
                // An individual bar is updated in place; a group is rewritten as a whole with
                // ReplaceGroup so its bars are rebuilt from the edited template.
                if (group == null) Store.UpdateBar(transaction, Doc.Database, current, bar, settings);
                else Store.ReplaceGroup(transaction, Doc.Database, group, settings);
                Store.Reconcile(transaction, Doc.Database);
                transaction.Commit();
            }
            Plugin.RefreshPalette();
        }

        [CommandMethod("SBARBS")]
        public void BritishShape()
        {
            RunCommand("SBARBS", () =>
            {
                // Hosts without a desktop skip the dialog and go straight to the prompt-driven
                // British shape review.
                if (!IsDesktop) { BritishShapeReview(); return; }
                Desktop();
                // Local functions keep the dialogs out of this method, so hosts without WPF run it.
                void Desktop()
                {
                // The default bar is a straight BS 8666 shape code 00 bar, 1000 mm long, grade H,
                // with the drawing's default diameter, cover and spacing.
                var defaults = DrawingSettings();
                Bar source;
                using (var tr = Doc.Database.TransactionManager.StartOpenCloseTransaction())
                    source = new Bar { Standard = "BS 8666:2020", Shape = "Straight", ShapeCode = "00", Grade = "H",
                        Mark = NextMark(tr, Doc.Database), Diameter = defaults.DefaultDiameter, Cover = defaults.DefaultCover,
                        Spacing = defaults.DefaultSpacing, PositionCode = "B1", Location = "BOTTOM",
                        Dimensions = new List<double> { 1000 }, BendRadius = BritishShapes.MinimumRadius(defaults.DefaultDiameter) + defaults.DefaultDiameter / 2 };
                var dialog = new AddBarDialog(source, false) { Title = "OBTAVIO - British shapes" };
                if (Application.ShowModalWindow(dialog) != true) return;
                // The dialog either sends the user to schedule an existing bar under the chosen
                // code, or returns a new bar to place.
                if (dialog.UseExistingDetail)
                    ReviewBritishShape(dialog.Model.ShapeCode);
                else
                    PlaceCodeBar(dialog.Result);
                }
            });
        }

        /// <summary>
        /// Starts the review with no preferred code, so the code field defaults to "11".
        /// </summary>
        [CommandMethod("SBARBSREVIEW")]
        public void BritishShapeReview() { ReviewBritishShape(null); }

        /// <summary>
        /// Codes a bar to a BS 8666 shape. It either generates and places a new regular shape, or
        /// re-specifies a picked individual bar or wizard set. It runs inside its own RunCommand
        /// wrapper, so the licence and runtime steps run again when it is reached from SBARBS.
        /// </summary>
        void ReviewBritishShape(string preferredCode)
        {
            RunCommand("SBARBSREVIEW", () =>
            {
                var actionField = new ParameterField { Key = "Mode", Label = "Action", Kind = "Choice",
                    Choices = new[] { "Schedule existing bar", "Insert regular shape" }, Value = "Schedule existing bar" };
                // The mode field must stay first and the code field second, because both are read
                // back by index below.
                var fields = new List<ParameterField> { actionField, new ParameterField { Key = "Code", Label = "BS 8666:2020 shape code", Kind = "Choice",
                    Choices = BritishShapes.Codes, Value = preferredCode ?? "11" } };
                if (IsDesktop)
                {
                    if (!Catalogue()) return;
                    // Local functions keep the dialogs out of this method, so hosts without WPF run it.
                    bool Catalogue() => Application.ShowModalWindow(new ParameterDialog("British shape catalogue",
                        "Choose a shape to draw. To code a bar already in the drawing, choose Schedule existing bar.",
                        fields, "Continue")) == true;
                }
                else foreach (var field in fields) field.Value = Text(field.Label, field.Value);
                bool generate = fields[0].Normalize() == "Insert regular shape";
                string code = fields[1].Normalize();
                var shape = BritishShapes.Get(code);
                // Shapes that cannot be generated need an existing drawn bar, so insert mode stops
                // here with instructions.
                if (generate && !shape.CanGenerate)
                    throw new ArgumentException("Shape " + code + " requires a dimensioned drawing. Run SBARBS with Schedule existing bar, then select its smart bar/projection.");
                Binding selected = null;
                Bar source;
                if (generate)
                {
                    // A generated bar starts with every dimension set to 500 mm, one per dimension
                    // the code defines; for example, a code with three dimensions starts as 500,
                    // 500, 500.
                    source = new Bar { Standard = "BS 8666:2020", Grade = "H", ShapeCode = code, Dimensions = Enumerable.Repeat(500.0, BritishShapes.DimensionCount(code)).ToList() };
                    // Mark, diameter and bend radius come from the drawing in one read-only
                    // transaction; the radius again adds half the diameter to the code minimum.
                    using (var read = Doc.Database.TransactionManager.StartOpenCloseTransaction())
                    {
                        source.Mark = NextMark(read, Doc.Database);
                        source.Diameter = Store.Settings(read, Doc.Database).DefaultDiameter;
                        source.BendRadius = BritishShapes.MinimumRadius(source.Diameter) + source.Diameter / 2;
                    }
                }
                else
                {
                    selected = Pick();
                    // The picked bar's data is copied, so parsing and validation work on the copy
                    // and the stored record changes only on commit.
                    source = selected.Data.Copy();
                    // Bars in a group are refused because their shape belongs to the parent group.
                    if (!string.IsNullOrEmpty(source.GroupId)) throw new ArgumentException("Select an individual bar or wizard set; group shapes must be edited through the parent group.");
                }
                // The input fields depend on both the bar and the chosen code, so they are built
                // only after the source bar is known.
                var inputFields = BritishShapeInputs.Fields(source, code);
                Dictionary<string, string> values;
                if (IsDesktop)
                {
                    values = Dialog(); if (values == null) return;
                }
                else
                {
                    foreach (var field in inputFields) field.Value = Text(field.Label, field.Value);
                    values = inputFields.ToDictionary(f => f.Key, f => f.Normalize());
                }
                Dictionary<string, string> Dialog()
                {
                    var dialog = new ParameterDialog("BS shape " + code + " — " + shape.Name,
                        "Enter the bending dimensions in mm. " + (shape.Spatial ? "Use a dimensioned spatial drawing. " : "") +
                        "Mark the dimensional review Checked only after verifying the detail.",
                        inputFields, "Save shape");
                    dialog.ValidateValues = valueSet =>
                    {
                        // The validator parses the trial values and returns the exception message,
                        // or null when they parse, so the dialog can show errors without closing.
                        try { BritishShapeInputs.Parse(source, code, valueSet, generate); return null; }
                        catch (Exception ex) { return ex.Message; }
                    };
                    if (Application.ShowModalWindow(dialog) != true) return null;
                    return dialog.Values;
                }
                // The final values are parsed again outside the dialog, which also covers the
                // command-line path, where no validator ran.
                var updated = BritishShapeInputs.Parse(source, code, values, generate);
                // Generated bars skip the database update below; PlaceCodeBar asks for position
                // and rotation and commits the bar itself.
                if (generate)
                {
                    PlaceCodeBar(updated);
                    return;
                }
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    // A non-null definition means the bar belongs to a wizard set; only the parsed
                    // detailing and grade are then written through the wizard edit.
                    var wizard = WizardSetEditing.Definition(tr, Doc.Database, source);
                    if (wizard != null)
                    {
                        var edit = WizardSetEditing.Current(wizard, source.DetailRole);
                        edit.Detailing = updated.Detailing;
                        edit.Grade = updated.Grade;
                        WizardSetEditing.Apply(tr, Doc.Database, selected, edit);
                    }
                    else Store.UpdateBar(tr, Doc.Database, selected, updated, Store.Settings(tr, Doc.Database));
                    Store.Reconcile(tr, Doc.Database);
                    tr.Commit();
                }
                Plugin.RefreshPalette();
                // The summary is written after commit, using the parsed bar rather than a fresh
                // read.
                WriteBarSummary(updated);
            });
        }

        // Build stamp: reports the loaded DLL's path and version.
        [CommandMethod("SBARVERSION", CommandFlags.Session)]
        public void Version()
        {
            // The version and location come from the assembly that defines Plugin. The count is of
            // referenced assemblies whose names begin with the plugin namespace prefix.
            var a = typeof(Plugin).Assembly;
            Doc.Editor.WriteMessage("\nOBTAVIO 2D " + a.GetName().Version
                + "\nLoaded DLL: " + a.Location
                + "\nOBTAVIO companion DLLs required: "
                + a.GetReferencedAssemblies().Count(x => x.Name.StartsWith("ObtaVio.")) + "\n");
        }
        /// <summary>
        /// Returns the active MDI document, which can be null when no drawing is open; Run guards
        /// its error output for that case.
        /// </summary>
        public static Document Doc { get { return Application.DocumentManager.MdiActiveDocument; } }
        public static bool IsDesktop
        {
            // Only a process named "acad", compared without case, counts as the desktop; the core
            // console and any other host use the command-line paths.
            get { return Process.GetCurrentProcess().ProcessName.Equals("acad", StringComparison.OrdinalIgnoreCase); }
        }
        /// <summary>
        /// Wraps a command body. Without a desktop it defers to Run with the licence check. On the
        /// desktop it checks the licence, prepares the runtime, ensures a drawing code for drawing
        /// commands, and runs the body through CommandDialogs.Execute.
        /// </summary>
        public static void RunCommand(string name, Action action)
        {
            // The non-desktop path never calls EnsureProjectCode, so console runs never stop to
            // ask for a drawing code.
            if (!IsDesktop) { Run(() => { LicenseGate.Require(true); action(); }); return; }
            try
            {
                LicenseGate.Require(true);
                Plugin.EnsureRuntime(); EnsureProjectCode(name);
                CommandDialogs.Execute(name, action);
            }
            catch (System.OperationCanceledException) { }
            catch (Exception ex) { CommandDialogs.Report("Unable to complete " + name, ex.Message); }
        }
        /// <summary>
        /// Runs a command body with the command licence check and prints any failure to the command
        /// line. Commands that must not open dialogs use it directly.
        /// </summary>
        public static void Run(Action action)
        {
            // Runtime setup runs only when the active command is an SBAR command or OBTAVIO.
            try { LicenseGate.RequireCommand(); string current = Doc?.CommandInProgress ?? ""; if (current.StartsWith("SBAR", StringComparison.OrdinalIgnoreCase) || current == "OBTAVIO") Plugin.EnsureRuntime(); action(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (Doc != null) Doc.Editor.WriteMessage("\nOBTAVIO: " + ex.Message); }
        }

        /// <summary>
        /// Gets a point from the user. With a base point AutoCAD draws a rubber-band line from it.
        /// Any status other than OK throws OperationCanceledException, which Run and RunCommand end
        /// quietly.
        /// </summary>
        public static Point3d Point(string prompt, Point3d? basis = null)
        {
            var options = new PromptPointOptions("\n" + prompt);
            if (basis.HasValue) { options.BasePoint = basis.Value; options.UseBasePoint = true; }
            var r = Doc.Editor.GetPoint(options);
            if (r.Status != PromptStatus.OK) throw new OperationCanceledException();
            return r.Value;
        }
        /// <summary>
        /// Reads a positive number, or a non-negative one when zero is true, from a scripted answer
        /// or from an editor prompt whose default is accepted with Enter.
        /// </summary>
        public static double Number(string prompt, double defaultValue, bool zero = false)
        {
            if (PromptValueScope.Read(prompt, out string scripted))
            {
                // Scripted values are parsed with the invariant culture, so "12.5" means the same
                // on every locale; text that cannot be parsed throws and is reported as the
                // command's error.
                var value = double.Parse(scripted, System.Globalization.CultureInfo.InvariantCulture);
                // The same limits as the interactive prompt apply: with zero true, 0 is accepted
                // and -5 is rejected; with zero false, 0 is also rejected; infinities and NaN are
                // always rejected.
                if (!Bar.Finite(value) || (zero ? value < 0 : value <= 0)) throw new ArgumentException("Invalid " + prompt);
                return value;
            }
            // AllowNegative and AllowZero make AutoCAD enforce the same range as the scripted
            // check above.
            var o = new PromptDoubleOptions("\n" + prompt) { DefaultValue = defaultValue, UseDefaultValue = true, AllowNegative = false, AllowZero = zero };
            var r = Doc.Editor.GetDouble(o);
            if (r.Status != PromptStatus.OK) throw new OperationCanceledException();
            return r.Value;
        }
        /// <summary>
        /// Reads a whole number from 1 to 10000; the scripted and interactive paths enforce the
        /// same limits.
        /// </summary>
        public static int Integer(string prompt, int value)
        {
            if (PromptValueScope.Read(prompt, out string scripted))
            {
                int count = int.Parse(scripted, System.Globalization.CultureInfo.InvariantCulture);
                if (count < 1 || count > 10000) throw new ArgumentException("Invalid " + prompt);
                return count;
            }
            var o = new PromptIntegerOptions("\n" + prompt) { DefaultValue = value, UseDefaultValue = true, LowerLimit = 1, UpperLimit = 10000 };
            var r = Doc.Editor.GetInteger(o);
            if (r.Status != PromptStatus.OK) throw new OperationCanceledException();
            return r.Value;
        }
        public static string Text(string prompt, string value)
        {
            // A scripted answer is returned exactly as given, with no trimming or default
            // substitution.
            if (PromptValueScope.Read(prompt, out string scripted)) return scripted;
            var r = Doc.Editor.GetString(new PromptStringOptions("\n" + prompt + " <" + value + ">: ") { AllowSpaces = true });
            if (r.Status != PromptStatus.OK) throw new OperationCanceledException();
            // A blank reply keeps the current value, and other replies are trimmed, so pressing
            // Enter accepts the value shown in angle brackets.
            return string.IsNullOrWhiteSpace(r.StringResult) ? value : r.StringResult.Trim();
        }
        /// <summary>
        /// Reads one keyword from a space-separated list, using the current value when the user
        /// just presses Enter.
        /// </summary>
        public static string Keyword(string prompt, string choices, string value)
        {
            if (PromptValueScope.Read(prompt, out string scripted))
            {
                // A scripted answer must match one of the choices exactly, including case; "top"
                // is rejected when the list holds "TOP".
                if (!choices.Split(' ').Contains(scripted)) throw new ArgumentException("Invalid " + prompt);
                return scripted;
            }
            // The prompt shows the choices separated by slashes, for example "[Up/Nearest]", and
            // registers the same space-separated list as keywords.
            var o = new PromptKeywordOptions("\n" + prompt + " [" + choices.Replace(" ", "/") + "]: ", choices);
            o.Keywords.Default = value; o.AllowNone = true;
            var r = Doc.Editor.GetKeywords(o);
            // AllowNone makes an Enter reply return None, which is accepted here and then replaced
            // by the current value.
            if (r.Status != PromptStatus.OK && r.Status != PromptStatus.None)
                throw new OperationCanceledException();
            return string.IsNullOrEmpty(r.StringResult) ? value : r.StringResult;
        }
        /// <summary>
        /// Returns the first free bar mark: the prefix plus the smallest positive number not
        /// already used. Example: with B1, B2 and B4 taken it returns B3.
        /// </summary>
        public static string NextMark(Transaction tr, Database db)
        {
            var existing = new HashSet<string>(Store.Bars(tr, db).Select(b => b.Data.Mark));
            // Reference-drawing notation uses bare numbers, and every other notation uses the "B"
            // prefix.
            string prefix = Store.Settings(tr, db).Notation == "ReferenceDrawing" ? "" : "B";
            int n = 1; while (existing.Contains(prefix + n)) n++; return prefix + n;
        }

        /// <summary>
        /// Builds a new bar from drawing defaults and then asks for member, mark, diameter, grade,
        /// quantity and location, in that order. The prompts run while the transaction is still
        /// open.
        /// </summary>
        static Bar Input(string shape)
        {
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                var defaults = Store.Settings(tr, Doc.Database);
                var b = new Bar
                {
                    Shape = shape,
                    Mark = NextMark(tr, Doc.Database),
                    Diameter = defaults.DefaultDiameter,
                    Cover = defaults.DefaultCover,
                    Grade = (defaults.ProjectCodeSelected && ProjectCodes.Family(defaults) == "British") ? "H" : "Y",
                };
            b.Member = Text("Member", b.Member);
            b.Mark = Text("Bar mark", b.Mark);
            b.Diameter = Number("Diameter mm", b.Diameter);
            b.Grade = Text("Type / grade", b.Grade);
            b.Quantity = Integer("Number of bars represented", 1);
            b.Location = Keyword("Location", "TOP BOTTOM NEAR FAR LINKS", "BOTTOM");
            // TOP and LINKS get their own layers, and BOTTOM, NEAR and FAR all go to the bottom
            // layer.
            b.Layer = b.Location == "TOP" ? "SB-REBAR-TOP" : b.Location == "LINKS" ? "SB-LINKS" : "SB-REBAR-BOTTOM";
                return b;
            }
        }

        /// <summary>
        /// Asks for one entity and resolves it, whether it is a bar, its callout or its range, into
        /// a Binding for the owning bar.
        /// </summary>
        public static Binding Pick()
        {
            var r = Doc.Editor.GetEntity(new PromptEntityOptions("\nSelect reinforcement, its callout or its range: "));
            if (r.Status != PromptStatus.OK) throw new OperationCanceledException();
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                // The transaction is only read from and is never committed, so disposing of it
                // ends the read.
                var selected = Store.ResolveSelection(tr, Doc.Database, r.ObjectId);
                if (selected == null) throw new ArgumentException("Select OBTAVIO reinforcement or an associated annotation.");
                // The picked point is kept on the binding so PlaceLabel can anchor a callout near
                // where the user clicked.
                selected.PickedPoint = r.PickedPoint;
                return selected;
            }
        }

        /// <summary>
        /// Validates and stores one bar, then reconciles and refreshes the palette. First, a
        /// measured straight bar may be promoted to the drawing's scheduling standard.
        /// </summary>
        public static void CommitBar(Bar bar)
        {
            var settings = DrawingSettings();
            // Promotion applies only to a two-vertex bar with no arc segments, a bulge under 1e-9,
            // that is still marked geometry-only, and only once a drawing code is chosen.
            if (settings.ProjectCodeSelected && bar.Shape == "Straight" && bar.Standard == "Geometry only" &&
                bar.Vertices.Count == 2 && bar.Vertices.All(v => Math.Abs(v.Bulge) < 1e-9))
            {
                double length = Lengths.BarLength(bar);
                // British schedules use 5 mm steps and others 10 mm. Example: 1235 mm gives 247
                // steps of 5 and is promoted under British rules, but gives 123.5 steps of 10 and
                // stays geometry-only.
                double step = ProjectCodes.Family(settings) == "British" ? 5 : 10;
                if (Math.Abs(length / step - Math.Round(length / step)) < 1e-7)
                {
                    bar.Standard = ProjectCodes.Scheduling(settings);
                    // Shape code 00 is the straight bar under BS 8666 and 20 under SANS.
                    bar.ShapeCode = ProjectCodes.Family(settings) == "British" ? "00" : "20";
                    bar.Dimensions = new List<double> { length };
                }
            }
            // Validation runs before the transaction opens, so an invalid bar throws before
            // anything is written.
            bar.Validate();
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                Store.AddBar(tr, Doc.Database, bar, Store.Settings(tr, Doc.Database));
                Store.Reconcile(tr, Doc.Database);
                tr.Commit();
            }
            Plugin.RefreshPalette();
        }

        [CommandMethod("SBAR")]
        public void Single()
        {
            RunCommand("SBAR", () =>
            {
                // Any host other than the core console uses the interactive drawing path; only the
                // core console takes the keyword-and-drag sequence below.
                if (!Process.GetCurrentProcess().ProcessName.Equals("accoreconsole", StringComparison.OrdinalIgnoreCase))
                {
                    DrawInteractive();
                    return;
                }
                var b = Input("Straight");
                var start = Point("Bar start: ");
                var preview = new PointPreview(start);
                // The drag preview follows the cursor from the start point, and its end becomes
                // the second vertex.
                if (Doc.Editor.Drag(preview).Status != PromptStatus.OK) throw new OperationCanceledException();
                // Ends closer than 1e-6 are rejected, because they would give a zero vector that
                // cannot be normalised into an axis.
                if (start.DistanceTo(preview.End) < 1e-6) throw new ArgumentException("Bar has zero length.");
                b.Vertices = new List<Vertex> { new Vertex(Store.V(start)), new Vertex(Store.V(preview.End)) };
                b.Dimensions = new List<double> { start.DistanceTo(preview.End) };
                b.Origin = Store.V(start);
                b.AxisX = Store.V(preview.End - start).Unit();
                b.PlaneNormal = Store.V(Doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Zaxis);
                // The bar axis must be perpendicular to the UCS Z axis, with a dot product within
                // 1e-6 of zero, so the bar lies in the current plane.
                if (Math.Abs(V3.Dot(b.AxisX, b.PlaneNormal)) > 1e-6) throw new ArgumentException("Pick points in the current UCS plane.");
                // AxisY is normal × AxisX, which completes a right-handed frame in the UCS plane.
                b.AxisY = V3.Cross(b.PlaneNormal, b.AxisX).Unit();
                CommitBar(b);
            });
        }

        [CommandMethod("SBARSANS")]
        public void Sans()
        {
            RunCommand("SBARSANS", () =>
            {
                // The desktop opens the add-bar dialog titled for SANS shapes; other hosts answer
                // the SANS prompts on the command line.
                if (IsDesktop) ShowAddBar(false, "SANS shapes");
                else SansPrompts();
            });
        }

        [CommandMethod("SBARDRAW")]
        public void DrawDirect()
        {
            RunCommand("SBARDRAW", DrawInteractive);
        }

        /// <summary>
        /// Draws a straight bar from two points. Keywords at the first prompt change diameter,
        /// grade or quantity and then prompt again; ShapeCode leaves to a coded-shape command
        /// instead.
        /// </summary>
        static void DrawInteractive()
        {
            Bar b;
            using (var tr = Doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var settings = Store.Settings(tr, Doc.Database);
                b = new Bar { Mark = NextMark(tr, Doc.Database), Diameter = settings.DefaultDiameter, Cover = settings.DefaultCover,
                    Grade = (settings.ProjectCodeSelected && ProjectCodes.Family(settings) == "British") ? "H" : "Y" };
            }
            // The loop repeats only for keyword answers; a picked bar breaks out, and any other
            // status throws cancellation.
            while (true)
            {
                var start = new PromptPointOptions("\nBar start (" + b.Grade + ObtaVio.Scheduling.ScheduleRow.Number(b.Diameter) + ", quantity " + b.Quantity + "): ");
                foreach (var keyword in new[] { "ShapeCode", "Diameter", "Type", "Quantity" }) start.Keywords.Add(keyword);
                var startP = Doc.Editor.GetPoint(start);
                if (startP.Status == PromptStatus.Keyword)
                {
                    // ShapeCode drops the point-drawing bar and starts the British or SANS
                    // coded-shape path, according to the drawing code family.
                    if (startP.StringResult == "ShapeCode") { if (ProjectCodes.Family(DrawingSettings()) == "British") new Commands().BritishShape(); else SansPrompts(); return; }
                    if (startP.StringResult == "Diameter") b.Diameter = Number("Bar diameter mm", b.Diameter);
                   // British drawings offer grade letters H A B C D S X, and other drawings offer
                   // R and Y.
                   if (startP.StringResult == "Type") b.Grade = Keyword("Steel type", ProjectCodes.Family(DrawingSettings()) == "British" ? "H A B C D S X" : "R Y", b.Grade);
                    if (startP.StringResult == "Quantity") b.Quantity = Integer("Number of bars represented", b.Quantity);
                    continue;
                }
                if (startP.Status != PromptStatus.OK) throw new OperationCanceledException();
                var pick = startP.Value;
                var preview = new PointPreview(pick);
                if (Doc.Editor.Drag(preview).Status != PromptStatus.OK)
                    throw new OperationCanceledException();
                if (pick.DistanceTo(preview.End) < 1e-6) throw new ArgumentException("Bar has zero length.");
                // Origin, axes and vertices follow the same rules as SBAR: non-zero length, in the
                // UCS plane, and AxisY = normal × AxisX.
                b.Origin = Store.V(pick);
                b.AxisX = Store.V(preview.End - pick).Unit();
                b.PlaneNormal = Store.V(Doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Zaxis);
                if (Math.Abs(V3.Dot(b.AxisX, b.PlaneNormal)) > 1e-6)
                    throw new ArgumentException("Pick points in the current UCS plane.");
                b.AxisY = V3.Cross(b.PlaneNormal, b.AxisX).Unit();
                b.Vertices = new List<Vertex> { new Vertex(Store.V(pick)), new Vertex(Store.V(preview.End)) };
                b.Dimensions = new List<double> { pick.DistanceTo(preview.End) };
                CommitBar(b);
                Doc.Editor.WriteMessage("\nPoint-drawn bar created from measured geometry. Use SBAREDIT to edit its properties; ShapeCode selects a defined SANS shape.");
                break;
            }
        }

        [CommandMethod("SBARADD")]
        public void Add()
        {
            // The desktop always uses the drawing workflow. Otherwise British drawings use the BS
            // path, the core console uses SANS prompts, and any other host gets the add-bar
            // dialog.
            RunCommand("SBARADD", () =>
            {
                if (IsDesktop) BarDrawingWorkflow.Add(null);
                else if (ProjectCodes.Family(DrawingSettings()) == "British") new Commands().BritishShape();
                else if (Process.GetCurrentProcess().ProcessName.Equals("accoreconsole", StringComparison.OrdinalIgnoreCase)) SansPrompts();
                else ShowAddBar(false);
            });
        }

        /// <summary>
        /// Opens the add-bar dialog with a SANS default bar and places the result. The draw flag is
        /// passed to the dialog unchanged.
        /// </summary>
        static void ShowAddBar(bool draw, string title = null)
        {
            Bar b;
             using (var tr = Doc.Database.TransactionManager.StartOpenCloseTransaction())
             {
                var settings = Store.Settings(tr, Doc.Database);
                // The default is SANS shape code 20 with five preset dimensions, 1000 followed by
                // four of 500 mm, and position code B1.
                b = new Bar { Mark = NextMark(tr, Doc.Database), Diameter = settings.DefaultDiameter,
                    Cover = settings.DefaultCover, Spacing = settings.DefaultSpacing,
                    Standard = "SANS 282:2011", ShapeCode = "20",
                    Shape = "Straight", PositionCode = "B1", Dimensions = new List<double> { 1000, 500, 500, 500, 500 } };
             }
            var dialog = new AddBarDialog(b, draw);
            if (title != null) dialog.Title = "OBTAVIO - " + title;
            if (Application.ShowModalWindow(dialog) != true) return;
            PlaceCodeBar(dialog.Result);
        }

        /// <summary>
        /// Lets the user place a coded bar with a live preview, then a rotation, then commits it
        /// and prints its summary.
        /// </summary>
        public static void PlaceCodeBar(Bar bar)
        {
            var coordinates = Doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d;
            // Axes are set to the UCS before dragging, so the preview is drawn in the current UCS
            // orientation.
            bar.AxisX = Store.V(coordinates.Xaxis); bar.AxisY = Store.V(coordinates.Yaxis); bar.PlaneNormal = Store.V(coordinates.Zaxis);
            Point3d origin;
            // The preview polyline is a temporary object used only by the jig; it is never added
            // to the drawing and is disposed after the drag.
            using (var preview = new Autodesk.AutoCAD.DatabaseServices.Polyline())
            {
                preview.SetDatabaseDefaults(Doc.Database);
                var jig = new ShapePlacementPreview(preview, bar);
                if (Doc.Editor.Drag(jig).Status != PromptStatus.OK) throw new OperationCanceledException();
                origin = jig.Point;
            }
            var rotation = Doc.Editor.GetAngle(new PromptAngleOptions("\nBar rotation <0>: ") { DefaultValue = 0, UseDefaultValue = true, BasePoint = origin, UseBasePoint = true });
            if (rotation.Status != PromptStatus.OK) throw new OperationCanceledException();
            bar.Origin = Store.V(origin);
            // The rotation turns AxisX in the UCS plane: X·cosθ + Y·sinθ. At θ = 90° AxisX becomes
            // the UCS Y axis, and at 0 it stays on X.
            bar.AxisX = Store.V(coordinates.Xaxis) * Math.Cos(rotation.Value) + Store.V(coordinates.Yaxis) * Math.Sin(rotation.Value);
            // AxisY is the cross product of two perpendicular unit vectors, so it needs no
            // normalising.
            bar.AxisY = V3.Cross(bar.PlaneNormal, bar.AxisX);
            // The bar is configured for its standard after the final orientation, before
            // validation and storage in CommitBar.
            new ObtaVio.Standards.StandardService().Configure(bar);
            CommitBar(bar);
            WriteBarSummary(bar);
        }


        /// <summary>
        /// Builds a SANS 282 coded bar from command-line prompts, shows a placement preview, asks
        /// for a rotation, and commits it.
        /// </summary>
        static void SansPrompts()
        {
            // The code is free text defaulting to "37"; the supported codes are listed in the
            // prompt.
            string code = Text("SANS shape code: " + string.Join(",", ObtaVio.Standards.StandardService.SupportedCodes), "37");
            var b = Input(ObtaVio.Standards.StandardService.ShapeForCode(code));
            b.Standard = "SANS 282:2011"; b.ShapeCode = code;
            var service = new ObtaVio.Standards.StandardService();
            // Bend and hook allowances for the chosen diameter and grade supply the defaults of
            // the radius-dependent prompts below.
            var plan = service.Allowances(b.Diameter, b.Grade);
            b.Dimensions = new List<double> { Number("A external dimension mm (multiples of 10)", 1000) };
            // Dimensions after A are named by letter; for example i = 1 gives "B" and i = 2 gives
            // "C".
            for (int i = 1; i < ObtaVio.Standards.StandardService.DimensionCount(code); i++)
                b.Dimensions.Add(Number(((char)('A' + i)) + " external dimension mm", (code == "39" && i == 1) ? Math.Ceiling(2 * (plan.InternalRadius + b.Diameter) / 10) * 10 : 500));
            // Code 51 asks for the internal radius, defaulting to the allowance radius plus 10
            // rounded up to 10. Half the diameter is then added so the stored radius is on the
            // centreline.
            if (code == "51") b.BendRadius = Number("Specified INTERNAL radius R mm", Math.Ceiling((plan.InternalRadius + 10) / 10) * 10) + b.Diameter / 2;
            // The bar is configured once before the preview so the jig draws the configured shape,
            // and again after orientation is final.
            service.Configure(b);
            var coordinates = Doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d;
            b.AxisX = Store.V(coordinates.Xaxis); b.AxisY = Store.V(coordinates.Yaxis); b.PlaneNormal = Store.V(coordinates.Zaxis);
            Point3d origin;
            using (var preview = new Autodesk.AutoCAD.DatabaseServices.Polyline())
            {
                preview.SetDatabaseDefaults(Doc.Database);
                var visual = new ShapePlacementPreview(preview, b);
                if (Doc.Editor.Drag(visual).Status != PromptStatus.OK) throw new OperationCanceledException();
                origin = visual.Point;
            }
            var rotation = Doc.Editor.GetAngle(new PromptAngleOptions("\nRotation <0>: ") { DefaultValue = 0, UseDefaultValue = true, BasePoint = origin, UseBasePoint = true });
            if (rotation.Status != PromptStatus.OK) throw new OperationCanceledException();
            b.Origin = Store.V(origin); b.PlaneNormal = Store.V(coordinates.Zaxis);
            b.AxisX = Store.V(coordinates.Xaxis) * Math.Cos(rotation.Value) + Store.V(coordinates.Yaxis) * Math.Sin(rotation.Value);
            b.AxisY = V3.Cross(b.PlaneNormal, b.AxisX);
            service.Configure(b); CommitBar(b);
            WriteBarSummary(b);
        }

        [CommandMethod("SBARSANSINFO")]
        public void SansInfo()
        {
            RunCommand("SBARSANSINFO", () =>
            {
                // Shows the SANS bend and hook allowances for a grade and diameter and changes
                // nothing in the drawing.
                string grade = Text("SANS steel type R or Y", "Y");
                double diameter = Number("Nominal bar diameter mm", 16);
                var plan = new ObtaVio.Standards.StandardService().Allowances(diameter, grade);
                CommandDialogs.Report("Bend and hook allowances", "SANS 282:2011 figs 2/3: internal r=" + plan.InternalRadius
                    + " mm; end bend n=" + plan.Bend + " mm; hook h=" + plan.Hook + " mm" + (plan.NonPreferred ? " (non-preferred size)" : "") + ". These allowances are not structural anchorage-design lengths.");
            });
        }

        [CommandMethod("SBARSHAPE")]
        public void Shape()
        {
            RunCommand("SBARSHAPE", () =>
            {
            // The core console picks a generic shape by keyword and builds it from prompts in
            // DrawShape.
            if (Process.GetCurrentProcess().ProcessName.Equals("accoreconsole", StringComparison.OrdinalIgnoreCase))
            {
                DrawShape(Keyword("Generic geometric shape", "Straight L U RectangularLink CircularLink Custom", "L"));
                return;
            }
            Desktop();
            // Local functions keep the dialogs out of this method, so hosts without WPF run it.
            void Desktop()
            {
            Bar bar;
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                var settings = Store.Settings(tr, Doc.Database);
                // The dialog starts from an L shape with dimensions 1000, 500 and 500 and the
                // drawing's default mark, diameter and cover.
                bar = new Bar { Mark = NextMark(tr, Doc.Database), Diameter = settings.DefaultDiameter,
                    Cover = settings.DefaultCover, Shape = "L", Dimensions = new List<double> { 1000, 500, 500 } };
            }
                var dialog = new ShapeDialog(bar);
                if (Application.ShowModalWindow(dialog) != true) return;
                var built = dialog.Result;
                var origin = Point("Shape insertion point: ");
                var cs = Doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d;
                var rotation = Doc.Editor.GetAngle(new PromptAngleOptions("\nRotation <0>: ")
                { DefaultValue = 0, UseDefaultValue = true, BasePoint = origin, UseBasePoint = true });
                if (rotation.Status != PromptStatus.OK) throw new OperationCanceledException();
                built.Origin = Store.V(origin);
                built.AxisX = Store.V(cs.Xaxis) * Math.Cos(rotation.Value) + Store.V(cs.Yaxis) * Math.Sin(rotation.Value);
                built.AxisY = V3.Cross(Store.V(cs.Zaxis), built.AxisX);
                built.PlaneNormal = Store.V(cs.Zaxis);
                // The dialog's vertices are local to the shape and are mapped into world space
                // using the origin and rotated axes chosen above.
                built.Vertices = ObtaVio.Geometry.Shapes.Place(built.Vertices, built.Origin, built.AxisX, built.AxisY);
                CommitBar(built);
            }
            });
        }

        [CommandMethod("SBARLINK")]
        public void Link()
        {
            // The keyword prompt offers only the two closed link shapes, and the chosen shape is
            // built in DrawShape.
            RunCommand("SBARLINK", () => DrawShape(Keyword("Link geometry (no automatic hook allowance)", "RectangularLink CircularLink", "RectangularLink")));
        }

        /// <summary>
        /// Builds a generic geometric bar from prompts. Custom shapes are picked vertex by vertex;
        /// others come from A, B and C dimensions and a bend radius, placed with a rotation.
        /// </summary>
        static void DrawShape(string shape)
        {
            var b = Input(shape);
            var cs = Doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d;
            if (shape == "Custom")
            {
                var custom = new List<Vertex>();
                var first = Point("First centreline vertex: ");
                custom.Add(new Vertex(Store.V(first)));
                var previous = first;
                while (true)
                {
                    // Each vertex prompt rubber-bands from the previous accepted point, and Enter
                    // (None) ends the list.
                    var next = Doc.Editor.GetPoint(new PromptPointOptions("\nNext vertex (Enter finishes): ")
                    { AllowNone = true, BasePoint = previous, UseBasePoint = true });
                    if (next.Status == PromptStatus.None) break;
                    if (next.Status != PromptStatus.OK) throw new OperationCanceledException();
                    // A point within 1e-6 of the previous vertex is ignored, so double clicks do
                    // not add zero-length segments.
                    if (next.Value.DistanceTo(previous) > 1e-6)
                    {
                        custom.Add(new Vertex(Store.V(next.Value)));
                        previous = next.Value;
                    }
                }
                b.Vertices = custom; b.PlaneNormal = Store.V(cs.Zaxis);
                // Custom bars keep the unrotated UCS axes, with the first picked vertex as origin.
                b.Origin = Store.V(first); b.AxisX = Store.V(cs.Xaxis); b.AxisY = Store.V(cs.Yaxis);
                CommitBar(b);
                return;
            }
            // A is the centreline diameter for a circular link and the intersection dimension for
            // every other shape.
            double a = Number(shape == "CircularLink" ? "Centreline diameter mm" : "A (centreline intersection dimension) mm", 1000);
            double v = 0, w = 0;
            // B is asked only for L, U and rectangular links, and C only for U; unused values stay
            // 0.
            if (shape == "L" || shape == "U" || shape == "RectangularLink")
                v = Number("B centreline dimension mm", 500);
            if (shape == "U") w = Number("C centreline dimension mm", 500);
            // Straight bars and circular links do not prompt for a bend radius and keep the one
            // set by Input.
            if (shape != "Straight" && shape != "CircularLink")
                b.BendRadius = Number("Centreline bend radius mm (project value)", 50);
            var local = Shapes.Create(shape, a, v, w, b.BendRadius);
            var origin = Point("Insertion point: ");
            var rotation = Doc.Editor.GetAngle(new PromptAngleOptions("\nRotation <0>: ")
            { DefaultValue = 0, UseDefaultValue = true, BasePoint = origin, UseBasePoint = true });
            if (rotation.Status != PromptStatus.OK) throw new OperationCanceledException();
            b.AxisX = Store.V(cs.Xaxis) * Math.Cos(rotation.Value) + Store.V(cs.Yaxis) * Math.Sin(rotation.Value);
            b.AxisY = V3.Cross(Store.V(cs.Zaxis), b.AxisX);
            b.Origin = Store.V(origin); b.PlaneNormal = Store.V(cs.Zaxis);
            b.Vertices = Shapes.Place(local, b.Origin, b.AxisX, b.AxisY);
            b.Closed = shape == "RectangularLink" || shape == "CircularLink";
            // All three values are stored, including zeros, so the dimension list always has three
            // entries.
            b.Dimensions = new List<double> { a, v, w };
            // Closed links get a remark that their closure detail is not verified.
            if (b.Closed) b.Remarks = "Closed geometric loop only; hook/closure detail NOT VERIFIED";
            CommitBar(b);
        }

        /// <summary>
        /// Creates a distributed bar group. The user picks a zone line across the bars and a far
        /// endpoint for the bar direction, sets spacing and pattern options, previews the count,
        /// and stores the group if accepted.
        /// </summary>
        public static void DrawGroup(string pattern)
        {
            var b = Input("Straight");
            // The template always represents one bar; the group's distribution sets the count.
            b.Quantity = 1;
            var start = Point("Zone start (first end of the distribution range): ");
            var planeNormal = Store.V(Doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Zaxis);
            Point3d end;
            V3 across;
            // The zone end is asked for again until ZoneAxis accepts the line, and each rejection
            // prints its reason instead of ending the command.
            while (true)
            {
                end = Point("Zone end (across the row of bars, not along a bar): ", start);
                try { GroupPicking.ZoneAxis(Store.V(start), Store.V(end), planeNormal); break; }
                catch (ArgumentException ex) { Doc.Editor.WriteMessage("\n" + ex.Message); }
            }
            while (true)
            {
                var barEnd = Point("Bar far endpoint (pick to either side of the zone line): ", start);
                // The bar endpoint is asked for again until BarVector accepts it. Every pattern
                // except Fan passes true as the last argument.
                try { across = GroupPicking.BarVector(Store.V(start), Store.V(end), Store.V(barEnd), planeNormal, pattern != "Fan"); break; }
                catch (ArgumentException ex) { Doc.Editor.WriteMessage("\n" + ex.Message); }
            }
            var group = new BarGroup { Template = b, Start = Store.V(start), End = Store.V(end),
                Direction = across.Unit(), Length = across.Length, Pattern = pattern, DeductEndCover = true };
            // The plane normal comes from bar direction × zone direction, so its sign follows the
            // side of the zone line on which the far endpoint was picked.
            b.PlaneNormal = V3.Cross(group.Direction, (group.End - group.Start).Unit()).Unit();
            b.AxisX = group.Direction; b.AxisY = V3.Cross(b.PlaneNormal, b.AxisX).Unit();
            b.Cover = Number("Nominal edge cover mm", b.Cover, true);
            group.RequestedSpacing = Number("Requested spacing mm", 150);
            // Choosing Quantity locks the bar count, with 5 as the default, instead of fitting
            // bars at the requested spacing.
            group.LockQuantity = Keyword("Distribution control", "Spacing Quantity", "Spacing") == "Quantity";
            if (group.LockQuantity) group.LockedQuantity = Integer("Locked bar count", 5);
            // Each pattern asks only for its own extra value: the last bar length for Step, the
            // shortening for Stagger, and the return length with bend radius for Reverse.
            if (pattern == "Step") group.EndLength = Number("Last bar length mm", group.Length + 500);
            if (pattern == "Stagger") group.Stagger = Number("Alternate shortening mm", 200);
            if (pattern == "Reverse")
            {
                group.ReturnLength = Number("L return centreline length mm", 200);
                b.BendRadius = Number("Centreline bend radius mm", 50);
            }
            // The group is built once as a preview to report its count and spacing, and to decide
            // on promotion to a scheduling standard before anything is stored.
            var preview = Groups.Build(group);
            var settings = DrawingSettings();
            if (settings.ProjectCodeSelected && new[] { "Parallel", "Step", "Stagger" }.Contains(pattern))
            {
                double step = ProjectCodes.Family(settings) == "British" ? 5 : 10;
                // Promotion needs every previewed bar to be straight with a length that is a whole
                // number of 5 mm (British) or 10 mm steps, as in CommitBar.
                if (preview.All(p => p.Shape == "Straight" && Math.Abs(p.Dimensions[0] / step - Math.Round(p.Dimensions[0] / step)) < 1e-7))
                { b.Standard = ProjectCodes.Scheduling(settings); b.ShapeCode = ProjectCodes.Family(settings) == "British" ? "00" : "20"; }
            }
            Doc.Editor.WriteMessage("\n" + preview.Count + " bars; actual spacing " + preview[0].Spacing.ToString("0.###") + " mm.");
            // The group is stored only when the user accepts after seeing the count and actual
            // spacing.
            if (Keyword("Place reinforcement group", "Accept Cancel", "Accept") == "Cancel") return;
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                // ReplaceGroup stores the group together with its bars in one transaction.
                Store.ReplaceGroup(tr, Doc.Database, group, Store.Settings(tr, Doc.Database));
                Store.Reconcile(tr, Doc.Database);
                tr.Commit();
            }
            Plugin.RefreshPalette();
        }

        [CommandMethod("SBARGROUP")]
        public void Group()
        {
            // This and the next four commands differ only in the pattern name passed to DrawGroup.
            RunCommand("SBARGROUP", () => DrawGroup("Parallel"));
        }

        [CommandMethod("SBARSTEP")]
        public void Step()
        {
            RunCommand("SBARSTEP", () => DrawGroup("Step"));
        }

        [CommandMethod("SBARSTAGGER")]
        public void Stagger()
        {
            RunCommand("SBARSTAGGER", () => DrawGroup("Stagger"));
        }

        [CommandMethod("SBARREVERSE")]
        public void Reverse()
        {
            RunCommand("SBARREVERSE", () => DrawGroup("Reverse"));
        }

        [CommandMethod("SBARFAN")]
        public void Fan()
        {
            RunCommand("SBARFAN", () => DrawGroup("Fan"));
        }

        [CommandMethod("SBAREDIT")]
        public void Edit()
        {
            RunCommand("SBAREDIT", () =>
            {
                // A bar is picked first; on the desktop the workflow editor is tried, then the
                // wizard-set editor for bars with a detail id, and finally the properties view.
                var binding = Pick();
                if (IsDesktop)
                {
                    // A true return means the workflow editor handled the bar, so no other editor
                    // opens.
                    if (BarDrawingWorkflow.Edit(binding)) return;
                    if (!string.IsNullOrEmpty(binding.Data.DetailId))
                    {
                        if (WizardSetEditing.Show(binding)) return;
                        Plugin.ShowProperties(binding);
                        return;
                    }
                    Plugin.ShowProperties(binding);
                }
                else
                {
                    // Without a desktop, the palette is shown and the picked bar is selected in
                    // it.
                    Plugin.ShowPalette();
                    Plugin.Select(binding);
                }
            });
        }

        [CommandMethod("OBTAVIO")]
        public void Open()
        {
            RunCommand("OBTAVIO", () => Plugin.ShowPalette());
        }

        [CommandMethod("SBARDELETE")]
        public void Delete()
        {
            // Deletes the picked bar, or every bar in its group, together with each bar's label.
            RunCommand("SBARDELETE", () =>
            {
                var selected = Pick();
                bool groupAvailable = !string.IsNullOrEmpty(selected.Data.GroupId);
                // A whole-group delete is possible only when the bar has a group: the dialog
                // offers "Group" only then, and the keyword prompt is skipped and gives false for
                // ungrouped bars.
                bool whole = IsDesktop
                    ? CommandDialogs.Choice("Delete reinforcement",
                        "Selected mark: " + selected.Data.Mark + "\nMember: " + selected.Data.Member +
                        (groupAvailable ? "\nChoose this bar or its complete parent group." : "\nDelete this reinforcement and its associated annotation."),
                        "Delete", groupAvailable ? "Bar Group" : "Bar", groupAvailable ? "Group" : "Bar", "Delete") == "Group"
                    : groupAvailable && Keyword("Delete", "Bar Group", "Group") == "Group";
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    // The matching bars are copied to a list before erasing, so erasing does not
                    // disturb the enumeration.
                    foreach (var b in Store.Bars(tr, Doc.Database).Where(b => whole
                        ? b.Data.GroupId == selected.Data.GroupId : b.EntityId == selected.EntityId).ToList())
                    {
                        // The label is erased by its handle before the bar entity itself is
                        // erased.
                        Store.Erase(tr, Doc.Database, b.Data.LabelHandle);
                        tr.GetObject(b.EntityId, OpenMode.ForWrite).Erase();
                    }
                    Store.Reconcile(tr, Doc.Database);
                    tr.Commit();
                }
                Plugin.RefreshPalette();
            });
        }

        [CommandMethod("SBARLABEL")]
        public void Label()
        {
            // Places a normal label, while SBARANNOTATE passes true for a reference callout.
            RunCommand("SBARLABEL", () => PlaceLabel(false));
        }

        [CommandMethod("SBARANNOTATE")]
        public void ReferenceCallout()
        {
            RunCommand("SBARANNOTATE", () => PlaceLabel(true));
        }

        /// <summary>
        /// Drags a bar's label or its group's label to a new position near the picked point. For an
        /// individual bar it also records where along the bar the label is anchored.
        /// </summary>
        static void PlaceLabel(bool reference)
        {
            var selected = Pick();
            using (var transaction = Doc.Database.TransactionManager.StartTransaction())
            {
                // Scale and text height are updated only when a scripted scale answer is present;
                // interactive runs use the stored values.
                if (PromptValueScope.Read("Drawing scale denominator (1 : n)", out string scriptedScale))
                {
                    var updated = Store.Settings(transaction, Doc.Database);
                    updated.AnnotationScale = Number("Drawing scale denominator (1 : n)", updated.AnnotationScale);
                    updated.PaperTextHeight = Number("Printed annotation height mm", updated.PaperTextHeight);
                    Store.SaveSettings(transaction, Doc.Database, updated);
                }
                // Reference callouts apply the reference drawing style; normal labels only
                // reconcile the drawing.
                if (reference) Store.ApplyDrawingStyle(transaction, Doc.Database, true);
                else Store.Reconcile(transaction, Doc.Database);
                var settings = Store.Settings(transaction, Doc.Database);
                var current = Store.Get(transaction, selected.EntityId);
                var group = Store.Groups(transaction, Doc.Database)
                    .FirstOrDefault(g => g.Id == current.Data.GroupId);
                // Grouped bars share the group label, so the group's handle is used instead of the
                // bar's.
                string labelHandle = group == null ? current.Data.LabelHandle : group.LabelHandle;
                var annotationId = Store.ByHandle(Doc.Database, labelHandle);
                var annotation = (Entity)transaction.GetObject(annotationId, OpenMode.ForWrite);
                var member = (Autodesk.AutoCAD.DatabaseServices.Polyline)transaction.GetObject(current.EntityId, OpenMode.ForRead);
                // The anchor is the point on the bar nearest the picked point, or nearest the
                // label's current position when no point was picked.
                var target = member.GetClosestPointTo(selected.PickedPoint ?? Store.AnnotationPosition(annotation), false);
                // The preview gets the range vector for a group so the callout can follow it, and
                // a null range for an individual bar.
                using (var preview = new AnnotationPlacementPreview(
                    annotation, target, settings.Notation == "ReferenceDrawing",
                    group == null ? (V3?)null : Store.AnnotationRangeVector(group)))
                {
                    if (Doc.Editor.Drag(preview).Status != PromptStatus.OK) throw new OperationCanceledException();
                    Store.SetAnnotationPosition(annotation, preview.Position);
                }
                if (group == null)
                {
                    // The anchor fraction is the distance along the bar divided by its length,
                    // clamped to 0–1. Example: 500 mm along a 2000 mm bar gives 0.25. A length
                    // under 1e-9 gives 0.
                    current.Data.LabelAnchorFraction = member.Length < 1e-9 ? 0 : Math.Max(0, Math.Min(1, member.GetDistAtPoint(target) / member.Length));
                    // The changed bar data is serialised to JSON and written back onto the bar
                    // entity under its record key.
                    Store.WriteEntity(transaction, transaction.GetObject(current.EntityId, OpenMode.ForWrite), "OBTAVIO_BAR_V1", Json.Write(current.Data));
                }
                Store.Reconcile(transaction, Doc.Database);
                transaction.Commit();
            }
            Plugin.RefreshPalette();
        }

        [CommandMethod("SBARANNOTATIONSCALE")]
        public void AnnotationScale()
        {
            RunCommand("SBARANNOTATIONSCALE", () =>
            {
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    var s = Store.Settings(tr, Doc.Database);
                    // Both values go through Number, so each must be positive; the style is then
                    // applied again so annotations use the new values.
                    s.AnnotationScale = Number("Drawing scale denominator (1 : n)", s.AnnotationScale);
                    s.PaperTextHeight = Number("Printed annotation height mm", s.PaperTextHeight);
                    Store.SaveSettings(tr, Doc.Database, s);
                    Store.ApplyDrawingStyle(tr, Doc.Database, true);
                    tr.Commit();
                }
                Plugin.RefreshPalette();
            });
        }

        [CommandMethod("SBARUPDATE")]
        public void Update()
        {
            // The confirmation report is shown only on the desktop; other hosts just synchronise.
            RunCommand("SBARUPDATE", () => { Plugin.Synchronize(Doc); if (IsDesktop) CommandDialogs.Report("Drawing synchronized", "Reinforcement metadata, annotations and bending schedules have been refreshed."); });
        }
        [CommandMethod("SBARSCHEDULE")]
        public void Schedule()
        {
            RunCommand("SBARSCHEDULE", () =>
            {
                var origin = Point("Schedule insertion point: ");
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    // Reconcile returns the schedule rows, which fill a new table at the picked
                    // point.
                    var rows = Store.Reconcile(tr, Doc.Database);
                    var table = new Table();
                    table.SetDatabaseDefaults(Doc.Database);
                    table.Position = origin;
                    // The table is appended to the drawing before Store.Table fills it.
                    Store.Append(tr, Doc.Database, table);
                    Store.Table(tr, Doc.Database, table, rows, Store.Settings(tr, Doc.Database));
                    tr.Commit();
                }
                Plugin.ShowPalette();
            });
        }

        [CommandMethod("SBARVALIDATE")]
        public void Validate()
        {
            RunCommand("SBARVALIDATE", () =>
            {
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    var bindings = Store.Bars(tr, Doc.Database);
                    // Schedule rows, groups and diagnostics are all computed from the same
                    // transaction, so the report describes one consistent state.
                    var rows = new ObtaVio.Scheduling.ScheduleService().Build(bindings.Select(b => b.Data), Store.Settings(tr, Doc.Database));
                    var groups = Store.Groups(tr, Doc.Database);
                    // The duplicate count is total bindings minus distinct ids. Example: 10 bars
                    // with 9 distinct ids gives 1.
                    int duplicateIdentifiers = bindings.Count - bindings.Select(b => b.Data.Id).Distinct().Count();
                    var issues = ScheduleDiagnostics.Analyze(bindings.Select(b => b.Data), Store.Settings(tr, Doc.Database));
                    // The desktop opens the checks palette and prints only the issue count; other
                    // hosts get the full text report.
                    if (IsDesktop) { Plugin.ShowScheduleChecks(); Doc.Editor.WriteMessage("\n" + issues.Count + " schedule issues; click a line in the Schedule checks list to select its reinforcement."); }
                    else CommandDialogs.Report("Drawing validation",
                        bindings.Count + " smart bars; " + groups.Count + " groups; "
                        + rows.Count(r => r.Conflict) + " conflicting schedule rows; "
                        + duplicateIdentifiers + " duplicate identifiers; "
                        + groups.Count(g => g.NeedsReview) + " zones need review.\n"
                        + rows.Count(r => r.StandardRulesApplied) + " rows use implemented standard rules; "
                        + rows.Count(r => r.StandardInputInvalid) + " invalid standard specifications. Full schedule/fabrication review remains required.\n"
                        + string.Join("\n", issues.Select(i => i.Severity + " / " + i.Code + " / " + i.Member + " / " + i.Marks + ": " + i.Message)));
                }
            });
        }

        [CommandMethod("SBARRENUMBER")]
        public void Renumber()
        {
            RunCommand("SBARRENUMBER", () =>
            {
                string prefix = Text("Mark prefix", "B");
                int start = Integer("First mark number", 1);
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    // All bars are renumbered from the given prefix and first number in one
                    // transaction.
                    Store.RenumberBars(tr, Doc.Database, prefix, start);
                    tr.Commit();
                }
                Plugin.RefreshPalette();
            });
        }

        [CommandMethod("SBARSETTINGS")]
        public void SettingsCommand()
        {
            RunCommand("SBARSETTINGS", () =>
            {
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    var s = Store.Settings(tr, Doc.Database);
                    // Every numeric setting goes through Number, so it must be positive.
                    s.Density = Number("Steel density kg/m3", s.Density);
                    s.TextHeight = Number("Text height drawing mm", s.TextHeight);
                    s.CuttingIncrement = Number("Geometric cutting length rounding increment mm", s.CuttingIncrement);
                    s.Rounding = Keyword("Rounding", "Up Nearest", s.Rounding);
                    // The notation keyword controls label format and also the mark prefix chosen
                    // by NextMark.
                    s.Notation = Keyword("Label format",
                        "CountTypeDiameterSpacing TypeAtSpacing ReferenceDrawing", s.Notation);
                    Store.SaveSettings(tr, Doc.Database, s);
                    Store.Reconcile(tr, Doc.Database);
                    tr.Commit();
                }
                Plugin.RefreshPalette();
            });
        }

        [CommandMethod("SBARSTYLE")]
        public void DrawingStyleCommand()
        {
            RunCommand("SBARSTYLE", () =>
            {
                string presentation = Keyword("Drawing presentation", "Reference Standard", "Reference");
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    // "Reference" switches the reference presentation on; "Standard" passes false.
                    Store.ApplyDrawingStyle(tr, Doc.Database, presentation == "Reference");
                    tr.Commit();
                }
                Plugin.RefreshPalette();
                Doc.Editor.WriteMessage("\nDrawing style applied. SBARANNOTATE places reference callouts. SBARANNOTATIONSCALE sets paper height and drawing scale.");
            });
        }

        [CommandMethod("SBARTITLE")]
        public void TitleCommand()
        {
            RunCommand("SBARTITLE", () =>
            {
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    var settings = Store.Settings(tr, Doc.Database);
                    // A drawing with no stored title starts from an empty title, and each prompt
                    // defaults to the current field value.
                    var t = settings.Title ?? new ScheduleTitle();
                    t.ProjectName = Text("Project name", t.ProjectName);
                    t.ProjectNumber = Text("Project number", t.ProjectNumber);
                    t.Component = Text("Component type", t.Component);
                    t.Location = Text("Component location", t.Location);
                    t.DrawingReference = Text("Layout drawing reference", t.DrawingReference);
                    t.ScheduleNumber = Text("Schedule number", t.ScheduleNumber);
                    t.Revision = Text("Revision (optional)", t.Revision);
                    t.DesignOrganization = Text("Design organization", t.DesignOrganization);
                    t.PreparedDate = Text("Prepared date yyyy-MM-dd", t.PreparedDate);
                    t.EngineerInitials = Text("Engineer initials", t.EngineerInitials);
                    t.CheckerInitials = Text("Checker initials", t.CheckerInitials);
                    settings.Title = t;
                    // The title is saved without reconciling, so existing annotations and
                    // schedules are not regenerated.
                    Store.SaveSettings(tr, Doc.Database, settings);
                    tr.Commit();
                    Doc.Editor.WriteMessage("\nSchedule title stored in this DWG. Run SBARSANSAUDIT for issue findings.");
                }
            });
        }

        [CommandMethod("SBARSANSAUDIT")]
        public void SansAudit()
        {
            RunCommand("SBARSANSAUDIT", () =>
            {
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    // The audit only reads the drawing; the transaction is disposed of without
                    // commit.
                    var audit = SansIssueAudit.Build(Store.Bars(tr, Doc.Database).Select(b => b.Data), Store.Settings(tr, Doc.Database));
                    Doc.Editor.WriteMessage("\n" + audit.Status + "; " + audit.Findings.Count + " unresolved findings.");
                    foreach (var finding in audit.Findings)
                        Doc.Editor.WriteMessage("\n[" + finding.Clause + "] " + finding.BarId + " " + finding.Message);
                }
            });
        }

        [CommandMethod("SBAREXPORT")]
        public void ExportCommand()
        {
            // The keyword is lowercased to form the file extension used by Export.
            RunCommand("SBAREXPORT", () => Export(Keyword("Export format", "CSV XLSX", "CSV").ToLowerInvariant()));
        }

        /// <summary>
        /// Writes the schedule to a CSV or XLSX file plus a shape-sketch HTML file next to it. The
        /// issue flag is passed to the schedule document builder.
        /// </summary>
        public static void Export(string extension, bool issue = false)
        {
            // The nested command name is not in EnsureProjectCode's list, so exporting never asks
            // for a drawing code.
            RunCommand("SBEXPORTFILE", () =>
            {
                string file;
                if (IsDesktop)
                {
                    // A null file name means the save dialog was dismissed, and the export stops
                    // without writing.
                    file = Save(); if (file == null) return;
                    // Local functions keep the dialogs out of this method, so hosts without WPF run it.
                    string Save()
                    {
                    var dialog = new Microsoft.Win32.SaveFileDialog { Filter = extension.ToUpperInvariant() + " files (*." + extension + ")|*." + extension,
                        DefaultExt = extension, FileName = "ObtaVio-schedule." + extension, Title = "Export OBTAVIO schedule" };
                    if (dialog.ShowDialog() != true) return null;
                    return dialog.FileName;
                    }
                }
                else
                {
                    var options = new PromptSaveFileOptions("\nExport bar schedule");
                    options.Filter = extension.ToUpperInvariant() + " files (*." + extension + ")|*." + extension;
                    options.DialogCaption = "OBTAVIO schedule";
                    options.InitialFileName = "ObtaVio-schedule." + extension;
                    var prompt = Doc.Editor.GetFileNameForSave(options);
                    if (prompt.Status != PromptStatus.OK) return;
                    file = prompt.StringResult;
                }
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    var bindings = Store.Bars(tr, Doc.Database).ToList();
                    var bars = bindings.Select(b => b.Data).ToList();
                    var settings = Store.Settings(tr, Doc.Database);
                    var document = ScheduleDocument.Build(bars, settings, issue);
                    var scheduleRows = new ScheduleService().Build(bars, settings);
                    // Only "xlsx" writes a workbook; any other extension writes CSV.
                    if (extension == "xlsx") ScheduleExport.Xlsx(file, scheduleRows, document);
                    else ScheduleExport.Csv(file, scheduleRows, document);
                    // ChangeExtension replaces the last extension: "schedule.csv" becomes
                    // "schedule.shapes.html".
                    ShapeSketchExport.Write(System.IO.Path.ChangeExtension(file, ".shapes.html"), bars, document);
                    // Nothing in the drawing changes, and the transaction is never committed.
                    Doc.Editor.WriteMessage("\nExported " + scheduleRows.Count + " rows.");
                }
            });
        }

        /// <summary>
        /// Edits the drawing-wide material and casting inputs held in the settings; blank values
        /// stay unset.
        /// </summary>
        [CommandMethod("SBARDETAILINPUTS")]
        public void DrawingDetailingInputs()
        {
            Run(() =>
            {
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    var settings = Store.Settings(tr, Doc.Database);
                    var fields = ProjectDetailingInputs.Fields(settings);
                    Dictionary<string, string> values;
                    if (IsDesktop)
                    {
                        values = Dialog(); if (values == null) return;
                        // Local functions keep the dialogs out of this method, so hosts without WPF run it.
                        Dictionary<string, string> Dialog()
                        {
                        var dialog = new ParameterDialog("Drawing detailing inputs",
                            "Enter shared material and casting values once. They fill unset values on reinforcement sets; set overrides remain available in Detailing checks. The drawing-wide cover is a minimum for all sets. Blank values stay unset. No design references are needed.", fields, "Save inputs");
                        dialog.ValidateValues = valueSet =>
                        {
                            // The dialog validator parses the trial values into the settings and
                            // returns the error text, or null when they parse.
                            try { ProjectDetailingInputs.Parse(settings, valueSet); return null; }
                            catch (Exception ex) { return ex.Message; }
                        };
                        if (Application.ShowModalWindow(dialog) != true) return null;
                        return dialog.Values;
                        }
                    }
                    else
                    {
                        // Read-only fields are shown only in the dialog and are never prompted on
                        // the command line.
                        foreach (var field in fields.Where(f => f.Kind != "ReadOnly")) field.Value = Text(field.Label, field.Value);
                        values = fields.ToDictionary(f => f.Key, f => f.Normalize());
                    }
                    // The parsed result is what gets saved, so values that fail to parse throw
                    // before the save.
                    Store.SaveSettings(tr, Doc.Database, ProjectDetailingInputs.Parse(settings, values));
                    Store.Reconcile(tr, Doc.Database);
                    tr.Commit();
                }
                Plugin.RefreshPalette();
            });
        }

        /// <summary>
        /// Edits the design code, national annex and mark scope; the design code field is read-only
        /// here and is changed with SBARCODE.
        /// </summary>
        [CommandMethod("SBARDETAILRULES")]
        public void DetailingRules()
        {
            Run(() =>
            {
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    var settings = Store.Settings(tr, Doc.Database);
                    // The field order of code, annex and marks is relied on below, where the
                    // values are read by index.
                    var fields = new List<ParameterField>
                    {
                        new ParameterField { Key = "Code", Label = "Drawing structural code (SBARCODE to change)", Kind = "ReadOnly",
                            Choices = ConcreteDesignProfiles.Choices.Concat(new[] { settings.DesignCode }).Distinct().ToArray(),
                            Value = ConcreteDesignProfiles.Normalize(settings.DesignCode) },
                        new ParameterField { Key = "Annex", Label = "National Annex / project specification", Value = settings.NationalAnnex },
                        new ParameterField { Key = "Marks", Label = "Fabrication mark scope", Kind = "Choice", Choices = new[] { "Member", "Schedule" }, Value = settings.MarkScope }
                    };
                    if (IsDesktop)
                    {
                        if (!Accepted()) return;
                        // Local functions keep the dialogs out of this method, so hosts without WPF run it.
                        bool Accepted() => Application.ShowModalWindow(new ParameterDialog("Detailing rule basis",
                            "Select the project's structural design basis independently of BS/SANS scheduling. SANS 10100-1:2000 and BS 8110-1:1997 have separate numerical rules. Missing design inputs remain not checked.",
                            fields, "Save")) == true;
                    }
                    else
                    {
                        foreach (var field in fields.Where(f => f.Kind != "ReadOnly")) field.Value = Text(field.Label, field.Value);
                    }
                    // The code is normalised again on save, so it is stored in the same form that
                    // was shown.
                    settings.DesignCode = ConcreteDesignProfiles.Normalize(fields[0].Normalize());
                    settings.NationalAnnex = fields[1].Normalize(); settings.MarkScope = fields[2].Normalize();
                    Store.SaveSettings(tr, Doc.Database, settings);
                    Store.Reconcile(tr, Doc.Database);
                    tr.Commit();
                }
                Plugin.RefreshPalette();
            });
        }

        [CommandMethod("SBARDETAILCHECKS")]
        public void DetailingChecksCommand()
        {
            Run(() =>
            {
                // Edits the detailing check inputs on a picked bar; the bar is copied so nothing
                // is written until commit.
                var selected = Pick();
                var bar = selected.Data.Copy();
                ObtaVio.Core.Settings inputSettings;
                using (var readTransaction = Doc.Database.TransactionManager.StartOpenCloseTransaction())
                    inputSettings = Store.Settings(readTransaction, Doc.Database);
                var fields = ObtaVio.UI.DetailingInputs.Fields(bar, inputSettings);
                Dictionary<string, string> values;
                if (IsDesktop)
                {
                    values = Dialog(); if (values == null) return;
                    // Local functions keep the dialogs out of this method, so hosts without WPF run it.
                    Dictionary<string, string> Dialog()
                    {
                    var dialog = new ParameterDialog("Detailing checks: " + bar.Member + " / " + bar.Mark,
                        "Calculated checks and measured values are automatic. Enter remaining required limits and any unmeasured anchorage or lap overlap. Shared materials are set in Detailing inputs. Blank numeric limits remain unchecked. No design references are required.", fields, "Save checks");
                    dialog.ValidateValues = valueSet =>
                    {
                        try { ObtaVio.UI.DetailingInputs.Parse(bar, valueSet, inputSettings); return null; }
                        catch (Exception ex) { return ex.Message; }
                    };
                    if (Application.ShowModalWindow(dialog) != true) return null;
                    return dialog.Values;
                    }
                }
                else
                {
                    foreach (var field in fields.Where(f => f.Kind != "ReadOnly"))
                    {
                        // An unchanged answer is not set again: a units field's change clears its provided value.
                        var answer = Text(field.Label, field.Value); if (answer != field.Value) field.Value = answer;
                    }
                    values = fields.ToDictionary(f => f.Key, f => f.Normalize());
                }
                // The grade comes from the "Steel notation" answer, which must be among the
                // returned values.
                bar.Grade = values["Steel notation"];
                bar.Detailing = ObtaVio.UI.DetailingInputs.Parse(bar, values, inputSettings);
                // Two signatures are stored with the parsed detailing: one of the bar's drawing
                // context and one of the bar itself.
                bar.Detailing.VerifiedContextSignature = ObtaVio.Core.DetailingContext.Signature(bar, inputSettings);
                bar.Detailing.VerifiedSignature = ObtaVio.Scheduling.DetailingChecks.Signature(bar);
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    // The rule basis records the design code and national annex, joined by " | ".
                    bar.Detailing.RuleBasis = Store.Settings(tr, Doc.Database).DesignCode + " | " + Store.Settings(tr, Doc.Database).NationalAnnex;
                    // The live record is found again by bar id; Single throws if the id is missing
                    // or duplicated.
                    var current = Store.Bars(tr, Doc.Database).Single(v => v.Data.Id == bar.Id);
                    var wizard = WizardSetEditing.Definition(tr, Doc.Database, bar);
                    // A wizard set receives only the new detailing and grade, while other bars are
                    // replaced whole.
                    if (wizard != null)
                    {
                        var edit = WizardSetEditing.Current(wizard, bar.DetailRole);
                        edit.Detailing = bar.Detailing; edit.Grade = bar.Grade;
                        WizardSetEditing.Apply(tr, Doc.Database, current, edit);
                    }
                    else Store.UpdateBar(tr, Doc.Database, current, bar, Store.Settings(tr, Doc.Database));
                    Store.Reconcile(tr, Doc.Database);
                    tr.Commit();
                }
                Plugin.RefreshPalette();
            });
        }

        [CommandMethod("SBARISSUE")]
        public void IssueSchedule()
        {
            // Issue exports default to XLSX and pass true so the schedule document is built in
            // issue form.
            Run(() => Export(Keyword("Issue export format", "CSV XLSX", "XLSX").ToLowerInvariant(), true));
        }

        [CommandMethod("SBARREVIEW")]
        public void ReviewDrawing()
        {
            // Scans the drawing for annotation issues and applies the corrections the user
            // approves. On the desktop it scans again after each applied batch, until the dialog
            // is dismissed.
            Run(() =>
            {
                string undone = null;
                while (true)
                {
                    // Each pass scans again, so the dialog always lists findings for the current
                    // drawing state.
                    var session = DrawingReviewEngine.Scan(Doc.Database);
                    if (!IsDesktop)
                    {
                        Doc.Editor.WriteMessage("\n" + session.Report.Findings.Count + " drawing issues; " + session.Report.FixCount + " proposed corrections.");
                        foreach (var finding in session.Report.Findings) Doc.Editor.WriteMessage("\n" + finding.Level + " / " + finding.Member + " / " + finding.Mark + ": " + finding.Message + " " + finding.Action);
                        // The console applies every fixable finding at once, but only after an
                        // explicit Yes, and then ends.
                        if (session.Report.FixCount == 0 || Keyword("Apply proposed annotation corrections?", "Yes No", "No") != "Yes") return;
                        int appliedWithoutUi = DrawingReviewEngine.Apply(Doc.Database, session, session.Report.Findings.Where(f => f.CanFix).Select(f => f.Id));
                        Plugin.AcceptDrawingReview(Doc);
                        Doc.Editor.WriteMessage("\nApplied " + appliedWithoutUi + " approved corrections. Use U to undo this batch.");
                        return;
                    }
                    if (!Reviewed()) return;
                    // Local functions keep the dialogs out of this method, so hosts without WPF run it.
                    bool Reviewed()
                    {
                    var dialog = new DrawingReviewDialog(session.Report, undone);
                    var dialogResult = Application.ShowModalWindow(dialog);
                    // Dismissing the dialog ends the review; if a finding was chosen for locating,
                    // its entities are zoomed to and selected first.
                    if (dialogResult != true)
                    {
                        if (dialog.LocateFinding != null) LocateReview(dialog.LocateFinding);
                        return false;
                    }
                    try
                    {
                        int applied = DrawingReviewEngine.Apply(Doc.Database, session, dialog.ApprovedIds);
                        Plugin.AcceptDrawingReview(Doc);
                        Doc.Editor.Regen();
                        // The message is handed to the next dialog pass so the user sees what was
                        // applied.
                        undone = "Applied " + applied + " approved corrections. The drawing has been checked again. Use AutoCAD Undo to undo this batch.";
                    }
                    catch (InvalidOperationException ex)
                    {
                        // A refused batch is reported, the message is cleared, and the loop scans
                        // again.
                        System.Windows.MessageBox.Show(ex.Message, "Drawing review — no changes saved", MessageBoxButton.OK, MessageBoxImage.Information);
                        undone = null;
                    }
                    return true;
                    }
                }
            });
        }

        /// <summary>
        /// Zooms to the entities of a review finding and selects them, using only handles that
        /// resolve to live entities in the current space.
        /// </summary>
        static void LocateReview(ObtaVio.Geometry.DrawingReviewFinding finding)
        {
            using (var tr = Doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var ids = finding.Handles.Select(h => Store.ByHandle(Doc.Database, h))
                    .Where(id => !id.IsNull && !id.IsErased)
                    .Where(id => (tr.GetObject(id, OpenMode.ForRead) as Entity)?.OwnerId == Doc.Database.CurrentSpaceId)
                    .ToArray();
                // With nothing left to show, the view and selection stay unchanged.
                if (ids.Length == 0) return;
                Extents3d? extents = null;
                foreach (var id in ids)
                {
                    try
                    {
                        var e = ((Entity)tr.GetObject(id, OpenMode.ForRead)).GeometricExtents;
                        // The extents are merged into one box; entities without extents throw and
                        // are skipped.
                        if (extents == null) extents = e; else { var box = extents.Value; box.AddExtents(e); extents = box; }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { }
                }
                if (extents != null)
                {
                    using (var view = Doc.Editor.GetCurrentView())
                    {
                        // This matrix maps view coordinates to world coordinates: the view plane
                        // is placed at the target, then the view twist is applied, so its inverse
                        // brings the world box into view coordinates.
                        var toView = Matrix3d.Displacement(view.Target - Point3d.Origin) * Matrix3d.PlaneToWorld(view.ViewDirection);
                        toView = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * toView;
                        var local = extents.Value;
                        local.TransformBy(toView.Inverse());
                        // Each side is at least 100 units and gets a 30% margin. Example: a 400 by
                        // 100 box becomes 520 by 130.
                        double width = Math.Max(100, local.MaxPoint.X - local.MinPoint.X) * 1.3;
                        double height = Math.Max(100, local.MaxPoint.Y - local.MinPoint.Y) * 1.3;
                        double aspect = view.Width / view.Height;
                        view.CenterPoint = new Point2d((local.MinPoint.X + local.MaxPoint.X) / 2, (local.MinPoint.Y + local.MaxPoint.Y) / 2);
                        // The window keeps the view's aspect ratio. With aspect 2 the example
                        // gives width max(520, 260) = 520 and height 260.
                        view.Width = Math.Max(width, height * aspect);
                        view.Height = view.Width / aspect;
                        Doc.Editor.SetCurrentView(view);
                    }
                }
                // The located entities become the implied selection, so the next command can use
                // them.
                Doc.Editor.SetImpliedSelection(ids);
                Doc.Editor.Regen();
            }
        }

        [CommandMethod("SBARLICENSE", CommandFlags.Session)]
        public void LicenceManager()
        {
            LicenseGate.Show();
        }

        [CommandMethod("SBARMEMBER", CommandFlags.UsePickSet)]
        public void AssignMember()
        {
            Run(() =>
            {
                // The pick-set flag lets the command use entities selected before it started,
                // otherwise it asks for a selection.
                var selection = Doc.Editor.GetSelection();
                if (selection.Status != PromptStatus.OK) return;
                Core.Settings settings;
                List<string> selectedIds;
                string inheritedName;
                string inheritedId;
                int inheritedMultiplier;
                using (var readTransaction = Doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    // Everything the dialog needs is read in one read-only transaction, so no
                    // transaction stays open while the dialog is shown.
                    var selectedSets = MemberAssignment.Selected(readTransaction, Doc.Database, selection.Value.GetObjectIds());
                    if (selectedSets.Count == 0)
                        throw new ArgumentException("Select ObtaVio reinforcement, callouts or reinforcement groups. Plain AutoCAD lines must first be created/converted as ObtaVio bars.");
                    settings = Store.Settings(readTransaction, Doc.Database);
                    selectedIds = selectedSets.Select(b => b.Data.Id).ToList();
                    // The dialog starts with the first set's member name. The multiplier and
                    // member id are offered only when every selected set agrees, and otherwise
                    // fall back to 1 and null.
                    inheritedName = selectedSets[0].Data.Member;
                    inheritedMultiplier = selectedSets.Select(b => b.Data.MemberMultiplier).Distinct().Count() == 1 ? selectedSets[0].Data.MemberMultiplier : 1;
                    inheritedId = selectedSets.Select(b => b.Data.MemberId).Distinct().Count() == 1 ? selectedSets[0].Data.MemberId : null;
                }
                var dialog = new MemberAssignmentDialog(settings.Members ?? new List<MemberRecord>(), inheritedName, inheritedId, false, inheritedMultiplier);
                if (Application.ShowModalWindow(dialog) != true) return;
                // The document is locked for the write transaction, and the assignment is applied
                // to the ids captured earlier.
                using (Doc.LockDocument())
                using (var transaction = Doc.Database.TransactionManager.StartTransaction())
                {
                    MemberAssignment.Apply(transaction, Doc.Database, selectedIds, dialog.Result, false);
                    transaction.Commit();
                }
                Plugin.RefreshPalette();
                Doc.Editor.WriteMessage("\nAssigned " + selectedIds.Count + " bar sets to " + dialog.Result.DisplayName + ". Schedules use per-member quantities once.");
            });
        }

        [CommandMethod("SBAREDITMEMBER")]
        public void EditMember()
        {
            Run(() =>
            {
                Core.Settings settings;
                using (var readTransaction = Doc.Database.TransactionManager.StartOpenCloseTransaction())
                    settings = Store.Settings(readTransaction, Doc.Database);
                // Editing needs at least one existing member record.
                if (settings.Members == null || settings.Members.Count == 0) throw new ArgumentException("Assign reinforcement to a member first.");
                var dialog = new MemberAssignmentDialog(settings.Members, "", null, true);
                if (Application.ShowModalWindow(dialog) != true) return;
                using (Doc.LockDocument())
                using (var transaction = Doc.Database.TransactionManager.StartTransaction())
                {
                    // The dialog opens in edit mode; an empty id list and a true flag apply the
                    // record change without assigning new bars.
                    MemberAssignment.Apply(transaction, Doc.Database, new string[0], dialog.Result, true);
                    transaction.Commit();
                }
                Plugin.RefreshPalette();
            });
        }

        [CommandMethod("SBARHIGHLIGHTMEMBER")]
        public void HighlightMember()
        {
            Run(() =>
            {
                var picked = Pick();
                using (var transaction = Doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    // A bar with no member id matches nothing, which leads to the error below
                    // instead of selecting every unassigned bar.
                    var ids = Store.Bars(transaction, Doc.Database)
                        .Where(b => !string.IsNullOrEmpty(picked.Data.MemberId) && b.Data.MemberId == picked.Data.MemberId)
                        .Select(b => b.EntityId).ToArray();
                    if (ids.Length == 0) throw new ArgumentException("This reinforcement has no member assignment. Use Assign to member first.");
                    Doc.Editor.SetImpliedSelection(ids);
                    Doc.Editor.WriteMessage("\nHighlighted " + ids.Length + " bar sets belonging to this member record.");
                }
            });
        }

        /// <summary>
        /// Reads the drawing settings in a read-only open/close transaction; later commands that
        /// change them must read them again inside their own write transaction.
        /// </summary>
        public static Core.Settings DrawingSettings()
        {
            using (var transaction = Doc.Database.TransactionManager.StartOpenCloseTransaction())
                return Store.Settings(transaction, Doc.Database);
        }

        /// <summary>
        /// Creates a parameter object of type T seeded from the current drawing code.
        /// </summary>
        public static T ProjectParameters<T>() where T : new() { return ProjectCodes.New<T>(DrawingSettings()); }

        /// <summary>
        /// On the desktop, drawing commands in the list ask once for a drawing code when none is
        /// selected yet; other commands and console hosts are never stopped here.
        /// </summary>
        public static void EnsureProjectCode(string command)
        {
            if (!IsDesktop || !new[] { "SBARMULTIZONE", "SBARADD", "SBARSHAPES", "SBARBEAM", "SBARSLAB", "SBARCOLUMN", "SBARFOOTING", "SBARWALL", "SBARSTAIR", "SBAR", "SBARDRAW", "SBARGROUP", "SBARSTEP", "SBARSTAGGER", "SBARREVERSE", "SBARFAN", "SBARSECTION" }.Contains(command) || DrawingSettings().ProjectCodeSelected) return;
            // A dismissed code dialog throws cancellation, which RunCommand catches, so the
            // command does not continue without a code.
            SelectProjectCode();
        }

        [CommandMethod("SBARCODE")]
        public void DrawingCode()
        {
            Run(() => SelectProjectCode());
        }

        public static void SelectProjectCode()
        {
            var settings = DrawingSettings();
            ParameterField spec;
            ParameterField family = new ParameterField
            {
                Key = "Family", Label = "Drawing code", Kind = "Choice",
                Choices = new[] { "SANS", "British" }, Value = ProjectCodes.Family(settings)
            };
            spec = new ParameterField
            {
                Key = "SteelSpecification",
                Label = "Drawing steel specification (British steel; select the actual grade)", Kind = "Choice",
                Choices = new[] { "", "BS 4449 B500B", "BS 4449 B500C", "BS 4449 B500A", settings.DefaultSteelSpecification ?? "" }.Distinct().ToArray(),
                Value = settings.DefaultSteelSpecification ?? ""
            };
            if (IsDesktop)
            {
                if (!Accepted()) throw new OperationCanceledException();
                // Local functions keep the dialogs out of this method, so hosts without WPF run it.
                bool Accepted() => Application.ShowModalWindow(new ParameterDialog("Drawing code — select once",
                    "SANS: SANS 10100 + SANS 282. British: BS 8110 + BS 8666:2020. New reinforcement and optional checks inherit this setting. Existing bars retain their recorded standards.",
                    new List<ParameterField> { family, spec }, "Use for this drawing")) == true;
            }
            else family.Value = Keyword("Drawing code", "SANS British", family.Value);
            settings.DefaultSteelSpecification = spec.Normalize();
            // The family is applied through ProjectCodes.Select after the specification is set,
            // and the settings are then saved and reconciled together.
            ProjectCodes.Select(settings, family.Normalize());
            using (var transaction = Doc.Database.TransactionManager.StartTransaction())
            {
                Store.SaveSettings(transaction, Doc.Database, settings); Store.Reconcile(transaction, Doc.Database); transaction.Commit();
            }
            Plugin.RefreshPalette();
            Doc.Editor.WriteMessage("\nDrawing code: " + settings.CodeFamily + ". New reinforcement uses " + ProjectCodes.Scheduling(settings) + ".");
        }

        [CommandMethod("SBARSHAPES")]
        public void DrawingShapes()
        {
            // Opens the British or SANS shape command according to the drawing code family.
            RunCommand("SBARSHAPES", () => { if (ProjectCodes.Family(DrawingSettings()) == "British") new Commands().BritishShape(); else new Commands().Sans(); });
        }

        [CommandMethod("SBARCHECK")]
        public void QuickReinforcementCheck()
        {
            // Compares one required value with a provided or measured value for a picked bar; the
            // result is only displayed and never stored.
            Run(() =>
            {
                var bar = Pick().Data;
                var choice = new ParameterField { Key = "Check", Label = "What would you like to check?", Kind = "Choice",
                    Choices = ReinforcementChecker.Checks, Value = "Steel area" };
                if (IsDesktop)
                {
                    if (!Accepted()) return;
                    // Local functions keep the dialogs out of this method, so hosts without WPF run it.
                    bool Accepted() => Application.ShowModalWindow(new ParameterDialog("Check reinforcement (optional)",
                        "Select one check for " + bar.Member + " / " + bar.Mark + ". These results do not affect the schedule.", new List<ParameterField> { choice }, "Next")) == true;
                }
                else choice.Value = Keyword("Check", "Steel Cover Clear Link Anchorage Lap", "Steel") switch
                {
                    "Cover" => "Cover", "Clear" => "Clear spacing", "Link" => "Link spacing", "Anchorage" => "Anchorage length", "Lap" => "Lap length", _ => "Steel area"
                };
                string check = choice.Normalize();
                string unit = ReinforcementChecker.Unit(check);
                // When a value can be measured from the drawing, the provided field is read-only
                // and shows it in round-trip format.
                var measured = DetailingContext.Provided(bar, ReinforcementChecker.Code(check), unit);
                var entries = new List<ParameterField>
                {
                    new ParameterField { Key = "Required", Label = (check == "Link spacing" ? "Maximum allowed" : "Minimum required") + " (" + unit + ")", Value = "" },
                    new ParameterField { Key = "Provided", Label = "Provided (" + unit + ")" + (measured.HasValue ? " — measured from drawing" : ""), Kind = measured.HasValue ? "ReadOnly" : "Text", Value = measured?.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? "" }
                };
                // The same evaluation validates the dialog and produces the final result; a
                // measured value always replaces the typed provided value.
                Func<System.Collections.Generic.Dictionary<string, string>, ReinforcementCheckResult> evaluate = input =>
                {
                    // Both fields must parse as invariant-culture floats, or the check throws with
                    // a prompt to enter numbers.
                    if (!double.TryParse(input["Required"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value) ||
                        !double.TryParse(input["Provided"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double provided))
                        throw new ArgumentException("Enter the required and provided numbers.");
                    return ReinforcementChecker.Compare(check, value, measured ?? provided);
                };
                Dictionary<string, string> values;
                if (IsDesktop)
                {
                    values = Dialog(); if (values == null) return;
                    // Local functions keep the dialogs out of this method, so hosts without WPF run it.
                    Dictionary<string, string> Dialog()
                    {
                    var dialog = new ParameterDialog(check + " — " + bar.Member + " / " + bar.Mark,
                        "Enter the numerical requirement to compare with the reinforcement. No design reference is needed.", entries, "Check");
                    dialog.ValidateValues = v => { try { evaluate(v); return null; } catch (Exception ex) { return ex.Message; } };
                    if (Application.ShowModalWindow(dialog) != true) return null;
                    return dialog.Values;
                    }
                }
                else
                {
                    foreach (var field in entries.Where(f => f.Kind != "ReadOnly")) field.Value = Text(field.Label, field.Value);
                    values = entries.ToDictionary(f => f.Key, f => f.Normalize());
                }
                var result = evaluate(values);
                Doc.Editor.WriteMessage("\n" + result.Status + ": " + result.Message);
                // Desktop users also get a message box, with an information icon for a pass and a
                // warning icon otherwise.
                if (IsDesktop) Show();
                // Local functions keep the dialogs out of this method, so hosts without WPF run it.
                void Show() => MessageBox.Show(result.Message, result.Status + " — reinforcement check", MessageBoxButton.OK, result.Status == "Pass" ? MessageBoxImage.Information : MessageBoxImage.Warning);
            });
        }

        [CommandMethod("SBARGRIP")]
        public void GripEdit()
        {
            Run(() => GripEditCommand.Execute());
        }

        /// <summary>
        /// Creates a group of section dots along a section line, with a range line at a chosen
        /// offset.
        /// </summary>
        [CommandMethod("SBARSECTION")]
        public void SectionBars()
        {
            RunCommand("SBARSECTION", () =>
            {
                var b = Input("Straight");
                b.Quantity = 1;
                b.Standard = ProjectCodes.Scheduling(DrawingSettings());
                b.ShapeCode = b.Standard == "BS 8666:2020" ? "00" : "20";
                if (b.Standard == "BS 8666:2020") b.Grade = "H";
                b.Representation = "Section";
                double length = Number("Bar length (out of section) mm", 1200);
                b.Cover = Number("Nominal edge cover mm", b.Cover, true);
                double spacing = Number("Requested spacing mm", 150);
                bool lockQuantity = Keyword("Distribution control", "Spacing Quantity", "Spacing") == "Quantity";
                // The locked count defaults to 19 even when spacing controls the distribution; it
                // has effect only when LockQuantity is true.
                int lockedQuantity = lockQuantity ? Integer("Locked bar count", 19) : 19;
                b.PositionCode = Text("Positional tag", "B2");
                var start = Point("Section line start (concrete limit): ");
                b.PlaneNormal = Store.V(Doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Zaxis).Unit();
                var settings = DrawingSettings();
                var group = new BarGroup { Template = b, Pattern = "SectionDots", Start = Store.V(start), Length = length,
                    RequestedSpacing = spacing, LockQuantity = lockQuantity, LockedQuantity = lockedQuantity };
                if (IsDesktop)
                {
                    // On the desktop a preview drag sets the end of the section line; other hosts
                    // pick the end as a point.
                    using (var preview = new SectionReinforcementPreview(group, settings, false))
                    {
                        if (Doc.Editor.Drag(preview).Status != PromptStatus.OK) throw new OperationCanceledException();
                        group.End = preview.End;
                    }
                }
                else group.End = Store.V(Point("Section line end (concrete limit): ", start));
                var along = (group.End - group.Start).Unit();
                // The section line must lie in the UCS plane, with a dot product with the normal
                // within 1e-6 of zero.
                if (Math.Abs(V3.Dot(along, b.PlaneNormal)) > 1e-6) throw new ArgumentException("Pick section limits in the current UCS plane.");
                // Direction is normal × along, which is perpendicular to the section line within
                // the plane.
                group.Direction = V3.Cross(b.PlaneNormal, along).Unit();
                Groups.Build(group);
                if (IsDesktop)
                {
                    using (var preview = new SectionReinforcementPreview(group, settings, true))
                    {
                        if (Doc.Editor.Drag(preview).Status != PromptStatus.OK) throw new OperationCanceledException();
                        group.SectionRangeOffset = preview.Offset;
                    }
                }
                else
                {
                    var side = Store.V(Point("Pick range line side / offset: "));
                    // On the console the range offset is the picked point's distance from the
                    // start, measured along the group's up vector.
                    group.SectionRangeOffset = V3.Dot(side - group.Start, SectionReinforcementPreview.Up(group));
                }
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    Store.ReplaceGroup(tr, Doc.Database, group, settings);
                    Store.Reconcile(tr, Doc.Database);
                    tr.Commit();
                }
                Plugin.RefreshPalette();
            });
        }

        [CommandMethod("SBARQUICKEDIT")]
        public void QuickEditWizard() { Run(() => WizardQuickEditing.Edit()); }

        [CommandMethod("SBARSTANDARDIZE")]
        public void StandardizeWizardBars()
        {
            Run(() =>
            {
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    var settings = Store.Settings(tr, Doc.Database);
                    int converted = 0, special = 0, attention = 0;
                    // The bar list is copied first because bars are updated while it is being
                    // walked.
                    foreach (var binding in Store.Bars(tr, Doc.Database).Where(b => b.Data.Wizard != null).ToList())
                    {
                        // Sets changed by native editing or marked "Native geometry" are skipped
                        // and counted for review.
                        if (binding.Changed || binding.Data.Remarks.Contains("Native geometry"))
                        { attention++; continue; }
                        var b = binding.Data.Copy();
                        // A bar already on SANS 282 or BS 8666 keeps its standard; any other bar
                        // takes the drawing's scheduling standard.
                        string scheduling = b.Standard == "SANS 282:2011" || b.Standard == "BS 8666:2020" ? b.Standard : ProjectCodes.Scheduling(settings);
                        // The bar is wrapped in a scene so that WizardBars.ApplyStandard, which
                        // takes a scene, can process it alone.
                        var host = new ObtaVio.Geometry.StairScene { Bars = { b } };
                        // The setup grade is used when it is a British grade letter; otherwise H
                        // is used.
                        ObtaVio.Geometry.WizardBars.ApplyStandard(host, scheduling, new[]{"H","A","B","C","D","S","X"}.Contains(settings.BarSetup.Grade) ? settings.BarSetup.Grade : "H");
                        Store.UpdateBar(tr, Doc.Database, binding, b, settings); converted++;
                        // Bars that end with shape code 99 are counted as dimensioned special
                        // shapes.
                        if (b.ShapeCode == "99") special++;
                    }
                    Store.Reconcile(tr, Doc.Database); tr.Commit();
                    Doc.Editor.WriteMessage("\nUpdated " + converted + " wizard bar sets; " + special + " dimensioned special shapes (99); " + attention + " native-edited sets need review. Geometry, quantities and linked views retained.");
                }
                Plugin.RefreshPalette();
            });
        }

        /// <summary>
        /// Picks a bar and returns its group, requiring a group created by the placement workflow.
        /// </summary>
        static Core.BarGroup PickWorkflowGroup()
        {
            var b = Pick();
            using (var tr = Doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var group = Store.Groups(tr, Doc.Database).FirstOrDefault(g => g.Id == b.Data.GroupId);
                if (group == null || !group.UseTemplateShape) throw new ArgumentException("Select a group created with the Add Bar placement workflow.");
                return group;
            }
        }

        [CommandMethod("SBARZONEADD")]
        public void AddWorkflowZone()
        {
            Run(() =>
            {
                var group = PickWorkflowGroup();
                // Only parallel families accept another range; adding one switches the group to
                // multizone placement.
                if (group.Pattern != "Parallel") throw new ArgumentException("Add ranges to a Group or Multizone bar family.");
                var zone = new BarZone { Start = Store.V(Point("New range start: ")), End = Store.V(Point("New range end: ")) };
                group.Zones.Add(zone); group.Placement.Mode = "Multizone";
                // The group is rebuilt with the new range before it is saved.
                ObtaVio.Standards.BarWorkflow.Build(group);
                using (var transaction = Doc.Database.TransactionManager.StartTransaction())
                {
                    Store.ReplaceGroup(transaction, Doc.Database, group, Store.Settings(transaction, Doc.Database));
                    Store.Reconcile(transaction, Doc.Database); transaction.Commit();
                }
                Plugin.RefreshPalette();
            });
        }

        [CommandMethod("SBARZONEREMOVE")]
        public void RemoveWorkflowZone()
        {
            Run(() =>
            {
                var group = PickWorkflowGroup();
                // A group must keep at least one range, so removal needs two or more.
                if (group.Zones.Count < 2) throw new ArgumentException("The group must retain at least one range.");
                int number = Integer("Range number to remove (1 to " + group.Zones.Count + ")", group.Zones.Count);
                if (number < 1 || number > group.Zones.Count) throw new ArgumentException("Choose an existing range number.");
                // Range numbers are 1-based, and the group's start and end follow whichever range
                // is now first.
                group.Zones.RemoveAt(number - 1);
                group.Start = group.Zones[0].Start; group.End = group.Zones[0].End;
                using (var transaction = Doc.Database.TransactionManager.StartTransaction())
                {
                    Store.ReplaceGroup(transaction, Doc.Database, group, Store.Settings(transaction, Doc.Database));
                    Store.Reconcile(transaction, Doc.Database); transaction.Commit();
                }
                Plugin.RefreshPalette();
            });
        }

        [CommandMethod("SBARZONERANGE")]
        public void RePickWorkflowRange()
        {
            Run(() =>
            {
                var group = PickWorkflowGroup();
                // A single-range group skips the number prompt and repositions range 1.
                int number = group.Zones.Count == 1 ? 1 : Integer("Range number to reposition", 1);
                if (number < 1 || number > group.Zones.Count) throw new ArgumentException("Choose an existing range number.");
                var zone = new BarZone { Start = Store.V(Point("Range start: ")), End = Store.V(Point("Range end: ")) };
                // Fanned groups also need a point on the arc to define the curved range.
                if (group.Placement.Mode == "Fanned") zone.ArcPoint = Store.V(Point("Point on curved range: "));
                // The replacement range keeps its position in the list, and the group start and
                // end follow range 1.
                group.Zones[number - 1] = zone; group.Start = group.Zones[0].Start; group.End = group.Zones[0].End;
                ObtaVio.Standards.BarWorkflow.Build(group);
                using (var transaction = Doc.Database.TransactionManager.StartTransaction())
                {
                    Store.ReplaceGroup(transaction, Doc.Database, group, Store.Settings(transaction, Doc.Database));
                    Store.Reconcile(transaction, Doc.Database); transaction.Commit();
                }
                Plugin.RefreshPalette();
            });
        }

        /// <summary>
        /// Splits a multizone group into one single-range group per range, all inside one
        /// transaction.
        /// </summary>
        [CommandMethod("SBARZONEEXPLODE")]
        public void SplitWorkflowZones()
        {
            Run(() =>
            {
                var group = PickWorkflowGroup();
                if (group.Zones.Count < 2) throw new ArgumentException("Select a multizone group with at least two ranges.");
                using (var transaction = Doc.Database.TransactionManager.StartTransaction())
                {
                    // Bars built for the whole group are compared with the sum built for each
                    // range alone. Example: 12 bars against 7 + 6 = 13 shows a shared bar, and the
                    // split is refused.
                    int originalCount = ObtaVio.Standards.BarWorkflow.Build(group).Count;
                    int splitCount = 0;
                    var settings = Store.Settings(transaction, Doc.Database);
                    foreach (var zone in group.Zones)
                    {
                        // A JSON round trip makes an independent copy, so narrowing its ranges
                        // leaves the original group unchanged.
                        var trial = Json.Read<BarGroup>(Json.Write(group));
                        trial.Zones = new List<BarZone> { zone };
                        splitCount += ObtaVio.Standards.BarWorkflow.Build(trial).Count;
                    }
                    if (splitCount != originalCount)
                        throw new ArgumentException("These ranges share physical bars. Separate overlapping ranges before splitting the group.");
                    // Only after the check passes are the old bars, labels, ranges and extra
                    // annotations erased and the group removed.
                    foreach (var existing in Store.Bars(transaction, Doc.Database).Where(b => b.Data.GroupId == group.Id))
                        transaction.GetObject(existing.EntityId, OpenMode.ForWrite).Erase();
                    Store.Erase(transaction, Doc.Database, group.LabelHandle); Store.Erase(transaction, Doc.Database, group.RangeHandle);
                    foreach (var handle in group.AnnotationHandles.Concat(group.PresentationHandles)) Store.Erase(transaction, Doc.Database, handle);
                    Store.RemoveGroup(transaction, Doc.Database, group.Id);
                    foreach (var zone in group.Zones)
                    {
                        // Each range becomes a new group with a fresh id and group placement. Its
                        // annotation handles are cleared, so ReplaceGroup makes new ones.
                        var split = Json.Read<BarGroup>(Json.Write(group)); split.Id = Guid.NewGuid().ToString("N");
                        split.Zones = new List<BarZone> { zone }; split.Start = zone.Start; split.End = zone.End;
                        split.Placement.Mode = "Group"; split.LabelHandle = split.RangeHandle = "";
                        split.AnnotationHandles.Clear(); split.PresentationHandles.Clear();
                        Store.ReplaceGroup(transaction, Doc.Database, split, settings);
                    }
                    Store.Reconcile(transaction, Doc.Database); transaction.Commit();
                }
                Plugin.RefreshPalette();
            });
        }

    }
}
