/*
 * Turns selected drawing objects into stair geometry and collects beam and reinforcement input
 * through prompts and dialogs. ReadSegments flattens lines, lightweight polylines and nested block
 * references into 2D segments in the definition's drawing plane. Read passes those segments to
 * StairDrawingDetection and turns the definition's axes when the detected frame is rotated. Detect
 * drives that path from a user selection and a review dialog. RepairMappedSupports re-reads a
 * mapped stair's own source objects and rebuilds its layout on a copy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.UI;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

namespace ObtaVio.AutoCAD {
    /// <summary>Visible-entity picker and dialogs for drawing-detected stairs and beams.</summary>
    public static class StairDrawingWorkflow {
        /// <summary>
        /// Projects a world point into the plane by dotting its offset from Origin with AxisX and
        /// AxisY, and rejects points more than .001 off the plane along Normal. With Origin
        /// (100,0,0), AxisX (1,0,0) and AxisY (0,1,0), the point (150,20,0) becomes (50,20,0).
        /// </summary>
        private static V3 Local(StairDefinition d, Point3d p) {
            var v = Store.V(p) - d.Origin;
            if (Math.Abs(V3.Dot(v, d.Normal)) > .001) throw new ArgumentException("Select stair geometry in the saved drawing plane.");
            return new V3(V3.Dot(v, d.AxisX), V3.Dot(v, d.AxisY), 0);
        }
        public static List<StairPickSegment> ReadSegments(Transaction tr, Database db, StairDefinition definition, IEnumerable<ObjectId> ids) {
            var segments = new List<StairPickSegment>();
            // Duplicate ids are read once. A root is skipped if it is erased, is not an entity,
            // lies outside the current space, or carries bar, derived or stair-outline data.
            foreach (var id in ids.Distinct()) {
                if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not Entity root || root.OwnerId != db.CurrentSpaceId ||
                    Store.ReadEntity(tr, root, "OBTAVIO_BAR_V1") != null || Store.ReadEntity(tr, root, "OBTAVIO_DERIVED_V1") != null ||
                    Store.ReadEntity(tr, root, "OBTAVIO_STAIR_OUTLINE_V1") != null) continue;
                // Every segment from this root, including those nested in its blocks, carries the
                // root's handle and signature rather than the nested entity's.
                string signature = ExistingStairWorkflow.SourceSignature(root, tr);
                // Holds the blocks on the current nesting path, so a block that references itself
                // is not read again. The finally clause frees each block afterwards, so sibling
                // references to it are still read.
                var ancestry = new HashSet<ObjectId>();
                Action<Entity, Matrix3d, int> read = null;
                read = (entity, transform, depth) => {
                    if (depth > 16) throw new ArgumentException("This stair block contains more than 16 nested levels. Select a simpler block or its concrete outlines.");
                    // A hidden or erased entity, or one on an off or frozen layer, is skipped
                    // together with everything nested inside it.
                    if (!entity.Visible || entity.IsErased) return;
                    var layerRecord = (LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead);
                    if (layerRecord.IsOff || layerRecord.IsFrozen) return;
                    Action<Point3d, Point3d, bool> add = (a, b, curved) => {
                        // The 5000 limit counts segments from all selected roots together.
                        if (segments.Count >= 5000) throw new ArgumentException("Select the stair outlines only (at most 5000 straight segments).");
                        segments.Add(new StairPickSegment { Start = Local(definition, a.TransformBy(transform)), End = Local(definition, b.TransformBy(transform)),
                            Curved = curved, Handle = root.Handle.ToString(), Signature = signature });
                    };
                    // An open polyline with n vertices gives n - 1 segments, and a closed one
                    // gives n, the last wrapping to vertex 0 through the modulo. Arc segments are
                    // stored as their chord, with Curved set.
                    if (entity is Line line) add(line.StartPoint, line.EndPoint, false);
                    else if (entity is Polyline pl) for (int i = 0; i < pl.NumberOfVertices - (pl.Closed ? 0 : 1); i++)
                            add(pl.GetPoint3dAt(i), pl.GetPoint3dAt((i + 1) % pl.NumberOfVertices), Math.Abs(pl.GetBulgeAt(i)) > 1e-9);
                    else if (entity is BlockReference reference && ancestry.Add(reference.BlockTableRecord)) {
                        try {
                            // Children get transform * BlockTransform, so the inner placement is
                            // applied first and each outer one after it. The nesting depth is
                            // capped at 16.
                            foreach (ObjectId child in (BlockTableRecord)tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead)) {
                                if (tr.GetObject(child, OpenMode.ForRead) is Entity childEntity) read(childEntity, transform * reference.BlockTransform, depth + 1);
                            }
                        } finally { ancestry.Remove(reference.BlockTableRecord); }
                    }
                };
                read(root, Matrix3d.Identity, 0);
            }
            return segments;
        }
        /// <summary>
        /// Mutates definition: a detected frame rotation turns AxisX and AxisY in the plane, and is
        /// refused if any flights, landings or beams are already mapped. For π/2, c = 0 and s = 1,
        /// so the new AxisX is the old AxisY and the new AxisY is the negated old AxisX.
        /// </summary>
        public static StairDrawingDetection Read(Transaction tr, Database db, StairDefinition definition, IEnumerable<ObjectId> ids) {
            var result = StairDrawingDetection.Find(ReadSegments(tr, db, definition, ids), definition.Parameters);
            if (Math.Abs(result.FrameRotation) > 1e-8) {
                // With no ExistingLayout, each null-conditional comparison is false, so an
                // unmapped definition may be rotated.
                if (definition.ExistingLayout?.Flights.Count > 0 || definition.ExistingLayout?.Landings.Count > 0 ||
                    definition.ExistingLayout?.Beams.Count > 0) throw new ArgumentException("These outlines use a different drawing direction from the mapped stair. Create a separate stair for this layout, or map its regions manually.");
                var oldX = definition.AxisX; var oldY = definition.AxisY;
                double c = Math.Cos(result.FrameRotation), s = Math.Sin(result.FrameRotation);
                definition.AxisX = oldX * c + oldY * s;
                definition.AxisY = oldX * -s + oldY * c;
            }
            result.Layout.SpaceHandle = db.CurrentSpaceId.Handle.ToString();
            return result;
        }

        /// <summary>Rebuild the exact concrete strips on legacy mapped flights without changing the user's other settings.</summary>
        public static List<string> RepairMappedSupports(StairDefinition definition) {
            // Returns no corrections unless a flight has a four-point soffit with either no lower
            // beam and points 0 and 1 at most 902 apart in X, or no upper beam and points 2 and 3
            // at most 902 apart.
            if (definition.ExistingLayout == null || !definition.ExistingLayout.Flights.Any(f => f.Soffit.Count == 4 &&
                ((string.IsNullOrEmpty(f.LowerBeamId) && Math.Abs(f.Soffit[1].X - f.Soffit[0].X) <= 902) || (string.IsNullOrEmpty(f.UpperBeamId) && Math.Abs(f.Soffit[3].X - f.Soffit[2].X) <= 902)))) return new List<string>();
            var doc = Commands.Doc; var db = doc.Database;
            using (var open = db.TransactionManager.StartOpenCloseTransaction()) {
                if (ExistingStairWorkflow.CheckSources(open, db, definition) != null) return new List<string>();
                var layout = definition.ExistingLayout;
                // Gathers the source handles of every flight, landing and beam and drops null or
                // erased ids. ReadSegments also skips any id outside the current space.
                var ids = layout.Flights.SelectMany(f => f.Sources).Concat(layout.Landings.SelectMany(l => l.Sources))
                    .Concat(layout.Beams.SelectMany(b => b.Sources)).Select(s => Store.ByHandle(db, s.Handle))
                    .Where(id => !id.IsNull && !id.IsErased).Distinct().ToList();
                if (ids.Count == 0) return new List<string>();
                try {
                    var segments = ReadSegments(open, db, definition, ids);
                    // The JSON round trip yields a separate layout, so definition.ExistingLayout
                    // is replaced only when RepairSharedLandings returns true.
                    var candidate = Json.Read<ExistingStairLayout>(Json.Write(layout));
                    var detected = new StairDrawingDetection { Layout = candidate, PlanStrips = StairDrawingDetection.FindPlanStrips(segments) };
                    if (!detected.RepairSharedLandings(segments)) return new List<string>();
                    definition.ExistingLayout = candidate;
                    return new List<string>(detected.AutomaticCorrections);
                } catch (ArgumentException) {
                    // Never change a committed stair silently. If its original footprint cannot be re-read
                    // exactly, keep the existing soffit and let the normal validator report the problem.
                    return new List<string>();
                }
            }
        }
        /// <summary>
        /// Uses the pickfirst set if there is one, and otherwise prompts for lines, lightweight
        /// polylines and block inserts only. Returns null if the review dialog is cancelled.
        /// </summary>
        public static ExistingStairLayout Detect(StairDefinition definition) {
            var ed = Commands.Doc.Editor;
            var opts = new PromptSelectionOptions { MessageForAdding = "\nSelect the existing stair PLAN and SECTION concrete outlines together, then press Enter: ", MessageForRemoval = "\nRemove unrelated drawing objects: " };
            var pre = ed.SelectImplied();
            var result = pre.Status == PromptStatus.OK ? pre : ed.GetSelection(opts, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LINE,LWPOLYLINE,INSERT") }));
            if (result.Status != PromptStatus.OK) throw new OperationCanceledException();
            // Detection runs on a JSON copy, so the rotated axes reach the real definition only at
            // the last line, after the dialog is accepted or when no desktop UI runs.
            var before = Json.Read<StairDefinition>(Json.Write(definition));
            StairDrawingDetection detected; using (var tr = Commands.Doc.Database.TransactionManager.StartOpenCloseTransaction()) detected = Read(tr, Commands.Doc.Database, before, result.Value.GetObjectIds());
            if (Commands.IsDesktop) {
                var dialog = new StairDetectionDialog(detected, definition.Parameters);
                if (!(Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(dialog) ?? false)) return null;
                detected.Layout = dialog.Result;
            }
            definition.AxisX = before.AxisX; definition.AxisY = before.AxisY; return detected.Layout;
        }
        /// <summary>
        /// Takes five picks projected into the plane: three plan points for one edge and the width,
        /// then the bottom-left and top-right section corners. The plan width must match the
        /// section width within 2, so a plan width of 300 accepts section widths from 298 to 302.
        /// </summary>
        public static StairSupportBeam PickBeam(StairDefinition definition, StairSupportBeam previous = null) {
            var points = new List<V3>();
            foreach (string phase in new[] { "BEAM PLAN: pick a corner at one end of the beam", "BEAM PLAN: pick the other end along the same beam edge",
                "BEAM PLAN: pick the opposite side to set the beam width" }) points.Add(Local(definition, Commands.Point(phase)));
            var plan = new StairPlanArea { Start = points[0], End = points[1], WidthPoint = points[2] };
            var planMeasure = ExistingStair.Measure(plan);
            V3 sectionStart = Local(definition, Commands.Point("BEAM SECTION: pick its bottom-left concrete corner"));
            V3 sectionEnd = Local(definition, Commands.Point("BEAM SECTION: pick its top-right concrete corner"));
            if (sectionEnd.X <= sectionStart.X || sectionEnd.Y <= sectionStart.Y) throw new ArgumentException("Pick the bottom-left and top-right concrete corners in SECTION.");
            if (Math.Abs(planMeasure.Width - (sectionEnd.X - sectionStart.X)) > 2) throw new ArgumentException("Beam plan width and section width differ. Pick the same beam in both views.");
            // Copying the previous beam keeps its other settings while the geometry is replaced.
            // Sources is cleared, so the result refers to no drawing object.
            var b = previous == null ? new StairSupportBeam() : Json.Read<StairSupportBeam>(Json.Write(previous));
            b.Plan = plan; b.SectionOrigin = sectionStart; b.Width = sectionEnd.X - sectionStart.X; b.Depth = sectionEnd.Y - sectionStart.Y;
            b.Sources.Clear();
            return b;
        }
        /// <summary>
        /// Parses with the invariant culture and float style, so a comma decimal separator fails.
        /// Values that Bar.Finite rejects also throw, and the message names the field key.
        /// </summary>
        private static double Number(ParameterDialog dialog, string key) {
            double value; if (!double.TryParse(dialog.Values[key], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) || !Bar.Finite(value))
                throw new ArgumentException("Enter a finite value for " + key + ".");
            return value;
        }
        /// <summary>
        /// Returns false and leaves the beam unchanged on cancel. On accept, counts are truncated
        /// by the int cast (3.7 becomes 3) and LinkShapeCode is reset to Automatic.
        /// </summary>
        public static bool BeamSettings(StairSupportBeam beam, string standard) {
            var fields = new List<ParameterField> { WizardFields.Text("Name", "Beam member name", beam.Name), WizardFields.Number("Main", "Main diameter mm", beam.MainDiameter),
                WizardFields.Number("Top", "Top bar count", beam.TopCount, true), WizardFields.Number("Bottom", "Bottom bar count", beam.BottomCount, true),
                WizardFields.Number("Link", "Link diameter mm", beam.LinkDiameter), WizardFields.Number("Pitch", "Maximum link pitch mm", beam.LinkSpacing), WizardFields.Number("Cover", "Nominal beam cover mm", beam.Cover) };
            var dialog = new ParameterDialog("Support beam reinforcement", beam.Width.ToString("0.#") + " x " + beam.Depth.ToString("0.#") + " mm; visible length " +
                ExistingStair.Measure(beam.Plan).Length.ToString("0.#") + " mm. " + standard + " follows the drawing. Enter the project's reinforcement; geometric checks do not establish capacity.", fields, "Apply beam settings");
            if (!(Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(dialog) ?? false)) return false;
            beam.Name = dialog.Values["Name"]; beam.MainDiameter = Number(dialog, "Main"); beam.TopCount = (int)Number(dialog, "Top"); beam.BottomCount = (int)Number(dialog, "Bottom");
            beam.LinkDiameter = Number(dialog, "Link"); beam.LinkSpacing = Number(dialog, "Pitch"); beam.Cover = Number(dialog, "Cover"); beam.LinkShapeCode = "Automatic"; return true;
        }
        /// <summary>
        /// Connection values are applied only when the dialog is accepted.
        /// </summary>
        public static void Connections(ExistingStairLayout layout, ExistingStairFlight flight, DogLegStairParameters p) { var d = StairConnectionInputs.Dialog(layout, flight, p); if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(d) ?? false) StairConnectionInputs.Apply(layout, flight, d.Values); }
    }
}
