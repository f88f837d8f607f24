/*
 * Converts one bar set to editable fields and back. Fields builds the inputs from a Bar and its
 * current BarSetEdit, and Parse turns those fields into a new BarSetEdit. Parse reads the same
 * keys that Fields creates, such as "Control", "Leg0" and "Leader.<view>", so it expects that list
 * for the same bar. Both methods dereference bar.Wizard, so it must be non-null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.Standards;
namespace ObtaVio.UI;
/// <summary>
/// Quantity control is preselected when the edit already fixes a quantity or the wizard opts out of
/// spacing. A wizard with DistributeBySpacing false offers only "Quantity". Spacing falls back to
/// the bar spacing, raised to at least 1.
/// </summary>
public static class WizardBarInputs{public static List<ParameterField> Fields(Bar bar,BarSetEdit edit){var f=new List<ParameterField>{WizardFields.Number("Diameter","Diameter mm",bar.Diameter),WizardFields.Choice("Grade","Steel type",bar.Grade,StandardService.IsBritish(bar)?new[]{"H","A","B","C","D","S","X"}:new[]{"Y","R"}),WizardFields.Choice("Control","Distribution control",edit.Quantity.HasValue||bar.Wizard?.DistributeBySpacing==false?"Quantity":"Spacing",bar.Wizard?.DistributeBySpacing==false?new[]{"Quantity"}:new[]{"Spacing","Quantity"}),WizardFields.Number("Spacing","Requested maximum spacing mm",bar.Wizard?.RequestedSpacing??Math.Max(1,bar.Spacing),false),WizardFields.Number("Quantity","Number of bars",bar.Quantity,true),WizardFields.Number("Cover","Nominal cover mm",bar.Cover,false,true)};
// One field per segment between consecutive control points: four points give Leg0 to Leg2,
// labelled "Leg 1" to "Leg 3", while two points give a single bar-length field.
for(int i=0;i<bar.Wizard.ControlPoints.Count-1;i++)f.Add(WizardFields.Number("Leg"+i,bar.Wizard.ControlPoints.Count==2?"Bar length mm (10 mm increments)":("Leg "+(i+1)+" centreline mm"),(bar.Wizard.ControlPoints[i+1]-bar.Wizard.ControlPoints[i]).Length));
if(bar.Shape=="Custom"||bar.Shape=="RectangularLink")f.Add(WizardFields.Number("Radius","Centreline bend radius mm",bar.BendRadius));
f.AddRange(new[]{WizardFields.Text("Member","Member name",bar.Member),WizardFields.Text("Mark","Bar mark",bar.Mark),WizardFields.Text("PositionCode","Position tag",bar.PositionCode),WizardFields.Choice("Included","Include in schedule",bar.IncludeInSchedule?"Yes":"No","Yes","No"),WizardFields.Text("Remarks","Remarks",edit.Remarks??bar.Remarks),WizardFields.Text("EndPreparation","Special end preparation",bar.SpecialEndPreparation),WizardFields.Choice("Omitted","Omit this bar set from the detail",edit.Suppressed?"Yes":"No","No","Yes")});
// One leader-text field per detail view, keyed "Leader." plus the view name and starting blank
// when no text is stored.
foreach(var view in bar.DetailViews){string text;(bar.LeaderTexts??new Dictionary<string,string>()).TryGetValue(view.Name,out text);f.Add(WizardFields.Text("Leader."+view.Name,"Leader text - "+(string.IsNullOrWhiteSpace(view.DisplayName)?view.Name:view.DisplayName)+" (blank = automatic)",text??""));}
return f;}
/// <summary>
/// Because &amp;&amp; binds before ||, the dictionary keeps every key except whichever of Quantity
/// or Spacing is not the chosen control. The JSON round trip gives a separate copy, so initial is
/// not modified. Leader keys drop the 7-character "Leader." prefix and keep the raw value, not the
/// normalized one.
/// </summary>
public static BarSetEdit Parse(Bar bar,BarSetEdit initial,IEnumerable<ParameterField> fields){var values=fields.Where(f=>f.Key!="Quantity"&&f.Key!="Spacing"||f.Key==(fields.First(v=>v.Key=="Control").Value=="Quantity"?"Quantity":"Spacing")).ToDictionary(f=>f.Key,f=>f.Normalize());var e=Json.Read<BarSetEdit>(Json.Write(initial));e.LeaderTexts=fields.Where(f=>f.Key.StartsWith("Leader.")).ToDictionary(f=>f.Key.Substring(7),f=>f.Value??"");
 double D(string k)=>double.Parse(values[k],CultureInfo.InvariantCulture);
 double d=D("Diameter");if(d!=bar.Diameter)e.Diameter=d;d=D("Cover");if(d!=bar.Cover)e.Cover=d;if(values["Grade"]!=bar.Grade)e.Grade=values["Grade"];
 // The quantity is truncated by the int cast, so 12.7 becomes 12. Spacing is stored when it
 // differs from the requested spacing, or when the previous edit fixed a quantity.
 if(values["Control"]=="Quantity")e.Quantity=(int)D("Quantity");else{e.Quantity=null;if(D("Spacing")!=(bar.Wizard?.RequestedSpacing??bar.Spacing)||initial.Quantity.HasValue)e.Spacing=D("Spacing");}
 // Changes beyond 1e-7 are recorded; LegLengths is created with one null per leg, and the stored
 // length is the entered one minus LegExtension for that leg, with Count-2 as the last leg index.
 for(int i=0;i<bar.Wizard.ControlPoints.Count-1;i++){double leg=D("Leg"+i),oldLeg=(bar.Wizard.ControlPoints[i+1]-bar.Wizard.ControlPoints[i]).Length;if(Math.Abs(leg-oldLeg)>1e-7){if(e.LegLengths==null)e.LegLengths=Enumerable.Repeat((double?)null,bar.Wizard.ControlPoints.Count-1).ToList();e.LegLengths[i]=leg-WizardBars.LegExtension(e,i,bar.Wizard.ControlPoints.Count-2);}}
 // Blank Member or Mark throws, discarding the partly filled edit. Suppressed and ReviewMemberFit
 // are set on every parse, while the other properties change only where the entry differs from the
 // bar.
 if(values.ContainsKey("Radius")&&D("Radius")!=bar.BendRadius)e.Radius=D("Radius");if(string.IsNullOrWhiteSpace(values["Member"]))throw new System.ArgumentException("Enter a member name.");if(values["Member"]!=bar.Member)e.Member=values["Member"];if(values["Mark"]!=bar.Mark)e.Mark=values["Mark"];if(string.IsNullOrWhiteSpace(values["Mark"]))throw new System.ArgumentException("Enter a bar mark.");if(values["PositionCode"]!=bar.PositionCode)e.PositionCode=values["PositionCode"];if(((values["Included"]=="Yes"))!=bar.IncludeInSchedule)e.IncludeInSchedule=values["Included"]=="Yes";if(values["Remarks"]!=bar.Remarks)e.Remarks=values["Remarks"];if(values["EndPreparation"]!=bar.SpecialEndPreparation)e.SpecialEndPreparation=values["EndPreparation"];e.Suppressed=values["Omitted"]=="Yes";e.ReviewMemberFit=true;
 return e;}
}
