/*
 * Renders a StairScene (line strokes, bar detail views and text notes in drawing coordinates) into
 * a WPF element with its own zoom and pan. Each render gathers every drawn point, pads the
 * extents, optionally widens them so text fits, then fits that box into the element with Y flipped
 * so drawing-up is screen-up. Mouse wheel zoom, drag pan and double-click reset only change zoom
 * and pan, which are applied as a transform over the fitted drawing, so the fit itself is worked
 * out the same way every frame. The display properties are read during rendering, so a change to
 * them shows on the next render.
 */
using System; using System.Linq; using System.Collections.Generic; using ObtaVio.Core; using ObtaVio.Geometry; using System.Windows; using System.Windows.Media;

namespace ObtaVio.UI
{
    public class StairPreview : FrameworkElement
    {
        public StairScene Scene { get; set; }
        public bool ReferencePaper { get; set; }
        public bool ShowAllNotes { get; set; }
        public bool ActualBarSizes { get; set; }
        public bool IncludeTextExtents { get; set; }
        public double DrawingTextHeight { get; set; }
        public bool ShowCallouts { get; set; } = true;
        /// <summary>
        /// Drawing units added on both the left and the right of the extents; the vertical padding
        /// is a fixed 300 in OnRender.
        /// </summary>
        public double HorizontalPadding { get; set; } = 1100;

        /// <summary>
        /// Zoom stays between 1 and 12, and pan is in screen pixels. Both are applied after the
        /// fit, so at zoom 1 with no pan the whole scene is visible.
        /// </summary>
        private double zoom = 1;
        private Vector pan;
        private Point drag;
        private bool dragging;

        public StairPreview()
        {
            // Clipping keeps a zoomed or panned drawing from spilling outside the element.
            ClipToBounds = true;
            Focusable = true;
            MouseWheel += (s, e) =>
            {
                var anchor = e.GetPosition(this);
                // Each wheel notch multiplies or divides zoom by 1.2, clamped to the range 1 to
                // 12.
                double next = Math.Max(1, Math.Min(12, zoom * (e.Delta > 0 ? 1.2 : 1 / 1.2)));
                double k = next / zoom;
                // Keeps the point under the cursor still. The screen position is pan + zoom * p.
                // With the cursor at x = 100, pan 0 and zoom going from 1 to 1.2, k = 1.2 and pan
                // = 100 - 100 * 1.2 = -20, so p = 100 lands at -20 + 120 = 100 again.
                pan = new Vector(anchor.X - (anchor.X - pan.X) * k, anchor.Y - (anchor.Y - pan.Y) * k);
                zoom = next;
                // Reaching the minimum zoom drops any pan, so the fully zoomed-out view is always
                // the centred fit.
                if (zoom == 1) pan = new Vector();
                InvalidateVisual();
                e.Handled = true;
            };
            MouseLeftButtonDown += (s, e) =>
            {
                // A double click resets the view; a single click records the start point and
                // starts dragging only if mouse capture succeeds.
                if (e.ClickCount == 2) { zoom = 1; pan = new Vector(); InvalidateVisual(); }
                else { drag = e.GetPosition(this); dragging = CaptureMouse(); }
            };
            MouseMove += (s, e) =>
            {
                if (!dragging) return;
                var now = e.GetPosition(this);
                // Pan is in screen pixels, so the drawing follows the cursor one-to-one at any
                // zoom.
                pan += now - drag;
                drag = now;
                InvalidateVisual();
            };
            MouseLeftButtonUp += (s, e) => { dragging = false; ReleaseMouseCapture(); };
        }

