/*
 * Maps BeamParameters to dialog fields and back by reflection over its public properties. Fields
 * picks text or number input by property type and sorts each field into Geometry, Links or
 * Reinforcement. Parse writes the values into a new instance, and Validate checks a parameter set
 * by running the beam detail build.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using ObtaVio.Core;
namespace ObtaVio.UI {
 public static class BeamInputs {
  /// <summary>
  /// Labels are looked up by property name, so a property with no entry here makes the indexer
  /// throw.
  /// </summary>
  public static List<ParameterField> Fields(BeamParameters p){var labels=new Dictionary<string,string>{{"MemberCount","Number of identical members"},{"LinkShapeCode","Link shape code (Automatic: SANS 60 / BS 51)"},{"BritishSteelNotation","British steel notation"},{"BritishSteelSpecification","Steel specification override (blank uses drawing setting)"},{"AggregateSize","Maximum aggregate size mm"},{"LinkSpacingLimit","Project maximum link spacing mm"},{"LinkExemptionReference","Designed shear-link exemption reference (optional)"},{"SchedulingStandard","Scheduling standard"},{"SideDiameter","Side-face bar diameter mm (depth > 750 mm)"},{"SideSpacing","Maximum side-face vertical spacing mm"},{"Member","Beam member name"},{"SectionGap","Clear gap between section details mm"},{"SectionsPerRow","Section details per row"},{"Arrangement","Beam arrangement"},{"Spans","Support centre spans mm (comma separated)"},{"GridLabels","Grid labels (comma separated; blank = A, B, ...)"},{"DrawingScale","Drawing scale denominator"},{"Width","Section width mm"},{"Depth","Section depth mm"},{"Cover","Nominal cover mm"},{"SupportWidth","Support width mm"},{"MainDiameter","Main bar diameter mm"},{"TopCount","Continuous top bar quantity"},{"BottomCount","Continuous bottom bar quantity"},{"ExtraCount","Additional support / span bar quantity"},{"Curtailment","Support extension / span end setback (fraction of span)"},{"LinkDiameter","Link diameter mm"},{"LinkSpacing","Link spacing mm"},{"LinkRadius","Geometry-only link centreline radius mm (coded links use standard radius)"}};
   // Int properties get the integer flag, and only Cover allows zero. Names starting with Link go
   // to Links. Key takes the display label. Four properties are overridden into choice lists or a
   // read-only display.
   return typeof(BeamParameters).GetProperties().Select(prop=>{var v=prop.GetValue(p);var f=prop.PropertyType==typeof(string)?WizardFields.Text(prop.Name,labels[prop.Name],(string)v):WizardFields.Number(prop.Name,labels[prop.Name],Convert.ToDouble(v),prop.PropertyType==typeof(int),prop.Name=="Cover");f.Key=f.Label;f.Section=new[]{"Member","MemberCount","Arrangement","Spans","GridLabels","DrawingScale","SectionGap","SectionsPerRow","Width","Depth","Cover","SupportWidth"}.Contains(prop.Name)?"Geometry":(prop.Name.StartsWith("Link")?"Links":"Reinforcement");if(prop.Name=="LinkShapeCode"){f.Kind="Choice";f.Choices=new[]{"Automatic","60","51","Geometry only"};}if(prop.Name=="BritishSteelNotation"){f.Kind="Choice";f.Choices=new[]{"H","A","B","C","D","S","X"};}if(prop.Name=="SchedulingStandard"){f.Kind="ReadOnly";f.Choices=new[]{"SANS 282:2011","BS 8666:2020"};}if(prop.Name=="Arrangement"){f.Kind="Choice";f.Choices=new[]{"SimplySupported","Continuous"};}return f;}).ToList(); }
  /// <summary>
  /// Each normalised value is converted to its property's type using the invariant culture.
  /// Properties with no matching field keep the defaults of a new BeamParameters.
  /// </summary>
  public static BeamParameters Parse(IEnumerable<ParameterField> fields){var p=new BeamParameters();foreach(var f in fields){var prop=typeof(BeamParameters).GetProperty(f.PropertyName);prop.SetValue(p,Convert.ChangeType(f.Normalize(),prop.PropertyType,System.Globalization.CultureInfo.InvariantCulture));}return p;}
  /// <summary>
  /// Runs the detail build with null as the second argument and discards the result, so only an
  /// exception from Build reaches the caller.
  /// </summary>
  public static void Validate(BeamParameters p){ObtaVio.Geometry.BeamDetail.Build(p,null);}
}
}
