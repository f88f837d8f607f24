/*
 * Draws the brand mark once as a frozen vector image and rasterises it on request. Reading Image
 * runs Create once, and Bitmap draws that shared image into a square bitmap of the requested size.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObtaVio.BrandAssets
{
    /// <summary>
    /// ObtaVio brand mark.
    /// </summary>
    public static class BrandMark
    {
        /// <summary>
        /// Path data of the mark, drawn on the dark brand tile scaled 1.3x and then inset 12px.
        /// </summary>
        public const string GeometryData = "M23 6H11L5 12l16 8-6 6H3 M29 6L17 18 M15 14L3 26";

        /// <summary>
        /// Lazy defers building until first use and runs Create only once, even when threads race.
        /// </summary>
        static readonly Lazy<DrawingImage> image = new Lazy<DrawingImage>(Create);

        public static DrawingImage Image { get { return image.Value; } }

        static DrawingImage Create()
        {
            DrawingGroup group = new DrawingGroup();
            using (DrawingContext dc = group.Open())
            {
                SolidColorBrush tile = new SolidColorBrush(Color.FromRgb(0x25, 0x2A, 0x25));
                SolidColorBrush accent = new SolidColorBrush(Color.FromRgb(0xCF, 0xF6, 0x8B));
                dc.DrawRoundedRectangle(tile, null, new Rect(0, 0, 64, 64), 14, 14);
                // The translate is pushed before the scale, so the path is scaled first and
                // shifted afterwards: its x range of 3 to 29 becomes 3.9 to 37.7, then 15.9 to
                // 49.7.
                dc.PushTransform(new TranslateTransform(12, 12));
                dc.PushTransform(new ScaleTransform(1.3, 1.3));
                Pen pen = new Pen(accent, 2.3);
                pen.LineJoin = PenLineJoin.Round;
                dc.DrawGeometry(null, pen, System.Windows.Media.Geometry.Parse(GeometryData));
                dc.Pop();
                dc.Pop();
            }
            // Freezing makes the drawing immutable and readable from any thread, which the shared
            // cached image needs.
            group.Freeze();
            DrawingImage image = new DrawingImage(group);
            image.Freeze();
            return image;
        }

        /// <summary>Returns a bitmap of the brand mark rasterised at the given pixel size.</summary>
        public static BitmapSource Bitmap(int pixels)
        {
            if (pixels < 16 || pixels > 1024) throw new ArgumentOutOfRangeException("pixels");
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawImage(Image, new Rect(0, 0, pixels, pixels));
            }
            // At 96 DPI one unit is one pixel, so the 64-unit tile is stretched to fit. For
            // example, 128 pixels draws it at twice its size.
            RenderTargetBitmap target = new RenderTargetBitmap(pixels, pixels, 96, 96, PixelFormats.Pbgra32);
            target.Render(visual);
            target.Freeze();
            return target;
        }
    }
}
