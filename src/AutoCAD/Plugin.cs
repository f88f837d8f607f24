/*
 * An AutoCAD extension that keeps a reinforcement-bar store in step with each open drawing and
 * drives a docked palette for it. Initialize checks whether the process is graphical AutoCAD; if
 * not, it hooks the documents at once, and otherwise the Idle handler first ensures the ribbon and
 * waits until EnsureRuntime has run. Attach gives each document a State that holds its flags, a
 * JSON signature of the plugin-managed content and the handlers it registers. After a command the
 * signature is compared, and Synchronize reconciles the store when it changed. Selection handlers
 * widen picks to whole assemblies and feed the chosen bar to the palette, and Apply writes palette
 * edits back through EditingService.
 */
using System;
using System.Collections.Generic;
using ObtaVio.Core;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using DB = Autodesk.AutoCAD.DatabaseServices;
using Win = System.Windows;

namespace ObtaVio.AutoCAD {
    public class Plugin : IExtensionApplication {
        static PaletteSet palette;
        static UI.WorkspaceViewModel viewModel;
        static UI.WorkspaceControl workspace;
        /// <summary>
        /// Together with selectedDocument, this records which bar the palette shows. Both are
        /// cleared on every activation and when their document is destroyed, and Apply refuses to
        /// run unless selectedDocument is the active document.
        /// </summary>
        static string selectedId;
        static Document selectedDocument;
        /// <summary>
        /// The document whose schedule diagnostics the palette last loaded. It is null until
        /// RefreshPalette succeeds, and LocateScheduleIssue rejects any other document.
        /// </summary>
        static Document issuesDocument;
        static bool graphicalHost;
        /// <summary>
        /// True from QuitWillStart until QuitAborted. While it is set, Attach, EnsureRuntime,
        /// Activated and Idle do nothing.
        /// </summary>
        static bool quitting;
        static bool runtimeInitialized;
        /// <summary>
        /// Throttles ribbon failure logging to one entry per minute. The default DateTime.MinValue
        /// lets the first failure be written.
        /// </summary>
        static DateTime nextStartupError;
        /// <summary>
        /// Set by QueueScheduleIssue and consumed on the next Idle pass that runs its work, and
        /// only if this document is active at that point.
        /// </summary>
        static Document pendingIssueDocument;
        static Scheduling.ScheduleIssue pendingIssue;
        static readonly Dictionary<Document, State> States = new Dictionary<Document, State>();
        /// <summary>
        /// Starts true and is set again on each activation, so the next Idle pass reapplies
        /// EnableAssemblySelection and refreshes the palette once.
        /// </summary>
        static bool selectionSetup = true;

        public static bool RuntimeInitialized => runtimeInitialized;

        public void Initialize() {
            graphicalHost = string.Equals(Process.GetCurrentProcess().ProcessName, "acad", StringComparison.OrdinalIgnoreCase);
            quitting = false;
            Application.QuitWillStart += Quitting;
            Application.QuitAborted += QuitAborted;
            // In graphical AutoCAD only Idle is hooked here. Document hooks wait for
            // EnsureRuntime, which ShowPalette and Synchronize call, and Idle stops after the
            // ribbon step until then.
            if (graphicalHost) Application.Idle += Idle;
            else EnsureRuntime();
        }

        public static void EnsureRuntime() {
            // The flag is set before any hooking so that re-entrant calls return early. If hooking
            // fails, RemoveRuntime sees the flag set, unhooks whatever was added and clears it
            // before the exception is rethrown.
            if (runtimeInitialized || quitting) return;
            runtimeInitialized = true;
            try {
                Application.DocumentManager.DocumentCreated += Created;
                Application.DocumentManager.DocumentActivated += Activated;
                Application.DocumentManager.DocumentToBeDestroyed += Destroying;
                // Attach skips documents already in States, so documents hooked earlier are not
                // hooked twice.
                foreach (Document doc in Application.DocumentManager) Attach(doc);
                if (graphicalHost) {
                    ReinforcementGrips.Install();
                    WizardQuickEditing.Install();
                }
            } catch {
                RemoveRuntime();
                throw;
            }
        }

