/*
 * Checks, measures and draws bars scheduled by British shape code. A static catalogue maps each
 * code to its dimension letters, free dimension and flags. Per-diameter tables, read through one
 * shared index, supply the radius, end-projection and hook minima. Validate enforces the dimension
 * count, 5 mm multiples and per-shape minima; FormulaLength, CreateGeometry and RecordReview call
 * it first, so they reject a bad bar by throwing. Configure normalises the bar, builds centreline
 * vertices through CreateGeometry and Fillet, and places them on the bar's axes, while Signature
 * hashes the bar so that a recorded review lapses once a hashed field changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;
using ObtaVio.Geometry;
namespace ObtaVio.Standards {
    // Rules without drawable reference geometry intentionally reject sketching and require shape 99/manual review.
    public static class BritishShapes {
        /// <summary>
        /// Builds one catalogue entry. generate marks shapes that CreateGeometry can draw and
        /// GeometryMatches can compare; spatial marks the only shapes Validate lets be closed.
        /// </summary>
        static BritishShapeRule Rule(string code, string name, string dimensions, string free, string formula,
            bool generate = false, bool spatial = false) {
            return new BritishShapeRule { Code = code, Name = name, Dimensions = dimensions, FreeDimension = free,
                Formula = formula, CanGenerate = generate, Spatial = spatial };
        }

        /// <summary>
        /// Each Dimensions string lists the scheduled letters, and R there means the bend-radius
        /// field rather than a list entry. Formula is display text only: FormulaLength computes
        /// lengths in its own switch, so a change to one must be made in the other. Codes must stay
        /// unique because Get uses SingleOrDefault.
        /// </summary>
        public static readonly BritishShapeRule[] Catalogue = new BritishShapeRule[] {
            Rule("00", "Straight", "A", "", "A", true), Rule("01", "Stock length", "A", "", "A", true),
            Rule("11", "Right angle", "AB", "B", "A+B-0.5r-d", true), Rule("12", "Specified-radius right angle", "ABR", "B", "A+B-0.43R-1.2d", true),
            Rule("13", "Semicircular return", "ABC", "C", "A+0.57B+C-1.6d", true),
            Rule("14", "Acute return", "ABCD", "C", "A+C"), Rule("15", "Obtuse bend", "ABCD", "C", "A+C"),
            Rule("21", "U bar", "ABC", "C", "A+B+C-r-2d", true), Rule("22", "Right angle and return", "ABCD", "D", "A+B+0.57C+D-0.5r-2.6d", true),
            Rule("23", "Z bar", "ABC", "C", "A+B+C-r-2d", true), Rule("24", "Crank with perpendicular end legs", "ABCDE", "C", "A+B+C"),
            Rule("25", "Two sloping ends", "ABCDE", "E", "A+B+E"), Rule("26", "Crank", "ABCDE", "C", "A+B+C"),
            Rule("27", "Crank and downward bob", "ABCDE", "C", "A+B+C-0.5r-d"), Rule("28", "Crank and upward bob", "ABCDE", "C", "A+B+C-0.5r-d"),
            Rule("29", "Acute crank", "ABCDE", "C", "A+B+C"), Rule("31", "Three bends inward", "ABCD", "D", "A+B+C+D-1.5r-3d", true),
            Rule("32", "Three bends outward", "ABCD", "D", "A+B+C+D-1.5r-3d", true), Rule("33", "Two semicircular returns", "ABC", "C", "2A+1.7B+2C-4d"),
            Rule("34", "Crank with downward return", "ABCDEF", "E", "A+B+C+E-0.5r-d"), Rule("35", "Crank with upward return", "ABCDEF", "E", "A+B+C+E-0.5r-d"),
            Rule("36", "U bar with sloping end", "ABCDEF", "D", "A+B+C+D-r-2d"), Rule("41", "Four bends inward", "ABCDE", "E", "A+B+C+D+E-2r-4d", true),
            Rule("44", "Four bends outward", "ABCDE", "E", "A+B+C+D+E-2r-4d", true), Rule("46", "Double crank", "ABCDEF", "E", "A+2B+C+E"),
            Rule("47", "U link with hooks", "ABCD", "C/D", "2A+B+2C+2q-3r-6d", true), Rule("48", "U link with 135 degree ears", "ABCD", "C/D", "2A+B+2C-r-2d"),
            Rule("51", "Rectangular link with bobs", "ABCD", "C/D", "2(A+B+C)-2.5r-5d", true), Rule("52", "Rectangular link with 135 degree ears", "ABCD", "C/D", "2(A+B)+2C-1.5r-3d"),
            Rule("56", "Five-sided link", "ABCDEF", "E/F", "A+B+C+D+2E-1.5r-3d"), Rule("63", "Double U link", "ABCD", "C/D", "2A+3B+2C-3r-6d", true),
            Rule("64", "Interlocking link", "ABCDEF", "F", "A+B+C+2D+E+F-3r-6d", true), Rule("67", "Circular arc", "ABCR", "", "A", true),
            Rule("75", "Circular link with lap", "AB", "", "pi(A-d)+B+25", true), Rule("77", "Helix", "ABC", "", "C*sqrt([pi(A-d)]^2+B^2)", false, true),
            Rule("98", "Spatial chair", "ABCD", "D", "A+2B+C+D-2r-4d", false, true), Rule("99", "Dimensioned special shape", "", "Project sketch", "Measured centreline or checked spatial calculation")
        };
        /// <summary>
        /// Builds a new array in catalogue order on each call; Get uses it for its error message.
        /// </summary>
        public static string[] Codes { get { return Catalogue.Select(r => r.Code).ToArray(); } }
        /// <summary>
        /// SingleOrDefault returns null for an unknown or null code, which becomes the
        /// ArgumentException below. A duplicated code in Catalogue would instead make it throw
        /// InvalidOperationException.
        /// </summary>
        public static BritishShapeRule Get(string code) {
            var rule = Catalogue.SingleOrDefault(r => r.Code == code);
            if (rule == null) throw new ArgumentException("BS 8666:2020 shape code must be one of: " + string.Join(", ", Codes));
            return rule;
        }
        // Counts the latest dimension letter; R is the radius/curvature field, not a numbered bar leg.
        public static int DimensionCount(string code) {
            char[] letters = Get(code).Dimensions.Where(c => c != 'R').ToArray();
            // The count is the highest letter's position plus one, not the number of letters, so
            // Validate expects a contiguous list from A. For example "ABCR" drops R and leaves C
            // as the highest letter, giving 3; shape 99's empty string gives 0.
            return letters.Length == 0 ? 0 : letters.Max(c => c - 'A') + 1;
        }
        // Nominal diameters d
        static readonly double[] Sizes = { 6, 8, 10, 12, 16, 20, 25, 32, 40, 50 };
        // Minimum bend radius r per diameter
        static readonly double[] Radii = { 12, 16, 20, 24, 32, 70, 87, 112, 140, 175 };
        // Minimum end projection per diameter
        static readonly double[] Ends = { 110, 115, 120, 125, 140, 190, 235, 305, 380, 475 };
        // Links require this larger end projection.
        static readonly double[] LinkEnds = { 110, 115, 130, 155, 210, 290, 365, 465, 580, 725 };
        // Table 2 standard hook width; none for 50 mm
        static readonly double[] Hooks = { 45, 60, 70, 85, 115, 200, 250, 320, 400, double.NaN };
        /// <summary>
        /// Maps a diameter to its Sizes index by exact double equality, so 12 gives index 3 but
        /// 12.5 throws. Radii, Ends, LinkEnds and Hooks are read with that same index, so all five
        /// tables must keep the same length and order.
        /// </summary>
        static int Size(double diameter) { int i = Array.IndexOf(Sizes, diameter); if (i < 0) throw new ArgumentException("Select a British nominal diameter from 6 to 50 mm."); return i; }
        public static double MinimumRadius(double diameter) { return Radii[Size(diameter)]; }
        // Minimum end projection; links use the larger link table.
        public static double MinimumProjection(double diameter, bool link = false) { return (link ? LinkEnds : Ends)[Size(diameter)]; }
        // Standard hook width; a 50 mm bar has none and needs a reviewed shape 99.
        public static double HookWidth(double diameter) {
            double width = Hooks[Size(diameter)];
            // NaN marks the size without a hook, and the finiteness check turns it into this
            // exception.
            if (!Bar.Finite(width)) throw new ArgumentException("A 50 mm standard hook is unavailable in Table 2; use a reviewed shape 99.");
            return width;
        }
        /// <summary>
        /// Reads leg i (0 for A, 1 for B, and so on) and rejects a missing, non-finite, zero or
        /// negative entry, naming its letter in the message.
        /// </summary>
        static double Dim(Bar b, int i) {
            if (b.Dimensions == null || b.Dimensions.Count <= i || !Bar.Finite(b.Dimensions[i]) || b.Dimensions[i] <= 0)
                throw new ArgumentException("British dimension " + (char)('A' + i) + " must be finite and positive.");
            return b.Dimensions[i];
        }
        static void Require(bool ok, string message) { if (!ok) throw new ArgumentException(message); }
        /// <summary>
        /// The 1e-6 tolerance lets a value that equals the minimum after floating-point rounding
        /// pass; the message prints the minimum with up to three decimals.
        /// </summary>
        static void AtLeast(double value, double minimum, string name) { Require(value + 1e-6 >= minimum, name + " must be at least " + minimum.ToString("0.###") + " mm."); }
        static void Same(double a, double b, string names) { Require(Math.Abs(a - b) < 1e-6, names + " must be equal."); }
        public static void Validate(Bar b) {
            // Get and MinimumRadius run before the shape 99 exit, so even a special shape must
            // carry a catalogued code and a tabulated diameter.
            var rule = Get(b.ShapeCode); double d = b.Diameter, r = MinimumRadius(d);
            if (b.ShapeCode == "99") return;
            // Only spatial rules, 77 and 98, may be marked closed.
            Require(!b.Closed || rule.Spatial, "Standard bent shapes require open bar ends with the scheduled tails/lap; a closed geometric loop cannot replace the anchorage detail.");
            // A different free dimension must be scheduled as shape 99.
            Require(string.IsNullOrEmpty(b.Detailing?.FreeDimension) || b.Detailing.FreeDimension == rule.FreeDimension, "A different free dimension requires shape 99 and a dimensioned sketch.");
            // Fixing the count here means Dim below never reads past the list for the rule's
            // letters.
            Require(b.Dimensions.Count == DimensionCount(b.ShapeCode), "Shape " + b.ShapeCode + " needs dimensions " + rule.Dimensions + " (R uses the radius field).");
            foreach (char c in rule.Dimensions.Where(c => c != 'R')) {
                double v = Dim(b, c - 'A');
                // Every listed letter must be a multiple of 5 mm, except the helix turn count C.
                // For example, 125 / 5 = 25 passes, while 127 / 5 = 25.4 fails.
                if (b.ShapeCode != "77" || c != 'C') Require(Math.Abs(v / 5 - Math.Round(v / 5)) < 1e-7, "British scheduling dimensions must be in multiples of 5 mm (clause 7.2).");
            }
            if (b.ShapeCode == "00" || b.ShapeCode == "01") return;
            if (b.ShapeCode == "77") {
                // For the helix, A is its diameter, B the pitch and C the turn count, matching how
                // FormulaLength uses them.
                Require(Dim(b, 0) > d, "Helix diameter must exceed bar diameter.");
                AtLeast(Dim(b, 1), d, "Helix pitch");
                Require(Dim(b, 2) <= 10000, "Limit the helix to 10,000 turns.");
                return;
            }
            // C and E are read only when the shape has that many letters and are 0 otherwise; D
            // and F are read through Dim only where a branch needs them.
            double A = Dim(b, 0), B = Dim(b, 1), C = DimensionCount(b.ShapeCode) > 2 ? Dim(b, 2) : 0d, E = DimensionCount(b.ShapeCode) > 4 ? Dim(b, 4) : 0d;
            // For d = 10, r = 20, so A must reach 2(20 + 10) = 60.
            if (b.ShapeCode == "75") { AtLeast(A, 2 * (r + d), "Circular link diameter"); return; }
            // BendRadius holds the centreline radius, so subtracting d/2 gives the internal radius
            // that is checked against the table minimum. The arc length A must stay below the
            // centreline circumference.
            if (b.ShapeCode == "67") {
                // 67 is a centreline arc; R is measured to the centreline here
                double wr = b.BendRadius - d / 2; AtLeast(wr, r, "Specified internal radius R"); Require(A < Math.PI * 2 * (wr + d / 2), "Shape 67 is an open circular arc shorter than a full turn."); return;
            }
            // Shape 12 treats the specified radius the same way, and each leg must cover that
            // radius, one diameter and a straight of max(5d, 90). For d = 12 at the minimum radius
            // 24, A and B must each be at least 24 + 12 + 90 = 126.
            if (b.ShapeCode == "12") { double wr = b.BendRadius - d / 2; AtLeast(wr, r, "Specified internal radius R"); AtLeast(A, wr + d + Math.Max(5 * d, 90), "A"); AtLeast(B, wr + d + Math.Max(5 * d, 90), "B"); return; }
            // The semicircular width is C for shape 22 and B for 13 and 33, and it must lie
            // between the hook width and 400+2d. c is half that width plus max(5d, 90): for d = 12
            // and a width of 100, c = 50 + 90 = 140.
            if (b.ShapeCode == "13" || b.ShapeCode == "22" || b.ShapeCode == "33") { double w = b.ShapeCode == "22" ? C : B; AtLeast(w, HookWidth(d), "Semicircular width"); Require(w <= 400 + 2 * d, "Continuous semicircular width exceeds 400+2d; use a reviewed shape 99."); double c = w / 2 + Math.Max(5 * d, 90); if (b.ShapeCode == "13") { AtLeast(A, c, "A"); AtLeast(C, c, "C"); } if (b.ShapeCode == "22") { AtLeast(Dim(b, 3), c, "D"); AtLeast(A, MinimumProjection(d), "A"); } if (b.ShapeCode == "33") { AtLeast(C, c, "C"); AtLeast(A, w / 2 + C, "A"); } return; }
            // The listed link shapes take their end minimum from LinkEnds; all other shapes take
            // it from Ends.
            bool link = new[] { "48", "51", "52", "56", "63", "64" }.Contains(b.ShapeCode);
            double edge = MinimumProjection(d, link);
            // Shapes 00, 01, 67, 75, 77 and 99 have already returned, so every shape reaching here
            // has a non-empty free dimension. Its first letter gives the leg index, so "C/D"
            // checks C.
            int figured = rule.FreeDimension[0] - 'A';
            // Exactly one of these branches runs. Paired link ends must be equal, reach the
            // projection minimum and fit within the containing leg, and shape 47 also needs B to
            // hold two hooks plus 4d. Shapes 56 and 98 check their own pair, and every other shape
            // checks A and its free-dimension leg.
            if (b.ShapeCode == "25") { AtLeast(A, edge, "A"); AtLeast(B, edge, "B"); }
            else if (new[] { "47", "48", "51", "52", "63" }.Contains(b.ShapeCode)) { Same(C, Dim(b, 3), "C and D"); AtLeast(C, edge, "C/D"); double span = b.ShapeCode == "51" || b.ShapeCode == "63" ? Math.Min(A, B) : b.ShapeCode == "52" ? B : A; Require(C <= span, "Link end projections exceed the containing leg."); if (b.ShapeCode == "47") AtLeast(B, 2 * HookWidth(d) + 4 * d, "B for two hooks and clear straight"); }
            else if (b.ShapeCode == "56") { Same(E, Dim(b, 5), "E and F"); AtLeast(E, edge, "E/F"); Require(E <= Math.Min(A, B), "E/F exceed A or B."); }
            else if (b.ShapeCode == "98") { AtLeast(C, edge, "C"); AtLeast(Dim(b, 3), edge, "D"); }
            else { AtLeast(A, edge, "A"); AtLeast(Dim(b, figured), edge, rule.FreeDimension); }
            // Gives the minimum straight between bends: for d = 12 it is max(120, 75) = 120, and
            // for d = 20 it is 13 × 20 = 260.
            double between = d <= 16 ? Math.Max(10 * d, 75) : 13 * d;
            // The checks that follow apply that minimum to interior legs and add per-shape limits.
            // One code can meet several of them, and the first failure throws.
            if (new[] { "21", "23" }.Contains(b.ShapeCode)) AtLeast(B, between, "B between bends");
            if (new[] { "31", "32" }.Contains(b.ShapeCode)) { AtLeast(B, between, "B between bends"); AtLeast(C, between, "C between bends"); }
            if (new[] { "41", "44" }.Contains(b.ShapeCode)) { AtLeast(B, between, "B between bends"); AtLeast(C, between, "C between bends"); AtLeast(Dim(b, 3), between, "D between bends"); }
            if (new[] { "47", "48", "51", "52", "63" }.Contains(b.ShapeCode)) { AtLeast(A, between, "A between bends"); AtLeast(B, between, "B between bends"); }
            // Both perpendicular projections must be strictly shorter than A; equality fails.
            if (new[] { "14", "15" }.Contains(b.ShapeCode)) Require(B < A && Dim(b, 3) < A, "Sloping leg A must exceed each of its perpendicular projections B/D.");
            // D must be at least 2d, and both offsets must be strictly shorter than B.
            if (new[] { "24", "26", "29" }.Contains(b.ShapeCode)) { AtLeast(B, between, "Cranked leg B"); AtLeast(Dim(b, 3), 2 * d, "Crank offset D"); Require(Dim(b, 4) < B && Dim(b, 3) < B, "Crank offsets D/E must be shorter than B."); }
            if (new[] { "27", "28" }.Contains(b.ShapeCode)) Require(Dim(b, 4) < A, "Crank projection E must be shorter than sloping A.");
            // F is the sixth letter, which these shapes always carry because of the count check.
            if (new[] { "34", "35", "46" }.Contains(b.ShapeCode)) { AtLeast(B, between, "Cranked leg B"); Require(Dim(b, 5) < B, "Crank projection F must be shorter than B."); }
            if (b.ShapeCode == "36") Require(Dim(b, 4) < A && Dim(b, 5) < A, "Sloping leg projections E/F must be shorter than A.");
        }
        /// <summary>
        /// Validate runs first, so lengths are computed only for bars that pass it; shape 99 takes
        /// its length from Lengths.BarLength. For shape 11 with d = 12 (r = 24), A = 300 and B =
        /// 200 give 300 + 200 − 12 − 12 = 476.
        /// </summary>
        public static double FormulaLength(Bar b) { Validate(b); if (b.ShapeCode == "99") return Lengths.BarLength(b);
            // Letters beyond the shape's count read as 0, and each case uses only the letters its
            // shape lists.
            Func<int, double> d = i => b.Dimensions.Count > i ? b.Dimensions[i] : 0;
            double A = d(0), B = d(1), C = d(2), D = d(3), E = d(4), F = d(5), x = b.Diameter, r = MinimumRadius(x); double L;
            // Shape 12 deducts using the specified internal radius, BendRadius less d/2, rather
            // than the table minimum r.
            switch (b.ShapeCode) { case "00": case "01": case "67": L = A; break; case "11": L = A + B - 0.5 * r - x; break; case "12": L = A + B - 0.43 * (b.BendRadius - x / 2) - 1.2 * x; break;
                case "13": L = A + 0.57 * B + C - 1.6 * x; break; case "14": case "15": L = A + C; break; case "21": case "23": L = A + B + C - r - 2 * x; break;
                case "22": L = A + B + 0.57 * C + D - 0.5 * r - 2.6 * x; break; case "24": case "26": case "29": L = A + B + C; break; case "25": L = A + B + E; break;
                case "27": case "28": L = A + B + C - 0.5 * r - x; break; case "31": case "32": L = A + B + C + D - 1.5 * r - 3 * x; break;
                case "33": L = 2 * A + 1.7 * B + 2 * C - 4 * x; break; case "34": case "35": L = A + B + C + E - 0.5 * r - x; break; case "36": L = A + B + C + D - r - 2 * x; break;
                case "41": case "44": L = A + B + C + D + E - 2 * r - 4 * x; break; case "46": L = A + 2 * B + C + E; break; case "47": L = 2 * A + B + 2 * C + 2 * HookWidth(x) - 3 * r - 6 * x; break;
                case "48": L = 2 * A + B + 2 * C - r - 2 * x; break; case "51": L = 2 * (A + B + C) - 2.5 * r - 5 * x; break; case "52": L = 2 * (A + B) + 2 * C - 1.5 * r - 3 * x; break;
                case "56": L = A + B + C + D + 2 * E - 1.5 * r - 3 * x; break; case "63": L = 2 * A + 3 * B + 2 * C - 3 * r - 6 * x; break; case "64": L = A + B + C + 2 * D + E + F - 3 * r - 6 * x; break;
                // Shape 75 adds the lap B and 25 mm to the centreline circumference π(A−d). Shape
                // 77 multiplies the turn count by one turn's length: A = 200, d = 10 and B = 50
                // give √(596.9² + 50²) ≈ 599.0 per turn, so C = 10 gives about 5990.
                case "75": L = Math.PI * (A - x) + B + 25; break; case "77": L = C * Math.Sqrt(Math.Pow(Math.PI * (A - x), 2) + B * B); break; case "98": L = A + 2 * B + C + D - 2 * r - 4 * x; break;
                default: throw new ArgumentException("Unknown British shape.");
            }
            // Deductions on short legs can drive L to zero or below, and this rejects that result
            // as well as a non-finite one.
            Require(Bar.Finite(L) && L > 0, "Calculated British bar length must be finite and positive."); return L;
        }
        // One centreline length cannot support several published dimensions; use the technical note's equation/sketch instead.
        public static bool NeedsAccurateGeometry(string code) { return new[] { "14", "15", "24", "25", "26", "27", "28", "29", "34", "35", "36", "46", "56" }.Contains(code); }
        // Clause 10: shape 67 arcs flatter than the per-diameter limit are supplied straight and curved during placing.
        public static string SupplyInstruction(Bar b) {
            // Every shape except 67 gets an empty string.
            if (b.ShapeCode != "67") return "";
            // The limits are indexed like Sizes but stop one entry short, so a 50 mm bar gets no
            // supply note.
            double[] tableEightLimits = { 2500, 2750, 3500, 4250, 7500, 14000, 30000, 43000, 58000 };
            int size = Size(b.Diameter);
            // The internal radius must strictly exceed the limit, and the returned text starts
            // with a space.
            return size >= tableEightLimits.Length || !(b.BendRadius - b.Diameter / 2 > tableEightLimits[size]) ? "" : " SUPPLY STRAIGHT under clause 10; obtain required curvature during placing.";
        }
        public static string Signature(Bar b) {
            var distances = new List<double>();
            // Pairwise distances, rounded to 6 decimals, take the place of absolute coordinates,
            // so moving or rotating the bar leaves the hashed text unchanged. The loop is
            // quadratic in the vertex count.
            for (int i = 0; i < b.Vertices.Count; i++) for (int j = i + 1; j < b.Vertices.Count; j++) distances.Add(Math.Round((b.Vertices[j].Point - b.Vertices[i].Point).Length, 6));
            // The array's order is part of the hash, so adding, removing or reordering fields
            // changes every stored review signature.
            return PortableHash.Text(Json.Write(new object[] { b.Standard, b.ShapeCode, b.Shape, b.Diameter, b.Grade, b.BendRadius, b.Dimensions, b.Closed, b.Vertices.Select(v => v.Bulge).ToArray(), distances, b.Detailing?.SteelSpecification, b.Detailing?.FreeDimension, b.Detailing?.FabricationReference }));
        }
        // The BS review record is valid only while the bar still matches its recorded signature.
        public static bool Reviewed(Bar b) { return !string.IsNullOrWhiteSpace(b.Detailing?.BritishShapeReviewReference) && b.Detailing.BritishShapeReviewSignature == Signature(b); }
        /// <summary>
        /// Validation runs before anything is stored, Detailing must already exist, and the
        /// signature reflects the bar exactly as it stands at that moment.
        /// </summary>
        public static void RecordReview(Bar b, string reference) { Require(!string.IsNullOrWhiteSpace(reference), "Enter the checked fabrication drawing/calculation reference."); Validate(b); b.Detailing.BritishShapeReviewReference = reference.Trim(); b.Detailing.BritishShapeReviewSignature = Signature(b); }
        // Compares the bar with the generated geometry by bulges and pairwise vertex distances.
        public static bool GeometryMatches(Bar b) {
            // Non-generated shapes return false rather than throwing; for the rest, CreateGeometry
            // validates and can still throw.
            if (!Get(b.ShapeCode).CanGenerate) return false;
            var expected = CreateGeometry(b);
            if (b.Closed || b.Vertices.Count != expected.Count) return false;
            for (int i = 0; i < expected.Count; i++) {
                // Bulges are compared index by index, so the vertices must be in generated order,
                // while the distance checks allow any position and rotation.
                if (Math.Abs(b.Vertices[i].Bulge - expected[i].Bulge) > 1e-8) return false;
                for (int j = i + 1; j < expected.Count; j++)
                    if (Math.Abs((b.Vertices[j].Point - b.Vertices[i].Point).Length - (expected[j].Point - expected[i].Point).Length) > 1e-5) return false;
            }
            return true;
        }
        public static List<Vertex> CreateGeometry(Bar b) {
            Validate(b); Require(Get(b.ShapeCode).CanGenerate, "Shape " + b.ShapeCode + ": use SBARBS on an existing dimensioned bar/sketch; verify its dimensions against Table 5.");
            // bend is the centreline radius, the table minimum plus d/2. A bulge is the tangent of
            // a quarter of the swept angle, so tang is a 90° arc and a bulge of 1 is a half
            // circle. Scheduled dimensions are outside measures, so legs subtract d/2 per outer
            // face, or d where both faces count.
            Func<int, double> at = i => b.Dimensions.Count > i ? b.Dimensions[i] : 0d; double A = at(0), B = at(1), C = at(2), D = at(3), E = at(4), F = at(5), x = b.Diameter, bend = MinimumRadius(x) + x / 2, tang = Math.Tan(Math.PI / 8); Func<double, double, V3> p = (a, c) => new V3(a, c, 0);
            if (b.ShapeCode == "00" || b.ShapeCode == "01") return Shapes.Create("Straight", A, 0, 0, 0);
            // Shape 12 draws with the specified BendRadius, shape 11 with the minimum.
            if (b.ShapeCode == "11" || b.ShapeCode == "12") return Shapes.Create("L", A - x / 2, B - x / 2, 0, b.ShapeCode == "12" ? b.BendRadius : bend);
            if (b.ShapeCode == "21") return Shapes.Create("U", A - x / 2, B - x, C - x / 2, bend);
            // Fillet turns corner points into straight runs joined by tangent arcs and enforces
            // the leg lengths.
            if (b.ShapeCode == "23") return Fillet(new[] { p(0, A - x / 2), p(0, 0), p(B - x, 0), p(B - x, -C + x / 2) }, bend, x);
            // j is the semicircle's centreline radius; the bulge-1 vertex draws a half circle up
            // to height 2j before the return leg.
            if (b.ShapeCode == "13") { double j = (B - x) / 2; return new List<Vertex> { new Vertex(p(0, 0), 0), new Vertex(p(A - x / 2 - j, 0), 1), new Vertex(p(A - x / 2 - j, 2*j), 0), new Vertex(p(A - C, 2*j), 0) }; }
            // A clockwise 90° bend (bulge −tang) follows the first leg, then a clockwise half
            // circle of radius leg forms the return ahead of the final D leg.
            if (b.ShapeCode == "22") { double arche = A - x / 2, drop = B - x / 2, leg = (C - x)/2; return new List<Vertex> { new Vertex(p(0, 0), 0), new Vertex(p(0, arche - bend), -tang), new Vertex(p(bend, arche), 0), new Vertex(p(drop-leg, arche), -1), new Vertex(p(drop-leg,arche-2*leg),0), new Vertex(p(drop-D,arche-2*leg),0) }; }
            if (b.ShapeCode == "31") return Fillet(new[] {p(A-x/2,B-x),p(0,B-x),p(0,0),p(C-x,0),p(C-x,D-x/2)}, bend, x);
            if (b.ShapeCode == "32") return Fillet(new[] {p(A-x/2,B-x),p(0,B-x),p(0,0),p(C-x,0),p(C-x,-D+x/2)}, bend, x);
            if (b.ShapeCode == "41") return Fillet(new[] {p(A-x/2,B-x),p(0,B-x),p(0,0),p(C-x,0),p(C-x,D-x),p(C-E-x/2,D-x)}, bend, x);
            if (b.ShapeCode == "44") return Fillet(new[] {p(-A+x/2,B-x),p(0,B-x),p(0,0),p(C-x,0),p(C-x,D-x),p(C+E-1.5*x,D-x)}, bend, x);
            if (b.ShapeCode == "51") return Fillet(new[] {p(B-x,A-C-x/2),p(B-x,A-x),p(0,A-x),p(0,0),p(B-x,0),p(B-x,A-x),p(B-C-x/2,A-x)}, bend, x);
            if (b.ShapeCode == "63") return Fillet(new[] {p(0,A-C-x/2),p(0,A-x),p(B-x,A-x),p(B-x,0),p(0,0),p(0,A-x),p(B-x,A-x),p(B-x,A-C-x/2)}, bend, x);
            if (b.ShapeCode == "64") return Fillet(new[] {p(A-x/2,B-x),p(0,B-x),p(0,0),p(C-x,0),p(C-x,D-x),p(C-E,D-x),p(C-E,0),p(C-E+F-x/2,0)}, bend, x);
            // Two half circles of radius j join the middle run, derived from A − d, to the two end
            // legs.
            if (b.ShapeCode == "33") { double j = (B - x) / 2, total = A - x; return new List<Vertex> { new Vertex(p(j + C - x / 2, 2*j), 0), new Vertex(p(j, 2*j), 1), new Vertex(p(j, 0), 0), new Vertex(p(total - j, 0), 1), new Vertex(p(total - j, 2*j), 0), new Vertex(p(total - j - C + x / 2, 2*j), 0) }; }
            // Two hook half circles sit at the free ends and two 90° corners lie along the base.
            if (b.ShapeCode == "47") { double span = A - x, h = B - x; return new List<Vertex> { new Vertex(p(2*bend, span-C+x/2),0), new Vertex(p(2*bend,span-bend),1), new Vertex(p(0,span-bend),0), new Vertex(p(0,bend),tang), new Vertex(p(bend,0),0), new Vertex(p(h-bend,0),tang),new Vertex(p(h,bend),0),new Vertex(p(h,span-bend),1),new Vertex(p(h-2*bend,span-bend),0),new Vertex(p(h-2*bend,span-C+x/2),0) }; }
            // theta = A / R is the swept angle, the chord is 2R·sin(θ/2) and the bulge is
            // tan(θ/4). For R = 1000 and A = 500, θ = 0.5 rad and the chord is about 494.8.
            if (b.ShapeCode == "67") { double arc = b.BendRadius, theta = A / arc; return new List<Vertex> { new Vertex(p(0, 0), Math.Tan(theta/4)), new Vertex(p(2 * arc * Math.Sin(theta / 2), 0), 0) }; }
            // Two half circles close one full turn of centreline radius wr, then a lap arc of
            // length B+25 continues past the start and must stay under π radians. For A = 300, d =
            // 10 and B = 100, wr = 145 and θ = 125/145 ≈ 0.86.
            if (b.ShapeCode == "75") { double wr = (A - x) / 2, theta = (B + 25) / wr; Require(theta < Math.PI, "Circular lap exceeds a half turn; use shape 99."); return new List<Vertex> { new Vertex(p(wr, 0), 1), new Vertex(p(-wr, 0), 1), new Vertex(p(wr, 0), Math.Tan(theta/4)), new Vertex(p(wr*Math.Cos(theta), wr*Math.Sin(theta)), 0) }; }
            throw new ArgumentException("No generated geometry for shape " + b.ShapeCode);
        }
        // Tangent-fillet builder; interior legs must also leave a 4d straight between bends.
        static List<Vertex> Fillet(V3[] points, double radius, double diameter) { var vertices = new List<Vertex> { new Vertex(points[0], 0) };
            // For each interior corner, angle is the turn between the incoming and outgoing
            // directions; clamping keeps Acos defined when rounding pushes the dot product past
            // ±1. depth = radius·tan(angle/2) is the tangent length cut from each leg. End legs
            // need only depth, while interior legs also need radius and 4d: at 90° with radius 30
            // and d = 12, that is 30 + 30 + 48 = 108. The arc's start vertex carries a bulge
            // signed by the turn direction.
            for (int i = 1; i < points.Length - 1; i++) { var inU = (points[i] - points[i - 1]).Unit(); var outU = (points[i + 1] - points[i]).Unit(); double angle = Math.Acos(Math.Max(-1, Math.Min(1, V3.Dot(inU, outU)))); double depth = radius * Math.Tan(angle / 2); double start = i == 1 ? 0 : radius, end = i == points.Length - 2 ? 0 : radius; Require((points[i] - points[i-1]).Length >= depth + start + (i == 1 ? 0 : 4 * diameter) - 1e-6 && (points[i + 1] - points[i]).Length >= depth + end + (i == points.Length - 2 ? 0 : 4 * diameter) - 1e-6, "External legs cannot fit bends and the 4d minimum straight between bends."); vertices.Add(new Vertex(points[i] - inU * depth, Math.Sign(V3.Cross(inU, outU).Z) * Math.Tan(angle / 4))); vertices.Add(new Vertex(points[i] + outU * depth, 0)); }
            vertices.Add(new Vertex(points.Last(), 0)); return vertices; }
        /// <summary>
        /// Closed is cleared and FreeDimension is set before CreateGeometry, because Validate would
        /// reject a closed bar or a different free dimension. BendRadius is overwritten only after
        /// drawing, and not for shapes 12 and 67, whose checks and geometry use the specified
        /// radius.
        /// </summary>
        public static void Configure(Bar b) { Require(StandardService.IsBritish(b), "Select BS 8666:2020 first."); b.Shape = b.ShapeCode == "00" || b.ShapeCode == "01" ? "Straight" : "BS" + b.ShapeCode; b.Closed = false; if (b.Detailing != null) b.Detailing.FreeDimension = Get(b.ShapeCode).FreeDimension; b.Vertices = Geometry.Shapes.Place(CreateGeometry(b), b.Origin, b.AxisX, b.AxisY); if (b.ShapeCode != "12" && b.ShapeCode != "67") b.BendRadius = MinimumRadius(b.Diameter) + b.Diameter / 2; b.Validate(); }
    }
}
