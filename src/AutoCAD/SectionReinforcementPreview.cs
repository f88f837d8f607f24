/*
 * Runs a drag jig for a section reinforcement group in one of two stages. In the first stage each
 * cursor point moves the section line end, and the bars are redrawn as circles spaced along it. In
 * the range stage the end stays fixed, and the cursor's distance along Up sets the offset of a
 * range line, drawn with end ticks and a bar label. Sampler updates end or offset, and WorldDraw
 * redraws from the private group copy. End and Offset are read after the drag. The MText label is
 * created once, reused in every redraw and released by Dispose.
 */
using ObtaVio.Core;
using System;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using AcEd = Autodesk.AutoCAD.EditorInput;
using AcGi = Autodesk.AutoCAD.GraphicsInterface;
using AcGe = Autodesk.AutoCAD.Geometry;

namespace ObtaVio.AutoCAD;

public sealed class SectionReinforcementPreview : AcEd.DrawJig, IDisposable
{
    private readonly BarGroup group;
    private readonly Settings settings;
    private readonly bool rangeStage;
    private readonly AcDb.MText text;
    /// <summary>
    /// end is the live section line end; in the first stage it is mirrored into group.End.
    /// </summary>
    private V3 end;
    private double offset;
    public V3 End => end;
    public double Offset => offset;

    public SectionReinforcementPreview(BarGroup source, Settings settings, bool rangeStage)
    {
        // Keep a private copy so the preview never mutates the source group.
        group = Json.Read<BarGroup>(Json.Write(source));
        this.settings = settings;
        this.rangeStage = rangeStage;
        // In the range stage the line is already placed, so it starts from group.End; in the first
        // stage it starts at group.Start, with zero length.
        end = rangeStage ? group.End : group.Start;
        offset = source.SectionRangeOffset;
        // One MText is created here and reused by every WorldDraw. Its normal is the annotation
        // normal of the bar plane, so the label lies in that plane.
        text = new AcDb.MText
        {
            TextHeight = settings.TextHeight,
            ColorIndex = 3,
            Attachment = AcDb.AttachmentPoint.BottomLeft,
            Width = 0,
            Normal = Store.D(Store.AnnotationNormal(group.Template.PlaneNormal))
        };
    }