        static void RemoveRuntime() {
            if (!runtimeInitialized) return;
            Application.DocumentManager.DocumentCreated -= Created;
            Application.DocumentManager.DocumentActivated -= Activated;
            Application.DocumentManager.DocumentToBeDestroyed -= Destroying;
            // Detach removes entries from States, so the loop runs over a copy.
            foreach (State state in States.Values.ToList()) Detach(state.Document);
            if (graphicalHost) {
                ReinforcementGrips.Uninstall();
                WizardQuickEditing.Uninstall();
            }
            runtimeInitialized = false;
        }

        public void Terminate() {
            Application.Idle -= Idle;
            Application.QuitWillStart -= Quitting;
            Application.QuitAborted -= QuitAborted;
            RemoveRuntime();
            if (palette != null) palette.Dispose();
        }

        static void Quitting(object sender, EventArgs e) {
            quitting = true;
            // Detaches every document but leaves runtimeInitialized set, so QuitAborted can
            // reattach all open documents.
            foreach (State state in States.Values.ToList()) Detach(state.Document);
        }

        static void QuitAborted(object sender, EventArgs e) {
            quitting = false;
            if (runtimeInitialized) foreach (Document doc in Application.DocumentManager) Attach(doc);
        }

        /// <summary>
        /// In graphical AutoCAD a new document is attached later, by Idle, once it is active and
        /// quiescent.
        /// </summary>
        static void Created(object sender, DocumentCollectionEventArgs e) { if (!graphicalHost) Attach(e.Document); }
        static void Activated(object sender, DocumentCollectionEventArgs e) {
            if (quitting) return;
            // A document switch forgets the palette selection and schedules selection setup for
            // the next Idle pass.
            selectionSetup = true;
            selectedId = null;
            selectedDocument = null;
            if (!graphicalHost) { Attach(e.Document); RefreshPalette(); }
        }

        static void Destroying(object sender, DocumentCollectionEventArgs e) {
            Detach(e.Document);
            // Dropping a selection owned by the closing document stops Apply from targeting it.
            if (ReferenceEquals(selectedDocument, e.Document)) { selectedId = null; selectedDocument = null; }
        }

        static void Idle(object sender, EventArgs e) {
            if (quitting) return;
            // While Ribbon.Ensure keeps throwing, each Idle retries it and then returns, so no
            // document work happens. The failure goes to ObtaVio\Logs\startup.log under local
            // application data, and errors from the logging itself are swallowed.
            try { Ribbon.Ensure(); } catch (System.Exception ex) {
                if (DateTime.UtcNow >= nextStartupError) {
                    nextStartupError = DateTime.UtcNow.AddMinutes(1);
                    try {
                        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtaVio", "Logs"); Directory.CreateDirectory(folder);
                        File.AppendAllText(Path.Combine(folder, "startup.log"), DateTimeOffset.UtcNow.ToString("O") + " Ribbon initialization: " + ex + Environment.NewLine);
                    } catch { }
                }
                return;
            }
            if (!runtimeInitialized) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Work runs only when the active editor is quiescent and no command is in progress,
            // because Attach, system variable writes and Synchronize all change the document.
            if (doc == null || !doc.Editor.IsQuiescent || !string.IsNullOrEmpty(doc.CommandInProgress)) return;
            Commands.Run(() => {
                Attach(doc);
                if (selectionSetup) {
                    EnableAssemblySelection();
                    selectionSetup = false;
                    RefreshPalette();
                }
                State state;
                // Each document is synchronized once on Idle; after that AssemblyReady stays true
                // and later changes are caught by the command-ended handler.
                if (States.TryGetValue(doc, out state) && !state.AssemblyReady) Synchronize(doc);
                if (pendingIssue != null) {
                    Scheduling.ScheduleIssue issue = pendingIssue; Document issueDocument = pendingIssueDocument;
                    // The pending issue is cleared before the document check, so an issue queued
                    // for a document that is no longer active is dropped.
                    pendingIssue = null; pendingIssueDocument = null;
                    if (ReferenceEquals(issueDocument, doc)) { ShowScheduleChecks(); viewModel.LocateIssue(issue); }
                }
            });
        }

