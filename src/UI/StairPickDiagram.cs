/*
 * Draws a fixed guide picture of a stair flight in plan or in section, showing the user which
 * point to pick next with an orange numbered dot. All drawing happens in OnRender on a 420 by 225
 * design grid that is stretched to the control's actual size, so every coordinate below is in that
 * grid. StairPickInstructions.Plan(Step) chooses plan or section. Landing swaps the labels and
 * drops the treads and walking arrow for a flat landing. Step and Landing are plain properties, so
 * changing them shows nothing until the element renders again.
 */
using System.Windows;
using System.Windows.Media;
using ObtaVio.Geometry;

namespace ObtaVio.UI
{
    public sealed class StairPickDiagram : FrameworkElement
    {
        public StairPickStep Step { get; set; }
        public bool Landing { get; set; }

        /// <summary>
        /// Only the height has a floor of 175; width has none, so the two scale factors in OnRender
        /// can differ and the picture may stretch unevenly.
        /// </summary>
        public StairPickDiagram() { MinHeight = 175; }

        /// <summary>
        /// Places the text's top-left corner at (x, y) in Segoe UI with invariant culture; the
        /// pixels-per-dip argument is fixed at 1 rather than read from the display.
        /// </summary>
        static void Text(DrawingContext d, string s, double x,
            double y, Brush ink, double size = 12)
        {
            d.DrawText(new FormattedText(s,
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), size, ink, 1), new Point(x, y));
        }
        static void Line(DrawingContext d, Brush ink, double x,
            double y, double xx, double yy, double width = 2)
        {
            d.DrawLine(new Pen(ink, width), new Point(x, y),
                new Point(xx, yy));
        }

        /// <summary>
        /// A radius-12 disc, orange when active and blue otherwise, with a white rim; the (-4, -9)
        /// text offset suits a single digit, and the callers here pass only 1 to 5.
        /// </summary>
        void Dot(DrawingContext d, int number, double x,
            double y, bool active)
        {
            d.DrawEllipse(active ? Brushes.DarkOrange : Brushes.DodgerBlue,
                new Pen(Brushes.White, 2), new Point(x, y), 12, 12);
            Text(d, number.ToString(), x - 4, y - 9, Brushes.White, 13);
        }

