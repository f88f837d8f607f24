using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace ObtaVio.UI
{
    /// <summary>The AutoCAD colour index (1 to 255) as screen colours, names and a picker.</summary>
    public static class CadColourPalette
    {
        static readonly string[] names = { "", "Red", "Yellow", "Green", "Cyan", "Blue", "Magenta", "White", "Dark grey", "Light grey" };
        static readonly byte[] greys = { 51, 91, 132, 173, 214, 255 };
        /// <summary>
        /// 10 to 249 step the hue by 15 degrees every ten indexes; within each ten, pairs step the
        /// brightness down (100, 80, 60, 50, 30%) and odd indexes are the half-saturated tint.
        /// Colour 7 is black on a light background and white on a dark one.
        /// </summary>
        public static Color Display(short aci, bool light)
        {
            if (aci == 7) return light ? Colors.Black : Colors.White;
            if (aci >= 1 && aci <= 6) return new[] { Colors.Red, Colors.Yellow, Colors.Lime, Colors.Cyan, Colors.Blue, Colors.Magenta }[aci - 1];
            if (aci == 8) return Color.FromRgb(128, 128, 128);
            if (aci == 9) return Color.FromRgb(192, 192, 192);
            if (aci >= 250 && aci <= 255) return Color.FromRgb(greys[aci - 250], greys[aci - 250], greys[aci - 250]);
            if (aci < 10 || aci > 249) return light ? Colors.Black : Colors.White;
            double hue = (aci / 10 - 1) * 15, value = new[] { 1, .8, .6, .5, .3 }[aci % 10 / 2], saturation = aci % 2 == 0 ? 1 : .5;
            Func<double, byte> channel = n => { double k = (n + hue / 60) % 6; return (byte)Math.Round(255 * value * (1 - saturation * Math.Max(0, Math.Min(Math.Min(k, 4 - k), 1)))); };
            return Color.FromRgb(channel(5), channel(3), channel(1));
        }
        public static string Name(short aci, Color colour) => aci >= 1 && aci <= 9 ? aci + " " + names[aci] : "Colour " + aci + " (" + colour.R + "," + colour.G + "," + colour.B + ")";
        /// <summary>A list of the 255 colours bound to the field's value, the colour number as text.</summary>
        public static UIElement Editor(ParameterField field)
        {
            var choices = Enumerable.Range(1, 255).Select(i => new CadColourChoice((short)i, Display((short)i, true))).ToList();
            var template = new DataTemplate();
            var row = new FrameworkElementFactory(typeof(StackPanel)); row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var swatch = new FrameworkElementFactory(typeof(Border)); swatch.SetValue(FrameworkElement.WidthProperty, 24.0); swatch.SetValue(FrameworkElement.HeightProperty, 18.0); swatch.SetBinding(Border.BackgroundProperty, new Binding("Swatch"));
            var text = new FrameworkElementFactory(typeof(TextBlock)); text.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0)); text.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            row.AppendChild(swatch); row.AppendChild(text); template.VisualTree = row;
            var box = new ComboBox { ItemsSource = choices, ItemTemplate = template, MinHeight = 29 };
            box.SelectedItem = choices.FirstOrDefault(c => c.Index.ToString() == field.Value);
            box.SelectionChanged += delegate { if (box.SelectedItem is CadColourChoice c) field.Value = c.Index.ToString(); };
            return box;
        }
    }
}
