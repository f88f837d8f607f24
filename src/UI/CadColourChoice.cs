/*
 * Pairs a layer colour index with its colour, display name and a frozen preview brush.
 */
using System.Windows.Media;

namespace ObtaVio.UI
{
    /// <summary>AutoCAD layer-colour choice with its preview swatch.</summary>
    public sealed class CadColourChoice
    {
        public short Index { get; private set; }
        public string Name { get; private set; }
        public Color Colour { get; private set; }
        public Brush Swatch { get; private set; }

        internal CadColourChoice(short index, Color colour)
        {
            Index = index;
            Colour = colour;
            Name = CadColourPalette.Name(index, colour);
            // Index 7 gets a 24 by 18 swatch split into black and white halves; every other index
            // gets a solid brush.
            if (index == 7)
            {
                DrawingGroup group = new DrawingGroup();
                using (DrawingContext context = group.Open())
                {
                    context.DrawRectangle(Brushes.Black, null, new System.Windows.Rect(0, 0, 12, 18));
                    context.DrawRectangle(Brushes.White, null, new System.Windows.Rect(12, 0, 12, 18));
                }
                group.Freeze();
                Swatch = new DrawingBrush(group);
            }
            else Swatch = new SolidColorBrush(colour);
            // Freezing makes the brush read-only, so it can be shared without further changes.
            Swatch.Freeze();
        }
    }
}