        protected override void OnRender(DrawingContext d)
        {
            // The background and border are drawn before the scale is pushed, so they cover the
            // real bounds rather than the design grid.
            d.DrawRectangle(Brushes.White,
                new Pen(Brushes.LightGray, 1),
                new Rect(0, 0, ActualWidth, ActualHeight));
            // For example, at 840 by 450 each grid unit becomes 2 units in both directions; the
            // matching Pop comes at the end of the method.
            d.PushTransform(new ScaleTransform(ActualWidth / 420,
                ActualHeight / 225));
            if (StairPickInstructions.Plan(Step))
            {
                Text(d, Landing ? "FLAT LANDING — PLAN" : "STAIRS — PLAN",
                    18, 10, Brushes.DodgerBlue, 15);
                // The flight outline spans x 70 to 340 and y 65 to 165, and the three pick dots
                // below sit on three of its corners.
                d.DrawRectangle(new SolidColorBrush(Color.FromRgb(235, 245, 255)),
                    new Pen(Brushes.SlateGray, 2),
                    new Rect(70, 65, 270, 100));
                // Eight lines at 30-unit spacing (x = 100 to 310) split the 270-wide outline into
                // nine treads; a landing has none.
                if (!Landing)
                    for (int a = 1; a < 9; a++)
                        Line(d, Brushes.LightSlateGray,
                            70 + 30 * a, 65, 70 + 30 * a, 165, 1);
                // Dots are numbered in pick order, and only the one whose step matches Step turns
                // orange.
                Dot(d, 1, 70, 65, Step == StairPickStep.PlanStart);
                Dot(d, 2, 340, 65, Step == StairPickStep.PlanEnd);
                Dot(d, 3, 70, 165, Step == StairPickStep.PlanWidth);
                Text(d, Landing ? "First corner" : "LOWER END",
                    35, 37, Brushes.Black);
                Text(d, Landing ? "Next corner" : "UPPER END",
                    285, 37, Brushes.Black);
                Text(d, "Opposite side sets WIDTH", 90, 185,
                    Brushes.Black);
                if (!Landing)
                {
                    // A shaft from x 135 to 275 plus two short strokes forming the arrowhead.
                    Line(d, Brushes.ForestGreen, 135, 115, 275, 115, 3);
                    Line(d, Brushes.ForestGreen, 275, 115, 262, 105, 3);
                    Line(d, Brushes.ForestGreen, 275, 115, 262, 125, 3);
                    Text(d, "walk UP", 175, 128, Brushes.ForestGreen);
                }
            }
            else
            {
                Text(d, "STAIRS — SECTION", 18, 10,
                    Brushes.DodgerBlue, 15);
                if (Landing)
                {
                    // A landing in section is a plain slab rectangle whose bottom edge, drawn in
                    // orange, is the line to pick.
                    d.DrawRectangle(new SolidColorBrush(Color.FromRgb(235, 245, 255)),
                        new Pen(Brushes.Gray, 2),
                        new Rect(55, 85, 310, 65));
                    Line(d, Brushes.DarkOrange, 55, 150, 365, 150, 4);
                    Text(d, "Click this BOTTOM line",
                        95, 170, Brushes.Black);
                    // At the LandingSide step a dot inside the slab marks where the second click
                    // goes.
                    if (Step == StairPickStep.LandingSide)
                    {
                        d.DrawEllipse(Brushes.DarkOrange, null,
                            new Point(200, 115), 8, 8);
                        Text(d, "Inside concrete", 140, 55,
                            Brushes.Black);
                    }
                }
                else
                {
                    Line(d, Brushes.SlateGray, 32, 185, 110, 185, 2);
                    // The sloping soffit runs from (110, 185) to (300, 80) and turns orange while
                    // the sloping line itself is being picked.
                    Line(d, Step == StairPickStep.SectionLine
                         ? Brushes.DarkOrange
                        : Brushes.DodgerBlue, 110, 185, 300, 80, 4);
                    Line(d, Brushes.SlateGray, 300, 80, 390, 80, 2);
                    Line(d, Brushes.Gray, 32, 158, 104, 158, 2);
                    // Seven steps of 15 rise and 28 going climb from (104, 158) to (300, 53): 158
                    // − 7 × 15 = 53 and 104 + 7 × 28 = 300, meeting the upper landing line.
                    for (int a = 0; a < 7; a++)
                    {
                        double x = 104 + a * 28, y = 158 - a * 15;
                        Line(d, Brushes.Gray, x, y, x, y - 15, 1);
                        Line(d, Brushes.Gray, x, y - 15, x + 28, y - 15, 1);
                    }
                    Line(d, Brushes.Gray, 300, 53, 390, 53, 2);
                    Text(d, "LOWER landing", 15, 202, Brushes.Black);
                    Text(d, "UPPER landing", 292, 20, Brushes.Black);
                    Text(d, "Sloping bottom line", 120, 90,
                        Brushes.DodgerBlue);
                    // Each end-point step shows one active numbered dot; any other step, such as
                    // SectionLine, marks both soffit ends with small plain dots instead.
                    if (Step == StairPickStep.LowerLanding) Dot(d, 4, 32, 185, true);
                    else if (Step == StairPickStep.UpperLanding) Dot(d, 5, 390, 80, true);
                    else if (Step == StairPickStep.SectionLowerEnd) Dot(d, 1, 110, 185, true);
                    else if (Step == StairPickStep.SectionUpperEnd) Dot(d, 2, 300, 80, true);
                    else
                    {
                        d.DrawEllipse(Brushes.DodgerBlue, null,
                            new Point(110, 185), 5, 5);
                        d.DrawEllipse(Brushes.DodgerBlue, null,
                            new Point(300, 80), 5, 5);
                    }
                }
            }
            // Removes the scale pushed at the start of the method.
            d.Pop();
        }
    }
}
