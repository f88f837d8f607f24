/*
 * Turns the public properties of a parameter type into ParameterField entries for a form, and
 * reads those fields back into a new parameter object. Fields labels each property, and gives it a
 * kind, its choices and a section from its name and the type being edited. Enabled decides from
 * the current values of other fields whether a field applies, for example shape or yes/no
 * switches. Parse uses Enabled, so fields that are switched off leave the defaults of a new T in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ObtaVio.Core;

namespace ObtaVio.UI
{
    public static class MemberInputs
    {
        public static List<ParameterField> Fields<T>(T p)=>typeof(T).GetProperties().Select(pi=>{
            string n = pi.Name;
            // Splits camel case at each lower-to-upper boundary, so "LapBelow" becomes "Lap
            // Below"; a double then becomes "Lap Below mm".
            string label = Regex.Replace(n, "([a-z])([A-Z])", "$1 $2");
            bool whole = pi.PropertyType == typeof(int);
            if (pi.PropertyType == typeof(double) && n != "DrawingScale") label += " mm";
            if (n == "DrawingScale") label = "Drawing scale denominator";
            if (n == "CircularLinkLap") label = "Circular link lap mm (project requirement)";
            ParameterField f = pi.PropertyType == typeof(string) ? WizardFields.Text(n, label, (string?)pi.GetValue(p)) : WizardFields.Number(n, label, Convert.ToDouble(pi.GetValue(p)), whole, new[] { "Cover", "LapBelow", "LapAbove" }.Contains(n));
            if (typeof(T) == typeof(RetainingWallParameters))
            {
                // Renaming works on the spaced label, so "RearVerticalDiameter" becomes "Retained
                // face vertical Diameter mm". Only this branch writes the rebuilt label back to
                // the field.
                label = label.Replace("Rear Vertical", "Retained face vertical").Replace("Front Vertical", "Exposed face vertical");
                if (n == "RearAnchorage") label = "Rear anchorage toe mm (project requirement)";
                if (n == "FrontEmbedment") label = "Front vertical embedment mm (project requirement)";
                f.Label = label;
            }
            // Key is copied from the label here. Any later label override must set Key again, as
            // the lines below do. Enabled and Parse find fields by PropertyName instead.
            f.Key = f.Label; f.Required = n != "BritishSteelSpecification";
            // Offset properties are the ones that may be zero or negative.
            if (n.Contains("Offset")) { f.AllowNegative = true; f.AllowZero = true; }
            if (n=="BritishSteelSpecification") f.Label=f.Key="Steel specification override (blank uses drawing setting)";
            if (typeof(T)==typeof(FootingParameters) && n=="Width") f.Label=f.Key="Footing width / circular diameter mm";
            if (n=="BritishSteelNotation") { f.Kind="Choice"; f.Choices = new[]{"H","A","B","C","D","S","X"}; }
            if (n=="SchedulingStandard") { f.Kind="ReadOnly"; f.Choices = new[]{"SANS 282:2011", "BS 8666:2020"}; }
            if (new[]{"TopMat","Pedestal","StarterLinks"}.Contains(n)) { f.Kind="Choice"; f.Choices=new[]{"No","Yes"}; }
            if (n=="Shape") { f.Kind="Choice"; f.Choices=new[]{"Rectangular","Circular"}; }
            if (n=="Confinement") { f.Kind="Choice"; f.Choices=new[]{"DenseEnds","Uniform"}; }
            if (n == "PlanDisplay") { f.Kind = "Choice"; f.Label = f.Key = "Reinforcement display"; f.Choices = new[] { "Representative", "All" }; }
            if (n == "ShearKey") { f.Kind = "Choice"; f.Choices = new[] { "No", "Yes" }; }
            if (n=="InnerLinks") { f.Kind="Choice"; f.Choices=new[]{"None","Width","Depth","Both"}; }
            // The checks run in order, and the first match wins. For a column, "LinkDiameter"
            // lands in Links before the Diameter test, and "StarterDiameter" lands in Starters.
            // For a wall, "KeyDepth" goes to Shear key, and an unmatched name falls back to
            // Geometry.
            f.Section = typeof(T) == typeof(RetainingWallParameters)
                ? n.StartsWith("Rear") || n.StartsWith("Front") || n.StartsWith("Horizontal") ? "Stem reinforcement"
                : n.StartsWith("TopBase") || n.StartsWith("BottomBase") || n.StartsWith("BaseLongitudinal") ? "Base reinforcement"
                : n.StartsWith("Key") || n == "ShearKey" ? "Shear key" : "Geometry"
                : n == "CircularLinkLap" || n.StartsWith("Link") || n == "DenseSpacing" || n == "EndZoneLength" || n == "Confinement" || n.StartsWith("InnerLink") ? "Links"
                : n.StartsWith("Starter") ? "Starters" : n.StartsWith("Pedestal") ? "Pedestal"
                : n.Contains("Diameter") || n.Contains("Spacing") || n.StartsWith("Bars") || n.StartsWith("Lap") || n == "TopMat" ? "Reinforcement" : "Geometry";
            return f;
        }).ToList();
        public static bool Enabled<T>(ParameterField field, IEnumerable<ParameterField> fields)
        {
            string key = field.PropertyName;
            // A missing field yields null. All comparisons with null are then false, so a type
            // with no Shape field is treated as not circular.
            Func<string,string?> Value=name=>fields.FirstOrDefault(f=>f.PropertyName==name)?.Value;
            bool circular = Value("Shape")=="Circular";
            if (typeof(T) == typeof(RetainingWallParameters))
            {
                // For walls, "ShearKey" itself does not start with "Key", so the switch always
                // stays enabled.
                return !key.StartsWith("Key") || Value("ShearKey") == "Yes";
            }
            if (typeof(T) == typeof(ColumnParameters)) { if (key=="Diameter"||key=="CircularBarCount"||key=="CircularLinkLap") return circular; if (new[]{"Width","Depth","BarsAcrossWidth","BarsAcrossDepth","InnerLinks"}.Contains(key)) return !circular; if (key == "InnerLinkWidth") return !circular && Value("InnerLinks") != "None"; if (new[]{"DenseSpacing","EndZoneLength"}.Contains(key)) return Value("Confinement")=="DenseEnds"; }
            else { if (key=="Length") return !circular; if (key.StartsWith("Pedestal") && key!="Pedestal" || key.StartsWith("Starter")) { if (Value("Pedestal")=="No") return false; } if (key.StartsWith("StarterLink") && key != "StarterLinks") return Value("StarterLinks") == "Yes"; if (key=="TopDiameter"||key=="TopSpacing") return Value("TopMat")=="Yes"; }
            return true;
        }
        public static T Parse<T>(IEnumerable<ParameterField> fields) where T:new()
        {
            T p=new();
            // Each enabled field's normalized value is converted to the property's type with
            // invariant culture. Every field's PropertyName must exist on T, or GetProperty
            // returns null and SetValue fails.
            foreach(ParameterField f in fields.Where(f=>Enabled<T>(f,fields))) { var pi=typeof(T).GetProperty(f.PropertyName)!; pi.SetValue(p, Convert.ChangeType(f.Normalize(), pi.PropertyType, CultureInfo.InvariantCulture)); }
            // Length is disabled for circular footings and so keeps its default. It is set from
            // Width, the diameter, so both plan dimensions match.
            if (p is FootingParameters footing && footing.Shape=="Circular") footing.Length = footing.Width;
            return p;
        }
    }
}
