/*
 * Builds the parameter forms for the reinforcement commands and sends each command to the right
 * dialog before running its action. Describe reads the drawing settings and the next bar mark,
 * plus the schedule rows and diagnostics for the schedule command, inside one open-close
 * transaction. It then assembles a CommandForm whose fields are keyed by their labels. Defaults
 * turns such a form into a key/value map without showing any window, while Execute picks a dialog
 * per command and runs the action inside a PromptValueScope holding the entered values. Two jigs
 * preview a bar end and a placed bar shape while points are picked, and two small classes hold
 * review-session state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.Text.Json;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.Scheduling;
using ObtaVio.Standards;
using ObtaVio.UI;
using DrawingPolyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace ObtaVio.AutoCAD;
public static class CommandDialogs
{
    /// <summary>
    /// Builds a text field whose label is its key. A null value becomes an empty string, and the
    /// field is required unless the caller passes false.
    /// </summary>
    static ParameterField T(string key, string value, bool required=true)=>new()
        {Key=key,Label=key,Value=value??"",Required=required};
    /// <summary>
    /// Formats the number with the current culture, so the decimal separator follows the user's
    /// locale. The zero flag is copied into AllowZero and is false unless a caller asks for it, as
    /// the cover fields do.
    /// </summary>
    static ParameterField N(string key,double value,bool zero=false)=>new()
        {Key=key,Label=key,Value=value.ToString(CultureInfo.CurrentCulture),Kind="Number",AllowZero=zero};
    /// <summary>
    /// Reuses N's formatting and only switches Kind to Integer. An int prints with no decimal
    /// separator, so the text is already a whole number.
    /// </summary>
    static ParameterField I(string key,int value)
    {
        var field=N(key,value);field.Kind="Integer";return field;
    }
    /// <summary>
    /// Splits the choices on single spaces, so no choice can contain a space. For example "Y R"
    /// gives the two choices Y and R. The initial value is not checked against the list.
    /// </summary>
    static ParameterField K(string key,string choices,string value)=>new()
        {Key=key,Label=key,Kind="Choice",Choices=choices.Split(' '),Value=value};

    /// <summary>
    /// Makes a field depend on another one: Defaults includes it only while the field whose key is
    /// given holds exactly the given value. It changes and returns the same instance so it can sit
    /// inline in a collection expression.
    /// </summary>
    static ParameterField When(ParameterField field,string key,string value)
    {
        field.EnabledBy=key; field.EnabledValue=value; return field;
    }

    /// <summary>
    /// Appends the six reinforcement fields shared by the bar commands, in a fixed order. Callers
    /// that do not want the bar count remove that field afterwards and supply a fixed value
    /// instead.
    /// </summary>
    static void CommonBar(CommandForm form,Settings settings,string mark)
    {
        form.Fields.AddRange([
            T("Member","Member 1"),T("Bar mark",mark),N("Diameter mm",settings.DefaultDiameter),
            K("Type / grade","Y R","Y"),I("Number of bars represented",1),
            K("Location","TOP BOTTOM NEAR FAR LINKS","BOTTOM")]);
    }

    /// <summary>
    /// Returns null for an unknown command. Cases that return early set their own Description and
    /// Accept text. Cases that break fall through to the generic detail-placement description and
    /// the "Place detail" button at the end.
    /// </summary>
    public static CommandForm Describe(string command)
    {
        // rows and issues stay null for every command except SBARSCHEDULE, and only that case
        // reads them.
        Settings settings;string mark;List<ScheduleRow> rows;List<ScheduleIssue> issues;
        // All reads share one open-close transaction, which is committed once reading is done. The
        // results are kept in locals so the form is built after the transaction is disposed.
        using(OpenCloseTransaction tr=Commands.Doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            settings=Store.Settings(tr,Commands.Doc.Database);
            mark=Commands.NextMark(tr,Commands.Doc.Database);
            // Bars are loaded only for the schedule command. For any other command the null
            // carries through to rows and issues.
            var bars=command=="SBARSCHEDULE"?Store.Bars(tr,Commands.Doc.Database).Select(b=>b.Data).ToList():null;
            rows=bars==null?null:new ScheduleService().Build(bars,settings);
            issues=bars==null?null:ScheduleDiagnostics.Analyze(bars,settings);
            tr.Commit();
        }
        var form=new CommandForm();
        switch(command)
        {
        case "SBARSECTION":
            form.Title="Section bars - slab / stair";form.Accept="Pick section line";
            form.Description="Place a row of section dots with a parallel range annotation. Pick the two section limits, then the side/offset of the range line. The entered bar length is the actual straight bar length used in the schedule (SANS code 20).";
            // A section row always represents one bar. The count field is removed from the form
            // and put back as a fixed value, which Defaults and Execute copy into their results.
            CommonBar(form,settings,mark); form.Fields.RemoveAll(x=>x.Key=="Number of bars represented");
            form.FixedValues["Number of bars represented"]="1";
            // Locked bar count is enabled only while Distribution control is Quantity. With
            // Spacing selected, Defaults leaves it out.
            form.Fields.AddRange([N("Bar length (out of section) mm",1200),N("Nominal edge cover mm",settings.DefaultCover,true),N("Requested spacing mm",settings.DefaultSpacing),K("Distribution control","Spacing Quantity","Spacing"),When(I("Locked bar count",19),"Distribution control","Quantity"),T("Positional tag","B2")]);
            return form;
        // Five zone commands share one form and differ only in title and extra fields. Execute
        // hands these commands to BarDrawingWorkflow before it ever calls Describe, so this form
        // only reaches code that calls Describe directly.
        case "SBARGROUP": case "SBARSTAGGER": case "SBARSTEP": case "SBARREVERSE": case "SBARFAN":
            form.Title=command=="SBARGROUP"?"Bar zone":command=="SBARSTEP"?"Stepped bars":command=="SBARSTAGGER"?"Staggered bars":command=="SBARREVERSE"?"Reversed bars":"Fan bars";
            form.Description="Set reinforcement, then pick the zone start, zone end across the row of bars, and a bar endpoint to either side of that line. For rectangular zones, an opposite-corner pick defines the perpendicular bar length. Escape cancels before insertion.";
            CommonBar(form,settings,mark); form.Fields.RemoveAll(x=>x.Key=="Number of bars represented");
            form.FixedValues["Number of bars represented"]="1";
            form.Fields.AddRange([N("Nominal edge cover mm",settings.DefaultCover,true),N("Requested spacing mm",settings.DefaultSpacing),K("Distribution control","Spacing Quantity","Spacing"),When(I("Locked bar count",5),"Distribution control","Quantity")]);
            if(command=="SBARSTEP") form.Fields.Add(N("Last bar length mm",2500));
            if(command=="SBARSTAGGER") form.Fields.Add(N("Alternate shortening mm",200));
            if(command=="SBARREVERSE") form.Fields.AddRange([N("L return centreline length mm",200),N("Centreline bend radius mm",50)]);
            // This key has no field, so every value map built from this form carries Accept for
            // it.
            form.FixedValues["Place reinforcement group"]="Accept";
            return form;
        case "SBARLINK":
            form.Title="Link / stirrup";
            form.Description="Define a geometric link, then pick its position and rotation. Closed loops retain their existing unverified hook/closure status.";
            // The geometry choice is added before CommonBar so it comes first. The dimension
            // fields below are enabled by its value: A, B and bend radius for RectangularLink, and
            // centreline diameter for CircularLink.
            form.Fields.Add(K("Link geometry (no automatic hook allowance)","RectangularLink CircularLink","RectangularLink"));
            CommonBar(form,settings,mark);
            form.Fields.AddRange([
                When(N("A (centreline intersection dimension) mm",1000),"Link geometry (no automatic hook allowance)","RectangularLink"),
                When(N("B centreline dimension mm",500),"Link geometry (no automatic hook allowance)","RectangularLink"),
                When(N("Centreline bend radius mm (project value)",50),"Link geometry (no automatic hook allowance)","RectangularLink"),
                When(N("Centreline diameter mm",1000),"Link geometry (no automatic hook allowance)","CircularLink")]);
            return form;
        case "SBARBEAM":
            // The member commands fill their fields from the stored project parameters and then
            // break to the generic text below. SBARBEAM and SBARSLAB set no Title here.
            form.Fields.AddRange(BeamInputs.Fields(Commands.ProjectParameters<BeamParameters>()));
            break;
        case "SBARSLAB":
            form.Fields.AddRange(SlabInputs.Fields(Commands.ProjectParameters<SlabParameters>()));
            break;
        case "SBARSTAIR":
            form.Title="Dog-leg stair reinforcement";
            form.Fields.AddRange(StairInputs.Fields(Commands.ProjectParameters<DogLegStairParameters>()));
            break;
        case "SBARWALL":
            form.Title="Retaining wall reinforcement";
            form.Fields.AddRange(MemberInputs.Fields<RetainingWallParameters>(Commands.ProjectParameters<RetainingWallParameters>()));
            break;
        case "SBARFOOTING":
            form.Title="Footing reinforcement";
            form.Fields.AddRange(MemberInputs.Fields<FootingParameters>(Commands.ProjectParameters<FootingParameters>()));
            break;
        case "SBARCOLUMN":
            form.Title="Column reinforcement";
            form.Fields.AddRange(MemberInputs.Fields<ColumnParameters>(Commands.ProjectParameters<ColumnParameters>()));
            break;
        case "SBARSANSINFO":
            form.Title="Bend and hook allowances";form.Accept="Calculate";
            form.Fields.AddRange([K("SANS steel type R or Y","R Y","Y"),N("Nominal bar diameter mm",settings.DefaultDiameter)]);
            return form;
        case "SBARRENUMBER":
            form.Title="Renumber reinforcement";form.Description="Renumber all schedule rows in this drawing. Matching bars and group templates update together.";
            form.Accept="Renumber";
            // The mark prefix defaults to empty under ReferenceDrawing notation and to B
            // otherwise. It is not required, so an empty prefix is allowed.
            form.Fields.AddRange([T("Mark prefix",settings.Notation=="ReferenceDrawing"?"":"B",false),I("First mark number",1)]);return form;
        case "SBARSETTINGS":
            form.Title="Drawing settings";form.Accept="Apply";
            form.Fields.AddRange([N("Steel density kg/m3",settings.Density),N("Text height drawing mm",settings.TextHeight),N("Geometric cutting length rounding increment mm",settings.CuttingIncrement),K("Rounding","Up Nearest",settings.Rounding),K("Label format","CountTypeDiameterSpacing TypeAtSpacing ReferenceDrawing",settings.Notation)]);
            return form;
        case "SBARSCHEDULE":
            form.Title="Bar bending schedule";form.Accept="Place schedule";
            // Sums the mass of every row, keeping at most two decimals. For example, 12 rows
            // totalling 345.678 kg read "12 schedule rows; 345.68 kg".
            form.Description=$"{rows.Count} schedule rows; {rows.Sum(r=>r.TotalMass):0.##} kg. Review the schedule below, then pick its insertion point. Active drawing presentation: {(settings.Notation=="ReferenceDrawing"?"Reference":"Standard")}.";
            form.Rows=rows;form.Issues=issues;
            return form;
        case "SBARTITLE":
            form.Title="Schedule title";form.Accept="Save";
            // A drawing with no saved title gets a fresh ScheduleTitle. Any null property then
            // becomes an empty string through T.
            var t=settings.Title??new ScheduleTitle();
            // Every title field is optional, so the title can be saved partly filled.
            foreach(var(key,value)in new[]{("Project name",t.ProjectName),("Project number",t.ProjectNumber),
                ("Component type",t.Component),("Component location",t.Location),("Layout drawing reference",t.DrawingReference),
                ("Schedule number",t.ScheduleNumber),("Revision (optional)",t.Revision),("Design organization",t.DesignOrganization),
                ("Prepared date yyyy-MM-dd",t.PreparedDate),("Engineer initials",t.EngineerInitials),("Checker initials",t.CheckerInitials)})
                form.Fields.Add(T(key,value,false));
            return form;
        case "LEGACYFOOTING":
            form.Title="Footing detail";
            form.Fields.AddRange([T("Member name","Footing 1"),N("Width mm",3000),N("Length mm",4000),N("Nominal cover mm",30,true),
                N("Bar diameter mm",12),N("Bar spacing mm",150),K("Reinforcement mat","OneWay TwoWay","TwoWay")]);
            break;
        case "LEGACYCOLUMN":
            form.Title="Column detail";
            form.Fields.AddRange([T("Member name","Column 1"),N("Column height mm",3000),N("Section width mm",400),
                N("Section depth mm",400),N("Cover mm",30,true),N("Longitudinal diameter mm",20),I("Longitudinal bar quantity",8),
                N("Link diameter mm",8),N("Link spacing mm",150),N("Link centreline radius mm",40)]);
            break;
        case "SBARANNOTATE":
        case "SBARANNOTATIONSCALE":
            form.Title=command=="SBARANNOTATE"?"Bar callout":"Annotation scale";
            form.Description=command=="SBARANNOTATE"?"Set the annotation scale, then select a bar tip and place its callout with the mouse.":"Set drawing scale and printed text height.";
            form.Fields.AddRange([N("Drawing scale denominator (1 : n)",settings.AnnotationScale),N("Printed annotation height mm",settings.PaperTextHeight)]);
            return form;
        case "SBARSTYLE":
            form.Title="Drawing presentation";form.Accept="Apply";
            form.Fields.AddRange([K("Drawing presentation","Reference Standard",settings.Notation=="ReferenceDrawing"?"Reference":"Standard")]);
            return form;
        case "SBAREXPORT":
            form.Title="Export schedule";form.Accept="Choose file";
            form.Fields.Add(K("Export format","CSV XLSX","XLSX"));return form;
        // A null form tells Execute to run the action with no dialog.
        default:return null;
        }
        // Reached only by the cases that break out of the switch.
        form.Description="Enter the project reinforcement parameters, then pick the detail origin. This tool lays out the specified reinforcement; it does not design or verify structural adequacy.";
        form.Accept="Place detail";
        return form;
    }

    /// <summary>
    /// Starts from the fixed values, then adds each enabled field's normalized value, so a field
    /// overrides a fixed value with the same key. A dependent field finds its controlling field
    /// with First, which throws if that key is not on the form. For example, with Distribution
    /// control set to Spacing, Locked bar count is left out.
    /// </summary>
    public static Dictionary<string,string> Defaults(CommandForm form)
    {
        var values=new Dictionary<string,string>(form.FixedValues);
        foreach(var field in form.Fields)
            if(field.EnabledBy==null || form.Fields.First(f=>f.Key==field.EnabledBy).Value==field.EnabledValue)
                values[field.Key]=field.Normalize();
        return values;
    }

    public static void Execute(string command,Action action)
    {
        // Hosts that are not the desktop run the action at once, with no form and no value scope.
        if(!Commands.IsDesktop){action();return;}
        // The zone commands start a drawing workflow instead and never run the action.
        if(new[]{"SBARGROUP","SBARSTAGGER","SBARSTEP","SBARREVERSE","SBARFAN"}.Contains(command))
        {BarDrawingWorkflow.Add(command=="SBARGROUP"?"Group":command=="SBARSTAGGER"?"Staggered":
            command=="SBARSTEP"?"Stepped":command=="SBARREVERSE"?"ABR":"Fanned");return;}
        // Describe runs before the special-case dialogs below, so its transaction opens for those
        // commands too.
        var form=Describe(command);if(form==null){action();return;}
        // Wall, column and footing get their own dialog, which receives the action to run itself.
        if(command=="SBARWALL"||command=="SBARCOLUMN"||command=="SBARFOOTING")
        {MemberService.CreateDialog(command=="SBARWALL"?"wall":command=="SBARCOLUMN"?"column":"footing",action);return;}
        if(command=="SBARSTAIR")
        {
            var stair=new StairDialog(Commands.ProjectParameters<DogLegStairParameters>());
            // ShowModalWindow returns a nullable bool, so comparing with true treats a closed
            // window with no result as not accepted.
            if(AcadApplication.ShowModalWindow(stair)==true)
            {
                using(new PromptValueScope(stair.Values))
                    action();
                return;
            }
            // A stair dialog that is not accepted can still request an existing layout. That
            // switches to another workflow without running the action; otherwise the command is
            // cancelled.
            if(stair.ExistingLayoutRequested)
            {
                ExistingStairWorkflow.Create();
                return;
            }
            throw new OperationCanceledException();
        }
        if(command=="SBARSLAB")
        {
            var slab=WizardCommands.ShowSlabDialog(Commands.ProjectParameters<SlabParameters>());
            if(slab==null)throw new OperationCanceledException();
            using(new PromptValueScope(slab.Values))
                action();
            return;
        }
        if(command=="SBARBEAM")
        {
            var dialog=new BeamDialog(Commands.ProjectParameters<BeamParameters>());
            if(AcadApplication.ShowModalWindow(dialog)!=true)throw new OperationCanceledException();
            using(new PromptValueScope(dialog.Values))
                action();
            return;
        }
        var doc=Commands.Doc;var dialog2=new ParameterDialog(form.Title,form.Description,form.Fields,form.Accept,form.Rows,form.Issues);
        var ok=AcadApplication.ShowModalWindow(dialog2)==true;
        // Picking an issue in the schedule dialog takes priority over the dialog result. The issue
        // is queued for the document captured before the dialog opened, and the action does not
        // run.
        if(dialog2.SelectedIssue!=null){Plugin.QueueScheduleIssue(doc,dialog2.SelectedIssue);return;}
        if(!ok)throw new System.OperationCanceledException();
        // Fixed values go in first and dialog values then overwrite them by key.
        var values=new Dictionary<string,string>(form.FixedValues);
        foreach(var value in dialog2.Values)values[value.Key]=value.Value;
        // The scope supplies the values to the action and is disposed when the using ends, even if
        // the action throws.
        using(new PromptValueScope(values))
            action();
    }
    /// <summary>
    /// Always writes the message to the command line after a newline, and on the desktop also opens
    /// a modal report window.
    /// </summary>
    public static void Report(string title,string message)
    {
        Commands.Doc.Editor.WriteMessage("\n"+message);
        if(Commands.IsDesktop)ShowReport(title,message);
    }
    // Kept apart so hosts without WPF can run Report.
    static void ShowReport(string title,string message)=>AcadApplication.ShowModalWindow(new ReportDialog(title,message));
    /// <summary>
    /// Shows a one-field choice dialog and returns the picked value. Cancelling throws
    /// OperationCanceledException instead of returning.
    /// </summary>
    public static string Choice(string title,string description,string key,string choices,string value,
        string accept="Continue")
    {
        var field=K(key,choices,value);var dialog=new ParameterDialog(title,description,[field],accept);
        if(AcadApplication.ShowModalWindow(dialog)!=true)throw new OperationCanceledException();
        return dialog.Values[key];
    }
}

/// <summary>
/// Drags a line from a fixed start point to the cursor in colour index 1. The end starts equal to
/// the start, so drawing before the first sample gives a zero-length line.
/// </summary>
public class PointPreview:DrawJig
{
    readonly Point3d start;Point3d end;
    public Point3d End=>end;
    public PointPreview(Point3d start){this.start=start;end=start;}
    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        // UseBasePoint with the start point makes the cursor prompt rubber-band from that point.
        var options=new JigPromptPointOptions("\nBar end: ")
            {BasePoint=start,UseBasePoint=true,UserInputControls=UserInputControls.Accept3dCoordinates|
                UserInputControls.NoZeroResponseAccepted};
        var result=prompts.AcquirePoint(options);
        if(result.Status!=PromptStatus.OK)return SamplerStatus.Cancel;
        // Returning NoChange when the point has not moved skips a redraw.
        if(result.Value.IsEqualTo(end))return SamplerStatus.NoChange;
        end=result.Value;return SamplerStatus.OK;
    }
    protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
    {
        draw.SubEntityTraits.Color=1;
        draw.Geometry.WorldLine(start,end);
        return true;
    }
}

/// <summary>
/// Moves a copy of a bar around with the cursor. The bar's local shape is built once in the
/// constructor, using BritishShapes for British bars and StandardService otherwise, so each sample
/// only re-places that shape.
/// </summary>
public class ShapePlacementPreview:DrawJig
{
    readonly DrawingPolyline ghost;readonly Bar preview;readonly List<ObtaVio.Core.Vertex> local;
    Point3d point;
    public Point3d Point=>point;

    public ShapePlacementPreview(DrawingPolyline ghost,Bar bar)
    {
        this.ghost=ghost;
        // Origin and Vertices are assigned on this copy, not on the bar passed in.
        preview=bar.Copy();
        local=StandardService.IsBritish(bar)?BritishShapes.CreateGeometry(bar):new StandardService().CreateGeometry(bar);
        // Placing at the origin first gives the ghost geometry before the first sample arrives.
        Update(Point3d.Origin);
    }

    /// <summary>
    /// Sets the copy's origin, places the local vertices along the copy's axes, writes them into
    /// the ghost polyline, and then sets its colour index to 1.
    /// </summary>
    void Update(Point3d location)
    {
        point=location;
        preview.Origin=Store.V(location);
        preview.Vertices=Shapes.Place(local,preview.Origin,preview.AxisX,preview.AxisY);
        Store.SetGeometry(ghost,preview);
        ghost.ColorIndex=1;
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var options=new JigPromptPointOptions("\nSANS bar insertion point: ")
            {UserInputControls=UserInputControls.Accept3dCoordinates};
        var result=prompts.AcquirePoint(options);
        if(result.Status!=PromptStatus.OK)return SamplerStatus.Cancel;
        if(result.Value.IsEqualTo(point))return SamplerStatus.NoChange;
        Update(result.Value);
        return SamplerStatus.OK;
    }

    protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
    {
        // Draws the ghost polyline as last refreshed by Update.
        draw.Geometry.Draw(ghost);
        return true;
    }
}

/// <summary>
/// Holds one review's database, its report, and its targets looked up by string key.
/// </summary>
public sealed class DrawingReviewSession
{
    internal Database Database;
    public DrawingReviewReport Report{get;set;}
    internal Dictionary<string,ReviewTarget> Targets=new();
}

/// <summary>
/// One item of a drawing review, with its labels, expected text, the linked binding, group or
/// detail view, and whether it may be edited.
/// </summary>
sealed class ReviewTarget
{
    public string Key,Owner,Label,Leader,Expected;
    public Binding Binding;public BarGroup Group;public RebarDetailView View;
    public bool Editable;
}