        public static void EnableAssemblySelection() {
            // Bit 1 of PICKSTYLE turns on group selection. ORing keeps the other bits, so 2
            // becomes 3 and 3 stays 3. Each variable is written only when its value differs.
            int mode = Convert.ToInt16(Application.GetSystemVariable("PICKSTYLE"));
            if ((mode & 1) == 0) Application.SetSystemVariable("PICKSTYLE", mode | 1);
            if (Convert.ToInt16(Application.GetSystemVariable("GROUPDISPLAYMODE")) != 0) Application.SetSystemVariable("GROUPDISPLAYMODE", 0);
        }
        /// <summary>
        /// Leading '_' and '.' prefixes are stripped and case is ignored, and a null name counts as
        /// empty. For example "_.trim" becomes "TRIM", which matches.
        /// </summary>
        static bool LocalBarEdit(string command) => new[] { "LENGTHEN", "EXTEND", "TRIM", "STRETCH" }.Contains((command ?? "").TrimStart('_', '.').ToUpperInvariant());
        /// <summary>
        /// Writes back the PICKSTYLE saved by the command-start handler and forgets it. It does
        /// nothing when nothing was saved, so Ended, the cancel/fail handler and Detach can all
        /// call it.
        /// </summary>
        static void RestoreNativeSelection(State state) {
            if (state.NativePickStyle == null) return;
            Application.SetSystemVariable("PICKSTYLE", state.NativePickStyle.Value);
            state.NativePickStyle = null;
        }

