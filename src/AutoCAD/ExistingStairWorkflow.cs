/*
 * Lets the user map an existing stair drawing into a StairDefinition and then generate
 * reinforcement for it. The drawing can contain flights, landings and support beams picked from
 * lines, polylines and blocks. Create and Edit both enter Show, which loops a modal dialog. Each
 * pick request from the dialog runs a picking or settings step that edits the layout in place, and
 * then the dialog is shown again until the user accepts or cancels. Each picked source stores its
 * handle and a SourceSignature, and CheckSources recomputes these so a later update is refused
 * when mapped geometry has moved or been deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObtaVio.Core;
using ObtaVio.UI;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObtaVio.AutoCAD;

public static class ExistingStairWorkflow
{
    /// <summary>
    /// Builds a text fingerprint of a source entity so that a later comparison detects geometric
    /// change. Lines and polylines write their owner handle and geometry as JSON, and blocks are
    /// walked recursively and hashed. Any other entity type gives the same fixed text, so changes
    /// to it are never detected.
    /// </summary>
    public static string SourceSignature(Entity entity, Transaction sourceTransaction = null)
    {
        if (entity is Line line) return Json.Write(new object[] { "Line", entity.OwnerId.Handle.ToString(), Store.V(line.StartPoint), Store.V(line.EndPoint) });
        // Vertices are stored with their bulges, so turning a straight segment into an arc changes
        // the signature.
        if (entity is Polyline poly) return Json.Write(new object[] { "Polyline", entity.OwnerId.Handle.ToString(), poly.Closed, Store.V(poly.Normal), Enumerable.Range(0, poly.NumberOfVertices).Select(i => new object[] { Store.V(poly.GetPoint3dAt(i)), poly.GetBulgeAt(i) }).ToArray() });
        if (entity is BlockReference block)
        {
            // Nested definitions are read through a transaction; when none is supplied and none is
            // active, a temporary open-close transaction is started and the call repeats with it.
            var transaction = sourceTransaction ?? entity.Database.TransactionManager.TopTransaction;
            if (transaction == null) { using var open = entity.Database.TransactionManager.StartOpenCloseTransaction(); return SourceSignature(entity, open); }
            var visited = new HashSet<ObjectId>(); var values = new List<object>();
            Action<Entity, int> visit = null;
            visit = (item, depth) =>
            {
                // Depth counts nesting from the picked block, which is level 0; going past 16
                // levels aborts the whole signature with an exception.
                if (depth > 16) throw new ArgumentException("Stair block nesting exceeds 16 levels.");
                if (item is BlockReference reference)
                {
                    values.Add(new object[] { "Block", reference.Handle.ToString(), Store.V(reference.Position), reference.Rotation, new[] { reference.ScaleFactors.X, reference.ScaleFactors.Y, reference.ScaleFactors.Z }, Store.V(reference.Normal) });
                    // visited holds only the definitions on the current nesting path, because
                    // finally removes each one again. A definition reached again inside itself
                    // records the reference but is not walked, while one definition used by two
                    // sibling references is walked both times.
                    if (!visited.Add(reference.BlockTableRecord)) return;
                    try { foreach (ObjectId id in (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead)) if (transaction.GetObject(id, OpenMode.ForRead) is Entity child) visit(child, depth + 1); }
                    finally { visited.Remove(reference.BlockTableRecord); }
                }
                else values.Add(SourceSignature(item, transaction));
            };
            visit(block, 0);
            // Hashing keeps the stored signature short no matter how many nested entities were
            // visited.
            return "Block:" + PortableHash.Text(Json.Write(values));
        }
        return "Unsupported source";
    }

    /// <summary>
    /// Returns null when every mapped source still matches, or a user message for the first problem
    /// found; a definition without ExistingLayout counts as valid.
    /// </summary>
    public static string CheckSources(Transaction tr, Database db, StairDefinition definition)
    {
        var layout = definition.ExistingLayout; if (layout == null) return null;
        // Handles are resolved only in the space recorded when the layout was created, so a
        // different current space is rejected before any lookup.
        if (layout.SpaceHandle != db.CurrentSpaceId.Handle.ToString()) return "Open the original model/paper space before updating this stair.";
        foreach (var source in layout.Flights.SelectMany(f => f.Sources).Concat(layout.Landings.SelectMany(l => l.Sources)).Concat(layout.Beams.SelectMany(b => b.Sources)))
        {
            var id = Store.ByHandle(db, source.Handle);
            if (id.IsNull || id.IsErased) return "A mapped source was deleted. Re-pick the affected flight, landing or beam before updating reinforcement.";
            var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
            // A handle that now resolves to a non-entity also counts as changed.
            if (entity == null || SourceSignature(entity, tr) != source.Signature) return "A mapped source changed. Re-pick the affected flight, landing or beam before updating reinforcement.";
        }
        return null;
    }

    /// <summary>
    /// Callback form for the dialog; it opens its own open-close transaction on the active
    /// document.
    /// </summary>
    static string CheckSources(StairDefinition definition) { using var tr = Commands.Doc.Database.TransactionManager.StartOpenCloseTransaction(); return CheckSources(tr, Commands.Doc.Database, definition); }
    /// <summary>
    /// Converts a world point to stair-plane coordinates by projecting its offset from Origin onto
    /// AxisX and AxisY, and rejects any component along Normal above 1e-4. For example, with Origin
    /// (10,0,0) and world axes, point (13,4,0) gives (3,4,0).
    /// </summary>
    static V3 Local(StairDefinition d, Point3d p) { var v = Store.V(p) - d.Origin; if (Math.Abs(V3.Dot(v, d.Normal)) > 1e-4) throw new ArgumentException("Pick points in the saved stair drawing plane."); return new V3(V3.Dot(v, d.AxisX), V3.Dot(v, d.AxisY), 0); }
    static V3 Pick(StairDefinition d, string prompt) => Local(d, Commands.Point(prompt));
    /// <summary>
    /// Stores the entity handle with its current signature, which CheckSources compares later.
    /// </summary>
    static void Reference(Entity e, List<StairSourceReference> sources) => sources.Add(new StairSourceReference { Handle = e.Handle.ToString(), Signature = SourceSignature(e) });
    /// <summary>
    /// Turns four corners and a picked point into a plan area. Start and End are the ends of the
    /// side nearest the pick, with Start being the end nearer the pick, and WidthPoint is the other
    /// corner next to Start.
    /// </summary>
    public static StairPlanArea PlanFromRectangle(IList<V3> points, V3 picked)
    {
        if (points.Count != 4) throw new ArgumentException("Select a four-sided rectangular plan boundary, or use Corners.");
        // Each side must be at least 1 long and at right angles to the next side within 1e-5 of
        // unit dot product. It must also match the reversed opposite side within 0.1.
        for (int i = 0; i < 4; i++) { var side = points[(i + 1) % 4] - points[i]; var next = points[(i + 2) % 4] - points[(i + 1) % 4]; if (side.Length < 1 || next.Length < 1 || Math.Abs(V3.Dot(side.Unit(), next.Unit())) > 1e-5 || ((points[(i + 2) % 4] - points[(i + 3) % 4]) - side).Length > .1) throw new ArgumentException("The selected plan boundary must be a rectangle. Use Corners for a region bounded by separate lines."); }
        // The distance to each side uses the pick projected onto that segment, with t clamped to
        // 0..1. Example: if the nearest side runs from corner 1 to corner 2 and the pick lies
        // closer to corner 2, aIndex becomes 2 and bIndex becomes 1.
        int ab = Enumerable.First(Enumerable.Range(0, 4).OrderBy(i => { var s = points[(i + 1) % 4] - points[i]; double t = Math.Max(0, Math.Min(1, V3.Dot(picked - points[i], s) / V3.Dot(s, s))); return (picked - points[i] - s * t).Length; })); int aIndex = ab, bIndex = (ab + 1) % 4; if ((picked - points[bIndex]).Length < (picked - points[aIndex]).Length) (aIndex, bIndex) = (bIndex, aIndex);
        // Continuing that example, corner 2 has neighbours 3 and 1; 1 is bIndex, so WidthPoint is
        // corner 3.
        int width = Enumerable.Range(0, 4).Single(i => i != aIndex && i != bIndex && (i == (aIndex + 1) % 4 || i == (aIndex + 3) % 4));
        return new StairPlanArea { Start = points[aIndex], End = points[bIndex], WidthPoint = points[width] };
    }

    /// <summary>
    /// Returns the lowest unused number: with "Flight 1" and "Flight 3" present it gives "Flight
    /// 2".
    /// </summary>
    static string NextName(IEnumerable<string> names, string prefix) { var used = names.ToHashSet(); int i = 1; while (used.Contains($"{prefix} {i}")) i++; return $"{prefix} {i}"; }

    /// <summary>
    /// A repick keeps the previous name; a new flight gets the next free Flight number.
    /// </summary>
    static ExistingStairFlight PickFlight(StairDefinition d, ExistingStairFlight previous = null)
    {
        string name = previous?.Name ?? NextName(d.ExistingLayout.Flights.Select(f => f.Name), "Flight");
        using var picker = new GuidedStairPicking(d, name); return ObtaVio.Geometry.StairFlightPickFlow.Run(picker, d.Parameters, name, previous);
    }

    static ExistingStairLanding PickLanding(StairDefinition d, ExistingStairLanding previous = null)
    {
        // A repick keeps the previous Id, name and thickness, so references to this landing by Id
        // still hold. Otherwise a fresh Id and the project landing thickness are used.
        var landing = new ExistingStairLanding { Id = previous?.Id ?? Guid.NewGuid().ToString("N"), Name = previous?.Name ?? NextName(d.ExistingLayout.Landings.Select(f => f.Name), "Landing"), Thickness = previous?.Thickness ?? d.Parameters.LandingThickness };
        using var picker = new GuidedStairPicking(d, landing.Name, landing: true);
        landing.Plan = picker.LandingPlan();
        // The outer loop goes back to the thickness dialog whenever the user steps back from the
        // section pick.
        while (true)
        {
        picker.Pause();
        var thickness = WizardFields.Number("Thickness", "Flat landing slab thickness mm", landing.Thickness, zero: false);
        var section = WizardFields.Choice("Section", "Also show this landing in a section?", previous?.HasSection == true ? "Yes" : "No", "No", "Yes");
        var dialog = new ParameterDialog("Check this flat landing", "The three points were picked in PLAN. Add a section view if you need to show the landing bars from the side.", new[] { thickness, section }, "Use this landing");
        if (AcadApp.ShowModalWindow(dialog) != true) throw new OperationCanceledException();
        landing.Thickness = double.Parse(dialog.Values["Thickness"], CultureInfo.InvariantCulture); landing.HasSection = dialog.Values["Section"] == "Yes";
        // A plan-only landing is returned without a section line or concrete side.
        if (!landing.HasSection) return landing;
        bool back = false;
        while (true)
        {
            // Sources are cleared on each attempt so that a repeated section pick keeps no
            // references from an abandoned one.
            landing.Sources.Clear();
            List<V3> line;
            // Stepping back from the section line leaves the inner loop and shows the thickness
            // dialog again.
            try { line = picker.LandingSection(landing.Sources); } catch (ObtaVio.Geometry.StairPickBackException) { back = true; break; }
            landing.SectionStart = line[0]; landing.SectionEnd = line[1];
            // Stepping back from the concrete-side pick only repeats the section line pick.
            try { landing.ConcreteSide = picker.Point(ObtaVio.Geometry.StairPickStep.LandingSide, null, null); return landing; } catch (ObtaVio.Geometry.StairPickBackException) { }
        }
        if (back) continue;
        }
    }

    public static void Create()
    {
        // The current UCS becomes the stair plane, and the current space handle is saved for the
        // space check in CheckSources.
        var cs = Commands.Doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d;
        Show(new StairDefinition { Parameters = Commands.ProjectParameters<DogLegStairParameters>(), Origin = Store.V(cs.Origin), AxisX = Store.V(cs.Xaxis), AxisY = Store.V(cs.Yaxis), Normal = Store.V(cs.Zaxis), ExistingLayout = new ExistingStairLayout { SpaceHandle = Commands.Doc.Database.CurrentSpaceId.Handle.ToString() } }, false);
    }
    /// <summary>
    /// Works on a JSON round-tripped copy of the passed definition.
    /// </summary>
    public static void Edit(StairDefinition original) { Show(Json.Read<StairDefinition>(Json.Write(original)), true); }

    static void Show(StairDefinition definition, bool editing)
    {
        // Mapped supports are repaired only when editing, and any warnings are passed on to the
        // dialog.
        var repairWarnings = editing ? StairDrawingWorkflow.RepairMappedSupports(definition) : new List<string>();
        var settings = Commands.DrawingSettings();
        // Annotation height is annotation scale times paper text height; for example, 50 × 2.5
        // gives 125.
        definition.ExistingLayout.AnnotationHeight = settings.AnnotationScale * settings.PaperTextHeight;
        bool resetEditsAfterDialog = false;
        while (true)
        {
            // A new dialog is built on each pass and carries the reset choice made on the previous
            // pass.
            var dialog = new ExistingStairDialog(definition.ExistingLayout, definition.Parameters, definition.BarEdits, editing, () => CheckSources(definition), resetEditsAfterDialog, repairWarnings);
            bool ok = AcadApp.ShowModalWindow(dialog) == true;
            // Parameters returned by the dialog are kept even when it closed for a pick request or
            // was cancelled.
            if (dialog.Result != null) definition.Parameters = dialog.Result;
            resetEditsAfterDialog = dialog.ResetIndividualEdits;
            if (ok)
            {
                // Individual bar edits are discarded only when a reset was requested, and Generate
                // receives the same flag.
                if (resetEditsAfterDialog) definition.BarEdits.Clear();
                // Generation runs in one committed transaction under a document lock, so an
                // exception inside Generate commits nothing.
                using (Commands.Doc.LockDocument()) using (var tr = Commands.Doc.Database.TransactionManager.StartTransaction()) { StairService.Generate(tr, Commands.Doc.Database, definition, resetEditsAfterDialog); tr.Commit(); }
                Plugin.RefreshPalette();
                Commands.Doc.Editor.WriteMessage("\nExisting stair reinforced. Plans and sections share physical bar sets; schedule quantities are counted once. Use SBAREDIT for one set or SBARSTAIREDIT to update the mapped stair.");
                return;
            }
            // Closing without OK and without a pick request ends the workflow.
            if (dialog.PickRequest == null) return;
            try
            {
                var layout = definition.ExistingLayout; var flight = layout.Flights.FirstOrDefault(f => f.Id == dialog.SelectedId); var landing = layout.Landings.FirstOrDefault(l => l.Id == dialog.SelectedId); var beam = layout.Beams.FirstOrDefault(b => b.Id == dialog.SelectedId);
                // Detected items are merged into a copy of the layout and validated before the
                // copy replaces it, so a validation failure leaves the current layout untouched.
                // The detected connection detail scale is used only when no flights were mapped
                // yet.
                if (dialog.PickRequest == "Detect") { var found = StairDrawingWorkflow.Detect(definition); if (found != null) { var combined = Json.Read<ExistingStairLayout>(Json.Write(layout)); combined.Flights.AddRange(found.Flights); combined.Landings.AddRange(found.Landings); combined.Beams.AddRange(found.Beams); combined.ReferenceLines.AddRange(found.ReferenceLines); if (layout.Flights.Count == 0) combined.ConnectionDetailScale = found.ConnectionDetailScale; ObtaVio.Geometry.ExistingStair.Validate(combined, definition.Parameters); definition.ExistingLayout = combined; } }
                else if (dialog.PickRequest == "Beam") { var b = StairDrawingWorkflow.PickBeam(definition); b.Name = NextName(layout.Beams.Select(x => x.Name), "Support beam"); if (!StairDrawingWorkflow.BeamSettings(b, definition.Parameters.SchedulingStandard)) throw new OperationCanceledException(); layout.Beams.Add(b); if (flight != null) flight.LowerBeamId = b.Id; }
                else if (dialog.PickRequest == "Connections") { if (flight == null) throw new ArgumentException("Select the flight row, then choose Connections."); StairDrawingWorkflow.Connections(layout, flight, definition.Parameters); }
                else if (dialog.PickRequest == "BeamSettings" || (dialog.PickRequest == "Thickness" && beam != null)) { var target = beam ?? layout.Beams.FirstOrDefault(b => b.Id == flight?.LowerBeamId || b.Id == flight?.UpperBeamId); if (target == null) throw new ArgumentException("Select a support beam row, or a flight connected to that beam."); StairDrawingWorkflow.BeamSettings(target, definition.Parameters.SchedulingStandard); }
                else if (dialog.PickRequest == "Flight") layout.Flights.Add(PickFlight(definition));
                else if (dialog.PickRequest == "Landing") layout.Landings.Add(PickLanding(definition));
                else if (dialog.PickRequest == "Remove") { if (flight != null) layout.Flights.Remove(flight); if (landing != null) layout.Landings.Remove(landing); if (beam != null) { foreach (var f in layout.Flights) { if (f.LowerBeamId == beam.Id) f.LowerBeamId = ""; if (f.UpperBeamId == beam.Id) f.UpperBeamId = ""; } layout.Beams.Remove(beam); } }
                else if (dialog.PickRequest == "Repick") { if (flight != null) layout.Flights[layout.Flights.IndexOf(flight)] = PickFlight(definition, flight); else if (landing != null) layout.Landings[layout.Landings.IndexOf(landing)] = PickLanding(definition, landing); else if (beam != null) layout.Beams[layout.Beams.IndexOf(beam)] = StairDrawingWorkflow.PickBeam(definition, beam); }
                else if (dialog.PickRequest == "Thickness") { var fields = flight != null ? new[] { WizardFields.Number("Waist", "Sloping stair slab thickness mm", ObtaVio.Geometry.ExistingStair.Waist(flight), zero: false), WizardFields.Number("Lower", "Lower landing slab thickness mm", ObtaVio.Geometry.ExistingStairSection.Thickness(flight, false), zero: false), WizardFields.Number("Upper", "Upper landing slab thickness mm", ObtaVio.Geometry.ExistingStairSection.Thickness(flight, true), zero: false) } : new[] { WizardFields.Number("Landing", "Flat landing slab thickness mm", landing.Thickness, zero: false) }; var sizeDialog = new ParameterDialog("Edit slab sizes", "Use the concrete thicknesses shown on the drawing. Lower and upper landings may have different thicknesses.", fields, "Apply"); if (AcadApp.ShowModalWindow(sizeDialog) == true) { if (flight != null) { flight.LowerLandingThickness = double.Parse(sizeDialog.Values["Lower"], CultureInfo.InvariantCulture); flight.UpperLandingThickness = double.Parse(sizeDialog.Values["Upper"], CultureInfo.InvariantCulture); flight.WaistPoint = ObtaVio.Geometry.StairPickGeometry.WaistPoint(flight.Soffit[1], flight.Soffit[2], double.Parse(sizeDialog.Values["Waist"], CultureInfo.InvariantCulture)); } else landing.Thickness = double.Parse(sizeDialog.Values["Landing"], CultureInfo.InvariantCulture); } }
            }
            catch (OperationCanceledException) { }
            catch (System.Exception ex) { CommandDialogs.Report("Existing stair mapping", ex.Message); }
        }
    }
}