    /// <summary>The readable text direction along the section line.</summary>
    public static V3 Direction(BarGroup group)
    {
        var n = Store.AnnotationNormal(group.Template.PlaneNormal);
        // ReadableRotation gives an angle in the annotation plane's own 2D system; transforming
        // (cos, sin, 0) by PlaneToWorld(n) turns it into a world vector.
        double rotation = Store.ReadableRotation((group.End - group.Start).Unit(), n);
        return Store.V(new AcGe.Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0)
            .TransformBy(AcGe.Matrix3d.PlaneToWorld(Store.D(n))));
    }

    /// <summary>Positive offsets are measured toward the text side of Direction.</summary>
    public static V3 Up(BarGroup group)
        => V3.Cross(Store.AnnotationNormal(group.Template.PlaneNormal), Direction(group)).Unit();

    protected override AcEd.SamplerStatus Sampler(AcEd.JigPrompts prompts)
    {
        var options = new AcEd.JigPromptPointOptions(rangeStage
            ? "\nPick the side and offset of the range line: "
            : "\nSection line end (concrete limit): ");
        // The base point at group.Start makes the rubber band run from the section start in both
        // stages.
        options.BasePoint = Store.P(group.Start);
        options.UseBasePoint = true;
        options.UserInputControls = AcEd.UserInputControls.Accept3dCoordinates;
        var result = prompts.AcquirePoint(options);
        if (result.Status != AcEd.PromptStatus.OK) return AcEd.SamplerStatus.Cancel;
        if (rangeStage)
        {
            // The offset is the signed projection of the cursor onto Up, so a pick on the text
            // side is positive; a cursor 300 units along Up from the start gives 300.
            double next = V3.Dot(Store.V(result.Value) - group.Start, Up(group));
            // Moves under the tolerance report NoChange, which avoids a redraw on cursor jitter.
            if (Math.Abs(next - offset) < .00000001) return AcEd.SamplerStatus.NoChange;
            offset = next;
        }
        else
        {
            var next = Store.V(result.Value);
            if ((next - end).Length < .00000001) return AcEd.SamplerStatus.NoChange;
            end = next;
            // group.End is kept in step because Direction and Up read the group copy, not the end
            // field.
            group.End = next;
        }
        return AcEd.SamplerStatus.OK;
    }

    protected override bool WorldDraw(AcGi.WorldDraw draw)
    {
        var vector = end - group.Start;
        // A zero-length line has no direction, so nothing is drawn yet; true tells the jig drawing
        // is complete.
        if (vector.Length < .00000001) return true;
        var direction = vector.Unit();
        var normal = group.Template.PlaneNormal.Unit();
        // A direction with a component along the plane normal leaves the bar plane, so no bars are
        // drawn for it.
        if (Math.Abs(V3.Dot(direction, normal)) > .000001) return true;
        Geometry.Distribution distribution;
        try
        {
            // Compute gets the line length, cover, diameter, requested spacing and the quantity
            // lock, and returns the bar count, first offset and actual spacing.
            distribution = Geometry.Distribution.Compute(
                (end - group.Start).Length, group.Template.Cover, group.Template.Diameter,
                group.RequestedSpacing, group.LockQuantity, group.LockedQuantity);
        }
        catch (ArgumentException)
        {
            // When Compute rejects the inputs, only the bare line is drawn, so the pick stays
            // visible without bars.
            draw.SubEntityTraits.Color = 8;
            draw.Geometry.WorldLine(Store.P(group.Start), Store.P(end));
            return true;
        }
        draw.SubEntityTraits.Color = 5;
        // Bar n lies FirstOffset + n·ActualSpacing from the start; with a first offset of 40 and
        // spacing 200, bar 2 is at 440.
        for (int n = 0; n < distribution.Count; n++)
            draw.Geometry.Circle(Store.P(group.Start + direction * (
                distribution.FirstOffset + n * distribution.ActualSpacing)),
                group.Template.Diameter / 2, Store.D(group.Template.PlaneNormal));
        if (!rangeStage) return true;

        // This local holds the text direction vector and shadows the MText field, which is reached
        // through this.text below.
        var text = Direction(group);
        var up = Up(group);
        // The range line runs from the first bar to the last bar, shifted by offset along Up; with
        // Count 1 both points coincide.
        var firstRangePoint = group.Start + direction * distribution.FirstOffset + up * offset;
        var lastRangePoint = firstRangePoint
            + direction * (distribution.ActualSpacing * (distribution.Count - 1));
        draw.SubEntityTraits.Color = 1; // red
        draw.Geometry.WorldLine(Store.P(firstRangePoint), Store.P(lastRangePoint));

        draw.SubEntityTraits.Color = 6;
        foreach (var termination in new[] { firstRangePoint, lastRangePoint })
        {
            // Each tick crosses the line along Up, 0.18 text height each way.
            draw.Geometry.WorldLine(
                Store.P(termination - up * settings.TextHeight * .18),
                Store.P(termination + up * settings.TextHeight * .18));
        }

        // The label is built from a template copy that carries the live count and spacing, so it
        // shows what would be placed without changing the group.
        var displayed = group.Template.Copy();
        displayed.Quantity = distribution.Count;
        displayed.Spacing = distribution.ActualSpacing;
        // The settings are deep-copied through JSON so that forcing Notation for the label leaves
        // the caller's settings unchanged.
        var labelSettings = Json.Read<Settings>(Json.Write(settings));
        labelSettings.Notation = "ReferenceDrawing";
        this.text.Contents = Scheduling.ScheduleService.Label(displayed, labelSettings);
        this.text.Rotation = Store.ReadableRotation(direction, Store.AnnotationNormal(group.Template.PlaneNormal));
        // The label is centred over the range line: the midpoint is raised 0.25 text height along
        // Up, then moved back half the MText's measured width along the text direction.
        this.text.Location = Store.P((firstRangePoint + lastRangePoint) * .5
            + up * settings.TextHeight * .25
            - text * (this.text.ActualWidth / 2.0));
        draw.Geometry.Draw(this.text);
        return true;
    }

    public void Dispose() => text.Dispose();
}
