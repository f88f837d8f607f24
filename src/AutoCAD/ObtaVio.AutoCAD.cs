/*
 * Runs the interactive AutoCAD workflow for drawing reinforcement bars. It builds a starting bar
 * from the drawing's saved settings and shows the add-bar dialog. It then collects the insertion
 * point, the bar end, any distribution ranges and the leader points, and writes either one bar or
 * a bar group to the database. While the user picks, polylines in colour 4 are drawn as
 * transients, with a jig rubber-banding the bar end on desktop. Commit stores the choices back
 * into the settings, so the next call to Initial starts from them. Edit reopens a template-based
 * group and replaces it.
 */
namespace ObtaVio.AutoCAD;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using ObtaVio.Core;
using ObtaVio.Standards;
using ObtaVio.UI;
using Core = ObtaVio.Core;
using UI = ObtaVio.UI;

/// <summary>
/// Shows up to 100 bars as short-lived transient polylines for as long as the instance lives.
/// Dispose must run to remove them, which is why callers wrap it in using.
/// </summary>
internal sealed class WorkflowGhost : IDisposable
{
    /// <summary>
    /// Keeps the polylines that were added as transients, so Dispose erases and disposes exactly
    /// those.
    /// </summary>
    private readonly List<Polyline> entities = new();
    public WorkflowGhost(IEnumerable<Bar> bars)
    {
        // Off the desktop nothing is added, so the list stays empty and Dispose has nothing to do.
        if (!Commands.IsDesktop)
            return;
        // Caps the preview at the first 100 bars, so a larger group is only partly shown.
        foreach (Bar b in bars.Take(100))
        {
            Polyline line = new();
            // Database defaults are applied before the bar geometry is set, so the preview takes
            // the current drawing's defaults.
            line.SetDatabaseDefaults(Commands.Doc.Database);
            Store.SetGeometry(line, b);
            line.ConstantWidth = 0;
            line.ColorIndex = 4;
            entities.Add(line);
            TransientManager.CurrentTransientManager.AddTransient(line, TransientDrawingMode.DirectShortTerm, 128, new IntegerCollection());
        }
    }
    /// <summary>
    /// Erases each transient with the same empty viewport collection it was added with, then
    /// disposes the polyline, which never belonged to the database.
    /// </summary>
    public void Dispose()
    {
        foreach (Polyline line in entities)
        {
            TransientManager.CurrentTransientManager.EraseTransient(line, new IntegerCollection());
            line.Dispose();
        }
    }
}

/// <summary>
/// Rubber-bands a bar from a fixed start point to the cursor, redrawing a bar built from the
/// template at the current length and direction on every cursor sample.
/// </summary>
internal sealed class WorkflowBarJig : DrawJig
{
    private readonly Bar template;
    private readonly BarPlacementOptions options;
    private readonly V3 start, normal;
    private V3 end;
    public V3 End => end;
    public WorkflowBarJig(Bar b, BarPlacementOptions p, V3 a, V3 n)
    {
        template = b;
        options = p;
        start = a;
        normal = n;
        // End starts equal to the start point, so the first sample that moves counts as a change.
        end = a;
    }
    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        // This local options shadows the placement-options field; it only configures the point
        // prompt, based at the start point.
        JigPromptPointOptions options = new("\nPick bar end or enter a length: ")
        {
            BasePoint = Store.P(start),
            UseBasePoint = true,
            UserInputControls = UserInputControls.Accept3dCoordinates |
                UserInputControls.NoZeroResponseAccepted
        };
        PromptPointResult result = prompts.AcquirePoint(options);
        if (result.Status != PromptStatus.OK)
            return SamplerStatus.Cancel;
        // Samples that move less than 1e-8 return NoChange, so the bar is not rebuilt and redrawn
        // for a still cursor.
        if ((Store.V(result.Value) - end).Length < 1e-8)
            return SamplerStatus.NoChange;
        end = Store.V(result.Value);
        return SamplerStatus.OK;
    }
    protected override bool WorldDraw(WorldDraw draw)
    {
        // Lengths that the shape rejects raise ArgumentException, which is swallowed so the frame
        // simply draws nothing; PickBarEnd checks the final point again.
        try
        {
            V3 delta = end - start;
            // Below 1e-6 no direction can be formed, so nothing is drawn, but true is still
            // returned.
            if (delta.Length < 1e-6)
                return true;
            // The bar is rebuilt from the template on every frame, with the main dimension driven
            // by the current drag length.
            Core.Bar partial = BarWorkflow.PlacedBar(template, options.MainDimension, delta.Length,
                start, delta.Unit(), normal, options.ApplyCover, false, 0);
            using Polyline line = new();
            Store.SetGeometry(line, partial);
            line.ConstantWidth = 0;
            draw.SubEntityTraits.Color = 4;
            draw.Geometry.Draw(line);
        }
        catch (ArgumentException)
        {
        }
        return true;
    }
}

