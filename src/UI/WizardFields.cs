/*
 * Builds and checks the parameter forms used by the wizard windows. WizardFields creates
 * ParameterField descriptors and turns each one into a text box or combo box bound two-way to its
 * Value. It also checks every bar of a generated scene against bend-radius and length rules.
 * SlabInputs drives the slab form from one table: Fields builds descriptors by reflecting over
 * SlabParameters, Enabled decides which fields apply to the current choices, Parse writes enabled
 * values back by property name, and Validate builds the slab detail and checks it. The property
 * names in the table must match SlabParameters exactly, because reflection looks them up by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.Standards;

namespace ObtaVio.UI
{
    public static class WizardFields
    {
        /// <summary>
        /// Throws an ArgumentException at the first failing bar, so at most one problem is
        /// reported. Every bar gets the stock-length check before the shape checks.
        /// </summary>
        public static void ValidateScene(StairScene scene)
        {
            StandardService service = new StandardService();
            foreach (Bar bar in scene.Bars)
            {
                WizardBars.CheckStockLength(bar);
                if (!StandardService.IsBritish(bar))
                {
                    BendAllowances allowances = service.Allowances(
                        bar.Diameter, bar.Grade);
                    // For non-British Custom or CircularLink bars, the centreline radius must be
                    // at least the internal radius plus half the diameter; with d = 12 and an
                    // internal radius of 24 the minimum is 30. The 1e-8 tolerance lets an exact 30
                    // pass despite rounding.
                    if ((bar.Shape == "Custom" || bar.Shape == "CircularLink") &&
                        bar.BendRadius + 1e-8 < allowances.InternalRadius + bar.Diameter / 2)
                        throw new ArgumentException(bar.DetailRole +
                            ": increase the centreline radius for the selected diameter.");
                }
                // A full length evaluation runs only for SANS bars not coded 99 and British bars
                // coded 00, using default Settings; the evaluation's Review text becomes the error
                // message.
                if ((StandardService.IsSans(bar) && bar.ShapeCode != "99") ||
                    (StandardService.IsBritish(bar) && bar.ShapeCode == "00"))
                {
                    LengthEvaluation evaluation = service.Evaluate(bar, new Settings());
                    if (!evaluation.RulesApplied) throw new ArgumentException(evaluation.Review);
                }
            }
        }

        /// <summary>
        /// The "R" round-trip format with invariant culture means parsing the text back gives the
        /// same double, for example 0.1 gives "0.1". The integer flag changes only Kind, and
        /// Required is always true.
        /// </summary>
        public static ParameterField Number(string key, string label, double value,
            bool integer = false, bool zero = false)
        {
            return new ParameterField
            {
                Key = key,
                PropertyName = key,
                Label = label,
                Kind = integer ? "Integer" : "Number",
                Value = value.ToString("R", CultureInfo.InvariantCulture),
                AllowZero = zero,
                Required = true
            };
        }

        /// <summary>
        /// Null becomes an empty string; Kind is left at its default, so Editor gives a plain
        /// editable text box.
        /// </summary>
        public static ParameterField Text(string key, string label, string value)
        {
            return new ParameterField { Key = key, PropertyName = key, Label = label, Value = value ?? "" };
        }
        /// <summary>
        /// Choices are stored as given, and Value is not checked against them.
        /// </summary>
        public static ParameterField Choice(string key, string label, string value,
            params string[] choices)
        {
            return new ParameterField { Key = key, PropertyName = key, Label = label, Value = value, Kind = "Choice", Choices = choices };
        }
        /// <summary>
        /// Choice fields get a combo box bound to SelectedItem, and every other kind gets a text
        /// box, read-only when Kind is "ReadOnly". UpdateSourceTrigger.PropertyChanged writes Value
        /// on each keystroke or selection rather than when focus leaves.
        /// </summary>
        public static FrameworkElement Editor(ParameterField field, string prefix)
        {
            FrameworkElement element;
            if (field.Kind == "Choice")
            {
                ComboBox box = new ComboBox { ItemsSource = field.Choices, MinHeight = 29 };
                box.SetBinding(Selector.SelectedItemProperty,
                    new Binding("Value") { Source = field, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                element = box;
            }
            else
            {
                TextBox box = new TextBox { Padding = new Thickness(5), MinHeight = 29, IsReadOnly = field.Kind == "ReadOnly" };
                box.SetBinding(TextBox.TextProperty,
                    new Binding("Value") { Source = field, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                element = box;
            }
            // One-way, so the field's IsEnabled controls whether the editor can be used.
            element.SetBinding(UIElement.IsEnabledProperty,
                new Binding("IsEnabled") { Source = field });
            // The automation id is the prefix plus PropertyName, and the accessible name is the
            // label text.
            AutomationProperties.SetAutomationId(element, prefix + field.PropertyName);
            AutomationProperties.SetName(element, field.Label);
            return element;
        }
        public static void Add(Panel panel, ParameterField field, string prefix)
        {
            panel.Children.Add(new TextBlock { Text = field.Label, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 7, 0, 3) });
            panel.Children.Add(Editor(field, prefix));
        }
    }

    public static class SlabInputs
    {
        /// <summary>
        /// Each row holds the form section, the SlabParameters property name and the label, in
        /// display order.
        /// </summary>
        static readonly string[][] Map = new[]
        {
            new[] { "Geometry", "SchedulingStandard", "Drawing scheduling standard" },
            new[] { "Geometry", "Member", "Member name" },
            new[] { "Geometry", "PlanDisplay", "Reinforcement plan display" },
            new[] { "Geometry", "DrawingScale", "Drawing scale denominator (1 : n)" },
            new[] { "Geometry", "Boundary", "Boundary X,Y vertices (semicolon separated; blank = rectangle)" },
            new[] { "Geometry", "Width", "Slab X width mm" },
            new[] { "Geometry", "Length", "Slab Y length mm" },
            new[] { "Geometry", "Thickness", "Slab thickness mm" },
            new[] { "Geometry", "Cover", "Nominal cover mm" },
            new[] { "Geometry", "ViewGap", "Space between views mm" },
            new[] { "Bottom", "BottomArrangement", "Bottom arrangement" },
            new[] { "Bottom", "BottomXDiameter", "Bottom X diameter mm" },
            new[] { "Bottom", "BottomXSpacing", "Bottom X maximum spacing mm" },
            new[] { "Bottom", "BottomYDiameter", "Bottom Y diameter mm" },
            new[] { "Bottom", "BottomYSpacing", "Bottom Y maximum spacing mm" },
            new[] { "Top", "TopArrangement", "Top arrangement" },
            new[] { "Top", "TopXDiameter", "Top X diameter mm" },
            new[] { "Top", "TopXSpacing", "Top X maximum spacing mm" },
            new[] { "Top", "TopYDiameter", "Top Y diameter mm" },
            new[] { "Top", "TopYSpacing", "Top Y maximum spacing mm" },
            new[] { "Top", "SupportWidth", "Top support strip width mm" },
            new[] { "Edges", "EdgeBars", "Include perimeter U-bars" },
            new[] { "Edges", "EdgeDiameter", "Edge U-bar diameter mm" },
            new[] { "Edges", "EdgeSpacing", "Edge U-bar maximum spacing mm" },
            new[] { "Edges", "EdgeLeg", "Edge U-bar leg mm" },
            new[] { "Edges", "EdgeRadius", "Edge centreline bend radius mm" }
        };

        /// <summary>
        /// A double property becomes a Number field and any other property is read as a string, so
        /// every property named in Map must be a double or a string. Cover is the only number that
        /// allows zero. Key is then replaced by the label, and Boundary is the only optional field.
        /// The checks that follow change some fields to a read-only or choice kind.
        /// </summary>
        public static List<ParameterField> Fields(SlabParameters p)
        {
            return Map.Select(item =>
            {
                PropertyInfo property = typeof(SlabParameters).GetProperty(item[1]);
                ParameterField field = property.PropertyType == typeof(double)
                    ? WizardFields.Number(item[1], item[2],
                        (double)property.GetValue(p),
                        false, item[1] == "Cover")
                    : WizardFields.Text(item[1], item[2],
                        (string)property.GetValue(p));
                field.Key = item[2]; field.Section = item[0];
                field.Required = item[1] != "Boundary";
                if (item[1] == "SchedulingStandard")
                    field.Kind = "ReadOnly";
                if (item[1] == "PlanDisplay")
                {
                    field.Kind = "Choice"; field.Choices = new[] { "Schematic", "FullMesh" };
                }
                if (item[1] == "BottomArrangement")
                {
                    field.Kind = "Choice";
                    field.Choices = new[] { "OneWay", "TwoWay" };
                }
                if (item[1] == "TopArrangement")
                {
                    field.Kind = "Choice";
                    field.Choices = new[] { "None", "SupportStrips", "FullMat" };
                }
                if (item[1] == "EdgeBars") { field.Kind = "Choice"; field.Choices = new[] { "No", "Yes" }; }
                return field;
            }).ToList();
        }

        /// <summary>
        /// Looks up controlling values with First, which throws if the controlling field is missing
        /// from fields. SupportWidth is tested before the general Top rule, so with TopArrangement
        /// set to FullMat the top bar fields stay enabled but SupportWidth does not; with None, all
        /// top fields except TopArrangement are disabled. Width and Length apply only while
        /// Boundary is blank.
        /// </summary>
        public static bool Enabled(ParameterField field,
            IEnumerable<ParameterField> fields)
        {
            string name = field.PropertyName;
            Func<string, string> value = key => fields.First(
                f => f.PropertyName == key).Value;
            if (name == "Width" || name == "Length")
                return string.IsNullOrWhiteSpace(value("Boundary"));
            if (name.StartsWith("BottomY"))
                return value("BottomArrangement") == "TwoWay";
            if (name == "SupportWidth")
                return value("TopArrangement") == "SupportStrips";
            if (name.StartsWith("Top") && name != "TopArrangement")
                return value("TopArrangement") != "None";
            if (name.StartsWith("Edge") && name != "EdgeBars")
                return value("EdgeBars") == "Yes";
            return true;
        }

        /// <summary>
        /// Starts from a new SlabParameters, so disabled fields keep its defaults. Each enabled
        /// value is converted to the property's type with invariant culture. With includeBoundary
        /// false, Boundary is skipped and no polygon is parsed.
        /// </summary>
        public static SlabParameters Parse(IEnumerable<ParameterField> fields,
            bool includeBoundary = true)
        {
            SlabParameters p = new SlabParameters();
            foreach (ParameterField field in fields.Where(field =>
                Enabled(field, fields) &&
                (includeBoundary || field.PropertyName != "Boundary")))
            {
                PropertyInfo property = typeof(SlabParameters)
                    .GetProperty(field.PropertyName);
                property.SetValue(p, Convert.ChangeType(field.Normalize(),
                    property.PropertyType, CultureInfo.InvariantCulture));
            }
            // A non-blank boundary overrides Width and Length with the polygon's width and height.
            if (includeBoundary && !string.IsNullOrWhiteSpace(p.Boundary))
            {
                SlabPolygon shape = SlabPolygon.Parse(p.Boundary);
                p.Width = shape.Width; p.Length = shape.Height;
            }
            return p;
        }

        /// <summary>
        /// Runs the general scene checks first, then requires British Custom bars to have a
        /// centreline radius of at least the minimum British radius plus half the diameter, using
        /// the same 1e-8 tolerance.
        /// </summary>
        public static void Validate(SlabParameters p)
        {
            StairScene scene = SlabDetail.Build(p); WizardFields.ValidateScene(scene);
            foreach (Bar bar in scene.Bars.Where(b =>
                StandardService.IsBritish(b) && b.Shape == "Custom"))
            {
                double required = BritishShapes.MinimumRadius(bar.Diameter) + bar.Diameter / 2;
                if (bar.BendRadius + 1e-8 < required)
                    throw new ArgumentException("Edge U-bar centreline radius must be at least " +
                        required.ToString("0.###", CultureInfo.InvariantCulture) + " mm for BS 8666:2020.");
            }
        }
    }
}
