/*
 * Collects slab or beam parameters from the user and generates the detail in the drawing.
 * ShowSlabDialog runs a modal slab dialog that can hand control back to the drawing for a boundary
 * pick, then reopens itself with the edited values. PickSlabBoundary turns a closed straight-edge
 * polyline into UCS-relative polygon coordinates. CreateSlab and CreateBeam each follow the same
 * order: prompt for fields through Prompt, parse, validate, ask for an origin, build a definition
 * from that frame, generate inside a committed transaction, and refresh the palette.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DBObject = Autodesk.AutoCAD.DatabaseServices.DBObject;
using ObtaVio.AutoCAD;

namespace ObtaVio.AutoCAD
{
    /// <summary>
    /// Parameter entry commands for slab and beam details.
    /// </summary>
    public static class WizardCommands
    {
        /// <summary>
        /// Returns null when the dialog is not confirmed; otherwise returns the confirmed dialog,
        /// whose Result holds the entered parameters.
        /// </summary>
        public static SlabDialog ShowSlabDialog(SlabParameters initial, bool editing = false,
            IEnumerable<BarSetEdit> edits = null)
        {
            bool resetIndividualEdits = false;

            // Each boundary pick happens with the dialog closed, so every pick is followed by a
            // fresh dialog built from the latest values.
            while (true)
            {
                SlabDialog dlg = new SlabDialog(initial, editing, edits) { ResetIndividualEdits = resetIndividualEdits };
                bool? ok = Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
                // A null result counts as a cancel, the same as false.
                if (ok != true)
                    return null;
                if (!dlg.SelectBoundaryRequested)
                    return dlg;

                // The dialog's Result seeds the next dialog, so edits made before the pick survive
                // even when the pick is cancelled or rejected.
                initial = dlg.Result;
                resetIndividualEdits = dlg.ResetIndividualEdits;
                try
                {
                    // A valid boundary resets Width and Length from the parsed polygon, overriding
                    // any sizes entered earlier.
                    initial.Boundary = PickSlabBoundary();
                    var polygon = SlabPolygon.Parse(initial.Boundary);
                    initial.Width = polygon.Width;
                    initial.Length = polygon.Height;
                }
                catch (OperationCanceledException)
                {
                    // Return to the slab editor with the current settings intact.
                }
                catch (ArgumentException ex)
                {
                    // Report the unusable outline and return to the slab editor.
                    Commands.Doc.Editor.WriteMessage("\n" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Throws OperationCanceledException when the selection is not OK, and ArgumentException
        /// for an open, arced or non-planar outline.
        /// </summary>
        public static string PickSlabBoundary()
        {
            var options = new PromptEntityOptions("\nSelect a closed straight-edge slab polyline: ");
            options.SetRejectMessage("\nSelect a closed lightweight polyline.");
            // Exact matching admits Polyline entities only, not classes derived from it.
            options.AddAllowedClass(typeof(Polyline), true);
            var selected = Commands.Doc.Editor.GetEntity(options);
            if (selected.Status != PromptStatus.OK) throw new OperationCanceledException();

            using (var tr = Commands.Doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var poly = (Polyline)tr.GetObject(selected.ObjectId, OpenMode.ForRead);
                if (!poly.Closed)
                    throw new ArgumentException("Close the slab polyline before selecting it.");
                // A nonzero bulge marks an arc segment (a bulge of 1 is a half circle), so any
                // bulge beyond 1e-9 is rejected.
                if (Enumerable.Range(0, poly.NumberOfVertices).Any(i => Math.Abs(poly.GetBulgeAt(i)) > 1e-9))
                    throw new ArgumentException("The irregular slab wizard currently supports straight-edge boundaries. Replace arcs with straight segments.");
                // The inverse UCS matrix maps world vertices into the current UCS, so X and Y are
                // read in the user's plane.
                var transform = Commands.Doc.Editor.CurrentUserCoordinateSystem.Inverse();
                var points = Enumerable.Range(0, poly.NumberOfVertices).Select(i => poly.GetPoint3dAt(i).TransformBy(transform)).ToList();
                // Every vertex must share the first vertex's UCS Z within 1e-5; otherwise the
                // outline is tilted against the UCS.
                if (points.Any(q => Math.Abs(q.Z - points[0].Z) > 1e-5))
                    throw new ArgumentException("The slab boundary must lie in a plane parallel to the current UCS.");
                // Z is dropped to 0 after the planarity check, and the returned string is what
                // SlabPolygon.Parse reads back.
                return SlabPolygon.Create(points.Select(q => new V3(q.X, q.Y, 0))).Coordinates();
            }
        }

        /// <summary>
        /// Overwrites each field's Value in place, always storing numbers in invariant-culture
        /// form.
        /// </summary>
        private static void Prompt(IEnumerable<ParameterField> fields)
        {
            foreach (var field in fields)
            {
                // A value held by PromptValueScope for this key replaces the prompt.
                if (PromptValueScope.Read(field.Key, out var scoped)) { field.Value = scoped; continue; }
                // SchedulingStandard keeps its project default and is never prompted.
                if (field.PropertyName == "SchedulingStandard") continue;
                if (field.Kind == "Choice") field.Value = Commands.Keyword(field.Key, string.Join(" ", field.Choices), field.Value);
                else if (field.Kind == "Integer") field.Value = Commands.Integer(field.Key, int.Parse(field.Value, System.Globalization.CultureInfo.InvariantCulture)).ToString(System.Globalization.CultureInfo.InvariantCulture);
                else if (field.Kind == "Number") field.Value = Commands.Number(field.Key, double.Parse(field.Value, System.Globalization.CultureInfo.InvariantCulture), field.AllowZero).ToString(System.Globalization.CultureInfo.InvariantCulture);
                else field.Value = Commands.Text(field.Key, field.Value);
            }
        }

        public static void CreateSlab()
        {
            var fields = SlabInputs.Fields(Commands.ProjectParameters<SlabParameters>());
            Prompt(fields);
            var parameters = SlabInputs.Parse(fields, true);
            SlabInputs.Validate(parameters);
            // The frame built from the picked point supplies the origin and the X, Y and normal
            // axes of the definition.
            var frame = new Frame(Commands.Point("Slab detail origin: "));
            var definition = new SlabDefinition { Parameters = parameters, Origin = frame.Origin, AxisX = frame.X, AxisY = frame.Y, Normal = frame.N };
            // If Generate throws, the transaction is disposed without a commit and the palette is
            // not refreshed.
            using (var tr = Commands.Doc.Database.TransactionManager.StartTransaction())
            {
                SlabService.Generate(tr, Commands.Doc.Database, definition);
                tr.Commit();
            }
            Plugin.RefreshPalette();
        }

        /// <summary>
        /// Mirrors CreateSlab with beam inputs and services.
        /// </summary>
        public static void CreateBeam()
        {
            var fields = BeamInputs.Fields(Commands.ProjectParameters<BeamParameters>());
            Prompt(fields);
            var parameters = BeamInputs.Parse(fields);
            BeamInputs.Validate(parameters);
            var frame = new Frame(Commands.Point("Beam detail origin: "));
            var definition = new BeamDefinition { Parameters = parameters, Origin = frame.Origin, AxisX = frame.X, AxisY = frame.Y, Normal = frame.N };
            using (var tr = Commands.Doc.Database.TransactionManager.StartTransaction())
            {
                BeamService.Generate(tr, Commands.Doc.Database, definition);
                tr.Commit();
            }
            Plugin.RefreshPalette();
        }
    }
}
