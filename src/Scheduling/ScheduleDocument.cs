/*
 * Builds a schedule document from the bars marked for inclusion. It copies the title and design
 * settings, starts with the ScheduleDiagnostics findings, and then adds "Not checked" findings for
 * blank title fields, a badly formed prepared date and per-bar fabrication gaps. In issue mode it
 * throws unless every finding is a warning. Metadata flattens the document into label/value pairs.
 * ScheduleGrid lays schedule rows into a fixed-width cell grid: a heading, one row per bar, status
 * and spacer rows, a per-grade mass summary by diameter, a totals row and four footer lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using ObtaVio.Core;
using ObtaVio.Standards;

namespace ObtaVio.Scheduling{public sealed class ScheduleDocument{public string Status{get;set;}="DRAFT - NOT FOR FABRICATION";public string SteelSpecification{get;set;}="";public string Standard{get;set;}="Unspecified";public string DesignCode{get;set;}="Unspecified";public string NationalAnnex{get;set;}="";public string MarkScope{get;set;}="Member";public DetailingDefaults DetailingInputs{get;set;}=new DetailingDefaults();
public ScheduleTitle Title{get;set;}=new ScheduleTitle();
public List<ScheduleIssue> Findings{get;set;}=new List<ScheduleIssue>();
/// <summary>
/// True only when every finding is a warning, and also true for an empty list. Every finding added
/// by Build uses "Not checked", so any one of them blocks issue.
/// </summary>
public bool CanIssue=>Findings.All(f=>f.Severity=="Warning");
public static ScheduleDocument Build(IEnumerable<Bar> source,Settings settings,bool issue=false){var bars=source.Where(b=>b.IncludeInSchedule).ToList();
// Standard joins the distinct bar standards with "; ". Bars using two different standards give "A;
// B", and no bars give an empty string.
var doc=new ScheduleDocument{SteelSpecification=settings.DefaultSteelSpecification??"",DetailingInputs=Json.Read<DetailingDefaults>(Json.Write(settings.DetailingDefaults??new DetailingDefaults())),Title=settings.Title??new ScheduleTitle(),DesignCode=settings.DesignCode,NationalAnnex=settings.NationalAnnex,MarkScope=settings.MarkScope,Standard=string.Join("; ",bars.Select(b=>b.Standard).Distinct()),Findings=ScheduleDiagnostics.Analyze(bars,settings)};
// Severity is always "Not checked" and Key equals Code. Per-bar codes append bar.Id so that
// findings for different bars stay distinct.
Action<string,string> add=(code,message)=>doc.Findings.Add(new ScheduleIssue{Code=code,Severity="Not checked",Member="Schedule",Marks="",Message=message,Key=code});
if(bars.Count==0)add("SCHEDULE_EMPTY","No included reinforcement.");
var required=doc.Title;
// Whitespace-only values count as missing. The code is built from the label with spaces turned
// into underscores, so "Drawing reference" becomes "TITLE_Drawing_reference".
foreach(var item in new[]{new[]{"Project",required.ProjectName},new[]{"Project number",required.ProjectNumber},new[]{"Component",required.Component},new[]{"Location",required.Location},new[]{"Drawing reference",required.DrawingReference},new[]{"Schedule number",required.ScheduleNumber},new[]{"Revision",required.Revision},new[]{"Design organization",required.DesignOrganization},new[]{"Prepared date",required.PreparedDate},new[]{"Engineer",required.EngineerInitials},new[]{"Checker",required.CheckerInitials}})if(string.IsNullOrWhiteSpace(item[1]))add("TITLE_"+item[0].Replace(' ','_'),item[0]+" is required for issue.");
// The format is exact, so a single-digit month or day fails. A blank date produces both this
// finding and TITLE_Prepared_date.
DateTime preparedDate;if(!DateTime.TryParseExact(required.PreparedDate,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out preparedDate))add("TITLE_DATE_INVALID","Prepared date must use yyyy-MM-dd.");
// The evaluation result is used only for its RulesApplied and MaterialValid flags.
foreach(var bar in bars){var length=new StandardService().Evaluate(bar,settings);
if(!length.RulesApplied||!length.MaterialValid)add("FABRICATION_BASIS_"+bar.Id,bar.Member+" / "+bar.Mark+": length/material rules are incomplete.");
// A null Detailing is treated like a blank reference.
if(string.IsNullOrWhiteSpace(bar.Detailing?.FabricationReference))add("FABRICATION_REFERENCE_"+bar.Id,bar.Member+" / "+bar.Mark+": fabrication review/reference is required.");
// A shape 99 bar without a fabrication reference is reported twice: once in the check above and
// once here.
if(bar.ShapeCode=="99"){if(string.IsNullOrWhiteSpace(bar.Detailing?.FreeDimension)||string.IsNullOrWhiteSpace(bar.Detailing?.FabricationReference))add("SHAPE99_"+bar.Id,bar.Member+" / "+bar.Mark+": dimensioned project sketch, fabrication reference and designated tolerance dimension are required.");}
if(!string.IsNullOrWhiteSpace(bar.SpecialEndPreparation))add("SPECIAL_END_"+bar.Id,bar.Member+" / "+bar.Mark+": special end preparation needs a verified fabrication definition.");
}
// The count includes diagnostic errors as well as the findings added above. With issue false, the
// document keeps its draft status whatever the findings are.
if(issue){if(!doc.CanIssue)throw new InvalidOperationException("Cannot issue schedule: "+doc.Findings.Count(f=>f.Severity!="Warning")+" errors or unchecked requirements. Export a draft and resolve its findings.");doc.Status="ISSUED - FABRICATION CHECKS ONLY";}
return doc;}
/// <summary>
/// Pairs are yielded lazily. The steel specification is skipped when blank, and cover and aggregate
/// size are skipped when unset. Numbers use round-trip "R" formatting with the invariant culture.
/// </summary>
public IEnumerable<string[]> Metadata(){yield return new[]{"STATUS",Status};yield return new[]{"Scheduling standard",Standard};if(!string.IsNullOrWhiteSpace(SteelSpecification))yield return new[]{"Drawing steel specification",SteelSpecification};yield return new[]{"Structural design code",DesignCode};yield return new[]{"National Annex",NationalAnnex};yield return new[]{"Mark scope",MarkScope};var t=Title;yield return new[]{"Project",t.ProjectName};yield return new[]{"Project number",t.ProjectNumber};yield return new[]{"Component",t.Component};yield return new[]{"Location",t.Location};yield return new[]{"Drawing reference",t.DrawingReference};yield return new[]{"Schedule number",t.ScheduleNumber};yield return new[]{"Revision",t.Revision};yield return new[]{"Prepared date",t.PreparedDate};yield return new[]{"Design organization",t.DesignOrganization};yield return new[]{"Engineer",t.EngineerInitials};yield return new[]{"Checker",t.CheckerInitials};if(DetailingInputs.RequiredCover.HasValue)yield return new[]{"Drawing minimum cover mm",DetailingInputs.RequiredCover.Value.ToString("R",CultureInfo.InvariantCulture)};if(DetailingInputs.AggregateSize.HasValue)yield return new[]{"Default aggregate size mm",DetailingInputs.AggregateSize.Value.ToString("R",CultureInfo.InvariantCulture)};
// Reflects over every public property of ConcreteDesignInputs except DesignReference, reading a
// new default instance when Concrete is null. Values that are null or read "Unspecified" are left
// out.
foreach(var fact in typeof(ConcreteDesignInputs).GetProperties().Where(p=>p.Name!="DesignReference")){var value=fact.GetValue(DetailingInputs.Concrete??new ConcreteDesignInputs());if(value!=null&&Convert.ToString(value)!="Unspecified")yield return new[]{"Default "+fact.Name,Convert.ToString(value,CultureInfo.InvariantCulture)};}
// Each finding becomes a label "Severity Code" with the text "Member / Marks: Message".
foreach(var issue in Findings)yield return new[]{issue.Severity+" "+issue.Code,issue.Member+" / "+issue.Marks+": "+issue.Message};}}
public enum ScheduleInk{Data,Heading,Footer}
public sealed class ScheduleGridCell{public object Value{get;set;}="";public ScheduleInk Ink{get;set;}public bool Mass{get;set;}}
public sealed class ScheduleGridRow{public List<ScheduleGridCell>Cells{get;set;}=new List<ScheduleGridCell>();public bool Merge{get;set;}public bool Left{get;set;}public bool Review{get;set;}public bool Small{get;set;}}
/// <summary>
/// The mass column is always the last one, so its index follows the column count.
/// </summary>
public sealed class ScheduleGrid{public List<ScheduleGridRow>Rows{get;private set;}=new List<ScheduleGridRow>();public int Columns{get;private set;}public int MassColumn=>Columns-1;public int SummaryRow{get;private set;}public int TotalRow{get;private set;}
/// <summary>
/// A single BS 8666:2020 row widens the whole grid to 16 columns, adding separate E, F and R
/// columns. Otherwise the grid has 14 columns with a shared E/R column.
/// </summary>
public static ScheduleGrid Build(IList<ScheduleRow>source,ScheduleTitle title=null){title=title??new ScheduleTitle();bool hasEr=source.Any(r=>r.Standard=="BS 8666:2020");var grid=new ScheduleGrid{Columns=hasEr?16:14};
// row appends a row of blank cells sized to the current column count; put replaces one cell.
Func<ScheduleGridRow>row=()=>{var r=new ScheduleGridRow{Cells=Enumerable.Range(0,grid.Columns).Select(_=>new ScheduleGridCell()).ToList()};grid.Rows.Add(r);return r;};Action<ScheduleGridRow,int,object,ScheduleInk,bool>put=(r,c,v,k,m)=>r.Cells[c]=new ScheduleGridCell{Value=v,Ink=k,Mass=m};
string[]heads=hasEr?new[]{"MEMBER","NO\nOF","NO\nBARS","DIA","CUT\nLENGTH","TOTAL","BAR\nMARK","SC","A","B","C","D","E","F","R","kg"}:new[]{"MEMBER","NO\nOF","NO\nBARS","DIA","CUT\nLENGTH","TOTAL","BAR\nMARK","SC","A","B","C","D","E/R","kg"};
// Each heading label in the array lines up with the column of the same index.
var head=row();for(int i=0;i<grid.Columns;i++)put(head,i,heads[i],ScheduleInk.Heading,false);string previous=null;
// The member name is blanked when it repeats the previous row, so grouping depends on the source
// order. " !" for errors takes precedence over " ?" for review.
foreach(var r in source){var gr=row();bool review=r.HasErrors||r.NeedsReview||r.Conflict||!r.StandardRulesApplied;gr.Review=review;object[]data={r.Member==previous?"":r.Member,r.MemberMultiplier,r.Quantity/r.MemberMultiplier,r.Grade+ScheduleRow.Number(r.Diameter),r.CuttingLength,r.Quantity,r.Mark,r.ShapeCodeDisplay+(r.HasErrors?" !":review?" ?":"")};previous=r.Member;
// Bending dimensions start at column 8 (A). Numeric text becomes a double and other text stays a
// string. In the narrow layout the radius goes into E/R only when fewer than five dimensions
// exist, so a bar with five dimensions keeps E there and its radius is not shown.
for(int i=0;i<data.Length;i++)put(gr,i,data[i],ScheduleInk.Data,false);for(int i=0;i<Math.Min(hasEr?6:5,r.BendingDimensions.Count);i++){var text=r.DimensionCell(i);put(gr,8+i,double.TryParse(text,NumberStyles.Float,CultureInfo.InvariantCulture,out var value)?value:(object)text,ScheduleInk.Data,false);}if(r.SpecifiedInternalRadius.HasValue&&(hasEr||r.BendingDimensions.Count<5))put(gr,hasEr?14:12,r.SpecifiedInternalRadius.Value,ScheduleInk.Data,false);put(gr,grid.MassColumn,r.TotalMass,ScheduleInk.Data,true);}
// The status row spans the grid, and the extra row() call adds a blank spacer row.
var status=row();status.Merge=true;status.Small=true;status.Cells[0].Value=source.Any(r=>r.HasErrors||r.NeedsReview||r.Conflict||!r.StandardRulesApplied)?"! Error   ? Review needed. Open OBTAVIO > Schedule for details.":"BENDING DIMENSIONS mm  |  MASS kg";row();
// SummaryRow is the index of the diameter title row. The nine standard sizes are always listed,
// plus any other diameters used. Column 0 and the mass column are reserved, so 14 columns allow 12
// diameters: three non-standard sizes at most.
grid.SummaryRow=grid.Rows.Count;var sizes=new double[]{6,8,10,12,16,20,25,32,40}.Concat(source.Select(r=>r.Diameter)).Distinct().OrderBy(d=>d).ToArray();if(sizes.Length>grid.Columns-2)throw new InvalidOperationException("The reference schedule supports up to "+(grid.Columns-2)+" distinct diameters.");
var titles=row();put(titles,0,"DIA / kg",ScheduleInk.Heading,false);for(int i=0;i<sizes.Length;i++)put(titles,i+1,sizes[i],ScheduleInk.Heading,false);put(titles,grid.MassColumn,"TOTAL",ScheduleInk.Heading,false);
// One row per grade in ordinal order. Diameters with no mass stay blank, and the last column holds
// the grade total.
foreach(var grade in source.Select(r=>r.Grade).Distinct().OrderBy(g=>g,StringComparer.Ordinal)){var r=row();put(r,0,grade,ScheduleInk.Heading,false);for(int i=0;i<sizes.Length;i++){var sum=source.Where(x=>x.Grade==grade&&x.Diameter==sizes[i]).Sum(x=>x.TotalMass);if(sum>0)put(r,i+1,sum,ScheduleInk.Data,true);}put(r,grid.MassColumn,source.Where(x=>x.Grade==grade).Sum(x=>x.TotalMass),ScheduleInk.Data,true);}
// Unlike the grade rows, the totals row writes every diameter, zeros included.
grid.TotalRow=grid.Rows.Count;var total=row();put(total,0,"TOTAL",ScheduleInk.Heading,false);for(int i=0;i<sizes.Length;i++)put(total,i+1,source.Where(x=>x.Diameter==sizes[i]).Sum(x=>x.TotalMass),ScheduleInk.Data,true);put(total,grid.MassColumn,source.Sum(x=>x.TotalMass),ScheduleInk.Data,true);
// Four merged, left-aligned footer lines. Null title fields simply concatenate as empty text.
foreach(var line in new[]{title.ProjectName+"  "+title.Component,"Date  "+title.PreparedDate+"     Ref Dwg  "+title.DrawingReference+"     Revision  "+title.Revision,"Det. by  "+title.EngineerInitials+"     Job No  "+title.ProjectNumber+"     Schedule No  "+title.ScheduleNumber,"Checked  "+title.CheckerInitials+"     "+title.DesignOrganization}){var r=row();r.Merge=true;r.Left=true;put(r,0,line,ScheduleInk.Footer,false);}
return grid;}}}
