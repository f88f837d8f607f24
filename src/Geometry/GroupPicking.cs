/*
 * Checks picked points for a bar group and turns them into the zone's unit axis and a bar
 * direction, both of which must lie in the drawing plane given by the normal. BarVector calls
 * ZoneAxis first, so zone errors are reported before bar errors.
 */
using System;
using ObtaVio.Core;

namespace ObtaVio.Geometry
{
    public static class GroupPicking
    {
        const double Tolerance = 1e-6;

        public static V3 ZoneAxis(V3 start, V3 end, V3 normal)
        {
            var value = end - start;
            if (!Bar.Finite(value.Length) || value.Length < Tolerance) throw new ArgumentException("The zone start and end are the same point. Pick a different zone end across the row of bars.");
            // Tests the offset before it is normalised, so the 1e-6 tolerance is a distance out of
            // the plane.
            if (Math.Abs(V3.Dot(value, normal.Unit())) > Tolerance) throw new ArgumentException("Pick the zone end in the current drawing plane.");
            return value.Unit();
        }

        public static V3 BarVector(V3 start, V3 end, V3 far, V3 normal, bool perpendicular = true)
        {
            var axis = ZoneAxis(start, end, normal);
            var run = far - start;
            if (!Bar.Finite(run.Length) || run.Length < Tolerance) throw new ArgumentException("The bar endpoint is the zone start. Pick a point away from the start to give the bars a length.");
            if (Math.Abs(V3.Dot(run, normal.Unit())) > Tolerance) throw new ArgumentException("Pick the bar endpoint in the current drawing plane.");
            // Removes the component along the axis. Example: axis (1,0,0) and run (3,4,0) give
            // (0,4,0). With perpendicular false, that run throws because its unit dot with the
            // axis is 0.6, and a run already at right angles is returned as it is.
            var value = run - axis * V3.Dot(run, axis);
            if (value.Length < Tolerance) throw new ArgumentException("That point is on the zone line. Pick a point to either side of it, in the direction the bars should run.");
            if (!perpendicular && Math.Abs(V3.Dot(run.Unit(), axis)) > Tolerance) throw new ArgumentException("Pick the bar endpoint perpendicular to the zone line.");
            return perpendicular ? value : run;
        }
    }
}