        /// <summary>
        /// Widens the padded extents so that callout labels and notes fit inside them. Text is
        /// sized in pixels, but the fit scale depends on the extents, so up to 8 passes recompute
        /// the scale and the text sizes. Pixel sizes become drawing units by dividing by fit. The
        /// bounds only ever grow, and the loop stops early once a pass leaves all four unchanged.
        /// </summary>
        private void FitTextBounds(ref double minX, ref double maxX, ref double minY, ref double maxY)
        {
            for (int pass = 0; pass < 8; pass++)
            {
                // The same fit formula as OnRender, with a 28 pixel margin and at least 1 pixel so
                // the scale stays positive on a tiny element.
                var fit = Math.Min(Math.Max(1.0, ActualWidth - 28) / (maxX - minX),
                    Math.Max(1.0, ActualHeight - 28) / (maxY - minY));
                var oldMaxX = maxX; var oldMinX = minX; var oldMinY = minY; var oldMaxY = maxY;
                foreach (var bar in Scene.Bars) foreach (var view in bar.DetailViews.Where(v => v.ReferencePresentation && ShowCallouts))
                {
                    var label = Scheduling.ScheduleService.Label(bar, new Core.Settings { Notation = "ReferenceDrawing" });
                    var size = new FormattedText(label, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"), DrawingTextHeight > 0 ? Math.Max(4, Math.Min(14, DrawingTextHeight * fit)) : 13, Brushes.Black, 1);
                    maxX = Math.Max(maxX, view.LabelPosition.X + (size.Width + 12) / fit);
                    // Text is drawn downward from its screen anchor and Y is flipped, so a label
                    // reaches toward smaller drawing Y, which is why minY is extended here.
                    minY = Math.Min(minY, view.LabelPosition.Y - (size.Height + 12) / fit);
                }
                foreach (var note in Scene.Notes.Where(n => ShowAllNotes || n.Text.Contains("SECTION") || n.Text.Contains("PLAN")))
                {
                    var size = new FormattedText(note.Text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"), (DrawingTextHeight > 0 ? Math.Max(4, Math.Min(18, DrawingTextHeight * fit)) : 14) * note.HeightFactor, Brushes.Black, 1);
                    // Centred notes spread half their width on each side of the position; other
                    // notes extend to the right only, plus a 12 pixel gap.
                    maxX = Math.Max(maxX, note.Position.X + (note.Centered ? size.Width / 2 : size.Width + 12) / fit);
                    minX = Math.Min(minX, note.Position.X - (note.Centered ? size.Width / 2 : 0) / fit);
                    minY = Math.Min(minY, note.Position.Y - (size.Height + 12) / fit);
                    if (note.Centered) maxY = Math.Max(maxY, note.Position.Y + size.Height / 2 / fit);
                }
                // Exact equality works here because an unchanged bound is the same value copied
                // back through Math.Max or Math.Min.
                if (maxX == oldMaxX && minX == oldMinX && minY == oldMinY && maxY == oldMaxY) break;
            }
        }

        protected override void OnRender(DrawingContext d)
        {
            base.OnRender(d);
            // The background is drawn before the transform is pushed, so it always fills the
            // element whatever the zoom or pan.
            d.DrawRectangle(ReferencePaper ? Brushes.White : new SolidColorBrush(Color.FromRgb(31, 39, 46)), null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (Scene == null) return;
            // Pushed after the null check so every exit after this point must Pop, as both the
            // early return below and the end of the method do.
            d.PushTransform(new MatrixTransform(zoom, 0, 0, zoom, pan.X, pan.Y));
            // Label positions count toward the extents only while callouts are shown.
            var points = Scene.Strokes.SelectMany(s => s.Points.Select(v => v.Point))
                .Concat(Scene.Bars.SelectMany(b => b.DetailViews.SelectMany(v => v.Paths.Concat(v.RangePaths).SelectMany(path => path.Select(p => p.Point)).Concat(v.Dots).Concat(ShowCallouts ? new[] { v.LabelPosition } : Array.Empty<V3>()))))
                .Concat(Scene.Notes.Select(n => n.Position)).ToList();
            if (points.Count == 0) { d.Pop(); return; }
            double minX = points.Min(p => p.X) - HorizontalPadding, maxX = points.Max(p => p.X) + HorizontalPadding;
            double minY = points.Min(p => p.Y) - 300, maxY = points.Max(p => p.Y) + 300;
            if (IncludeTextExtents) FitTextBounds(ref minX, ref maxX, ref minY, ref maxY);
            // For example, an element 600 wide and extents 5720 wide give (600 - 28) / 5720 = 0.1
            // across; the smaller of the two axis ratios is used so the whole box fits.
            double scale = Math.Min(Math.Max(1, ActualWidth - 28) / (maxX - minX), Math.Max(1, ActualHeight - 28) / (maxY - minY));
            // Offsets centre the scaled box on the axis that has space left over.
            double ox = (ActualWidth - (maxX - minX) * scale) / 2, oy = (ActualHeight - (maxY - minY) * scale) / 2;
            // Drawing Y grows upward and screen Y grows downward, so Y is measured down from maxY.
            Func<V3, Point> proj = p => new Point(ox + (p.X - minX) * scale, oy + (maxY - p.Y) * scale);
            Action<List<Vertex>, bool, Brush, double> draw = (path, closed, brush, width) =>
            {
                // A path needs at least two vertices to form a segment.
                if (path.Count < 2) return;
                var geometry = new StreamGeometry();
                using (var c = geometry.Open())
                {
                    c.BeginFigure(proj(path[0].Point), false, closed);
                    // A closed path draws one more segment, from the last vertex back to the first
                    // through the modulo index.
                    for (int i = 0; i < (closed ? path.Count : path.Count - 1); i++)
                    {
                        var a = path[i]; var b = path[(i + 1) % path.Count];
                        if (Math.Abs(a.Bulge) < 1e-9) c.LineTo(proj(b.Point), true, false);
                        else
                        {
                            // The radius comes from the bulge and the chord: r = chord * (1 +
                            // bulge²) / (4 * |bulge|). A bulge of 1 on a chord of 2 gives r = 2 *
                            // 2 / 4 = 1, a semicircle. It is then scaled to screen units.
                            double r = (b.Point - a.Point).Length * (1 + a.Bulge * a.Bulge) / (4 * Math.Abs(a.Bulge)) * scale;
                            // A bulge larger than 1 in magnitude means the arc spans more than
                            // 180°. A positive bulge runs counterclockwise, which the flipped Y
                            // shows clockwise.
                            c.ArcTo(proj(b.Point), new Size(r, r), 0, Math.Abs(a.Bulge) > 1, a.Bulge > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true, false);
                        }
                    }
                }
                d.DrawGeometry(null, new Pen(brush, width), geometry);
            };
            // Maps a few colour index values to brushes; any other value draws gray on paper and
            // white on the dark background.
            Func<int, Brush> acad = aci => aci switch { 1 => Brushes.Red, 2 => Brushes.Yellow, 3 => ReferencePaper ? Brushes.LimeGreen : Brushes.Lime, 5 => Brushes.Blue, 6 => Brushes.Magenta, 8 => Brushes.Gray, _ => ReferencePaper ? Brushes.Gray : Brushes.White };
            foreach (var line in Scene.Strokes)
                draw(line.Points, line.Closed, line.ColorIndex == 256 ? Brushes.Gray : acad(line.ColorIndex), 0.7);
            foreach (var bar in Scene.Bars)
            {
                // Bars located at TOP are green and all others blue, unless the view overrides the
                // colour below.
                var barBrush = bar.Location == "TOP" ? Brushes.LimeGreen : Brushes.DodgerBlue;
                foreach (var view in bar.DetailViews)
                {
                    var brush = view.ReferencePresentation ? acad(5) : barBrush;
                    // Distribution plan paths are always blue. With ActualBarSizes on and no thin
                    // lines, a path is as wide as the bar diameter in screen units, never under
                    // 0.65.
                    foreach (var path in view.Paths.Where((path, index) => view.PathVisible(index))) draw(path, false, view.IsDistributionPlan ? Brushes.DodgerBlue : brush, ActualBarSizes && !view.ThinLines ? Math.Max(0.65, bar.Diameter * scale) : 0.65);
                    // Dots use half the bar diameter as radius when real sizes are on, never under
                    // 1.25.
                    foreach (var dot in view.Dots) d.DrawEllipse(brush, null, proj(dot), ActualBarSizes ? Math.Max(1.25, bar.Diameter * scale / 2) : 1.25, ActualBarSizes ? Math.Max(1.25, bar.Diameter * scale / 2) : 1.25);
                    foreach (var path in view.RangePaths) draw(path, false, Brushes.Magenta, 0.65);
                    if (view.ReferencePresentation && ShowCallouts)
                    {
                        var label = Scheduling.ScheduleService.Label(bar, new Core.Settings { Notation = "ReferenceDrawing" });
                        var drawnText = new FormattedText(label, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                            new Typeface("Segoe UI"), DrawingTextHeight > 0 ? Math.Max(4, Math.Min(14, DrawingTextHeight * scale)) : (ReferencePaper ? 13 : 8), acad(3), 1);
                        var text = proj(view.LabelPosition);
                        d.DrawText(drawnText, text);
                        // The underline runs along the bottom of the text box, and the leader ends
                        // at its left end.
                        double bottom = text.Y + drawnText.Height;
                        var underline = new Point(text.X, bottom);
                        if (view.OrthogonalLeader) {
                            var end = proj(view.LeaderPoint);
                            // The bend puts the longer leg first: with 50 pixels across and 10
                            // down between the leader point and the underline, the bend is at the
                            // underline's X and the leader point's Y, giving a 50 pixel horizontal
                            // leg and then a 10 pixel vertical one.
                            var bend = Math.Abs(underline.X - end.X) > Math.Abs(underline.Y - end.Y)
                                ? new Point(underline.X, end.Y) : new Point(end.X, underline.Y);
                            d.DrawLine(new Pen(acad(1), 0.65), end, bend);
                            d.DrawLine(new Pen(acad(1), 0.65), bend, underline);
                        } else {
                            d.DrawLine(new Pen(acad(1), 0.65), proj(view.LeaderPoint), underline);
                        }
                        d.DrawLine(new Pen(acad(1), 0.65), underline, new Point(text.X + drawnText.Width, bottom));
                    }
                }
            }
            // Uses the same filter as FitTextBounds, so the notes drawn are the ones the extents
            // were widened for.
            foreach (var note in Scene.Notes.Where(n => ShowAllNotes || n.Text.Contains("SECTION") || n.Text.Contains("PLAN")))
            {
                var t = new FormattedText(note.Text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), (DrawingTextHeight > 0 ? Math.Max(4, Math.Min(18, DrawingTextHeight * scale)) : (ReferencePaper ? 14 : 9)) * note.HeightFactor, acad(note.ColorIndex), 1);
                var at = proj(note.Position);
                // Centred notes are placed with their middle on the position rather than their
                // top-left corner.
                if (note.Centered) at = new Point(at.X - t.Width / 2, at.Y - t.Height / 2);
                d.DrawText(t, at);
                if (note.Underline) d.DrawLine(new Pen(acad(note.ColorIndex), 0.7), new Point(at.X, at.Y + t.Height), new Point(at.X + t.Width, at.Y + t.Height));
            }
            // Matches the PushTransform above.
            d.Pop();
        }
    }
}