        static void Attach(Document doc) {
            if (quitting || States.ContainsKey(doc)) return;
            State state = new State { Document = doc, Database = doc.Database, Dirty = true };
            // For LENGTHEN, EXTEND, TRIM and STRETCH, the current PICKSTYLE is saved and its group
            // bit cleared so these commands pick single entities. A saved value of 3 leaves 2
            // active. The null check keeps a second start from overwriting the saved value.
            state.Starting = (s, e) => {
                if (!LocalBarEdit(e.GlobalCommandName) || state.NativePickStyle != null) return;
                state.NativePickStyle = Convert.ToInt16(Application.GetSystemVariable("PICKSTYLE"));
                Application.SetSystemVariable("PICKSTYLE", state.NativePickStyle.Value & ~1);
            };
            // Cancelled and failed commands also restore PICKSTYLE, so it is not left lowered.
            state.NativeFinished = (s, e) => { if (LocalBarEdit(e.GlobalCommandName)) RestoreNativeSelection(state); };
            state.Ended = (s, e) => {
                if (LocalBarEdit(e.GlobalCommandName)) RestoreNativeSelection(state);
                // Commands ending while Synchronize runs, and the listed quit, close, save and
                // SBARREVIEW commands, return here without a signature check or reconcile.
                if (quitting || state.Busy || e.GlobalCommandName == "QUIT" || e.GlobalCommandName == "CLOSE" || e.GlobalCommandName == "SAVE" || e.GlobalCommandName == "QSAVE" || e.GlobalCommandName == "SAVEAS" || e.GlobalCommandName == "SBARREVIEW") return;
                Commands.Run(() => {
                    // These commands restore an earlier state of the drawing, so only the signature is refreshed.
                    if (e.GlobalCommandName == "UNDO" || e.GlobalCommandName == "U" || e.GlobalCommandName == "REDO" || e.GlobalCommandName == "MREDO") {
                        state.Dirty = false;
                        // The recomputed signature becomes the new baseline, so the next command
                        // compares against the undone or redone content.
                        state.Signature = Signature(doc);
                        RefreshPalette();
                    } else if (state.Dirty || state.Signature != Signature(doc)) Synchronize(doc);
                });
            };
            state.Added = (s, e) => {
                // Selecting blocks re-entry while this or the implied-selection handler is
                // working, and Busy keeps selection changes made during Synchronize from being
                // processed.
                if (state.Busy || state.Selecting) return;
                Commands.Run(() => {
                    state.Selecting = true;
                    try {
                        using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction()) {
                            ObjectId[] added = e.AddedObjects.GetObjectIds();
                            // Leaves selections alone unless at least one added object resolves to
                            // a bar binding.
                            if (!added.Any(id => Store.ResolveSelection(tr, doc.Database, id) != null)) return;
                                // Pick-point object ids and all added ids, without duplicates, go
                                // to grip capture before any expansion.
                                var objects = e.AddedObjects.Cast<SelectedObject>().OfType<PickPointSelectedObject>().Select(o => o.ObjectId).Concat(added).Distinct();
                                WizardGripSelection.Capture(tr, doc.Database, objects);
                                if (state.NativePickStyle != null) return; // Preserve AutoCAD's exact bar/group choice.
                                // Assembly expansion is skipped while a bar-edit command has
                                // lowered PICKSTYLE. Otherwise ids the expansion adds beyond the
                                // picked ones are appended as non-graphical selections. For
                                // example, picking one bar of a five-bar assembly adds the other
                                // four.
                                ObjectId[] expanded = Store.ExpandAssemblySelection(tr, doc.Database, added);
                            EnableAssemblySelection();
                            foreach (ObjectId id in expanded.Except(added)) e.Add(new SelectedObject(id, SelectionMethod.NonGraphical, IntPtr.Zero));
                        }
                    } finally { state.Selecting = false; }
                });
            };
            // Reacts to pickfirst changes by re-reading the implied selection. Grips are captured
            // only for a single-object selection, and the first object that resolves to a bar is
            // shown in the palette, in graphical AutoCAD only.
            state.Selection = (s, e) => {
                if (state.Busy || state.Selecting || state.NativePickStyle != null) return;
                Commands.Run(() => {
                    state.Selecting = true;
                    try {
                        PromptSelectionResult r = doc.Editor.SelectImplied();
                        if (r.Status != PromptStatus.OK) return;
                        using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction()) {
                            ObjectId[] selected = r.Value.GetObjectIds();
                            if (selected.Length == 1) WizardGripSelection.Capture(tr, doc.Database, selected);
                            ObjectId[] expanded = Store.ExpandAssemblySelection(tr, doc.Database, selected);
                            // The implied selection is replaced only when expansion changed the id
                            // count.
                            if (expanded.Length != selected.Length) doc.Editor.SetImpliedSelection(expanded);
                            foreach (ObjectId id in expanded) {
                                Binding bar = Store.ResolveSelection(tr, doc.Database, id);
                                if (bar == null) continue;
                                EnableAssemblySelection();
                                if (graphicalHost) SelectInPalette(bar);
                                break;
                            }
                        }
                    } finally { state.Selecting = false; }
                });
            };
            // Detach returns when the document is already gone, so detaching both here and in
            // Destroying is harmless.
            state.Closing = (s, e) => Detach(doc);
            // The delegates live in State so that Detach can unsubscribe the exact instances
            // subscribed here.
            doc.CommandWillStart += state.Starting; doc.CommandCancelled += state.NativeFinished; doc.CommandFailed += state.NativeFinished; doc.CommandEnded += state.Ended;
            doc.Editor.SelectionAdded += state.Added; doc.ImpliedSelectionChanged += state.Selection; doc.CloseWillStart += state.Closing;
            States[doc] = state;
        }

        static void Detach(Document doc) {
            State state;
            if (!States.TryGetValue(doc, out state)) return;
            doc.CommandWillStart -= state.Starting; doc.CommandCancelled -= state.NativeFinished; doc.CommandFailed -= state.NativeFinished; doc.CommandEnded -= state.Ended;
            // Restoring here keeps a bar-edit command still running at detach time from leaving
            // PICKSTYLE lowered.
            RestoreNativeSelection(state);
            doc.Editor.SelectionAdded -= state.Added; doc.ImpliedSelectionChanged -= state.Selection; doc.CloseWillStart -= state.Closing;
            // Uses the Database captured at Attach rather than reading it from the document again.
            WizardGripSelection.Forget(state.Database);
            States.Remove(doc);
        }
        /// <summary>
        /// With inlining prevented, the palette types used in this body are resolved only when the
        /// method itself runs, which happens only in graphical AutoCAD.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void SelectInPalette(Binding bar) { if (palette != null && palette.Visible) Select(bar); }
        /// <summary>
        /// Serializes the plugin-managed content to JSON: bars with their data, layer, width and
        /// visibility; derived annotation geometry; plugin tables; assembly groups; and the stored
        /// group and settings records. Callers compare the string, and any difference triggers a
        /// reconcile.
        /// </summary>
        static string Signature(Document doc) {
            using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction()) {
                List<object> value = new List<object>();
                // Ordering by handle value keeps the string independent of the order Store.Bars
                // returns, so an unchanged drawing gives an identical signature.
                foreach (Binding b in Store.Bars(tr, doc.Database).OrderBy(b => b.EntityId.Handle.Value)) {
                    // The cast requires every bar entity to be a Polyline; any other type throws
                    // InvalidCastException.
                    Polyline line = (Polyline)tr.GetObject(b.EntityId, OpenMode.ForRead); value.Add(new object[] { b.Data, line.Layer, line.ConstantWidth, line.Visible });
                }
                foreach (ObjectId id in Store.Entities(tr, doc.Database)) {
                    DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                    bool computed = Store.ReadEntity(tr, obj, "OBTAVIO_DERIVED_V1") != null;
                    if (computed) {
                        // Each derived object adds type-specific geometry for MText, Polyline,
                        // Leader or Solid. The entry added after these is always appended, with
                        // null parts for non-text or non-line objects, so every derived object
                        // contributes at least one entry.
                        DBText text = obj as DBText; Line tick = obj as Line; MText label = obj as MText;
                        if (label != null) value.Add(new object[] { id.Handle.ToString(), label.Contents, Store.V(label.Location), label.TextHeight, label.Rotation, Store.V(label.Normal) });
                        Polyline band = obj as Polyline;
                        if (band != null) value.Add(new object[] { id.Handle.ToString(), band.Visible, band.ConstantWidth, band.Closed, Store.V(band.Normal), Enumerable.Range(0, band.NumberOfVertices).Select(i => new object[] { Store.V(band.GetPoint3dAt(i)), band.GetBulgeAt(i), band.GetStartWidthAt(i), band.GetEndWidthAt(i) }).ToArray() });
                        Leader leader = obj as Leader;
                        if (leader != null) value.Add(new object[] { id.Handle.ToString(), Enumerable.Range(0, leader.NumVertices).Select(i => Store.V(leader.VertexAt(i))).ToArray() });
                        Solid arrow = obj as Solid;
                        // A Solid has four corner points, at indices 0 to 3.
                        if (arrow != null) value.Add(new object[] { id.Handle.ToString(), Enumerable.Range(0, 4).Select(i => Store.V(arrow.GetPointAt((short)i))).ToArray() });
                        value.Add(new object[] { id.Handle.ToString(), text == null ? null : new object[] { text.TextString, Store.V(text.Position), text.Height, text.Rotation, Store.V(text.Normal) }, tick == null ? null : new object[] { Store.V(tick.StartPoint), Store.V(tick.EndPoint) } });
                    }
                    Table table = obj as Table;
                    if (table != null && Store.ReadEntity(tr, obj, "OBTAVIO_TABLE_V1") != null) {
                        List<string> cells = new List<string>();
                        // Cells are read row by row, so any edited cell text changes the
                        // signature.
                        for (int row = 0; row < table.Rows.Count; row++) for (int col = 0; col < table.Columns.Count; col++) cells.Add(table.Cells[row, col].TextString);
                        value.Add(new object[] { id.Handle.ToString(), cells });
                    }
                }
                DBDictionary groups = (DBDictionary)tr.GetObject(doc.Database.GroupDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in groups) {
                    Group group = tr.GetObject(entry.Value, OpenMode.ForRead) as Group;
                    // Assembly groups contribute their dictionary key, their Selectable flag and
                    // their member handles.
                    if (group != null && Store.ReadEntity(tr, group, "OBTAVIO_ASSEMBLY_V1") != null) value.Add(new object[] { entry.Key, group.Selectable, group.GetAllEntityIds().Select(id => id.Handle.ToString()).ToArray() });
                }
                value.Add(Store.Groups(tr, doc.Database)); value.Add(Store.Settings(tr, doc.Database));
                tr.Commit(); return Json.Write(value);
            }
        }
        /// <summary>
        /// Takes the drawing's current content as the baseline without reconciling. Marking it
        /// assembly-ready keeps Idle from synchronizing it.
        /// </summary>
        public static void AcceptDrawingReview(Document doc) {
            Attach(doc);
            State state=States[doc]; state.Signature=Signature(doc); state.Dirty=false; state.AssemblyReady=true;
            RefreshPalette();
        }
        public static void Synchronize(Document doc) {
            if (doc == null) return;
            EnsureRuntime();
            Attach(doc);
            // Attach has just ensured an entry exists, except while quitting, when Attach adds
            // nothing.
            State state = States[doc];
            // Busy blocks re-entrant synchronization. The command-ended and selection handlers
            // also check it, so changes made inside the reconcile do not start another pass.
            if (state.Busy) return;
            state.Busy = true;
            try {
                // WizardNativeEditing runs before Store.Reconcile in the same locked transaction.
                // If either throws, nothing is committed and the state flags stay unchanged.
                using (doc.LockDocument()) using (Transaction tr = doc.Database.TransactionManager.StartTransaction()) { WizardNativeEditing.Synchronize(tr, doc.Database); Store.Reconcile(tr, doc.Database); tr.Commit(); }
                // The signature is taken after commit, so it reflects the reconciled content.
                state.Signature = Signature(doc); state.Dirty = false; state.AssemblyReady = true;
                RefreshPalette();
            } finally { state.Busy = false; }
        }

        public static void ShowPalette() { EnsureRuntime(); if (graphicalHost) ShowGraphicalPalette(); else if (Commands.Doc != null) Commands.Doc.Editor.WriteMessage("\nOBTAVIO palette requires graphical AutoCAD. Command-line drawing and native schedules remain available."); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ShowGraphicalPalette() {
            if (palette == null) {
                // The view model receives callbacks for applying edits, resynchronizing,
                // exporting, locating schedule issues and sending a command string to the active
                // document. The trailing space ends that command's input.
                viewModel = new UI.WorkspaceViewModel(Apply, () => Commands.Run(() => Synchronize(Commands.Doc)), ext => Commands.Export(ext, false), LocateScheduleIssue, command => Commands.Doc.SendStringToExecute("\u0003\u0003" + command + " ", true, false, true));
                // The palette set is built once. Its fixed Guid gives AutoCAD a stable identity
                // for the set.
                palette = new PaletteSet("OBTAVIO 2D", new Guid("5cf649a0-8e49-4601-93d3-265e272af272")) { MinimumSize = new System.Drawing.Size(320, 400), Size = new System.Drawing.Size(460, 750), Style = PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton | PaletteSetStyles.ShowPropertiesMenu };
                workspace = new UI.WorkspaceControl(viewModel, false);
                System.Windows.Forms.Integration.ElementHost host = new System.Windows.Forms.Integration.ElementHost { Dock = System.Windows.Forms.DockStyle.Fill, Child = workspace };
                palette.Add("Reinforcement", host);
            }
            // Every call makes the palette visible and reloads its data.
            palette.Visible = true; RefreshPalette();
        }
        public static void RefreshPalette() {
            if (viewModel == null) return;
            // issuesDocument is cleared first so that a failed refresh leaves issue locating
            // disabled.
            issuesDocument = null;
            // With no active document, rows and issues are emptied.
            Document doc = Commands.Doc; if (doc == null) { viewModel.SetRows(new Scheduling.ScheduleRow[0]); viewModel.SetIssues(new Scheduling.ScheduleIssue[0]); return; }
            try {
                using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction()) {
                    var settings = Store.Settings(tr, doc.Database);
                    viewModel.DrawingCodeSummary = "Drawing code: " + ProjectCodes.Family(settings) + " | " + ProjectCodes.Scheduling(settings);
                    var bars = Store.Bars(tr, doc.Database).Select(b => b.Data).ToList();
                    viewModel.SetRows(new Scheduling.ScheduleService().Build(bars, Store.Settings(tr, doc.Database)));
                    viewModel.SetIssues(Scheduling.ScheduleDiagnostics.Analyze(bars, Store.Settings(tr, doc.Database)));
                    issuesDocument = doc;
                }
            }
            catch (System.Exception ex) { viewModel.SetIssues(new Scheduling.ScheduleIssue[0]); viewModel.Status = ex.Message; }
        }
        /// <summary>
        /// ShowPalette leaves viewModel null outside graphical AutoCAD, hence the check.
        /// </summary>
        public static void ShowScheduleChecks() { ShowPalette(); if (viewModel != null) viewModel.WorkspaceTab = 1; }
        /// <summary>
        /// Only one issue can be queued; a second call before the next Idle replaces the first.
        /// </summary>
        public static void QueueScheduleIssue(Document doc, Scheduling.ScheduleIssue issue) { pendingIssueDocument = doc; pendingIssue = issue; }
        static void LocateScheduleIssue(Scheduling.ScheduleIssue issue) {
            // Locating uses the issues built for the active document; any other document throws
            // with this message instead.
            if (issuesDocument == null || !ReferenceEquals(issuesDocument, Commands.Doc)) throw new InvalidOperationException("Refresh the schedule checks in the active drawing first.");
            ScheduleSelection selection = ScheduleNavigation.Locate(issuesDocument, issue);
            // The sentence about other layouts appears only when OtherLayoutBars is above zero.
            viewModel.Status = issue.Severity + ": " + issue.Marks + " — selected " + selection.BarCount + " affected bars with attached annotations in " + selection.Layout + "." + (selection.OtherLayoutBars > 0 ? " " + selection.OtherLayoutBars + " affected bars are on other layouts." : "") + " " + issue.Message;
        }
        public static void ShowProperties(Binding binding) {
            // The palette is hidden while a modal window hosts a second WorkspaceControl bound to
            // the same view model. The finally block restores the remembered visibility and
            // refreshes, even if the window throws.
            bool restore = palette != null && palette.Visible;
            ShowPalette(); Select(binding); palette.Visible = false;
            var panel = new Win.Controls.DockPanel();
            var close = new Win.Controls.Button { Content = "Close", IsCancel = true, Padding = new Win.Thickness(15, 7, 15, 7), Margin = new Win.Thickness(8), HorizontalAlignment = Win.HorizontalAlignment.Right };
            Win.Controls.DockPanel.SetDock(close, Win.Controls.Dock.Bottom); panel.Children.Add(close);
            panel.Children.Add(new UI.WorkspaceControl(viewModel, false));
            var window = new Win.Window { Icon = UI.Branding.Logo, Title = "OBTAVIO - Bar properties", Content = panel, Width = 590, Height = Math.Min(880, Win.SystemParameters.WorkArea.Height * .9), WindowStartupLocation = Win.WindowStartupLocation.CenterOwner };
            close.Click += (s, e) => window.Close();
            try { Application.ShowModalWindow(window); } finally { palette.Visible = restore; RefreshPalette(); }
        }
        public static void Select(Binding binding) {
            if (viewModel == null) return;
            selectedId = binding.Data.Id; selectedDocument = Commands.Doc;
            // The palette works on the copy from Copy, and group values are filled in below.
            Bar bar = binding.Data.Copy();
            using (var tr = Commands.Doc.Database.TransactionManager.StartTransaction()) {
                BarGroup group = Store.Groups(tr, Commands.Doc.Database).FirstOrDefault(g => g.Id == bar.GroupId);
                if (group != null) {
                    // A grouped bar shows the summed quantity of every bar sharing its group id
                    // and the group's requested spacing.
                    bar.Quantity = Store.Bars(tr, Commands.Doc.Database).Where(b => b.Data.GroupId == group.Id).Sum(b => b.Data.Quantity);
                    bar.Spacing = group.RequestedSpacing;
                    if (group.UseTemplateShape) {
                        bar.Mark = group.Template.Mark;
                        bar.Dimensions = new List<double>(group.Template.Dimensions);
                        // With a template shape, the main dimension is the group length less cover
                        // at both ends when ApplyCover is set. A length of 3000 with cover 40
                        // gives 2920.
                        bar.Dimensions[group.Placement.MainDimension] = group.Length - (group.Placement.ApplyCover ? 2 * group.Template.Cover : 0);
                    }
                    else if (group.Pattern != "SectionLinks") bar.Dimensions = new List<double> { group.Length };
                }
            }
            viewModel.Selected = bar; viewModel.Status = "Selected " + bar.Mark + (string.IsNullOrEmpty(bar.GroupId) ? "" : "; Apply edits the whole parent group") + ". Basis: " + bar.Standard + "; review schedule rule status and remarks.";
        }
        public static void Apply(Bar edited) {
            // The license check runs before any selection or document checks.
            LicenseGate.Require(true);
            if (selectedDocument == null || !ReferenceEquals(selectedDocument, Commands.Doc)) throw new System.ArgumentException("Select a bar in the active drawing first.");
            // EditingService returns the id to track afterwards. The bar is reselected by that id,
            // and First throws if no bar carries it.
            selectedId = EditingService.Apply(selectedDocument, selectedId, edited);
            using (var tr = selectedDocument.Database.TransactionManager.StartTransaction()) { Select(Store.Bars(tr, selectedDocument.Database).First(b => b.Data.Id == selectedId)); tr.Commit(); }
            RefreshPalette(); if (viewModel != null) viewModel.Status = "Applied. Geometry, labels and schedules updated.";
        }

        /// <summary>
        /// Per-document tracking, created by Attach and removed by Detach. Dirty starts true so the
        /// first tracked command reconciles. Busy marks a running Synchronize, and Selecting marks
        /// a running selection handler. NativePickStyle holds the PICKSTYLE saved during a bar-edit
        /// command and is null otherwise.
        /// </summary>
        class State {
            public Document Document;
            public Database Database;
            public bool Busy;
            public bool Dirty;
            public bool AssemblyReady;
            public bool Selecting;
            public string Signature;
            public CommandEventHandler Ended;
            public CommandEventHandler Starting;
            public CommandEventHandler NativeFinished;
            public int? NativePickStyle;
            public SelectionAddedEventHandler Added;
            public EventHandler Selection;
            public EventHandler Closing;
        }
    }
}