public static class BarDrawingWorkflow
{
    /// <summary>
    /// Builds the default bar for a new mark. The code family picks either the British code list
    /// with fallback shape "00" and grade "H", or the other supported list with "20" and "Y".
    /// </summary>
    public static Core.Bar Initial(Core.Settings settings, string mark)
    {
        bool british = ProjectCodes.Family(settings) == "British";
        BarSetup setup = settings.BarSetup ?? new BarSetup();
        string code = setup.ShapeCode;
        // A saved shape code that the current family does not support is replaced by the family's
        // fallback code.
        if ((british && !BritishShapes.Codes.Contains(code)) ||
            (!british && !StandardService.SupportedCodes.Contains(code)))
            code = british ? "00" : "20";
        Core.Bar b = new()
        {
            Member = setup.Member,
            Mark = mark,
            Grade = string.IsNullOrWhiteSpace(setup.Grade)
                ? (british ? "H" : "Y")
                : setup.Grade,
            Standard = british ? "BS 8666:2020" : "SANS 282:2011",
            ShapeCode = code,
            Diameter = settings.DefaultDiameter,
            Spacing = settings.DefaultSpacing,
            Cover = settings.DefaultCover,
            PositionCode = setup.Tag
        };
        // The dimension count comes from whichever code family is active, so it matches the code
        // that survived the check above.
        int count = british
            ? BritishShapes.DimensionCount(code)
            : StandardService.DimensionCount(code);
        // The last dimensions are reused only if the saved code was kept and the count still
        // matches; otherwise the first is 1000 and the rest 500, for example [1000, 500, 500] for
        // three.
        b.Dimensions = setup.ShapeCode == code && setup.LastDimensions.Count == count
            ? setup.LastDimensions.ToList()
            : Enumerable.Range(0, count).Select(i => i == 0 ? 1000.0 : 500.0).ToList();
        // The bend radius is restored only when the shape code is unchanged.
        if (setup.ShapeCode == code && setup.LastBendRadius != null)
            b.BendRadius = setup.LastBendRadius.Value;
        new StandardService().Configure(b);
        return b;
    }

