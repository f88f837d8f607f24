using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;

namespace ObtaVio.Geometry
{
    /// <summary>Geometry used to place a bar so its whole circle clears coded links.</summary>
    public static class CageClearance
    {
        /// <summary>Distance from the outer face to a bar centre/tangent contact in a coded rectangular link.</summary>
        public static double CornerInset(double cover, double linkDiameter, double radius, double barDiameter)
        {
            // A centred bar can make contact along the link arc (inset by radius + D/2), but a bar nearer one wall
            // makes its first contact with the adjacent bend.  The larger inset is therefore required everywhere.
            double rc = (linkDiameter + barDiameter) / 2;
            // For a 10 mm link with 6 mm radius around a 20 mm bar, rc is 15 and the bend term is
            // about 12.4, so the straight-wall contact of 15 governs.
            return cover + linkDiameter / 2 + Math.Max(rc, radius - (radius - rc) / Math.Sqrt(2));
        }

        public static bool Encloses(IEnumerable<Vertex> outline, double radius, double linkDiameter,
            V3 center, double barDiameter)
        {
            var pts = outline.Select(v => v.Point).ToList();
            double xmin = pts.Min(p => p.X), xmax = pts.Max(p => p.X), ymin = pts.Min(p => p.Y), ymax = pts.Max(p => p.Y);
            // dx and dy are the rounded-rectangle signed-distance terms: offsets beyond the inner
            // rectangle left after removing the corner radius.
            double dx = Math.Abs(center.X - (xmin + xmax) / 2) - ((xmax - xmin) / 2 - radius);
            double dy = Math.Abs(center.Y - (ymin + ymax) / 2) - ((ymax - ymin) / 2 - radius);
            double signedDistance = Math.Sqrt(Math.Pow(Math.Max(dx, 0), 2) + Math.Pow(Math.Max(dy, 0), 2))
                + Math.Min(Math.Max(dx, dy), 0) - radius;
            // The bar's centre must sit at least half of link plus bar diameter inside the link
            // centreline, with a micro-tolerance.
            return signedDistance <= -(linkDiameter + barDiameter) / 2 + 1e-6;
        }
    }
}
