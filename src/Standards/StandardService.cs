/*
 * Checks reinforcing-bar shapes against a SANS 282 or BS 8666 basis, computes their lengths, and
 * builds their bent centreline as a vertex list with bulges. For SANS bars, a fixed code table
 * gives the shape name and dimension count, diameter and grade select bend allowances,
 * FormulaLength validates the dimensions and applies a length formula, and CreateGeometry rebuilds
 * the local polyline that Configure places on the bar. Evaluate runs EvaluateCore and then a
 * material check, turning each ArgumentException into review text instead of letting it propagate.
 * EvaluateCore picks one of three branches: wizard-matched shapes, British shapes handled through
 * BritishShapes, or SANS coded shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;
using ObtaVio.Geometry;

namespace ObtaVio.Standards
{
public class StandardService
{
    public const string Sans = "SANS 282:2011";
    public const string British = "BS 8666:2020";
    /// <summary>
    /// Both checks are exact, case-sensitive ordinal comparisons. A standard string that differs in
    /// case or spacing matches neither, and such a bar falls through to the geometry-only paths.
    /// </summary>
    public static bool IsBritish(Bar bar) { return bar.Standard == British; }
    public static bool IsSans(Bar bar) { return string.Equals(bar.Standard, Sans, StringComparison.Ordinal); }
    /// <summary>
    /// These are the codes ShapeForCode accepts. Catalogue enumerates them and the rejection
    /// message lists them, so a new code must be added here and to the switch below.
    /// </summary>
    public static readonly string[] SupportedCodes = new string[] { "20", "37", "38", "39", "51", "52", "53", "54", "55", "60", "72" };

    /// <summary>
    /// The four allowance arrays are indexed in parallel with Sizes. Each must keep nine entries in
    /// the same diameter order. Allowances uses the Mild pair for grade R and the High pair for
    /// grade Y.
    /// </summary>
    static readonly int[] Sizes = { 6, 8, 10, 12, 16, 20, 25, 32, 40 };
    static readonly double[] MildHook = { 100, 100, 120, 120, 160, 200, 260, 320, 400 };
    static readonly double[] MildBend = { 100, 100, 100, 100, 100, 120, 160, 200, 240 };
    static readonly double[] HighHook = { 100, 100, 120, 160, 200, 240, 300, 400, 480 };
    static readonly double[] HighBend = { 100, 100, 100, 100, 120, 140, 180, 220, 260 };
    /// <summary>
    /// Several codes share one shape name: "37" and "51" both give "L". A null or unknown code
    /// reaches the default case and throws.
    /// </summary>
    public static string ShapeForCode(string code)
    {
        switch (code)
        {
            case "20": return "Straight";
            case "37": case "51": return "L"; case "38": return "U"; case "39": return "Hairpin";
            case "52": return "ThreeCorner"; case "53": return "FourCornerOut"; case "55": return "FourCornerIn"; case "54": return "Z";
            case "60": return "Link90"; case "72": return "HookedU";
            default: throw new ArgumentException("Supported SANS codes: " + string.Join(", ", SupportedCodes));
        }
    }
    public static int DimensionCount(string code)
    {
        // The call is made only for its validation. Without it, an unsupported code would silently
        // count as 2 dimensions. Worked results: "20" gives 1, "52" gives 4, "53" gives 5, "54"
        // gives 3, "60" gives 2.
        ShapeForCode(code);
        return code == "20" ? 1 : code == "52" ? 4 : code == "53" || code == "55" ? 5 : (code == "38" || code == "39" || code == "54") ? 3 : 2;
    }
    public BendAllowances Allowances(double diameter, string grade)
    {
        // The diameter must equal a tabulated size within 1e-8, so 12.5 mm is rejected rather than
        // interpolated.
        int i = Array.FindIndex(Sizes, d => Math.Abs(d - diameter) < 1e-8);
        if (i < 0) throw new ArgumentException("SANS figures 2/3: diameter must be 6, 8, 10, 12, 16, 20, 25, 32 or 40 mm; no interpolation.");
        if (grade != "R" && grade != "Y") throw new ArgumentException("Select R (250 MPa) or Y (450 MPa). Z/other steel needs an explicit verified material rule.");
        bool r = grade == "R";
        // Worked case: a 16 mm grade Y bar lands at index 4 and gets internal radius 48, bend 120,
        // hook 200 and NonPreferred false. NonPreferred covers only 6 mm for R, and both 6 and 8
        // mm for Y.
        return new BendAllowances { InternalRadius = (r ? 2 : 3) * diameter, Bend = (r ? MildBend : HighBend)[i], Hook = (r ? MildHook : HighHook)[i], NonPreferred = r ? i == 0 : i < 2 };
    }
    public IEnumerable<ShapeRule> Catalogue()
    {
        // Rules are yielded lazily, one per supported code, each marked Verified and tagged with
        // the SANS standard.
        foreach (var c in SupportedCodes) yield return new ShapeRule { Name = ShapeForCode(c), Standard = StandardService.Sans, Code = c, Source = "Table 1; figures 2/3; clauses 3.5, 4.1.1, 4.2.2, 4.2.3, 5.7", Verified = true };
    }
    static double Dim(Bar bar, int i)
    {
        // The letter in the message comes from the index, so index 2 reports dimension C. A
        // missing list, a short list, a non-finite value and a non-positive value all throw the
        // same way.
        if (bar.Dimensions == null || bar.Dimensions.Count <= i || !Bar.Finite(bar.Dimensions[i]) || bar.Dimensions[i] <= 0) throw new ArgumentException("SANS dimension " + (char)('A' + i) + " must be positive.");
        var d = bar.Dimensions[i];
        // Worked case: 125 gives 12.5 against a rounded 13, which throws. 120 gives 12 exactly,
        // which passes.
        if (Math.Abs(d / 10 - Math.Round(d / 10)) > 1e-8) throw new ArgumentException("Use bending dimensions in multiples of 10 mm (Table 3); these also meet 5.5.1's 5 mm recommendation.");
        return d;
    }
    /// <summary>
    /// Allowances runs first, so diameter and grade are always validated. Code 39 derives its
    /// radius from width B: B = 200 with d = 12 gives 88. Code 51 takes the bar's centreline
    /// BendRadius minus half a diameter. All other codes use the table minimum.
    /// </summary>
    public double InternalRadius(Bar bar) { BendAllowances a = Allowances(bar.Diameter, bar.Grade); return bar.ShapeCode == "39" ? (Dim(bar, 1) / 2 - bar.Diameter) : bar.ShapeCode == "51" ? bar.BendRadius - bar.Diameter / 2 : a.InternalRadius; }
    public double FormulaLength(Bar bar)
    {
        // Allowances and the shape check run before any dimension is read. A bar whose Shape
        // disagrees with its code is therefore rejected even when its dimensions are valid.
        BendAllowances a = Allowances(bar.Diameter, bar.Grade); if (bar.Shape != ShapeForCode(bar.ShapeCode)) throw new ArgumentException("SANS code does not match the geometry type.");
        double A = Dim(bar, 0), d = bar.Diameter, r = InternalRadius(bar);
        // A straight bar returns A without any radius, envelope or leg checks.
        if (bar.ShapeCode == "20") return A;
        // C is read only for codes that carry at least three dimensions; otherwise it stays 0 and
        // takes no part in the formulas.
        double B = Dim(bar, 1); double C = DimensionCount(bar.ShapeCode) >= 3 ? Dim(bar, 2) : 0;
        if (!Bar.Finite(r) || r < a.InternalRadius - 1e-8) throw new ArgumentException("Internal radius is below the figure 2/3 minimum.");
        // Standard-radius codes need BendRadius to be the centreline radius r + d/2. Configure
        // sets exactly that value, so this check fails only when a bar has been edited by hand.
        if (bar.ShapeCode != "39" && bar.ShapeCode != "51" && Math.Abs(bar.BendRadius - (r + d / 2)) > 1e-6) throw new ArgumentException("Nonstandard corners need code 51 (L) or a dimensioned code 99 detail.");
        if (bar.ShapeCode == "51" && Math.Abs(r - a.InternalRadius) < 1e-6) throw new ArgumentException("Use code 37 for the standard L radius.");
        if (bar.ShapeCode == "51" && Math.Abs(r / 10 - Math.Round(r / 10)) > 1e-8) throw new ArgumentException("Specify internal R in multiples of 10 mm (Table 3).");
        // Only codes 51 and 39 take their radius from input, so only they can reach this 200 mm
        // limit.
        if ((bar.ShapeCode == "51" || bar.ShapeCode == "39") && r >= 200 - 1e-8) throw new ArgumentException("Radius at/above 200 mm requires bending-yard review (Table 1, 4.2.5); not covered by this rule.");
        if (bar.ShapeCode == "52" || bar.ShapeCode == "53" || bar.ShapeCode == "55")
        {
            // E is read only for the five-dimension codes 53 and 55. For code 52 it stays 0, and
            // the E > 0 test below then skips it.
            double D = Dim(bar, 3); double E = DimensionCount(bar.ShapeCode) == 5 ? Dim(bar, 4) : 0;
            if (new[] { A, B, C, D }.Any(v => v <= r + d) || (E > 0 && E <= r + d)) throw new ArgumentException("External legs must extend beyond bend tangencies.");
            // CornerGeometry also throws on short legs or short straights. Its vertices are
            // centreline points, so one diameter is added back to get the outside envelope.
            List<Vertex> vertices = CornerGeometry(bar);
            double width = vertices.Max(v => v.Point.X) - vertices.Min(v => v.Point.X) + d;
            double height = vertices.Max(v => v.Point.Y) - vertices.Min(v => v.Point.Y) + d;
            if (Math.Max(width, height) > 18000 || Math.Min(width, height) > 2200) throw new ArgumentException("Bent-bar envelope exceeds 18 m by 2.2 m (4.1.5).");
            // Worked case, code 52 grade Y: A = B = C = D = 500 and d = 10 give r = 30. The result
            // is 2000 − 1.5·30 − 3·10 = 1925.
            return A + B + C + D + E - (bar.ShapeCode == "52" ? 1.5 : 2) * r - (bar.ShapeCode == "52" ? 3 : 4) * d;
        }
        // For the other shapes the envelope is estimated from the legs. Code 54 stacks A and C on
        // the same axis, the others take the longer of A and C, and the hairpin swaps the roles so
        // that B is the width.
        double firstLeg = B, secondLeg = bar.ShapeCode == "54" ? A + C : Math.Max(A, C);
        if (bar.ShapeCode == "39") { firstLeg = Math.Max(A, C); secondLeg = B; }
        if (Math.Max(firstLeg, secondLeg) > 18000 || Math.Min(firstLeg, secondLeg) > 2200) throw new ArgumentException("Bent-bar envelope exceeds 18 m by 2.2 m (4.1.5).");
        if (bar.ShapeCode != "39")
        {
            if (A <= r + d || B <= r + d) throw new ArgumentException("External legs must extend beyond bend tangencies.");
        }
        if (bar.ShapeCode == "38" || bar.ShapeCode == "54")
        {
            // The minimum straight is 6d for grade Y above 20 mm and 4d otherwise. So a 25 mm Y
            // bar needs 150, and a 20 mm Y bar needs 80.
            double straight = (bar.Grade == "Y" && d > 20 ? 6 : 4) * d;
            // B minus two bend zones of r + d each is the straight left between the two bends.
            if (C <= r + d || B - 2 * (r + d) < straight - 1e-8) throw new ArgumentException("Insufficient straight length between bends (4.2.2.2).");
        }
        if (bar.ShapeCode == "39" && (A <= B / 2 || C <= B / 2)) throw new ArgumentException("Hairpin legs must extend beyond semicircle tangencies.");
        if (bar.ShapeCode == "60" || bar.ShapeCode == "72")
        {
            double straight = (bar.Grade == "Y" && d > 20 ? 6 : 4) * d, mid = r + d / 2;
            // The anchor is what remains of the tabulated bend or hook allowance after subtracting
            // the arc at centreline radius mid: a quarter arc for code 60 and a half arc for code
            // 72. Worked case, code 60 with 12 mm Y: r = 36, mid = 42, anchor = 100 + 48 − 65.97 ≈
            // 82.03. A then needs A − 96 ≥ 82.03, so A ≥ 180 once A is a multiple of 10.
            double anchor = bar.ShapeCode == "60" ? a.Bend + r + d - Math.PI / 2 * mid : a.Hook + r + d - Math.PI * mid;
            if (anchor <= 0 || A - 2 * (r + d) < Math.Max(anchor, straight) - 1e-8) throw new ArgumentException("Insufficient height for end anchorage and straight between bends.");
            if (bar.ShapeCode == "60" && B - 2 * (r + d) < Math.Max(anchor, straight) - 1e-8) throw new ArgumentException("Link width cannot fit its end bends.");
            if (bar.ShapeCode == "72" && B <= (bar.Grade == "R" ? 14 : 18) * d) throw new ArgumentException("Code 72 width B must exceed 14d (R) or 18d (Y), Table 1 note 3.");
        }
        switch (bar.ShapeCode)
        {
            // Worked case, code 37 with A = 300, B = 200, d = 10 grade Y: r = 30, so the length is
            // 500 − 15 − 10 = 475.
            case "37": return A + B - .5 * r - d;
            case "38": case "54": return A + B + C - r - 2 * d;
            // Worked case, hairpin with A = 300, B = 200, C = 300 and d = 12: 600 + 114 − 18.84 =
            // 695.16.
            case "39": return A + .57 * B + C - 1.57 * d;
            case "51": return A + B - .43 * r - 1.21 * d;
            // The tabulated bend allowance is added at both ends of the link.
            case "60": return 2 * A + 2 * B + 2 * a.Bend - 1.5 * r - 3 * d;
            case "72": return 2 * A + B + 2 * a.Hook - r - 2 * d;
            default: throw new ArgumentException("Unsupported code.");
        }
    }
    /// <summary>
    /// The first step places corner points on the centreline: outside dimensions are reduced by d,
    /// and the free ends by d/2. Code 53's first leg runs toward negative X and its last leg
    /// continues outward by E. Code 55's last leg returns inward by E. Code 52 ends on its fourth
    /// leg. The radius used is the bar's centreline BendRadius.
    /// </summary>
    static List<Vertex> CornerGeometry(Bar bar)
    {
        double A = Dim(bar, 0), B = Dim(bar, 1), C = Dim(bar, 2), D = Dim(bar, 3); double d = bar.Diameter, r = bar.BendRadius;
        List<V3> points = new List<V3>();
        if (bar.ShapeCode == "52") points.AddRange(new V3[] { new V3(A - d / 2, B - d, 0), new V3(0, B - d, 0), new V3(0, 0, 0), new V3(C - d, 0, 0), new V3(C - d, D - d / 2, 0) });
        else if (bar.ShapeCode == "53") points.AddRange(new V3[] { new V3(-A + d / 2, B - d, 0), new V3(0, B - d, 0), new V3(0, 0, 0), new V3(C - d, 0, 0), new V3(C - d, D - d, 0), new V3(C - d + Dim(bar, 4) - d / 2, D - d, 0) });
        else points.AddRange(new V3[] { new V3(A - d / 2, B - d, 0), new V3(0, B - d, 0), new V3(0, 0, 0), new V3(C - d, 0, 0), new V3(C - d, D - d, 0), new V3(C - d - Dim(bar, 4) + d / 2, D - d, 0) });
        double minimum = (bar.Grade == "Y" && d > 20 ? 6 : 4) * d;
        // An end segment loses one radius, to its single bend, and only has to stay positive. An
        // interior segment loses two radii and must still leave the minimum straight.
        for (int i = 0; i < points.Count - 1; i++) if ((points[i + 1] - points[i]).Length - r * (i == 0 || i == points.Count - 2 ? 1 : 2) < (i == 0 || i == points.Count - 2 ? 1e-6 : minimum) - 1e-8) throw new ArgumentException("Insufficient end leg or straight length between bends (4.2.2.2).");
        var vertices = new List<Vertex> { new Vertex(points[0]) };
        // Each corner is replaced by two tangent points a radius back along the incoming leg and
        // forward along the outgoing leg. The first point carries bulge tan(π/8), the value for a
        // 90° arc. Its sign follows the turn direction given by the cross product's Z component.
        for (int i = 1; i < points.Count - 1; i++) { V3 inDir = (points[i] - points[i - 1]).Unit(), outDir = (points[i + 1] - points[i]).Unit(); vertices.Add(new Vertex(points[i] - inDir * r, Math.Sign(V3.Cross(inDir, outDir).Z) * Math.Tan(Math.PI / 8))); vertices.Add(new Vertex(points[i] + outDir * r)); }
        vertices.Add(new Vertex(points.Last()));
        return vertices;
    }
    public List<Vertex> CreateGeometry(Bar bar)
    {
        // The call is made only to validate; its length is discarded. Every geometry below may
        // therefore assume valid dimensions.
        FormulaLength(bar);
        double A = bar.Dimensions[0], d = bar.Diameter;
        if (bar.ShapeCode == "20") return Shapes.Create("Straight", A, 0, 0, 0);
        // Here r is the centreline radius, internal radius plus d/2. A bulge of g gives a 90° arc
        // and a bulge of 1 gives a semicircle.
        double B = bar.Dimensions[1], C = bar.Dimensions.Count > 2 ? bar.Dimensions[2] : 0; double ir = InternalRadius(bar), r = ir + d / 2, g = Math.Tan(Math.PI / 8);
        if (bar.ShapeCode == "52" || bar.ShapeCode == "53" || bar.ShapeCode == "55") return CornerGeometry(bar);
        if (bar.ShapeCode == "37" || bar.ShapeCode == "51") return Shapes.Create("L", A - d / 2, B - d / 2, 0, r);
        if (bar.ShapeCode == "38") return Shapes.Create("U", A - d / 2, B - d, C - d / 2, r);
        // The semicircle's chord runs from B − d/2 down to d/2. Its centreline radius is B/2 −
        // d/2, which matches InternalRadius for code 39 plus d/2.
        if (bar.ShapeCode == "39") return new List<Vertex> { new Vertex(new V3(A, B - d / 2, 0)), new Vertex(new V3(B / 2, B - d / 2, 0), 1), new Vertex(new V3(B / 2, d / 2, 0)), new Vertex(new V3(C, d / 2, 0)) };
        if (bar.ShapeCode == "60")
        {
            // In this list vLeg is used as the X extent and hLeg as the Y extent.
            double vLeg = B - d, hLeg = A - d;
            double anchor = Allowances(d, bar.Grade).Bend + ir + d - Math.PI / 2 * r;
            // The path starts with a tail of length anchor and runs round four 90° corners. It
            // then bends a fifth time over the first corner and ends in a second anchor-length
            // tail, so both ends overlap at one corner. The anchor matches the value FormulaLength
            // checked.
            return new List<Vertex>
            {
                new Vertex(new V3(vLeg, hLeg - r - anchor, 0)),
                new Vertex(new V3(vLeg, hLeg - r, 0), g),
                new Vertex(new V3(vLeg - r, hLeg, 0)),
                new Vertex(new V3(r, hLeg, 0), g),
                new Vertex(new V3(0, hLeg - r, 0)),
                new Vertex(new V3(0, r, 0), g),
                new Vertex(new V3(r, 0, 0)),
                new Vertex(new V3(vLeg - r, 0, 0), g),
                new Vertex(new V3(vLeg, r, 0)),
                new Vertex(new V3(vLeg, hLeg - r, 0), g),
                new Vertex(new V3(vLeg - r, hLeg, 0)),
                new Vertex(new V3(vLeg - r - anchor, hLeg, 0))
            };
        }
        if (bar.ShapeCode == "72")
        {
            // hLeg here is the Y level where the straight sides meet the two semicircular end
            // hooks.
            double vLeg = B - d, hLeg = A - d - r;
            double anchor = Allowances(d, bar.Grade).Hook + ir + d - Math.PI * r;
            // The two bottom corners are 90° arcs. The top ends are semicircles that turn inward,
            // and each ends in a tail of length anchor hanging down inside the bar.
            return new List<Vertex>
            {
                new Vertex(new V3(2 * r, hLeg - anchor, 0)),
                new Vertex(new V3(2 * r, hLeg, 0), 1),
                new Vertex(new V3(0, hLeg, 0)),
                new Vertex(new V3(0, r, 0), g),
                new Vertex(new V3(r, 0, 0)),
                new Vertex(new V3(vLeg - r, 0, 0), g),
                new Vertex(new V3(vLeg, r, 0)),
                new Vertex(new V3(vLeg, hLeg, 0), 1),
                new Vertex(new V3(vLeg - 2 * r, hLeg, 0)),
                new Vertex(new V3(vLeg - 2 * r, hLeg - anchor, 0))
            };
        }
        // Only code 54 reaches this point, because every other supported code has returned above.
        // The second bend carries −g so that it turns the opposite way, which gives the Z profile.
        return new List<Vertex> { new Vertex(new V3(0, A - d / 2, 0)), new Vertex(new V3(0, r, 0), g), new Vertex(new V3(r, 0, 0)), new Vertex(new V3(B - d - r, 0, 0), -g), new Vertex(new V3(B - d, -r, 0)), new Vertex(new V3(B - d, -C + d / 2, 0)) };
    }
    public void Configure(Bar bar)
    {
        if (StandardService.IsBritish(bar)) { BritishShapes.Configure(bar); return; }
        if (!StandardService.IsSans(bar)) throw new ArgumentException("Select the SANS basis explicitly.");
        // BendRadius must be set before CreateGeometry, because FormulaLength compares BendRadius
        // with r + d/2. Code 51 keeps the radius the user entered, since its InternalRadius is
        // read from that value.
        bar.Shape = ShapeForCode(bar.ShapeCode); if (bar.ShapeCode != "51") bar.BendRadius = InternalRadius(bar) + bar.Diameter / 2;
        // The local geometry is mapped through Origin, AxisX and AxisY. The bar is then marked
        // open before Validate runs.
        bar.Vertices = Shapes.Place(CreateGeometry(bar), bar.Origin, bar.AxisX, bar.AxisY); bar.Closed = false; bar.Validate();
    }
    static bool Matches(Bar bar, List<Vertex> expected)
    {
        // A closed bar or a different vertex count never matches.
        if (bar.Closed || bar.Vertices.Count != expected.Count) return false;
        for (int i = 0; i < expected.Count; i++)
        {
            if (Math.Abs(bar.Vertices[i].Bulge - expected[i].Bulge) > 1e-8) return false;
            // Every pairwise distance is compared, so the test does not depend on where or how the
            // polyline is placed. Bulges must also agree vertex by vertex. The comparison grows
            // with the square of the vertex count.
            for (int j = i + 1; j < expected.Count; j++) if (Math.Abs((bar.Vertices[j].Point - bar.Vertices[i].Point).Length - (expected[j].Point - expected[i].Point).Length) > 1e-5) return false;
        }
        return true;
    }
    void ValidateMaterial(Bar bar, Settings settings)
    {
        // For SANS only the diameter and grade lookup is checked, and its result is not used.
        if (IsSans(bar)) { Allowances(bar.Diameter, bar.Grade); return; }
        if (!IsBritish(bar)) throw new ArgumentException("No verified scheduling/material standard selected.");
        if (!new double[] { 6, 8, 10, 12, 16, 20, 25, 32, 40, 50 }.Contains(bar.Diameter)) throw new ArgumentException("Unsupported British nominal diameter.");
        if (!new[] { "H", "A", "B", "C", "D", "S", "X" }.Contains(bar.Grade)) throw new ArgumentException("Select British notation H/A/B/C/D/S/X; Y/R are not British grade declarations.");
        // A null specification becomes empty. Spaces are removed and letters upper-cased, so "BS
        // 4449 B500B" becomes "BS4449B500B" before the substring tests.
        string steel = (DetailingContext.SteelSpecification(bar, settings) ?? "").Replace(" ", "").ToUpperInvariant();
        if (steel.Length == 0) throw new ArgumentException("Set the drawing steel specification once in Material inputs (SBARDETAILINPUTS), or enter a per-set override.");
        // S and X are rejected only after a specification is present, so a missing specification
        // is reported first.
        if (bar.Grade == "S" || bar.Grade == "X") throw new ArgumentException("Stainless/special steel requires a verified material-specific fabrication rule; it cannot inherit carbon-steel rules.");
        // D notation needs code "00", a straight shape and a specification containing 13877-3. It
        // skips the BS 4449 checks.
        if (bar.Grade == "D") { if (bar.ShapeCode != "00" || bar.Shape != "Straight" || !steel.Contains("13877-3")) throw new ArgumentException("D notation requires a straight dowel and BS EN 13877-3 specification."); return; }
        if (!steel.Contains("BS4449") || !new[] { "B500A", "B500B", "B500C" }.Any(steel.Contains)) throw new ArgumentException("Specify BS 4449 and grade B500A, B500B or B500C.");
        // Worked cases with "BS4449B500B": notation B passes, A fails, C fails. Notation B also
        // accepts B500C. H is rejected only above 12 mm when B500A appears.
        if ((bar.Grade == "A" && !steel.Contains("B500A")) || (bar.Grade == "C" && !steel.Contains("B500C")) || (bar.Grade == "B" && !new[] { "B500B", "B500C" }.Any(steel.Contains)) || (bar.Grade == "H" && bar.Diameter > 12 && steel.Contains("B500A"))) throw new ArgumentException("British notation does not match the specified steel grade/diameter.");
    }
    public LengthEvaluation Evaluate(Bar bar, Settings settings)
    {
        var result = EvaluateCore(bar, settings);
        // A material failure keeps the computed lengths. It adds review text, and MaterialValid
        // stays false.
        try { ValidateMaterial(bar, settings); result.MaterialValid = true; }
        catch (ArgumentException ex) { result.MaterialReview = ex.Message; result.Review += " MATERIAL REVIEW: " + ex.Message; }
        // The larger of geometry and cutting length is tested with a tiny tolerance. Exceeding the
        // ceiling only appends text; the lengths are not changed.
        if (Math.Max(result.GeometryLength, result.CuttingLength) > 13000.000001)
            result.Review += " ERROR: exceeds project maximum bar length of 13,000 mm. Provide separate bars with designed laps or couplers.";
        return result;
    }
    LengthEvaluation EvaluateCore(Bar bar, Settings settings)
    {
        // This branch needs a SANS or British basis, a wizard match and a non-straight shape.
        // Straight or unmatched bars drop to the branches below.
        if ((IsSans(bar) || IsBritish(bar)) && WizardShapeCoding.Matches(bar, out WizardShapeMatch match) && bar.Shape != "Straight")
        {
            double true_length = Lengths.BarLength(bar);
            // The length comes from the drawn geometry, not from a formula. The cut is always
            // rounded up: to 25 mm for British bars and 50 mm for SANS.
            var wizard_result = new LengthEvaluation { GeometryLength = true_length, CalculatedLength = true_length, CuttingLength = Lengths.Round(true_length, IsBritish(bar) ? 25 : 50, "Up") };
            // Any failed check replaces Review but keeps the lengths, and RulesApplied then stays
            // false.
            try
            {
                if (match.Dimensions.Any(v => v <= 0)) throw new ArgumentException("Every scheduled outside dimension must remain positive after rounding.");
                if (IsBritish(bar))
                {
                    BritishShapes.Validate(bar);
                    if (match.Radius - bar.Diameter / 2 < BritishShapes.MinimumRadius(bar.Diameter) - 1e-6) throw new ArgumentException("Internal radius is below the British scheduling minimum.");
                    // For shapes other than 12, a radius more than d/2 above the British minimum
                    // is treated as a non-standard mandrel.
                    if (bar.ShapeCode != "12" && match.Radius - bar.Diameter / 2 > BritishShapes.MinimumRadius(bar.Diameter) + bar.Diameter / 2 + 1e-6) throw new ArgumentException("Non-standard mandrel requires shape 99 (clause 7.6).");
                }
                else
                {
                    BendAllowances allowances = Allowances(bar.Diameter, bar.Grade);
                    if (match.Radius - bar.Diameter / 2 < allowances.InternalRadius - 1e-6) throw new ArgumentException("Internal radius is below the figure 2/3 minimum.");
                    if (bar.ShapeCode == "51" && Math.Abs((bar.BendRadius - bar.Diameter / 2) / 10 - Math.Round((bar.BendRadius - bar.Diameter / 2) / 10)) > 1e-7) throw new ArgumentException("Specify internal R in multiples of 10 mm (Table 3).");
                }
                // British bars always take 4d here, because the 6d case requires the SANS basis.
                double minimum = IsSans(bar) && bar.Grade == "Y" && bar.Diameter > 20 ? 6 * bar.Diameter : 4 * bar.Diameter;
                // Only straight segments (bulge near zero) that start at an interior vertex are
                // tested. The first and last segments are skipped. Worked case: with 5 vertices, i
                // runs 1..2 and tests segments 1–2 and 2–3.
                for (int i = 1; i < bar.Vertices.Count - 2; i++) if (Math.Abs(bar.Vertices[i].Bulge) < 1e-9 && (bar.Vertices[i + 1].Point - bar.Vertices[i].Point).Length < minimum - 1e-6) throw new ArgumentException("Insufficient straight length between bends; need at least " + minimum + " mm.");
                if (IsBritish(bar))
                {
                    // Worked cases: d = 16 gives max(80, 90) = 90, and d = 20 gives 100.
                    double britishLeg = Math.Max(5 * bar.Diameter, 90);
                    if ((bar.Vertices[1].Point - bar.Vertices[0].Point).Length < britishLeg - 1e-6 || (bar.Vertices.Last().Point - bar.Vertices[bar.Vertices.Count - 2].Point).Length < britishLeg - 1e-6) throw new ArgumentException("End legs need at least " + britishLeg + " mm straight beyond the bend (clause 7.4).");
                }
                wizard_result.RulesApplied = true;
                wizard_result.Basis = (IsBritish(bar) ? British : Sans) + " code " + bar.ShapeCode + "; checked wizard centreline";
                wizard_result.Review = wizard_result.Basis + ". Outside dimensions rounded to " + (IsBritish(bar) ? "5" : "10") + " mm; cutting length from the actual straight and arc geometry, rounded UP to " + (IsBritish(bar) ? "25" : "50") + " mm. Keep the dimensioned shape detail with the schedule. Anchorage and reinforcement design checks remain separate.";
            }
            catch (ArgumentException ex) { wizard_result.Review = (IsBritish(bar) ? "INVALID BS INPUT: " : "INVALID SANS INPUT: ") + ex.Message; }
            return wizard_result;
        }
        if (IsBritish(bar))
        {
            double true_length = Lengths.BarLength(bar);
            // The result starts as measured geometry rounded with the project settings. That is
            // what remains if any step below throws.
            var British_result = new LengthEvaluation { GeometryLength = true_length, CalculatedLength = true_length, CuttingLength = Lengths.Round(true_length, settings.CuttingIncrement, settings.Rounding), Review = "BS 8666:2020 shape 99 / unsupported shape: dimensioned project sketch and bending-yard review required; measured geometry only." };
            try
            {
                var rule = BritishShapes.Get(bar.ShapeCode);
                double formula = BritishShapes.FormulaLength(bar);
                bool standard = rule.CanGenerate && BritishShapes.GeometryMatches(bar);
                var reviewed = BritishShapes.Reviewed(bar);
                if ((bar.ShapeCode == "00" || bar.ShapeCode == "01") && !standard) throw new ArgumentException("Straight/stock geometry must match dimension A.");
                // Non-matching geometry, shape 67, and shape 12 with an internal radius above 200
                // all need a recorded review. Without one, the formula length is returned rounded
                // up to 25 mm, and RulesApplied stays false.
                if (!standard || bar.ShapeCode == "67" || (bar.ShapeCode == "12" && bar.BendRadius - bar.Diameter / 2 > 200))
                {
                    if (!reviewed)
                    {
                        British_result.Basis = rule.Reference + "; unverified dimensional calculation: " + rule.Formula;
                        British_result.CalculatedLength = formula;
                        British_result.CuttingLength = Lengths.Round(formula, 25, "Up");
                        British_result.Review = "BS shape " + bar.ShapeCode + ": calculated dimensions are valid; dimensional/geometry review is missing or stale. Use SBARBS to record the checked drawing reference.";
                        return British_result;
                    }
                }
                // For these shapes the measured centreline replaces the formula value.
                if (BritishShapes.NeedsAccurateGeometry(bar.ShapeCode)) formula = true_length;
                British_result.CalculatedLength = formula; British_result.CuttingLength = Lengths.Round(formula, 25, "Up"); British_result.RulesApplied = true;
                British_result.Basis = rule.Reference + (BritishShapes.NeedsAccurateGeometry(bar.ShapeCode) ? "; checked true centreline geometry" : "; " + rule.Formula);
                British_result.Review = British_result.Basis + ". " + (reviewed ? "Dimensional review: " + bar.Detailing.BritishShapeReviewReference + ". " : "") + "Cut UP to 25 mm (clause 7.2); structural detailing checks remain separate.";
                British_result.Review += BritishShapes.SupplyInstruction(bar);
                if (rule.Spatial) British_result.Review += " Drawing is a dimensioned projection, not the spatial centreline. Cutting length comes from the spatial shape dimensions.";
                if (bar.ShapeCode == "01") British_result.Review += " Indicative stock length; actual delivery length requires supplier agreement.";
                if (bar.ShapeCode == "12" && bar.BendRadius - bar.Diameter / 2 > 200) British_result.Review += " Specified radius exceeds practical continuous-bending range; agree segmented fabrication with the bending yard.";
            }
            catch (ArgumentException ex) { British_result.Review = "INVALID BS INPUT: " + ex.Message + " Measured geometry only; not a fabrication length."; }
            return British_result;
        }
        double length = Lengths.BarLength(bar);
        var result = new LengthEvaluation { GeometryLength = length, CalculatedLength = length, CuttingLength = Lengths.Round(length, settings.CuttingIncrement, settings.Rounding), Review = "Geometry only; SANS 282:2011 rules not applied" };
        // Bars on neither basis keep the geometry-only result.
        if (!IsSans(bar)) return result;
        // Shape 99 gets a 50 mm upward rounding of its measured length without any rule checks,
        // and RulesApplied stays false.
        if (bar.ShapeCode == "99") { result.CuttingLength = Lengths.Round(length, 50, "Up"); result.Basis = "SANS shape 99; dimensioned special"; result.Review = "Shape 99: use the accompanying dimensioned shape detail; fabrication review required. True centreline cut rounded UP to 50 mm. Anchorage and lap adequacy remain project checks."; return result; }
        try {
            // The formula runs first and validates the dimensions. The drawn vertices must then
            // match the regenerated geometry before any lengths are replaced. On failure, the
            // measured length with project rounding remains.
            double calculated = FormulaLength(bar);
            if (!Matches(bar, CreateGeometry(bar))) throw new ArgumentException("DWG geometry does not match the coded external dimensions.");
            result.CalculatedLength = calculated;
            result.CuttingLength = Lengths.Round(calculated, 50, "Up");
            result.RulesApplied = true;
            result.Basis = "SANS Table 1 approximation";
            result.Review = "SANS 282:2011 code " + bar.ShapeCode + "; Table 1 / figs 2-3; cut UP 50 mm (3.5, 5.7). Schedule/title block and fabrication review required.";
            if (Allowances(bar.Diameter, bar.Grade).NonPreferred) result.Review += " Non-preferred size.";
            if (bar.Mark.Length > 3) result.Review += " Mark exceeds three characters (5.3).";
        } catch (ArgumentException ex) { result.Review = "INVALID SANS INPUT: " + ex.Message + " Displayed cut is GEOMETRY ONLY; not a fabrication length."; }
        return result;
    }
    public double CalculatedLength(Bar bar)
    {
        // Any wizard-matched bar, whatever its standard, and any shape 99 return the measured
        // length without rounding. Unlike Evaluate, this method lets validation exceptions
        // propagate.
        if (WizardShapeCoding.Matches(bar, out _) || bar.ShapeCode == "99") return Lengths.BarLength(bar);
        return IsSans(bar) ? FormulaLength(bar) : (IsBritish(bar) ? BritishShapes.FormulaLength(bar) : Lengths.BarLength(bar));
    }
    /// <summary>
    /// The review is evaluated with default Settings, which affect only the rounding in the
    /// geometry-only paths.
    /// </summary>
    public string Review(Bar bar) { return Evaluate(bar, new Settings()).Review; }
}
}
