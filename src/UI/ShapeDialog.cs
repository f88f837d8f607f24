/*
 * Two WPF elements for a reinforcing bar: a modal dialog that rebuilds a bar from a shape name,
 * diameter, three dimensions and a bend radius, and a preview that draws the selected bar. The
 * dialog fills its fields from the bar it is given. On acceptance it sets the new values on
 * bar.Copy(), regenerates the vertices through Shapes.Create and calls Validate. Only when none of
 * that throws ArgumentException does it set Result and close; otherwise the message appears under
 * the button and the window stays open. The preview redraws from model.Selected on every
 * PropertyChanged, projecting vertices into the bar's plane and turning each bulge into a line or
 * an arc.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObtaVio.Core;
using ObtaVio.Geometry;

namespace ObtaVio.UI
{
    /// <summary>A generic shape (L, U, straight or link) from its dimensions; Result holds local vertices.</summary>
    public sealed class ShapeDialog : Window
    {
        /// <summary>
        /// The form's state lives in these fields; the accept handler reads them back through
        /// Normalize.
        /// </summary>
        readonly List<ParameterField> fields;
        readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick, Margin = new Thickness(0, 8, 0, 0) };
        public Bar Result { get; private set; }

        public ShapeDialog(Bar bar)
        {
            Title = "OBTAVIO — Generic shape"; Width = 420; Height = 560; WindowStartupLocation = WindowStartupLocation.CenterOwner; Icon = Branding.Logo;
            // Missing dimensions show as 0, so a bar with one stored dimension shows B and C as 0.
            Func<int, double> at = i => bar.Dimensions.Count > i ? bar.Dimensions[i] : 0;
            fields = new List<ParameterField>
            {
                WizardFields.Choice("Shape", "Shape", bar.Shape, "L", "U", "Straight", "RectangularLink", "CircularLink"),
                WizardFields.Number("Diameter", "Bar diameter mm", bar.Diameter), WizardFields.Number("A", "Dimension A mm", at(0)),
                WizardFields.Number("B", "Dimension B mm", at(1)), WizardFields.Number("C", "Dimension C mm", at(2)), WizardFields.Number("Radius", "Centreline bend radius mm", bar.BendRadius)
            };
            var panel = new StackPanel { Margin = new Thickness(14) };
            foreach (var f in fields) WizardFields.Add(panel, f, "ObtaVio.Shape.");
            var accept = new Button { Content = "Place shape", IsDefault = true, Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 12, 0, 0) };
            accept.Click += delegate
            {
                try
                {
                    // v maps each field key to the text Normalize returns, and n parses one of
                    // those texts as an invariant-culture double.
                    var v = fields.ToDictionary(f => f.Key, f => f.Normalize()); Func<string, double> n = k => double.Parse(v[k], CultureInfo.InvariantCulture);
                    // The new values are set on the object Copy returns, not on bar. Closed is
                    // derived from the name: RectangularLink and CircularLink end in "Link" and
                    // are closed, while L, U and Straight are open.
                    var built = bar.Copy(); built.Shape = v["Shape"]; built.Diameter = n("Diameter"); built.BendRadius = n("Radius"); built.Closed = built.Shape.EndsWith("Link");
                    // All three dimensions are stored in the order A, B, C whatever the shape.
                    built.Dimensions = new List<double> { n("A"), n("B"), n("C") };
                    // Vertices are regenerated from the new values before Validate, so Validate
                    // sees the complete bar.
                    built.Vertices = Shapes.Create(built.Shape, n("A"), n("B"), n("C"), n("Radius")); built.Validate();
                    // Setting DialogResult closes the window and makes ShowDialog return true.
                    Result = built; DialogResult = true;
                }
                catch (ArgumentException ex) { status.Text = ex.Message; }
            };
            panel.Children.Add(accept); panel.Children.Add(status);
            // The ScrollViewer keeps the accept button reachable when the 560-pixel height is too
            // small for the panel.
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }
    }

    /// <summary>Draws the selected bar's centreline, fitted to the control, and redraws when the selection changes.</summary>
    public sealed class ShapePreview : FrameworkElement
    {
        readonly WorkspaceViewModel model;
        /// <summary>
        /// large only raises MinHeight from 140 to 220. Any PropertyChanged on the model, whatever
        /// the property, invalidates the render.
        /// </summary>
        public ShapePreview(WorkspaceViewModel model, bool large = false)
        {
            this.model = model; MinHeight = large ? 220 : 140;
            ((INotifyPropertyChanged)model).PropertyChanged += delegate { InvalidateVisual(); };
        }
        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.White, new Pen(Brushes.LightGray, 1), new Rect(0, 0, ActualWidth, ActualHeight));
            // With no selection, or fewer than two vertices, only the frame is drawn.
            var bar = model.Selected; if (bar == null || bar.Vertices.Count < 2) return;
            // The bar is drawn in its own plane: X along AxisX, Y along AxisY, Y up on screen.
            var local = bar.Vertices.Select(v => new Point(V3.Dot(v.Point - bar.Origin, bar.AxisX), -V3.Dot(v.Point - bar.Origin, bar.AxisY))).ToList();
            double minX = local.Min(p => p.X), maxX = local.Max(p => p.X), minY = local.Min(p => p.Y), maxY = local.Max(p => p.Y);
            // A 12-pixel margin on each side leaves ActualWidth-24 by ActualHeight-24, and taking
            // the smaller ratio keeps the aspect. Math.Max(1, …) stops a division by zero for a
            // flat extent. Example: a straight 1000 mm bar in a 300×164 control gives
            // min(276/1000, 140/1) = 0.276.
            double scale = Math.Min((ActualWidth - 24) / Math.Max(1, maxX - minX), (ActualHeight - 24) / Math.Max(1, maxY - minY));
            // Leftover space in each direction is split evenly to centre the drawing. In the
            // example above, the straight bar spans X from 12 to 288 and sits at Y = 12 + 140/2 =
            // 82.
            Func<Point, Point> screen = p => new Point(12 + (p.X - minX) * scale + (ActualWidth - 24 - (maxX - minX) * scale) / 2, 12 + (p.Y - minY) * scale + (ActualHeight - 24 - (maxY - minY) * scale) / 2);
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                // The figure is unfilled, and it is closed only for closed bars.
                g.BeginFigure(screen(local[0]), false, bar.Closed);
                // A closed bar has one segment more, running from the last vertex back to the
                // first through the modulo below.
                int count = bar.Closed ? local.Count : local.Count - 1;
                for (int i = 0; i < count; i++)
                {
                    // The bulge stored on vertex i shapes the segment that leaves it.
                    var a = screen(local[i]); var b = screen(local[(i + 1) % local.Count]); double bulge = bar.Vertices[i].Bulge;
                    if (Math.Abs(bulge) < 1e-9) { g.LineTo(b, true, false); continue; }
                    // Bulge is the tangent of a quarter of the included angle, so radius =
                    // chord·(1+b²)/(4|b|). For b = 1 (a half circle) and a 100-pixel chord, the
                    // radius is 100·2/4 = 50. |b| > 1 means more than a half circle, which is why
                    // it selects the large arc.
                    double chord = (b - a).Length, radius = chord * (1 + bulge * bulge) / (4 * Math.Abs(bulge));
                    // The screen's Y runs down, so a counter-clockwise bulge turns clockwise here.
                    g.ArcTo(b, new Size(radius, radius), 0, Math.Abs(bulge) > 1, bulge > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true, false);
                }
            }
            // Only a 2-pixel stroke is drawn, with no fill.
            dc.DrawGeometry(null, new Pen(Brushes.SteelBlue, 2), geometry);
        }
    }
}
