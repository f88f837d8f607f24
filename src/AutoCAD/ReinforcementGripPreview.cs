/*
 * Shows a live drag preview for one rebar grip edit: each cursor sample becomes an offset from the
 * grip point, the model plans the edit for that offset, and the plan is redrawn as temporary
 * entities. Rebuild picks one drawing branch: copies of the original entities for box corners,
 * detail-view paths for wizard edits, a label plus leader for bars with detail views, or a single
 * bar or bar group with its label and dimension marks. Every helper that draws adds to the shared
 * preview list, which Clear disposes before each rebuild. WorldDraw then paints that list, plus
 * any planning error or warning at the cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.Scheduling;

using ObtaVio.Standards;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
namespace ObtaVio.AutoCAD;

/// <summary>
/// Owns the preview entities, the passed-in originals and the label source; all of them are
/// disposed in Dispose.
/// </summary>
public sealed class ReinforcementGripPreview : DrawJig, IDisposable
{
    private readonly RebarGripModel model;
    private readonly RebarGripPoint grip;
    private readonly List<Entity> originals;
    private readonly Entity labelSource;
    private List<Entity> preview = new();
    /// <summary>
    /// Set to an empty string rather than null when the plan has no placement warnings, so
    /// WorldDraw checks it with IsNullOrEmpty.
    /// </summary>
    public string Warning { get; private set; }
    public Vector3d Offset { get; private set; }
    public string Error { get; private set; }
    public ReinforcementGripPreview(RebarGripModel model, RebarGripPoint grip, List<Entity> originals, Entity label)
    {
        this.model = model;
        this.grip = grip;
        this.originals = originals;
        labelSource = label;
        // Offset is still the zero vector here, so the first preview shows the unmoved plan.
        Rebuild();
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var option = new JigPromptPointOptions("\n" + grip.Tooltip + ": ")
        {
            BasePoint = grip.Point,
            UseBasePoint = true,
            UserInputControls = UserInputControls.Accept3dCoordinates
        };
        var result = prompts.AcquirePoint(option);
        // Any non-OK prompt result, such as Escape, ends the drag.
        if (result.Status != PromptStatus.OK) return SamplerStatus.Cancel;
        var offset = result.Value - grip.Point;
        // Samples within 1e-7 of the last offset return NoChange, which avoids a replan and redraw
        // on every idle mouse event.
        if (offset.IsEqualTo(Offset, new Tolerance(1e-7, 1e-7))) return SamplerStatus.NoChange;
        Offset = offset;
        Rebuild();
        return SamplerStatus.OK;
    }

    private void Clear()
    {
        foreach (var entity in preview) entity.Dispose();
        preview.Clear();
    }

    private void Rebuild()
    {
        // Clear runs before planning, so a failed plan leaves no stale geometry from the previous
        // offset.
        Clear();
        Error = null;
        Warning = null;
        try
        {
            var plan = model.Plan(grip.Role, Offset);
            Warning = string.Join("; ", plan.Bar.PlacementWarnings);
            if (grip.Role == RebarGripRole.BoxCorner)
            {
                var delta = Matrix3d.Displacement(Store.D(plan.Delta));
                foreach (var original in originals)
                {
                    var preview = (Entity)original.Clone();
                    preview.TransformBy(delta);
                    this.preview.Add(preview);
                }
                return;
            }
            if (plan.WizardEdit != null)
            {
                foreach (var view in plan.Bar.DetailViews)
                {
                    foreach (var path in view.Paths.Concat(view.RangePaths))
                    {
                        var main = plan.Bar.Copy();
                        main.Vertices = path;
                        main.PlaneNormal = view.Normal;
                        main.Closed = false;
                        var stroke = Curve(main);
                        stroke.ConstantWidth = 0;
                        // Range paths are drawn in colour 6 and ordinary paths in colour 5, so the
                        // two kinds can be told apart while dragging.
                        stroke.ColorIndex = (short)(view.RangePaths.Contains(path) ? 6 : 5);
                        preview.Add(stroke);
                    }
                    foreach (var dot in view.Dots) Dot(dot, plan.Bar.Diameter, view.Normal);
                    // A non-blank per-view leader text overrides the schedule label for that view.
                    var text = new MText
                    {
                        Contents = Escape(plan.Bar.LeaderTexts.TryGetValue(view.Name, out var custom) && !string.IsNullOrWhiteSpace(custom) ? custom : ScheduleService.Label(plan.Bar, model.Settings)),
                        Location = Store.P(view.LabelPosition),
                        Normal = Store.D(view.Normal),
                        TextHeight = model.TextHeight,
                        Width = 0,
                        ColorIndex = 3
                    };
                    preview.Add(text);
                    var points = Store.CalloutLeaderPoints(text, Store.P(view.LeaderPoint));
                    for (var i = 1; i < points.Length; i++) Line(Store.V(points[i - 1]), Store.V(points[i]), 1);
                }
                return;
            }
            var label = (Entity)labelSource.Clone();
            Store.SetAnnotationPosition(label, Store.P(plan.LabelPosition));
            label.ColorIndex = 3;
            preview.Add(label);
            if (plan.Bar.DetailViews.Count > 0)
            {
                // An explicitly selected model view wins over the bar's first detail view as the
                // leader target.
                var points = Store.CalloutLeaderPoints(label, Store.P((model.View ?? plan.Bar.DetailViews[0]).LeaderPoint));
                for (var i = 0; i < points.Length - 1; i++) Line(Store.V(points[i]), Store.V(points[i + 1]), 1);
                return;
            }
            if (plan.Group == null)
            {
                var bar = plan.Bar;
                var stroke = Curve(bar);
                // Section bars are drawn as a filled dot at the label anchor fraction of the
                // stroke length, or at its midpoint by default; the stroke itself is only used for
                // measuring and is disposed.
                if (bar.Representation == "Section")
                {
                    var centre = Store.V(stroke.GetPointAtDist(stroke.Length * (bar.LabelAnchorFraction ?? .5)));
                    stroke.Dispose();
                    Dot(centre, bar.Diameter, bar.PlaneNormal);
                }
                else preview.Add(stroke);
                using var curve = Curve(bar);
                // With no anchor fraction, the leader starts at the curve point nearest the label;
                // otherwise it starts at that fraction of the curve length.
                Point3d source = bar.LabelAnchorFraction == null ? curve.GetClosestPointTo(Store.AnnotationPosition(label), false) : curve.GetPointAtDist(curve.Length * bar.LabelAnchorFraction.Value);
                var point = source;
                if (model.Settings.Notation == "ReferenceDrawing")
                {
                    var points = Store.CalloutLeaderPoints(label, point);
                    for (var i = 1; i < points.Length; i++) Line(Store.V(points[i - 1]), Store.V(points[i]), 1);
                }
                else Line(Store.V(curve.GetPointAtDist(curve.Length * .5)), plan.LabelPosition, 1);
                return;
            }
            var group = plan.Group;
            var bars = BarWorkflow.Build(group);
            // Bars that match IsSans are configured again by the standards service before they are
            // drawn or labelled.
            foreach (var item in bars.Where(StandardService.IsSans)) new StandardService().Configure(item);
            if (group.UseTemplateShape)
            {
                WorkflowPreview(group, bars, label, plan.LabelPosition);
                return;
            }
            var targetDirection = (group.End - group.Start).Unit();
            var distribution = Distribution.Compute((group.End - group.Start).Length, group.Template.Cover, group.Template.Diameter, group.RequestedSpacing, group.LockQuantity, group.LockedQuantity);
            if (group.Pattern == "SectionDots")
            {
                for (var i = 0; i < distribution.Count; i++)
                    Dot(group.Start + targetDirection * (distribution.FirstOffset + i * distribution.ActualSpacing), group.Template.Diameter, group.Template.PlaneNormal);
            }
            else
            {
                var reference = model.Settings.Notation == "ReferenceDrawing" && group.Pattern != "SectionLinks" && (group.Template.Representation == "Auto" || group.Template.Representation == "Representative");
                // In reference notation only the middle bar is drawn: index Count/2, so 2 for both
                // 5 and 4 bars.
                for (var i = 0; i < bars.Count; i++) if (!reference || i == bars.Count / 2) preview.Add(Curve(bars[i]));
                if (group.Pattern == "SectionLinks")
                {
                    for (var i = 0; i < distribution.Count; i++)
                    {
                        var location = group.Start + targetDirection * (distribution.FirstOffset + i * distribution.ActualSpacing);
                        // Each link is shown as a colour-5 line of the group's length, starting at
                        // its distributed location.
                        Line(location, location + group.Direction.Unit() * group.Length, 5);
                    }
                }
            }
            var representative = bars.First().Copy();
            representative.Quantity = bars.Sum(b => b.Quantity);
            // A JSON round trip copies the settings, so the Notation override below leaves
            // model.Settings unchanged.
            var labelSettings = Json.Read<Settings>(Json.Write(model.Settings));
            if (group.Pattern == "SectionDots") labelSettings.Notation = "ReferenceDrawing";
            var labelText = ScheduleService.Label(representative, labelSettings);
            if (label is MText styledLabel)
            {
                var prefix = $"{representative.Quantity}{representative.Grade}{ScheduleRow.Number(representative.Diameter)}-";
                // Splits the MText label into three format groups: the prefix in colour 3, the
                // mark in colour 6 at 1.1x height, then the rest. This assumes labelText starts
                // with the prefix followed by the mark.
                styledLabel.Contents = "{\\C3;" + Escape(prefix) + "}{\\C6;\\H1.1x;" + Escape(representative.Mark) + "}{\\C3;" + Escape(labelText.Substring(prefix.Length + representative.Mark.Length)) + "}";
            }
            else ((DBText)label).TextString = labelText;
            if (labelSettings.Notation == "ReferenceDrawing")
            {
                var across = model.TextDirection();
                var normal = V3.Cross(model.LabelNormal, across).Unit();
                // The dimension line is centred half a text width along the text direction from
                // the label position, and dropped a quarter text height below it.
                var labelEnd = plan.LabelPosition + across * (Store.AnnotationTextWidth(label) / 2) - normal * model.TextHeight * .25;
                // Half the span from the first to the last bar: 5 bars at 200 spacing give 400, so
                // the line covers 800.
                var half = targetDirection * (distribution.ActualSpacing * (distribution.Count - 1) * .5);
                var outerA = labelEnd - half;
                var outerB = labelEnd + half;
                var rangeShift = new V3();
                // Dragging one range end keeps the other end fixed: the whole line, and the label
                // with it, shifts so that the opposite outer point lands on the stored range
                // point.
                if (grip.Role == RebarGripRole.RangeEnd && model.RangeFrom.HasValue) rangeShift = model.RangeFrom.Value - outerA;
                else if (grip.Role == RebarGripRole.RangeStart && model.RangeTo.HasValue) rangeShift = model.RangeTo.Value - outerB;
                outerA = outerA + rangeShift;
                outerB = outerB + rangeShift;
                Store.SetAnnotationPosition(label, Store.AnnotationPosition(label) + Store.D(rangeShift));
                Line(outerA, outerB, 1);
                foreach (var end in new[] { outerA, outerB })
                    Line(end - normal * model.TextHeight * .18, end + normal * model.TextHeight * .18, 6);
                return;
            }
            Line(group.Start, group.End, 4);
            }
        catch (ArgumentException ex)
        {
            Clear();
            // Only ArgumentException and its subclasses become a displayed error; any other
            // exception escapes the jig.
            Error = ex.Message;
        }
    }

    private void WorkflowPreview(BarGroup group, IList<Bar> bars, Entity label, V3 labelPosition)
    {
        var representativeBar = group.Template.Copy();
        representativeBar.GroupId = group.Id;
        representativeBar.Quantity = bars.Sum(b => b.Quantity);
        representativeBar.Spacing = bars[0].Spacing;
        var marks = bars.Select(b => b.Mark).Distinct().ToList();
        // One distinct mark is used as it is; several marks become first-last, for example A1 and
        // A3 give "A1-A3".
        representativeBar.Mark = marks.Count == 1 ? marks[0] : $"{marks.First()}-{marks.Last()}";
        var labelSettings = Json.Read<Settings>(Json.Write(model.Settings));
        labelSettings.Notation = "ReferenceDrawing";
        // ABR and Fanned placement modes append a suffix after the schedule label.
        var labelText = ScheduleService.Label(representativeBar, labelSettings) + (group.Placement.Mode == "ABR" ? " ABR" : group.Placement.Mode == "Fanned" ? " FAN" : "");
        if (label is MText styled) styled.Contents = Escape(labelText);
        else ((DBText)label).TextString = labelText;
        // The leader defaults to the group midpoint; each arc zone then moves it to its own arc
        // midpoint, so the last arc zone wins.
        var leader = (group.Start + group.End) * .5;
        var zoneNormal = group.Template.PlaneNormal.Unit();
        for (var index = 0; index < group.Zones.Count; index++)
        {
            var zone = group.Zones[index];
            if (zone.ArcPoint.HasValue)
            {
                var arc = BarWorkflow.Arc(zone.Start, zone.ArcPoint.Value, zone.End, zoneNormal);
                // A polyline bulge is tan(sweep/4), so a half-turn sweep of pi gives bulge 1,
                // which is a semicircle between the zone ends.
                var bulge = new Bar { PlaneNormal = zoneNormal, Vertices = new() { new(zone.Start, Math.Tan(arc.Sweep / 4)), new Vertex(zone.End, 0) } };
                var stroke = Curve(bulge);
                stroke.ConstantWidth = 0;
                stroke.ColorIndex = 6;
                preview.Add(stroke);
                leader = arc.Centre + BarWorkflow.Rotate(zone.Start - arc.Centre, zoneNormal, arc.Sweep / 2);
            }
            else
            {
                Line(zone.Start, zone.End, 6);
                // The tick vector lies in the zone plane, perpendicular to the zone, and measures
                // 0.2 text heights each way.
                var tickDisplacement = V3.Cross(zoneNormal, (zone.End - zone.Start).Unit()).Unit() * model.TextHeight * .2;
                Line(zone.Start - tickDisplacement, zone.Start + tickDisplacement, 6);
                Line(zone.End - tickDisplacement, zone.End + tickDisplacement, 6);
            }
            var members = bars.Where(b => b.DetailRole == $"Zone-{index}").ToList();
            // Besides the middle member, ABR and Staggered modes also draw the one before it. With
            // 4 members these are indices 2 and 1; with 1 member both resolve to index 0.
            var representative = members.Count / 2;
            for (var i = 0; i < members.Count; i++)
                if (group.Template.Representation == "All" || i == representative || ((group.Placement.Mode == "ABR" || group.Placement.Mode == "Staggered") && i == Math.Max(0, representative - 1)))
                    preview.Add(Curve(members[i]));
            // Per-zone quantities are shown in brackets only when there is more than one zone.
            if (group.Zones.Count > 1) preview.Add(new MText { Contents = "(" + members.Sum(b => b.Quantity) + ")", Location = Store.P((zone.Start + zone.End) * .5), Normal = Store.D(zoneNormal), TextHeight = model.TextHeight * .8, ColorIndex = 3, Width = 0 });
        }
        // The leader runs from the zone point through the leader route in reverse order, ending at
        // the label.
        var points = new List<V3> { leader }; points.AddRange(group.LeaderRoute.AsEnumerable().Reverse()); points.Add(labelPosition);
        for (var i = 1; i < points.Count; i++) Line(points[i - 1], points[i], 1);
        if (labelSettings.BarSetup.Underline)
        {
            Line(labelPosition, labelPosition + model.TextDirection() * Store.AnnotationTextWidth(label), 1);
        }
    }
    /// <summary>
    /// Escapes backslashes first, so the backslashes added before braces are not doubled. This
    /// keeps text literal inside MText formatting codes.
    /// </summary>
    private static string Escape(string value) => value.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");
    private Polyline Curve(Bar bar)
    {
        var curve = new Polyline();
        Store.SetGeometry(curve, bar);
        // Bars viewed from anywhere other than the top are replaced with their flattened drawing
        // curve, and the unflattened polyline is disposed.
        if (bar.DrawingView != "Top")
        {
            var flattened = Store.DrawingCurve(curve, bar);
            curve.Dispose();
            curve = flattened;
        }
        // Width is zero in reference notation or during interactive placement; otherwise the
        // stroke is as wide as the bar diameter.
        curve.ConstantWidth = model.Settings.Notation == "ReferenceDrawing" || bar.InteractivePlacement ? 0 : bar.Diameter;
        curve.ColorIndex = 5;
        return curve;
    }
    private void Dot(V3 center, double diameter, V3 normal)
    {
        var dot = new Polyline { Normal = Store.D(normal) };
        // The centre is moved into the coordinates of the dot's normal plane: X and Y become
        // vertex positions and Z becomes the elevation.
        var local = Store.P(center).TransformBy(Matrix3d.WorldToPlane(dot.Normal));
        dot.Elevation = local.Z;
        // Two vertices d/4 either side of the centre, each with bulge 1 and width d/2, make a
        // closed ring from radius 0 to d/2: a solid disc of diameter d.
        dot.AddVertexAt(0, new Point2d(local.X - diameter / 4, local.Y), 1, diameter / 2, diameter / 2);
        dot.AddVertexAt(1, new Point2d(local.X + diameter / 4, local.Y), 1, diameter / 2, diameter / 2);
        dot.Closed = true;
        dot.ColorIndex = 5;
        preview.Add(dot);
    }
    private void Line(V3 a, V3 b, short color) => preview.Add(new Line(Store.P(a), Store.P(b)) { ColorIndex = color });
    protected override bool WorldDraw(WorldDraw draw)
    {
        foreach (var entity in preview) draw.Geometry.Draw(entity);
        if (Error != null || !string.IsNullOrEmpty(Warning))
        {
            // The message is drawn at the cursor (grip point plus offset): red for an error,
            // yellow for a warning. It is disposed once drawn.
            using var message = new MText { Contents = Escape(Error ?? "Check after edit: " + Warning), Location = grip.Point + Offset, TextHeight = model.TextHeight, ColorIndex = Error != null ? (short)1 : (short)2, Normal = Store.D(model.LabelNormal), Width = 0 };
            draw.Geometry.Draw(message);
        }
        return true;
    }
    /// <summary>
    /// Also disposes the originals and the label source passed to the constructor, so callers must
    /// not use them afterwards.
    /// </summary>
    public void Dispose() { Clear(); foreach (var entity in originals) entity.Dispose(); labelSource.Dispose(); }
}
