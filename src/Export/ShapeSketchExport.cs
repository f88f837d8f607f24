/*
 * Writes an HTML review page with one section per distinct fabricated shape, followed by the
 * document's validation findings. Bars marked for the schedule are grouped by
 * ScheduleDiagnostics.FabricationKey, and only the first bar in each group is drawn. Each bar's
 * vertices are projected into its own plane. Arcs given as bulge values are sampled into points
 * for an SVG polyline, and every segment gets a label at its chord midpoint. All text passes
 * through E and all numbers through N.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using ObtaVio.Core;
using ObtaVio.Scheduling;
using ObtaVio.Standards;

namespace ObtaVio.Export
{
    /// <summary>
    /// Review sketch of the scheduled bar shapes. It is an HTML document only to remain dependency-free.
    /// </summary>
    public static class ShapeSketchExport
    {
        private static string E(string s) { return WebUtility.HtmlEncode(s ?? ""); }
        /// <summary>
        /// Shows up to three decimals in invariant culture and drops trailing zeros, for example
        /// 12.5 gives "12.5", 1/3 gives "0.333" and 100 gives "100".
        /// </summary>
        private static string N(double n) { return n.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }
        public static void Write(string path, IEnumerable<Bar> source, ScheduleDocument document)
        {
            var html = new StringBuilder("<!doctype html><meta charset='utf-8'><title>OBTAVIO shape details</title><style>body{font:14px Arial;margin:24px}article{break-inside:avoid;border-top:1px solid #999;padding:20px 0}svg{width:100%;height:280px}table{border-collapse:collapse}td,th{padding:5px;border:1px solid #999}h1{color:#a00}</style>");
            // document is dereferenced without a null check, so it and its Title must be set.
            html.Append("<h1>" + E(document.Status) + "</h1><p>" + E(document.Standard) + " | " + E(document.Title.DrawingReference) + " | Revision " + E(document.Title.Revision) + "</p><p>Centreline geometry in millimetres. Exact vertex coordinates and signed bulges define every arc. Project-shape dimensions and tolerance designation require fabrication review.</p>");
            foreach (var bar in source.Where(b => b.IncludeInSchedule).GroupBy(b => ScheduleDiagnostics.FabricationKey(b)).Select(g => g.First()))
            {
                // The length evaluation is only written out for British bars.
                var length = new StandardService().Evaluate(bar, new Settings());
                if (StandardService.IsBritish(bar))
                    html.Append("<p>" + E(length.Basis) + "; calculated " + N(length.CalculatedLength) + " mm; cut " + N(length.CuttingLength) + " mm; dimensional check: " + E(bar.Detailing?.BritishShapeReviewReference) + ". " + E(length.Review) + "</p>");
                if (StandardService.IsBritish(bar) && new[] { "77", "98" }.Contains(bar.ShapeCode))
                    html.Append("<p><strong>Dimensioned spatial projection. Coordinates below describe the drawing projection; they are not the three-dimensional fabrication centreline.</strong></p>");
                // Builds a local 2D frame: x is the unit AxisX and y is normal × x, so y is
                // perpendicular to x. Each vertex offset from Origin is reduced to its dot
                // products with x and y, the out-of-plane part is dropped, and the bulge is kept.
                var axis = bar.AxisX.Unit();
                var normal = bar.PlaneNormal.Unit();
                var yAxis = V3.Cross(normal, axis).Unit();
                var vertices = bar.Vertices.Select(v => new Vertex(new V3(V3.Dot(v.Point - bar.Origin, axis), V3.Dot(v.Point - bar.Origin, yAxis), 0), v.Bulge)).ToList();
                var points = new List<V3>(); var bends = new List<string>();
                // An open bar has one segment fewer than it has vertices. A closed bar has one
                // segment per vertex, and the modulo wraps the last segment back to vertex 0.
                int n = bar.Closed ? vertices.Count : vertices.Count - 1;
                for (int i = 0; i < n; i++)
                {
                    var a = vertices[i]; var b = vertices[(i + 1) % vertices.Count].Point; var d = b - a.Point;
                    double len = d.Length; points.Add(a.Point);
                    if (Math.Abs(a.Bulge) < 1e-10) bends.Add("Segment " + (i + 1) + ": straight " + N(len));
                    else
                    {
                        // The bulge is the tangent of a quarter of the included angle, so the
                        // angle is 4·atan(bulge) and its sign gives the turn direction. The centre
                        // lies off the chord midpoint, along the chord's perpendicular. For
                        // example, bulge 1 on a 200 mm chord gives 180°, R = 200·2/4 = 100, a
                        // centre at the midpoint and a length of π·100 ≈ 314.159.
                        double included = 4 * Math.Atan(a.Bulge), radius = len * (1 + a.Bulge * a.Bulge) / (4 * Math.Abs(a.Bulge));
                        var center = (a.Point + b) * .5 + new V3(-d.Y, d.X, 0) * ((1 - a.Bulge * a.Bulge) / (4 * a.Bulge));
                        double start = Math.Atan2(a.Point.Y - center.Y, a.Point.X - center.X);
                        // 32 samples step from the start angle through the included angle, so the
                        // last sample lands on the segment's end vertex.
                        for (int s = 1; s <= 32; s++) { double t = start + included * s / 32; points.Add(center + new V3(radius * Math.Cos(t), radius * Math.Sin(t), 0)); }
                        bends.Add("Segment " + (i + 1) + ": arc centreline R=" + N(radius) + ", angle=" + N(included * 180 / Math.PI) + " deg, length=" + N(Math.Abs(included) * radius));
                    }
                }
                // Only segment start points and arc samples have been added so far, so the final
                // vertex is appended here. For a closed bar this is the first vertex again, which
                // closes the outline.
                points.Add(vertices[bar.Closed ? 0 : vertices.Count - 1].Point);
                // Width and height are at least 1, so a straight bar lying along x still gets a
                // viewBox with some height. The padding is 12% of the larger extent plus 10.
                double minX = points.Min(p => p.X), minY = points.Min(p => p.Y), width = Math.Max(1, points.Max(p => p.X) - minX), height = Math.Max(1, points.Max(p => p.Y) - minY);
                double pad = Math.Max(width, height) * .12 + 10;
                html.Append("<article><h2>" + E(bar.Member) + " / " + E(bar.Mark) + " — " + E(bar.Standard) + " / shape " + E(bar.ShapeCode) + "</h2><p>" + E(bar.Grade) + N(bar.Diameter) + "; quantity " + bar.Quantity + "; tolerance dimension: " + E(bar.Detailing?.FreeDimension) + "; detail reference: " + E(bar.Detailing?.FabricationReference) + "</p>");
                // SVG y points downward, so every y is negated, and the viewBox top is the negated
                // maximum Y minus the padding. The stroke width is 1/250 of the larger extent, so
                // line weight scales with the bar.
                html.Append("<svg xmlns='http://www.w3.org/2000/svg' viewBox='" + N(minX - pad) + " " + N(-minY - height - pad) + " " + N(width + 2 * pad) + " " + N(height + 2 * pad) + "'><polyline fill='none' stroke='#1565c0' stroke-width='" + N(Math.Max(width, height) / 250) + "' points='" + string.Join(" ", points.Select(p => N(p.X) + "," + N(-p.Y))) + "'/>");
                // Font size is 1/65 of the larger extent. Labels alternate between two sizes above
                // and three sizes below the chord midpoint, by segment index, to keep neighbouring
                // labels apart.
                double dimSize = Math.Max(width, height) / 65d;
                for (int i = 0; i < n; i++)
                {
                    var a = vertices[i]; var b = vertices[(i + 1) % vertices.Count]; var mid = (a.Point + b.Point) * .5;
                    double chord = (b.Point - a.Point).Length;
                    string label;
                    if (Math.Abs(a.Bulge) < 1e-10) label = "S" + (i + 1) + " = " + N(chord) + " mm";
                    else { double r = chord * (1 + a.Bulge * a.Bulge) / (4 * Math.Abs(a.Bulge)); label = "S" + (i + 1) + ": R " + N(r) + " / " + N(Math.Abs(4 * Math.Atan(a.Bulge)) * 180 / Math.PI) + " deg"; }
                    double labelY = -mid.Y + (i % 2 == 0 ? -dimSize * 2d : dimSize * 3d);
                    html.Append("<line stroke='#555' stroke-width='" + N(dimSize / 25d) + "' x1='" + N(mid.X) + "' y1='" + N(-mid.Y) + "' x2='" + N(mid.X) + "' y2='" + N(labelY) + "'/><text text-anchor='middle' font-family='Arial' font-size='" + N(dimSize) + "' x='" + N(mid.X) + "' y='" + N(labelY) + "'>" + E(label) + "</text>");
                }
                html.Append("</svg>");
                // BendRadius is the specified value. The R values in the list are computed from
                // the vertex geometry.
                html.Append("<p>Dimensions A onward: " + E(string.Join(" / ", bar.Dimensions.Select(N))) + "; specified centreline bend radius " + N(bar.BendRadius) + " mm</p><ul>");
                // Every bend line ends in a number, so " mm" attaches to it, for example
                // "length=314.159 mm".
                foreach (var b in bends) html.Append("<li>" + E(b) + " mm</li>");
                html.Append("</ul><table><tr><th>Vertex</th><th>X mm</th><th>Y mm</th><th>Bulge to next vertex</th></tr>");
                // The "R" format writes the bulge so that it reads back exactly, unlike the
                // three-decimal N.
                for (int i = 0; i < vertices.Count; i++) html.Append("<tr><td>" + (i + 1) + "</td><td>" + N(vertices[i].Point.X) + "</td><td>" + N(vertices[i].Point.Y) + "</td><td>" + vertices[i].Bulge.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "</td></tr>");
                html.Append("</table></article>");
            }
            html.Append("<h2>Validation findings</h2><ul>");
            // Each finding is assembled as one string and then encoded as a whole.
            foreach (var finding in document.Findings) html.Append("<li>" + E(finding.Severity + " " + finding.Code + ": " + finding.Member + " / " + finding.Marks + " " + finding.Message) + "</li>");
            html.Append("</ul>");
            // Overwrites any existing file and writes UTF-8 without a byte-order mark.
            File.WriteAllText(path, html.ToString(), new UTF8Encoding(false));
        }
    }
}