    /// <summary>
    /// Keeps placing bars until the dialog is cancelled, the existing-detail option is chosen, or a
    /// pick is cancelled. Settings and the next mark are reread each round, so they reflect the
    /// previous Commit.
    /// </summary>
    public static void Add(string? mode = null)
    {
        while (true)
        {
            Core.Settings settings = Commands.DrawingSettings();
            string mark;
            // A short open-close transaction is used only to read the next free mark; nothing is
            // committed.
            using (OpenCloseTransaction tr = Commands.Doc.Database.TransactionManager.StartOpenCloseTransaction())
                mark = Commands.NextMark(tr, Commands.Doc.Database);
            Core.Bar initial = Initial(settings, mark);
            // A copy is taken, so the mode and main-dimension changes below do not alter the
            // settings object.
            BarPlacementOptions options = CoreCopy(settings.BarSetup.Placement);
            if (mode != null)
                options.Mode = mode;
            options.MainDimension = BarWorkflow.DefaultMainDimension(initial);
            AddBarDialog dialog = new(initial, false, options, false, null);
            if (!Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dialog).GetValueOrDefault())
                return;
            if (dialog.UseExistingDetail)
            {
                Commands.Doc.Editor.WriteMessage(
                    "\nUse SBARBSREVIEW to schedule the existing fabrication detail.");
                return;
            }
            try
            {
                Place(dialog.Result!, dialog.Placement!);
                // The requested mode applies only to the first round; later rounds fall back to
                // the saved placement mode.
                mode = null;
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Deep-copies placement options through a JSON round trip, so the copy shares no references
    /// with the source.
    /// </summary>
    private static BarPlacementOptions CoreCopy(BarPlacementOptions p) =>
        Json.Read<BarPlacementOptions>(Json.Write(p))!;

    /// <summary>
    /// The UCS Z axis is the bar plane normal. The picked start and end give the prototype bar's
    /// length and direction, and its quantity is the template quantity times the member multiplier,
    /// for example 2 × 3 = 6.
    /// </summary>
    public static void Place(Core.Bar template, BarPlacementOptions options)
    {
        V3 normal = Store.V(Commands.Doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Zaxis);
        V3 start = Store.V(Commands.Point("Pick bar insertion point: "));
        V3 end = PickBarEnd(template, options, start, normal);
        V3 delta = end - start;
        Core.Bar prototype = BarWorkflow.PlacedBar(template, options.MainDimension, delta.Length,
            start, delta.Unit(), normal, options.ApplyCover);
        prototype.MemberMultiplier = options.MemberMultiplier;
        prototype.Quantity = template.Quantity * options.MemberMultiplier;
        BarGroup? group = null;
        List<Core.Bar> members;
        // The prototype preview stays visible for all remaining prompts and is removed even when a
        // prompt cancels or throws.
        using (WorkflowGhost ghost = new(new[] { prototype }))
        {
            // Every mode other than "Single" builds a group whose bar pattern is mapped from the
            // mode name, with "Parallel" as the default.
            if (options.Mode != "Single")
            {
                group = new BarGroup
                {
                    UseTemplateShape = true,
                    Template = template.Copy(),
                    Placement = CoreCopy(options),
                    PrototypeStart = start,
                    Direction = delta.Unit(),
                    Length = delta.Length, EndLength = delta.Length,
                    Pattern = options.Mode == "ABR" ? "Reverse"
                        : options.Mode == "Staggered" ? "Stagger"
                        : options.Mode == "Stepped" ? "Step"
                        : options.Mode == "Fanned" ? "Fan" : "Parallel",
                    Stagger = options.Stagger,
                    RequestedSpacing = template.Spacing,
                    LockQuantity = options.LockQuantity,
                    LockedQuantity = options.Quantity,
                    DeductEndCover = options.ApplyCover
                };
                group.Template.PlaneNormal = normal;
                group.Template.Representation = options.Display;
                // Stepped mode needs a last bar that lies off the first bar's line. With direction
                // (1,0,0), start (0,0,0) and last (200,500,0), the across distance is 500 and
                // EndStartOffset is 200.
                if (options.Mode == "Stepped")
                {
                    V3 last = Store.V(Commands.Point("Pick last bar insertion point: "));
                    V3 lastEnd = PickBarEnd(template, options, last, normal);
                    V3 across = V3.Cross(normal, group.Direction);
                    if (Math.Abs(V3.Dot(last - start, across)) < 1e-6)
                        throw new ArgumentException(
                            "The last bar must be across the distribution range from the first bar.");
                    group.EndStartOffset = V3.Dot(last - start, group.Direction);
                    group.EndLength = Math.Abs(V3.Dot(lastEnd - last, group.Direction));
                }
                // In Staggered mode, Enter keeps the current offset. A picked point sets the
                // stagger to its distance along the bar direction and writes it into both the
                // options and the group placement, so Commit saves it. Any other status cancels.
                if (options.Mode == "Staggered")
                {
                    PromptPointOptions stagger = new(
                        "\nPick alternate bar insertion point (Enter uses " +
                        options.Stagger.ToString() + " mm offset): ")
                    { AllowNone = true, BasePoint = Store.P(start), UseBasePoint = true };
                    PromptPointResult r = Commands.Doc.Editor.GetPoint(stagger);
                    if (r.Status == PromptStatus.OK)
                    {
                        group.Stagger = V3.Dot(Store.V(r.Value) - start, group.Direction);
                        options.Stagger = group.Placement.Stagger = group.Stagger;
                    }
                    else if (r.Status != PromptStatus.None)
                        throw new OperationCanceledException();
                }
                // Collects distribution ranges. The first start prompt cannot be finished, so
                // Enter or Esc there cancels the placement. Only "Multizone" asks for more ranges
                // after the first.
                while (true)
                {
                    V3? start2 = OptionalPoint(group.Zones.Count == 0
                        ? "Select group start point: "
                        : "Select next group start point (Enter/Esc finishes zones): ",
                        null, group.Zones.Count > 0);
                    if (!start2.HasValue)
                        break;
                    BarZone zone = new() { Start = start2.Value, End = Store.V(Commands.Point(
                        "Select group end point: ", Store.P(start2.Value))) };
                    if (options.Mode == "Fanned")
                    {
                        // Asks again until BarWorkflow.Arc accepts the start, bulge and end points
                        // as an arc, showing each rejection message.
                        while (true)
                        {
                            V3 a = Store.V(Commands.Point(
                                "Pick a point on the curved range (arc bulge): "));
                            try
                            {
                                BarWorkflow.Arc(zone.Start, a, zone.End, normal);
                                zone.ArcPoint = a;
                                break;
                            }
                            catch (ArgumentException e)
                            {
                                Commands.Doc.Editor.WriteMessage("\n" + e.Message);
                            }
                        }
                    }
                    else if (Math.Abs(V3.Dot(zone.End - zone.Start, V3.Cross(normal,
                        group.Direction))) < 1e-6)
                    {
                        Commands.Doc.Editor.WriteMessage(
                            "\nPick two different range limits across the bars.");
                        continue;
                    }
                    group.Zones.Add(zone);
                    if (options.Mode != "Multizone")
                        break;
                }
                if (group.Zones.Count == 0)
                    throw new OperationCanceledException();
                // The group's overall start and end come from the first range.
                group.Start = group.Zones[0].Start;
                group.End = group.Zones[0].End;
                members = BarWorkflow.Build(group);
            }
            else
                members = new List<Core.Bar> { prototype };
            using WorkflowGhost scheduleGhost = new(members);
            V3 label = Store.V(Commands.Point("Select text position: "));
            List<V3> route = new();
            while (true)
            {
                // Each leader point is based on the label or the previous point. The 31st point
                // throws an ArgumentException, which Add does not catch.
                V3? point = OptionalPoint("Select next leader point (Enter/Esc finishes leader): ",
                    Store.P(route.Count == 0 ? label : route.Last()), true);
                if (!point.HasValue) break;
                route.Add(point.Value);
                if (route.Count > 30)
                    throw new ArgumentException("Use at most 30 leader bends.");
            }
            // A group keeps its callout and leader here; a single bar receives its route in
            // Commit.
            if (group != null)
            {
                group.CalloutPosition = label;
                group.LeaderRoute = route;
            }
            Commit(template, options, prototype, group, label, route);
        }
    }

    /// <summary>
    /// With finish set, Enter or Esc returns null. Any other non-OK result, or any non-OK result
    /// when finish is false, throws OperationCanceledException, which ends the Add loop.
    /// </summary>
    private static V3? OptionalPoint(string prompt, Point3d? basis, bool finish)
    {
        PromptPointOptions options = new("\n" + prompt) { AllowNone = finish };
        if (basis != null) { options.BasePoint = basis.Value; options.UseBasePoint = true; }
        PromptPointResult result = Commands.Doc.Editor.GetPoint(options);
        if (finish && (result.Status == PromptStatus.None ||
            result.Status == PromptStatus.Cancel)) return null;
        if (result.Status != PromptStatus.OK) throw new OperationCanceledException();
        return Store.V(result.Value);
    }

    /// <summary>
    /// Repeats until the end point is valid: it must not coincide with the start, must lie in the
    /// UCS plane within 1e-6, and must be a length the template shape accepts. Each rejection
    /// prints its message and asks again, while a cancelled drag throws OperationCanceledException.
    /// </summary>
    private static V3 PickBarEnd(Core.Bar template, BarPlacementOptions options, V3 start, V3 normal)
    {
        while (true)
        {
            V3 end;
            if (Commands.IsDesktop)
            {
                WorkflowBarJig jig = new(template, options, start, normal);
                if (Commands.Doc.Editor.Drag(jig).Status != PromptStatus.OK)
                    throw new OperationCanceledException();
                end = jig.End;
            }
            else
                end = Store.V(Commands.Point("Pick bar end: ", Store.P(start)));
            try
            {
                V3 delta = end - start;
                if (delta.Length < 1e-6)
                    throw new ArgumentException("Pick a bar endpoint away from its insertion point.");
                if (Math.Abs(V3.Dot(delta, normal)) > 1e-6)
                    throw new ArgumentException(
                        "Pick the bar endpoint in the current UCS plane.");
                // The bar built here is discarded; the call only checks that the length is
                // accepted.
                BarWorkflow.PlacedBar(template, options.MainDimension, delta.Length, start,
                    delta.Unit(), normal, options.ApplyCover);
                return end;
            }
            catch (ArgumentException e)
            {
                Commands.Doc.Editor.WriteMessage("\n" + e.Message);
            }
        }
    }

    /// <summary>
    /// In one transaction, stores either the group or the single bar, updates the setup defaults
    /// that Initial reads next time, saves the settings and reconciles. The palette is refreshed
    /// only after the commit.
    /// </summary>
    public static void Commit(Core.Bar template, BarPlacementOptions options,
        Core.Bar prototype, BarGroup? group, V3 label, List<V3> route)
    {
        Database database = Commands.Doc.Database;
        using (Transaction tr = database.TransactionManager.StartTransaction())
        {
            Core.Settings settings = Store.Settings(tr, database);
            if (group != null)
                Store.ReplaceGroup(tr, database, group, settings);
            else
            {
                prototype.LeaderRoute = route;
                Store.AddBar(tr, database, prototype, settings);
            }
            // These remembered values seed the next bar's member, tag, grade, shape, dimensions,
            // bend radius and placement.
            settings.BarSetup.Member = template.Member;
            settings.BarSetup.Tag = template.PositionCode;
            settings.BarSetup.Grade = template.Grade;
            settings.BarSetup.ShapeCode = template.ShapeCode;
            settings.BarSetup.LastDimensions = prototype.Dimensions.ToList();
            settings.BarSetup.LastBendRadius = prototype.BendRadius;
            settings.BarSetup.Placement = CoreCopy(options);
            settings.DefaultDiameter = template.Diameter;
            settings.DefaultSpacing = template.Spacing;
            settings.DefaultCover = template.Cover;
            Store.SaveSettings(tr, database, settings);
            Store.Reconcile(tr, database);
            // The single bar's label is found after the first Reconcile and moved to the picked
            // text position. Single throws unless exactly one bar has the prototype's id, and a
            // second Reconcile follows the move.
            if (group == null)
            {
                Binding created = Store.Bars(tr, database)
                    .Single(b => b.Data.Id == prototype.Id);
                Entity lab = (Entity)tr.GetObject(
                    Store.ByHandle(database, created.Data.LabelHandle), OpenMode.ForWrite);
                Store.SetAnnotationPosition(lab, Store.P(label));
                Store.Reconcile(tr, database);
            }
            tr.Commit();
        }
        Plugin.RefreshPalette();
    }

    /// <summary>
    /// Returns false when the binding's group is missing or not template-based, leaving the caller
    /// to handle the edit another way. Otherwise it returns true, also when the dialog is
    /// cancelled.
    /// </summary>
    public static bool Edit(Binding binding)
    {
        BarGroup? found;
        using (OpenCloseTransaction tr =
            Commands.Doc.Database.TransactionManager.StartOpenCloseTransaction())
            found = Store.Groups(tr, Commands.Doc.Database)
                .FirstOrDefault(g => g.Id == binding.Data.GroupId);
        if (found == null || !found.UseTemplateShape)
            return false;
        Core.Bar template = found.Template.Copy();
        // The group length includes end cover, so it is removed for the dialog and added back
        // later. For length 3000 and cover 50, 3000 − 100 gives 2900, and 2900 + 100 restores
        // 3000.
        template.Dimensions[found.Placement.MainDimension] = found.Length -
            (found.Placement.ApplyCover ? 2 * template.Cover : 0);
        new StandardService().Configure(template);
        AddBarDialog dialog = new(template, false, found.Placement, true, found)
        {
            Title = "OBTAVIO - Edit grouped reinforcement"
        };
        if (!Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dialog).GetValueOrDefault()) return true;
        // Changing the placement mode is refused, because the stored ranges belong to the old
        // mode.
        if (dialog.Placement.Mode != found.Placement.Mode)
            throw new ArgumentException(
                "Create a new group to change its placement family; edits keep the existing ranges.");
        // A new mark clears the per-variant marks.
        if (dialog.Result!.Mark != found.Template.Mark)
            found.VariantMarks.Clear();
        found.Template = dialog.Result!;
        found.Placement = CoreCopy(dialog.Placement!);
        found.Template.Representation = found.Placement.Display;
        found.LockQuantity = dialog.Placement.LockQuantity;
        found.LockedQuantity = dialog.Placement.Quantity;
        found.RequestedSpacing = dialog.Result!.Spacing;
        found.Stagger = dialog.Placement.Stagger;
        // Last-bar values change only when the dialog reports them.
        if (dialog.LastBarLength != null)
        {
            found.EndLength = dialog.LastBarLength.Value;
            found.EndStartOffset = dialog.LastBarOffset!.Value;
        }
        found.Length = dialog.Result!.Dimensions[found.Placement.MainDimension] +
            (found.Placement.ApplyCover ? 2 * found.Template.Cover : 0);
        // The replacement runs under a document lock in a write transaction and is reconciled
        // before commit.
        using (Commands.Doc.LockDocument())
        using (Transaction tr = Commands.Doc.Database.TransactionManager.StartTransaction())
        {
            Store.ReplaceGroup(tr, Commands.Doc.Database, found,
                Store.Settings(tr, Commands.Doc.Database));
            Store.Reconcile(tr, Commands.Doc.Database);
            tr.Commit();
        }
        Plugin.RefreshPalette();
        return true;
    }
}
