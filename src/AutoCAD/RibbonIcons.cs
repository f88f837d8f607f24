/*
 * Builds vector ribbon icons for command names by drawing lines, polylines, boxes, dots and text
 * onto a 32-unit square with WPF drawing primitives and a small shared set of frozen brushes.
 * Create picks the figure with a switch on the exact command string, wraps the drawing in a frozen
 * DrawingImage and stores it in a static cache keyed by that string. Small reuses Create's drawing
 * scaled by half into a 16-unit image cached under the command plus ":16", so asking for a small
 * icon also fills the large-icon entry. An unlisted command throws and leaves the cache unchanged.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Windows;
using ObtaVio.Core;
using ObtaVio.UI;

namespace ObtaVio.AutoCAD
{
    public static class RibbonIcons
    {
        /// <summary>
        /// Parses a color string through the WPF ColorConverter and freezes the brush so it can sit
        /// in a static field and be shared by every cached drawing; an unparseable value throws
        /// during static initialization.
        /// </summary>
        private static System.Windows.Media.Brush ColorBrush(string value)
        {
            var brush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value));
            brush.Freeze();
            return brush;
        }

        private static readonly System.Windows.Media.Brush Ink = ColorBrush("#E8EDF4");
        private static readonly System.Windows.Media.Brush Blue = ColorBrush("#43B5FF");
        private static readonly System.Windows.Media.Brush Green = ColorBrush("#38D9B0");
        private static readonly System.Windows.Media.Brush Red = ColorBrush("#FF7A85");
        private static readonly System.Windows.Media.Brush Muted = ColorBrush("#8EABC2");
        /// <summary>
        /// Holds each built image for the life of the process, with no eviction; 32-unit icons are
        /// keyed by the bare command and 16-unit ones by the command plus ":16", which keeps the
        /// two sizes apart.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Windows.Media.ImageSource> Cache =
            new System.Collections.Generic.Dictionary<string, System.Windows.Media.ImageSource>();

        /// <summary>
        /// Returns a new frozen pen on each call with round caps and joins, so short strokes and
        /// polyline corners end smoothly; the width defaults to 2 units on the 32-unit grid.
        /// </summary>
        private static System.Windows.Media.Pen Pen(System.Windows.Media.Brush brush, double width = 2.0)
        {
            var pen = new System.Windows.Media.Pen(brush, width)
            {
                StartLineCap = System.Windows.Media.PenLineCap.Round,
                EndLineCap = System.Windows.Media.PenLineCap.Round,
                LineJoin = System.Windows.Media.PenLineJoin.Round
            };
            pen.Freeze();
            return pen;
        }

        private static void Line(System.Windows.Media.DrawingContext d, System.Windows.Media.Brush b, double x, double y, double xx, double yy, double width = 2.0)
        {
            d.DrawLine(Pen(b, width), new System.Windows.Point(x, y), new System.Windows.Point(xx, yy));
        }

        /// <summary>
        /// Reads coordinates as x,y pairs: the first pair opens an unfilled, open figure and each
        /// later pair adds a stroked straight segment, so it needs an even count of at least two
        /// values. For example 5, 26, 5, 9, 24, 9 gives a polyline from (5,26) up to (5,9), then
        /// right to (24,9).
        /// </summary>
        private static void Path(System.Windows.Media.DrawingContext d, System.Windows.Media.Brush b, params double[] coordinates)
        {
            var geometry = new System.Windows.Media.StreamGeometry();
            using (var sc = geometry.Open())
            {
                sc.BeginFigure(new System.Windows.Point(coordinates[0], coordinates[1]), false, false);
                for (int i = 2; i < coordinates.Length; i += 2)
                    sc.LineTo(new System.Windows.Point(coordinates[i], coordinates[i + 1]), true, false);
            }
            geometry.Freeze();
            // Polylines use a slightly heavier 2.4 pen than the 2.0 default of Line and Box, and
            // no fill brush.
            d.DrawGeometry(null, Pen(b, 2.4), geometry);
        }

        /// <summary>
        /// Draws an outline only, with corner radius 2, at the default pen width.
        /// </summary>
        private static void Box(System.Windows.Media.DrawingContext d, System.Windows.Media.Brush b, double x, double y, double w, double h)
        {
            d.DrawRoundedRectangle(null, Pen(b), new System.Windows.Rect(x, y, w, h), 2, 2);
        }

        /// <summary>
        /// Fills a circle of radius r centered on (x, y), with no outline.
        /// </summary>
        private static void Dot(System.Windows.Media.DrawingContext d, System.Windows.Media.Brush b, double x, double y, double r = 2.0)
        {
            d.DrawEllipse(b, null, new System.Windows.Point(x, y), r, r);
        }

        /// <summary>
        /// Puts a 7-unit circle at (24,24) in the lower-right corner with a thin outline; the
        /// horizontal bar is always drawn and the vertical bar only when remove is false, so the
        /// default badge reads as a plus on Blue and remove=true as a minus on Red.
        /// </summary>
        private static void Badge(System.Windows.Media.DrawingContext d, bool remove = false)
        {
            d.DrawEllipse(remove ? Red : Blue, Pen(Ink, 1), new System.Windows.Point(24, 24), 7, 7);
            Line(d, Ink, 20, 24, 28, 24);
            if (!remove) Line(d, Ink, 24, 20, 24, 28);
        }

        /// <summary>
        /// (x, y) is the top-left of the text box, not its baseline; the text uses the invariant
        /// culture and a fixed pixels-per-dip of 1 rather than the current display's value.
        /// </summary>
        private static void Glyph(System.Windows.Media.DrawingContext d, string text, double x, double y, System.Windows.Media.Brush brush, double size = 13)
        {
            d.DrawText(new System.Windows.Media.FormattedText(
                text, System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface("Segoe UI Semibold"), size, brush, 1),
                new System.Windows.Point(x, y));
        }

        public static System.Windows.Media.ImageSource Small(string command)
        {
            // The size suffix keeps this entry apart from Create's entry for the same command.
            var key = command + ":16";
            System.Windows.Media.ImageSource cached;
            if (Cache.TryGetValue(key, out cached)) return cached;
            // The cast holds because Create only caches and returns DrawingImage objects; its
            // frozen drawing is reused as a child, and the 0.5 scale maps the 32-unit square onto
            // 16 units, so a point at (24,24) lands at (12,12).
            var group = new System.Windows.Media.DrawingGroup
            {
                Transform = new System.Windows.Media.ScaleTransform(0.5, 0.5),
                Children = { ((System.Windows.Media.DrawingImage)Create(command)).Drawing }
            };
            group.Freeze();
            var image = new System.Windows.Media.DrawingImage(group);
            image.Freeze();
            // Add would throw on a duplicate key, but the lookup above returns first whenever the
            // key already exists.
            Cache.Add(key, image);
            return image;
        }

        public static System.Windows.Media.ImageSource Create(string command)
        {
            System.Windows.Media.ImageSource cached;
            // A cached command skips all drawing; the cached image is frozen, so every caller can
            // share it.
            if (Cache.TryGetValue(command, out cached)) return cached;
            // The clip trims any stroke or round cap that spills past the 32-unit square, such as
            // the end of the SBARLICENSE polyline that reaches y=31 with a 2.4 pen.
            var group = new System.Windows.Media.DrawingGroup
            {
                ClipGeometry = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 32, 32))
            };
            using (var d = group.Open())
            {
                // The transparent full-square rectangle fixes the drawing's bounds at 0..32 in
                // both directions, so each DrawingImage reports a 32-unit size and keeps its
                // figure in place instead of being sized to the bounds of its strokes.
                d.DrawRectangle(System.Windows.Media.Brushes.Transparent, null, new System.Windows.Rect(0, 0, 32, 32));
                // Each case draws on the same 32-unit grid with y growing downward; names are
                // matched exactly and case-sensitively.
                switch (command)
                {
                    case "SBARADD":
                        Path(d, Ink, 5, 26, 5, 9, 24, 9, 27, 6); Badge(d); break;
                    case "SBAR":
                        Line(d, Blue, 4, 26, 24, 6, 2.8); Dot(d, Green, 4, 26, 3); Path(d, Ink, 18, 5, 27, 5, 27, 14); break;
                    case "SBARSHAPE":
                        Path(d, Blue, 4, 25, 4, 9, 15, 9, 15, 23, 27, 23, 27, 6); Dot(d, Green, 4, 25, 2); Dot(d, Green, 27, 6, 2); break;
                    case "SBARLINK":
                        Box(d, Ink, 5, 5, 21, 21); Path(d, Blue, 10, 4, 10, 12, 18, 12); Dot(d, Green, 26, 26, 2); break;
                    case "SBARSECTION":
                        // Five dots step 5 right and 2.5 down, from (5,7) to (25,17).
                        for (int i = 0; i < 5; i++) Dot(d, Blue, 5 + i * 5, 7 + i * 2.5, 1.8);
                        Line(d, Red, 4, 17, 25, 28); Line(d, Green, 3, 14, 5, 20); Line(d, Green, 24, 24, 26, 30); break;
                    // Five commands share one loop of four strokes spaced 6 units apart (x = 5,
                    // 11, 17, 23) and differ only in top heights or extra marks; all then get the
                    // same horizontal line at y=17 with end ticks.
                    case "SBARFAN": case "SBARGROUP": case "SBARSTEP": case "SBARSTAGGER": case "SBARREVERSE":
                        for (int i = 0; i < 4; i++)
                        {
                            double x = 5 + i * 6;
                            // SBARSTEP lowers each top by 3 (y = 5, 8, 11, 14), SBARSTAGGER
                            // alternates 5 and 9, and the rest keep y=5; for SBARREVERSE a 4-unit
                            // tick sits at the top of even strokes and at the bottom (y=26) of odd
                            // ones.
                            double y = command == "SBARSTEP" ? 5 + i * 3 : command == "SBARSTAGGER" ? 5 + (i % 2) * 4 : 5;
                            // SBARFAN ignores x and y and slants each stroke from (5+6i, 5) down
                            // to (10+3i, 26), so the bottoms bunch closer together than the tops.
                            if (command == "SBARFAN") Line(d, Ink, 5 + i * 6, 5, 10 + i * 3, 26);
                            else { Line(d, Ink, x, y, x, 26); if (command == "SBARREVERSE") Line(d, Blue, x, i % 2 == 0 ? y : 26, x + 4, i % 2 == 0 ? y : 26); }
                        }
                        Line(d, Blue, 3, 17, 28, 17); Line(d, Green, 3, 14, 3, 20); Line(d, Green, 28, 14, 28, 20); break;
                    case "SBAREDIT":
                        Box(d, Ink, 4, 5, 24, 22);
                        // Rows sit at y = 10, 16, 22; the middle row (i=1) gets a Green dot at
                        // x=20 and the other rows a Blue dot at x=12.
                        for (int i = 0; i < 3; i++) { double y = 10 + i * 6; Line(d, Muted, 8, y, 24, y, 1.5); Dot(d, i == 1 ? Green : Blue, i == 1 ? 20 : 12, y, 2.5); }
                        break;
                    case "SBARDELETE":
                        Path(d, Ink, 4, 26, 4, 8, 21, 8); Badge(d, true); break;
                    case "SBARMULTIZONE":
                        for (int i = 0; i < 3; i++) { double x = 3 + i * 11; Line(d, Blue, x, 5, x, 25); Line(d, Ink, x + 4, 8, x + 4, 23); Line(d, Green, x - 1, 15, x + 6, 15); }
                        Path(d, Muted, 6, 27, 6, 29, 27, 29, 27, 27); break;
                    case "SBAREXPANDBARS":
                        for (int i = 0; i < 5; i++) Line(d, Ink, 4 + i * 6, 13, 4 + i * 6, 28);
                        Path(d, Green, 3, 8, 10, 3, 10, 7); Path(d, Green, 29, 8, 22, 3, 22, 7); Line(d, Blue, 11, 8, 21, 8); break;
                    case "SBARZONEADD":
                        Line(d, Blue, 4, 14, 24, 14); Line(d, Ink, 4, 7, 4, 21); Line(d, Ink, 24, 7, 24, 17); Badge(d); break;
                    case "SBARZONERANGE":
                        Line(d, Ink, 3, 5, 3, 27); Line(d, Ink, 29, 5, 29, 27); Line(d, Blue, 4, 16, 28, 16);
                        Path(d, Green, 9, 11, 4, 16, 9, 21); Path(d, Green, 23, 11, 28, 16, 23, 21); break;
                    case "SBARZONEREMOVE":
                        Line(d, Blue, 4, 14, 24, 14); Line(d, Ink, 4, 7, 4, 21); Line(d, Ink, 24, 7, 24, 17); Badge(d, true); break;
                    case "SBARZONEEXPLODE":
                        Path(d, Ink, 3, 9, 3, 23, 11, 23, 11, 9); Path(d, Blue, 21, 9, 21, 23, 29, 23, 29, 9);
                        Path(d, Green, 11, 6, 6, 6, 6, 3); Path(d, Green, 21, 6, 26, 6, 26, 3);
                        Line(d, Muted, 16, 10, 16, 12, 1); Line(d, Muted, 16, 17, 16, 19, 1); Line(d, Muted, 16, 24, 16, 26, 1); break;
                    case "SBARVIEW":
                        Path(d, Muted, 5, 10, 16, 4, 27, 10, 27, 23, 16, 29, 5, 23, 5, 10, 16, 16, 27, 10);
                        Line(d, Blue, 16, 16, 16, 29, 2); d.DrawEllipse(Ink, null, new System.Windows.Point(23, 9), 7, 5); d.DrawEllipse(Blue, null, new System.Windows.Point(23, 9), 3, 3); break;
                    case "SBARCURTAIL":
                        Line(d, Ink, 3, 23, 29, 23, 2.8); Path(d, Blue, 4, 23, 4, 7, 12, 11, 4, 15); Path(d, Green, 28, 23, 28, 9, 20, 13, 28, 17); break;
                    case "SBARRENUMBER":
                        Glyph(d, "1", 3, 2, Ink, 17); Glyph(d, "2", 19, 10, Blue, 16); Path(d, Green, 4, 24, 14, 24, 14, 19); break;
                    case "SBARSHAPES":
                        Path(d, Blue, 3, 13, 3, 4, 14, 4); Path(d, Ink, 18, 4, 28, 4, 28, 15, 18, 15, 18, 9); Path(d, Green, 4, 28, 4, 19, 13, 19, 13, 28); break;
                    case "SBARSANS":
                        Path(d, Ink, 4, 24, 4, 9, 22, 9, 26, 5); Path(d, Green, 15, 24, 19, 28, 28, 18); Line(d, Blue, 8, 5, 20, 5, 1); break;
                    case "SBARSANSINFO":
                        d.DrawEllipse(null, Pen(Blue), new System.Windows.Point(16, 16), 12, 12); Glyph(d, "i", 13, 5, Ink, 19); break;
                    case "SBARANNOTATE":
                        Path(d, Blue, 3, 26, 12, 16, 28, 16); Line(d, Ink, 13, 11, 27, 11, 3); Path(d, Green, 3, 21, 3, 26, 8, 26); break;
                    case "SBARLABEL":
                        Line(d, Ink, 4, 8, 24, 8, 3); Path(d, Blue, 4, 12, 4, 24, 18, 24); Path(d, Green, 19, 20, 24, 24, 19, 28); break;
                    case "SBARSTYLE":
                        Box(d, Ink, 4, 4, 24, 24); Line(d, Blue, 8, 10, 24, 10, 3); Line(d, Green, 8, 16, 24, 16, 3); Line(d, Red, 8, 22, 18, 22, 3); break;
                    case "SBARREVIEW":
                        Box(d, Muted, 2, 3, 19, 14); Box(d, Blue, 7, 10, 19, 14); d.DrawEllipse(Ink, Pen(Green), new System.Windows.Point(23, 23), 6, 6); Path(d, Green, 20, 23, 22, 25, 26, 20); break;
                    case "SBARUPDATE":
                        Path(d, Blue, 5, 13, 9, 6, 23, 6, 28, 12, 23, 12); Path(d, Green, 27, 19, 23, 26, 9, 26, 4, 20, 9, 20); break;
                    case "SBARSCHEDULE":
                        Box(d, Ink, 3, 5, 26, 23); d.DrawRectangle(Blue, null, new System.Windows.Rect(4, 6, 24, 5));
                        for (int i = 0; i < 3; i++) Line(d, Muted, 4, 15 + i * 5, 28, 15 + i * 5, 1);
                        Line(d, Muted, 11, 11, 11, 27, 1); Line(d, Muted, 21, 11, 21, 27, 1); break;
                    case "SBARMEMBER":
                        Path(d, Green, 8, 3, 3, 3, 3, 28, 8, 28); Line(d, Ink, 8, 9, 25, 9, 2); Line(d, Blue, 8, 16, 25, 16, 2); Line(d, Ink, 8, 23, 19, 23, 2); Badge(d); break;
                    case "SBAREDITMEMBER":
                        Box(d, Muted, 3, 3, 26, 26); Glyph(d, "2", 7, 3, Green, 20); Path(d, Blue, 20, 24, 27, 17, 29, 19, 22, 26, 20, 26, 20, 24); break;
                    case "SBARHIGHLIGHTMEMBER":
                        d.DrawEllipse(null, Pen(Green), new System.Windows.Point(13, 13), 9, 9); Line(d, Ink, 19, 20, 29, 29, 3);
                        for (int i = 0; i < 3; i++) Line(d, Blue, 8, 8 + i * 5, 18, 8 + i * 5, 1.5); break;
                    case "OBTAVIO":
                        // Reuses the Branding.Logo image from ObtaVio.UI stretched over the full
                        // 32-unit square instead of drawing strokes; the result is cached the same
                        // way as the drawn icons.
                        d.DrawImage(ObtaVio.UI.Branding.Logo, new System.Windows.Rect(0, 0, 32, 32)); break;
                    case "OBTAVIO_PALETTE":
                        Box(d, Ink, 3, 4, 26, 24); Line(d, Blue, 14, 5, 14, 27); Line(d, Green, 6, 9, 10, 9); Line(d, Muted, 6, 14, 10, 14);
                        Line(d, Blue, 18, 10, 25, 10); Line(d, Muted, 18, 16, 25, 16); Line(d, Muted, 18, 22, 25, 22); break;
                    case "SBAREXPORT":
                        Box(d, Ink, 5, 3, 17, 24); Line(d, Muted, 9, 9, 18, 9); Line(d, Muted, 9, 14, 16, 14); Path(d, Green, 25, 15, 25, 29, 20, 24); Line(d, Green, 25, 29, 30, 24, 2); break;
                    case "SBARVALIDATE":
                        d.DrawEllipse(null, Pen(Green), new System.Windows.Point(16, 16), 12, 12); Path(d, Ink, 9, 16, 14, 21, 24, 11); break;
                    case "SBARCHECK":
                        Box(d, Muted, 3, 3, 19, 25); Dot(d, Blue, 7, 7, 2); Dot(d, Blue, 18, 7, 2); Dot(d, Blue, 7, 23, 2); Dot(d, Blue, 18, 23, 2); Path(d, Green, 14, 17, 20, 23, 29, 10); break;
                    case "SBARDETAILINPUTS":
                        Path(d, Muted, 3, 7, 13, 3, 22, 7, 12, 12, 3, 7, 3, 19, 12, 24, 12, 12); Line(d, Blue, 17, 17, 29, 17, 2); Line(d, Green, 17, 24, 29, 24, 2); Dot(d, Ink, 23, 17, 2); Dot(d, Ink, 20, 24, 2); break;
                    case "SBARDETAILCHECKS":
                        Box(d, Ink, 5, 5, 23, 24); Box(d, Blue, 11, 2, 11, 5); for (int i = 0; i < 2; i++) { double y = 13 + i * 9; Path(d, Green, 8, y, 10, y + 2, 14, y - 3); Line(d, Muted, 18, y, 24, y, 1.6); } break;
                    case "SBARBEAM":
                        Box(d, Muted, 3, 7, 26, 18); Box(d, Blue, 7, 10, 18, 12); for (int i = 0; i < 3; i++) { Dot(d, Green, 8 + i * 8, 11, 1.5); Dot(d, Green, 8 + i * 8, 21, 1.5); } break;
                    case "SBARSLAB":
                        Path(d, Ink, 3, 12, 19, 5, 29, 11, 13, 19, 3, 12, 3, 20, 13, 28, 29, 20, 29, 11); Line(d, Blue, 8, 14, 23, 7, 2); Line(d, Blue, 13, 17, 28, 10, 2); break;
                    case "SBARCOLUMN":
                        Box(d, Muted, 7, 3, 18, 26); Box(d, Blue, 10, 6, 12, 20); Dot(d, Green, 11, 7, 2); Dot(d, Green, 21, 7, 2); Dot(d, Green, 11, 25, 2); Dot(d, Green, 21, 25, 2); Line(d, Blue, 8, 12, 24, 12, 2); Line(d, Blue, 8, 20, 24, 20, 2); break;
                    case "SBARWALL":
                        Path(d, Ink, 11, 3, 17, 3, 17, 23, 28, 23, 28, 29, 3, 29, 3, 23, 11, 23, 11, 3); Line(d, Blue, 14, 6, 14, 25, 2); Line(d, Green, 6, 26, 25, 26, 2); Line(d, Muted, 20, 8, 28, 8, 2); Line(d, Muted, 20, 14, 28, 14, 2); break;
                    case "SBARFOOTING":
                        Path(d, Ink, 11, 4, 21, 4, 21, 16, 28, 23, 28, 28, 4, 28, 4, 23, 11, 16, 11, 4); Line(d, Blue, 7, 24, 25, 24, 2); Line(d, Green, 14, 8, 14, 22, 2); Line(d, Green, 18, 8, 18, 22, 2); break;
                    case "SBARSTAIR":
                        Path(d, Ink, 3, 23, 9, 23, 9, 17, 15, 17, 15, 11, 21, 11, 21, 5, 28, 5); Path(d, Blue, 4, 29, 28, 9); Line(d, Green, 8, 28, 28, 12, 2); break;
                    case "SBARSETTINGS":
                        // Eight spokes at 45-degree steps (a = i·π/4) run from radius 9 to 13
                        // around (16,16); for i=0 the spoke goes from (25,16) to (29,16), and for
                        // i=2 from (16,25) to (16,29), since y points down.
                        for (int i = 0; i < 8; i++) { double a = i * Math.PI / 4; Line(d, Muted, 16 + 9 * Math.Cos(a), 16 + 9 * Math.Sin(a), 16 + 13 * Math.Cos(a), 16 + 13 * Math.Sin(a), 3); }
                        d.DrawEllipse(null, Pen(Ink, 3), new System.Windows.Point(16, 16), 8, 8); d.DrawEllipse(Blue, null, new System.Windows.Point(16, 16), 3, 3); break;
                    case "SBARCODE":
                        Path(d, Ink, 3, 6, 10, 4, 16, 7, 22, 4, 29, 6, 29, 26, 22, 24, 16, 27, 10, 24, 3, 26, 3, 6); Line(d, Blue, 16, 8, 16, 26); Glyph(d, "S", 5, 10, Blue, 12); Glyph(d, "B", 19, 10, Green, 12); break;
                    case "SBARSETUP":
                        Path(d, Blue, 3, 27, 3, 6, 14, 6, 14, 16); Line(d, Ink, 20, 5, 20, 27, 2); Line(d, Ink, 28, 5, 28, 27, 2); Dot(d, Green, 20, 12, 3); Dot(d, Blue, 28, 21, 3); break;
                    case "SBARDETAILRULES":
                        Path(d, Ink, 9, 4, 3, 4, 3, 28, 9, 28); Path(d, Ink, 23, 4, 29, 4, 29, 28, 23, 28); Glyph(d, "#", 8, 7, Blue, 20); break;
                    case "SBARISSUE":
                        Path(d, Ink, 4, 29, 4, 3, 19, 3, 25, 9, 25, 16); Path(d, Blue, 19, 3, 19, 10, 25, 10); Line(d, Muted, 8, 14, 18, 14, 1.5); Line(d, Muted, 8, 20, 14, 20, 1.5); d.DrawEllipse(Green, null, new System.Windows.Point(23, 24), 7, 7); Path(d, Ink, 19, 24, 22, 27, 27, 21); break;
                    case "SBARLICENSE":
                        Path(d, Muted, 3, 4, 16, 1, 29, 4, 28, 19, 23, 26, 16, 31, 9, 27); d.DrawEllipse(null, Pen(Blue, 3), new System.Windows.Point(12, 12), 5, 5); Path(d, Green, 16, 16, 26, 26, 29, 23); Line(d, Green, 22, 22, 25, 19, 2.8); break;
                    default:
                        // Unknown commands throw before the freeze and Add below, so no cache
                        // entry is made and the next call throws again; Small passes its command
                        // straight here and throws the same way.
                        throw new ArgumentOutOfRangeException(nameof(command), command, "No representative ribbon icon is defined.");
                }
            }
            // Freezing the group and then the image makes both immutable, which lets Small embed
            // this drawing in another group and lets callers share the cached instance.
            group.Freeze();
            var image = new System.Windows.Media.DrawingImage(group);
            image.Freeze();
            Cache.Add(command, image);
            return image;
        }
    }
}
