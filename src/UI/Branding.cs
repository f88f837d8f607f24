/*
 * Provides the shared OBTAVIO logo bitmap and a helper that places it to the left of a title
 * element.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ObtaVio.UI
{
    /// <summary>Shared mark for OBTAVIO windows and palettes.</summary>
    public static class Branding
    {
        /// <summary>
        /// The bitmap is rendered at 256 pixels on first access and then reused by every caller.
        /// </summary>
        private static readonly Lazy<BitmapSource> logo = new Lazy<BitmapSource>(delegate
        {
            return BrandAssets.BrandMark.Bitmap(256);
        });

        public static BitmapSource Logo { get { return logo.Value; } }

        /// <summary>
        /// Size sets both image width and height; the title is added last so it fills the rest of
        /// the panel, and its VerticalAlignment is overwritten.
        /// </summary>
        public static FrameworkElement WithLogo(FrameworkElement title, double size = 44)
        {
            DockPanel panel = new DockPanel { LastChildFill = true };
            Image image = new Image
            {
                Source = Logo,
                Width = size, Height = size, Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(image, "OBTAVIO logo");
            DockPanel.SetDock(image, Dock.Left);
            panel.Children.Add(image);
            title.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(title);
            return panel;
        }
    }
}
