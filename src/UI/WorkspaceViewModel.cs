/*
 * Binds one selected Bar to the editor fields: each property reads from the bar and gives a
 * default when nothing is selected, and writes go straight onto the bar and raise change
 * notifications. Changing the shape code can fill in default dimensions for that code, or restore
 * the ones last used with it; these are kept in shapeInputs. The constructor turns host callbacks
 * into commands, falling back to a status message when no host runner is given. SetRows and
 * SetIssues refill the bound collections and build the status line, with the issue summary
 * appended after the row summary.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using ObtaVio.Core; using ObtaVio.Geometry; using ObtaVio.Scheduling; using ObtaVio.Standards;
namespace ObtaVio.UI{public class WorkspaceViewModel:INotifyPropertyChanged{
public bool UseInsertionDefaults{get;set;}
/// <summary>
/// Copies of the selected bar, keyed by the shape code it had when it left that code. Cleared when
/// a different bar is selected or the standard changes, so saved inputs never carry over between
/// bars or standards.
/// </summary>
private readonly Dictionary<string,Bar> shapeInputs=new Dictionary<string,Bar>();
/// <summary>
/// An empty property name tells WPF bindings that every property changed; the setters below use
/// that after broad edits.
/// </summary>
public event PropertyChangedEventHandler PropertyChanged; private void Notify(string property){var handler=PropertyChanged;if(handler!=null)handler(this,new PropertyChangedEventArgs(property));}
string status="Select a OBTAVIO bar to edit its properties."; public string Status{get{return status;}set{status=value;Notify("Status");}} public ObservableCollection<ScheduleRow> Rows{get;private set;} = new ObservableCollection<ScheduleRow>();
public ObservableCollection<ScheduleIssue> Issues{get;private set;} = new ObservableCollection<ScheduleIssue>();
private readonly Action<ScheduleIssue> locateIssue;
/// <summary>
/// Saved shape inputs are kept only when the same bar instance is reassigned.
/// </summary>
Bar selected; public Bar Selected{get{return selected;}set{if(!ReferenceEquals(selected,value))shapeInputs.Clear();selected=value;Notify("");}}
public bool HasSelection{get{return selected!=null;}}
/// <summary>
/// Resolution order: code "99" is always "Special shape"; British bars look up the catalogue name
/// and fall back to Shape; other bars use the wizard match name if one matches.
/// </summary>
public string SelectedBarSummary{get{return selected==null?"No bar selected":selected.Member+" / Mark "+selected.Mark;}} public string SelectedShapeName{get{if(selected==null)return "";if(selected.ShapeCode=="99")return "Special shape";if(StandardService.IsBritish(selected))return BritishShapes.Catalogue.FirstOrDefault(r=>r.Code==selected.ShapeCode)?.Name ?? selected.Shape;WizardShapeMatch match;return WizardShapeCoding.Matches(selected,out match)?match.Name:selected.Shape;}}
public string SelectedShapeSummary{get{return selected==null?"":SelectedShapeName+" · "+(selected.ShapeCode=="UNVERIFIED"?"Geometry only":"Shape "+selected.ShapeCode)+" · "+selected.Standard;}}
public string Mark{get{return selected==null?"":selected.Mark;}set{if(selected!=null){selected.Mark=value;Notify("SelectedBarSummary");}}}
public string Member{get{return selected==null?"":selected.Member;}set{if(selected!=null){selected.Member=value;Notify("SelectedBarSummary");}}}
public string DrawingView{get{return selected?.DrawingView??"Top";}set{if(selected!=null){selected.DrawingView=value;Notify("DrawingView");}}}
public string Curtailment{get{return selected?.Curtailment??"None";}set{if(selected!=null){selected.Curtailment=value;Notify("Curtailment");}}}
/// <summary>
/// Grade feeds the standard's radius allowances, so the radius-dependent fields are refreshed.
/// </summary>
public string Grade{get{return selected==null?"":selected.Grade;}set{if(selected!=null){selected.Grade=value;Notify("Radius");Notify("InternalRadius");Notify("Preview");Notify("ShapeGuidance");}}}
/// <summary>
/// IsSans is tested before Standard is overwritten, so the reset to Custom/UNVERIFIED only happens
/// when a SANS bar moves to geometry only. Moving to BS 8666:2020 gives "00" with one dimension,
/// the bar length, for Straight, and "99" for any other shape.
/// </summary>
public string Standard{get{return selected==null?"Geometry only":selected.Standard;}set{if(selected!=null){if(selected.Standard!=value)shapeInputs.Clear();if(value=="Geometry only"&&StandardService.IsSans(selected)){selected.Shape="Custom";selected.ShapeCode="UNVERIFIED";selected.Dimensions.Clear();}selected.Standard=value;if(value=="BS 8666:2020"){selected.ShapeCode=selected.Shape=="Straight"?"00":"99";if(selected.Shape=="Straight")selected.Dimensions=new List<double>{Lengths.BarLength(selected)};}Notify("");}}}
/// <summary>
/// Null or padded input is trimmed to a code. Before leaving a known SANS or British code, a copy
/// of the bar is saved under the old code so coming back restores it.
/// </summary>
public string ShapeCode{get{return selected==null?"UNVERIFIED":selected.ShapeCode;}set{if(selected!=null){value=(value??"").Trim();bool codeChanged=selected.ShapeCode!=value;if(codeChanged&&UseInsertionDefaults&&(StandardService.SupportedCodes.Contains(selected.ShapeCode)||(StandardService.IsBritish(selected)&&BritishShapes.Codes.Contains(selected.ShapeCode))))shapeInputs[selected.ShapeCode]=selected.Copy();
selected.ShapeCode=value; if(StandardService.IsSans(selected)&&StandardService.SupportedCodes.Contains(value)){selected.Shape=StandardService.ShapeForCode(value);
// With no saved inputs, defaults come from the allowances. For 39, B = ceil(2(r+d)/10)*10: r=32,
// d=16 gives 96, rounded up to 100. For 51, centreline radius = (floor(r/10)+1)*10 + d/2: r=32
// gives 40 + 8 = 48. An ArgumentException from unsupported sizes leaves the values unchanged.
if(codeChanged&&UseInsertionDefaults){Bar remembered;if(shapeInputs.TryGetValue(value,out remembered)){selected.Dimensions=remembered.Dimensions.ToList();selected.BendRadius=remembered.BendRadius;}else{try{var allowances=new StandardService().Allowances(selected.Diameter,selected.Grade);if(value=="39"){while(selected.Dimensions.Count<3)selected.Dimensions.Add(500);selected.Dimensions[1]=Math.Ceiling(2*(allowances.InternalRadius+selected.Diameter)/10)*10;}if(value=="51")selected.BendRadius=(Math.Floor(allowances.InternalRadius/10)+1)*10+selected.Diameter/2;}catch(ArgumentException){}}}}
if(StandardService.IsBritish(selected)&&BritishShapes.Codes.Contains(value)){selected.Shape=value=="00"||value=="01"?"Straight":"BS"+value;
selected.Detailing.FreeDimension=BritishShapes.Get(value).FreeDimension;
 // British defaults start from six fixed dimensions and a centreline radius of minimum radius +
 // d/2. Codes 47, 51 and 63 set C and D to the minimum projection rounded up to 5 mm. Codes 13 and
 // 22 set B or C respectively to the larger of hook width and 2(r+d), rounded up to 5.
 if(codeChanged&&UseInsertionDefaults){Bar remembered;if(shapeInputs.TryGetValue(value,out remembered)){selected.Dimensions=remembered.Dimensions.ToList();selected.BendRadius=remembered.BendRadius;}else{selected.Dimensions=new List<double>{1000,600,500,500,500,500};selected.BendRadius=BritishShapes.MinimumRadius(selected.Diameter)+selected.Diameter/2;if(new[]{"47","51","63"}.Contains(value)){double minimum=Math.Ceiling(BritishShapes.MinimumProjection(selected.Diameter,true)/5)*5;selected.Dimensions[2]=minimum;selected.Dimensions[3]=minimum;}if(value=="67")selected.BendRadius=500+selected.Diameter/2;if(value=="64")selected.Dimensions=new List<double>{800,600,1400,800,500,210};if(value=="13"||value=="22"){int hook=value=="13"?1:2;selected.Dimensions[hook]=Math.Ceiling(Math.Max(BritishShapes.HookWidth(selected.Diameter),2*(BritishShapes.MinimumRadius(selected.Diameter)+selected.Diameter))/5)*5;}}}}
Notify("");} }}
/// <summary>
/// The getter returns 0 past the end of the list. The setter pads with zeros first, so setting E on
/// an empty list gives [0,0,0,0,E].
/// </summary>
private double Dim(int i){return selected!=null && selected.Dimensions.Count>i ? selected.Dimensions[i] : 0;}private void Dim(int i,double value){if(selected==null)return;while(selected.Dimensions.Count<=i)selected.Dimensions.Add(0);selected.Dimensions[i]=value;Notify("Radius");Notify("InternalRadius");Notify("Preview");Notify("ShapeGuidance");}
/// <summary>
/// A to F map to dimension indices 0 to 5.
/// </summary>
public double A{get{return Dim(0);}set{Dim(0,value);}} public double B{get{return Dim(1);}set{Dim(1,value);}} public double C{get{return Dim(2);}set{Dim(2,value);}} public double D{get{return Dim(3);}set{Dim(3,value);}} public double E{get{return Dim(4);}set{Dim(4,value);}} public double F{get{return Dim(5);}set{Dim(5,value);}} public string PositionCode{get{return selected==null?"":selected.PositionCode;}set{if(selected!=null)selected.PositionCode=value;}} public string Preview{get{return Shape+"  A="+A+"  B="+B+"  C="+C+" mm" + (GeometryOnly?" (centreline dimensions)":" (SANS EXTERNAL dimensions; cut UP 50 mm)");}}
public string ShapeGuidance{get{
 if(selected!=null&&selected.Wizard!=null)return "This wizard bar follows its measured geometry. Use Edit bar set to change leg lengths, bend radius or end treatment; shape code and outside dimensions update together.";
 // For a British bar, the guidance comes from the rule for its code; shapes that cannot be
 // generated point the user to an existing detail.
 if(selected!=null && StandardService.IsBritish(selected)){if(!BritishShapes.Codes.Contains(ShapeCode))return "Choose a British shape code.";var rule=BritishShapes.Get(ShapeCode);if(!rule.CanGenerate)return rule.Name+" requires an existing dimensioned detail. Choose Use existing detail below.";return rule.Name+". Enter external dimensions "+rule.Dimensions+"; cutting lengths round up to 25 mm.";}
 // Allowances throw ArgumentException for unsupported steel, which falls through to the generic
 // text.
 try{if(ShapeCode=="51")return "Code 51: specify internal R below; minimum for this steel is "+new StandardService().Allowances(Diameter,Grade).InternalRadius+" mm. Use a larger multiple of 10 mm within the implemented radius range.";if(ShapeCode=="39")return "Code 39: B is the overall bend dimension. Internal r = B / 2 - diameter = "+InternalRadius.ToString("0.###")+" mm. Change B to change the bend radius.";}catch(ArgumentException){}
 return "Enter external bending dimensions in the enabled A-E fields.";
}}
/// <summary>
/// True for British bars too, since only SANS counts here.
/// </summary>
public bool GeometryOnly{get{return selected==null||!StandardService.IsSans(selected);}}
/// <summary>
/// British bars take a user radius only for codes 12 and 67; SANS bars only for 51.
/// </summary>
public bool SpecifiedRadius{get{return selected!=null&&StandardService.IsBritish(selected)?(ShapeCode=="12"||ShapeCode=="67"):(!GeometryOnly&&ShapeCode=="51");}}
public string[] AvailableShapes{get{
 // The current shape is appended so the bound value stays in the list; Distinct drops it if it is
 // already there.
 if(GeometryOnly)return new[]{"Straight","L","U","RectangularLink","CircularLink","Custom",selected?.Shape??"Custom"}.Distinct().ToArray();
 return StandardService.SupportedCodes.Select(StandardService.ShapeForCode).Concat(new[]{"Custom"}).Distinct().ToArray();
}}
/// <summary>
/// For British bars, choosing a shape by name sets the code to "00" for Straight and to "99" for
/// anything else.
/// </summary>
public string Shape{get{return selected==null?"Straight":selected.Shape;}set{if(selected!=null){selected.Shape=value;if(StandardService.IsBritish(selected))selected.ShapeCode=value=="Straight"?"00":"99";Notify("ShapeCode");Notify("Shape");Notify("Preview");Notify("ShapeGuidance");}}}
/// <summary>
/// For SANS bars the internal radius is held while the diameter changes: BendRadius 48 with d=16
/// gives internal 40; setting d=20 makes BendRadius 50.
/// </summary>
public string Location{get{return selected==null?"":selected.Location;}set{if(selected!=null)selected.Location=value;}} public string Representation{get{return selected==null?"Auto":selected.Representation;}set{if(selected!=null)selected.Representation=value;}} public string SteelSpecification { get { return selected?.Detailing.SteelSpecification ?? ""; } set { if (selected != null) selected.Detailing.SteelSpecification = value; } } public string FabricationReference { get { return selected?.Detailing.FabricationReference ?? ""; } set { if (selected != null) selected.Detailing.FabricationReference = value; } } public double Diameter{get{return selected==null?16:selected.Diameter;}set{if(selected!=null){var coreRadius=selected.BendRadius-selected.Diameter/2;selected.Diameter=value;if(StandardService.IsSans(selected))selected.BendRadius=coreRadius+value/2;Notify("InternalRadius");Notify("Radius");Notify("Preview");Notify("ShapeGuidance");}}}
public int Quantity{get{return selected==null?1:selected.Quantity;}set{if(selected!=null)selected.Quantity=value;}} public double Spacing{get{return selected==null?150:selected.Spacing;}set{if(selected!=null)selected.Spacing=value;}} public double Cover{get{return selected==null?25:selected.Cover;}set{if(selected!=null)selected.Cover=value;}}
/// <summary>
/// Centreline radius, in this order: the wizard's stored radius; the British minimum + d/2 unless
/// the code takes a specified radius; the SANS standard's internal radius + d/2 except code 51;
/// otherwise the stored BendRadius.
/// </summary>
public double Radius{get{if(selected==null)return 50; if(selected.Wizard!=null)return selected.BendRadius; if(StandardService.IsBritish(selected)&&!SpecifiedRadius)return BritishShapes.MinimumRadius(selected.Diameter)+selected.Diameter/2; if(StandardService.IsSans(selected)&&selected.ShapeCode!="51"){try{return new StandardService().InternalRadius(selected)+selected.Diameter/2;}catch(ArgumentException){}}return selected.BendRadius;}set{if(selected!=null){selected.BendRadius=value;Notify("Preview");Notify("ShapeGuidance");}}}
/// <summary>
/// Derived from Radius, so the setter converts internal to centreline by adding half the diameter.
/// </summary>
public double InternalRadius{get{return Radius-Diameter/2;}set{Radius=value+Diameter/2;Notify("Radius");}}
public bool Included { get { return selected==null || selected.IncludeInSchedule; } set { if(selected!=null)selected.IncludeInSchedule=value; } }
public ICommand ApplyCommand{get;private set;} public ICommand RefreshCommand{get;private set;} public ICommand ExportCsvCommand{get;private set;} public ICommand ExportXlsxCommand{get;private set;} public ICommand BarSetupCommand{get;private set;}
string drawingCodeSummary="Select Drawing code once to set the project standards.";
public string DrawingCodeSummary{get{return drawingCodeSummary;}set{drawingCodeSummary=value;Notify("DrawingCodeSummary");}}
public ICommand ShapeCatalogueCommand{get;private set;}
public ICommand ReinforcementCheckCommand{get;private set;}
public ICommand DrawingReviewCommand{get;private set;}
public ICommand DetailingDefaultsCommand{get;private set;}
public ICommand CodeSetupCommand{get;private set;}
public ICommand SansShapesCommand{get;private set;}
public ICommand BritishShapesCommand{get;private set;}
/// <summary>
/// locateIssue and runCommand are optional; when null, the related actions report a status message.
/// </summary>
public WorkspaceViewModel(Action<Bar> apply,Action refresh,Action<string> export,Action<ScheduleIssue> locateIssue=null,Action<string> runCommand=null){this.locateIssue=locateIssue;
// Shared launcher for all host command buttons.
Action<string> launch=delegate(string command){if(runCommand!=null)runCommand(command);else Status="In AutoCAD, run "+command+".";};
ReinforcementCheckCommand=new RelayCommand(() => launch("SBARCHECK"));DrawingReviewCommand=new RelayCommand(() => launch("SBARREVIEW"));DetailingDefaultsCommand=new RelayCommand(() => launch("SBARDETAILINPUTS"));CodeSetupCommand=new RelayCommand(() => launch("SBARCODE"));ShapeCatalogueCommand=new RelayCommand(() => launch("SBARSHAPES"));SansShapesCommand=new RelayCommand(() => launch("SBARSANS"));BritishShapesCommand=new RelayCommand(() => launch("SBARBS"));
BarSetupCommand=new RelayCommand(() => launch("SBARSETUP"));
// apply receives a copy, so the callback cannot change the edited bar; any exception is shown in
// Status.
ApplyCommand=new RelayCommand(delegate{if(Selected==null){Status="Select a smart bar first.";return;}try{apply(Selected.Copy());}catch(Exception ex){Status=ex.Message;}});
RefreshCommand=new RelayCommand(refresh);ExportCsvCommand=new RelayCommand(() => export("csv"));ExportXlsxCommand=new RelayCommand(() => export("xlsx"));}
/// <summary>
/// The status line counts the rows, totals their mass to two decimals and counts rows with standard
/// rules applied.
/// </summary>
public void SetRows(IEnumerable<ScheduleRow> rows){Rows.Clear();foreach(var row in rows)Rows.Add(row);Status=Rows.Count+" schedule rows; "+Rows.Sum(r=>r.TotalMass).ToString("0.00")+" kg; "+Rows.Count(r=>r.StandardRulesApplied)+" standard rule rows. Review each row's basis/remarks.";}
/// <summary>
/// Appends to the current Status, so calling it after SetRows extends the row summary.
/// </summary>
public void SetIssues(IEnumerable<ScheduleIssue> issues){Issues.Clear();foreach(var issue in issues)Issues.Add(issue);Notify("IssueSummary");Status=Status+" "+IssueSummary;}
public string IssueSummary{get{return Issues.Count==0?"No mark conflicts or duplicate specifications found.":Issues.Count(i=>i.Severity=="Error")+" errors; "+Issues.Count(i=>i.Severity=="Warning")+" warnings; "+Issues.Count(i=>i.Severity=="Not checked")+" not checked. Click an issue to select and zoom to its reinforcement.";}}
public void LocateIssue(ScheduleIssue issue){if(issue==null)return;try{if(locateIssue==null)Status="Drawing navigation is available inside AutoCAD.";else locateIssue(issue);}catch(Exception ex){Status=ex.Message;}}
string filter="";
/// <summary>
/// The default view's predicate reads the field each time it runs, so Refresh re-evaluates it with
/// the new text. Blank text shows every row; otherwise it does a case-insensitive substring match
/// against member, mark and shape joined by spaces.
/// </summary>
public string Filter{get{return filter;}set{filter=value??"";var v=System.Windows.Data.CollectionViewSource.GetDefaultView(Rows);v.Filter=o=>{var r=(ScheduleRow)o;return string.IsNullOrWhiteSpace(filter)||((r.Member+" "+r.Mark+" "+r.Shape).IndexOf(filter,StringComparison.OrdinalIgnoreCase)>=0);};v.Refresh();Notify("Filter");}}
/// <summary>
/// Index of the selected workspace tab, kept in the view model so bindings can switch tabs.
/// </summary>
int workspaceTab; public int WorkspaceTab{get{return workspaceTab;}set{workspaceTab=value;Notify("WorkspaceTab");}}
}}
