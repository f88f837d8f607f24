/*
 * Draws a zoomed preview of one labelled item from a drawing review report, either where it is now
 * or moved by a proposed offset, and checks the bars of a stair scene. ReviewPane finds the label
 * whose handle matches the current finding and builds a 2D frame from that label's corners and
 * normal. It then draws that space's strokes and the labels in the same plane within that frame.
 * ValidateScene checks each bar through one StairPlacementReview and then publishes the collected
 * results to the scene.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObtaVio.Core;
using ObtaVio.Geometry;
using ObtaVio.Standards;

namespace ObtaVio.UI
{
    internal sealed class ReviewPane : FrameworkElement
    {
        private readonly DrawingReviewReport report;
        private readonly bool proposed;
        private DrawingReviewFinding finding;
        /// <summary>
        /// The setter calls InvalidateVisual, so assigning a new finding redraws the pane.
        /// </summary>
        public DrawingReviewFinding Finding { get { return finding; } set { finding = value; InvalidateVisual(); } }
        public ReviewPane(DrawingReviewReport report, bool proposed) { this.report = report; this.proposed = proposed; MinHeight = 160; }
        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(RenderSize));
            // The clip is popped on both exits, the early return below and the end of OnRender, so
            // the drawing context stays balanced.
            dc.PushClip(new RectangleGeometry(new Rect(RenderSize)));
            var focus = report.Labels.FirstOrDefault(l => l.Handle == finding?.Handle);
            if (focus == null) { Text(dc, proposed ? "This issue needs review in the drawing." : "Use Find in drawing to inspect the affected items.", new Point(18, 24), Brushes.DimGray, 13); dc.Pop(); return; }
            // The x axis runs along the label's first edge and y lies in its plane. The proposed
            // view centres halfway along the delta, so the old and moved boxes both sit near the
            // middle.
            V3 x = (focus.Corners[1] - focus.Corners[0]).Unit(), y = V3.Cross(focus.Normal, x).Unit(), centre = focus.Position + (proposed && finding.Delta != null ? finding.Delta.Value * .5 : new V3());
            var points = focus.Corners.Concat(finding.Delta != null ? DrawingReviewLayout.Moved(focus, finding.Delta.Value) : focus.Corners).ToList();
            // The bounds cover the original and the moved corners, padded by four label heights on
            // every side.
            double xmin = points.Min(p => V3.Dot(p - centre, x)) - focus.Height * 4, xmax = points.Max(p => V3.Dot(p - centre, x)) + focus.Height * 4, ymin = points.Min(p => V3.Dot(p - centre, y)) - focus.Height * 4, ymax = points.Max(p => V3.Dot(p - centre, y)) + focus.Height * 4;
            // One scale fits both axes. For a 330×235 pane and spans of 100 by 50, min(300/100,
            // 200/50) gives 3. Max(1, …) keeps tiny panes and zero spans from dividing by zero.
            double scale = Math.Min(Math.Max(1, ActualWidth - 30) / Math.Max(1, xmax - xmin), Math.Max(1, ActualHeight - 35) / Math.Max(1, ymax - ymin));
            // There is a 15 px margin, and y is flipped because screen y grows downward.
            Func<V3, Point> at = p => new Point(15 + (V3.Dot(p - centre, x) - xmin) * scale, 15 + (ymax - V3.Dot(p - centre, y)) * scale);
            foreach (var set in report.Strokes.Where(s => s.Space == focus.Space))
            {
                // In the proposed view the focused owner's annotation strokes are left out,
                // because ProposedLeaders draws them again for the moved position.
                if (set.Annotation && set.Owner == focus.Owner && proposed && finding.Delta != null) continue;
                dc.DrawLine(new Pen(set.Annotation ? Brushes.Gray : Brushes.SteelBlue, 1), at(set.Start), at(set.End));
            }
            // Only labels within 0.01 of the focus label's plane, measured along its normal, are
            // drawn.
            foreach (var label in report.Labels.Where(l => l.Space == focus.Space && Math.Abs(V3.Dot(l.Position - focus.Position, focus.Normal)) < .01))
            {
                var delta = ReferenceEquals(label, focus) && proposed && finding.Delta != null ? finding.Delta.Value : new V3();
                var pts = DrawingReviewLayout.Moved(label, delta).Select(at).ToArray();
                double x0 = pts.Min(p => p.X), x1 = pts.Max(p => p.X), y0 = pts.Min(p => p.Y), y1 = pts.Max(p => p.Y);
                // Labels whose box lies wholly outside the pane are skipped.
                if (x1 < 0 || x0 > ActualWidth || y1 < 0 || y0 > ActualHeight) continue;
                var brush = !ReferenceEquals(label, focus) ? Brushes.Black : proposed && finding.Delta != null ? Brushes.DarkGreen : Brushes.Firebrick;
                // The focus label gets a faint fill with alpha 22, whose red channel is 0 for a
                // proposed move and 220 otherwise.
                dc.DrawRectangle(ReferenceEquals(label, focus) ? new SolidColorBrush(Color.FromArgb(22, brush == Brushes.DarkGreen ? (byte)0 : (byte)220, 100, 70)) : Brushes.White, new Pen(brush, ReferenceEquals(label, focus) ? 1.5 : .5), new Rect(new Point(x0, y0), new Point(x1, y1)));
                // The font size is 80% of the scaled label height, kept between 8 and 20.
                Text(dc, label.Text, new Point(x0 + 2, y0), brush, Math.Max(8, Math.Min(20, label.Height * scale * .8)));
                if (ReferenceEquals(label, focus) && proposed && finding.Delta != null) foreach (var line in DrawingReviewLayout.ProposedLeaders(label, delta)) dc.DrawLine(new Pen(Brushes.DarkGreen, 1), at(line.Start), at(line.End));
            }
            if (proposed && finding.Delta == null) Text(dc, "No position change proposed", new Point(14, ActualHeight - 24), Brushes.DimGray, 12);
            dc.Pop();
        }
        private static void Text(DrawingContext dc, string text, Point at, Brush brush, double size) { dc.DrawText(new FormattedText(text ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush, 1), at); }
    }
    public static class ExistingStairInputs
    {
        /// <summary>
        /// Each bar is checked alone by wrapping it in a one-bar scene, and its DetailRole tags any
        /// failure. Custom shapes also need a centreline radius of at least the internal radius
        /// plus half the diameter, with 1e-6 of slack for rounding.
        /// </summary>
        public static void ValidateScene(StairScene scene, string standard, bool allowWarnings = false)
        {
            var review = new StairPlacementReview(allowWarnings, scene.PlacementIssues);
            var service = new StandardService();
            foreach (var bar in scene.Bars)
            {
                review.Check(() => WizardFields.ValidateScene(new StairScene { Bars = new List<Bar> { bar } }), bar.DetailRole);
                if (bar.Shape == "Custom") review.Check(() =>
                {
                    double required = standard == "BS 8666:2020" ? BritishShapes.MinimumRadius(bar.Diameter) + bar.Diameter / 2 : service.Allowances(bar.Diameter, bar.Grade).InternalRadius + bar.Diameter / 2;
                    review.Require(bar.BendRadius >= required - .000001, bar.DetailRole + ": centreline bend radius must be at least " + required.ToString("0.#") + " mm for the selected diameter and scheduling standard.", bar.DetailRole);
                }, bar.DetailRole);
            }
            review.Publish(scene);
        }
    }
    public sealed class ExistingStairRow { public string Id { get; set; } public string Kind { get; set; } public string Name { get; set; } public string Plan { get; set; } public string Section { get; set; } }
}
