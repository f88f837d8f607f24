/*
 * Converts a bar to editable fields for a chosen shape code and back again. Fields emits one
 * number field per dimension letter of the shape rule, followed by steel, specification,
 * fabrication, free-dimension and review fields. Parse reads those same keys from a values
 * dictionary, so both methods must agree on key names. Parse works on a copy, checks the free
 * dimension and references, validates, optionally configures and length-checks the bar, and
 * records a review only when it is marked Checked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using ObtaVio.Core;
using ObtaVio.Standards;

namespace ObtaVio.UI
{
    /// <summary>Shape selection and mandatory dimensional review for BS 8666 bars.</summary>
    public static class BritishShapeInputs
    {
        public static List<ParameterField> Fields(Bar b, string code)
        {
            BritishShapeRule r = BritishShapes.Get(code);
            List<ParameterField> fields = new List<ParameterField>();
            foreach (char letter in r.Dimensions)
            {
                // Letter offset into the stored dimensions: A is 0, B is 1.
                int i = letter - 'A';
                // R shows the internal radius, BendRadius minus half the diameter (40 and 16 give
                // 32); letters beyond the stored list give 0, which is shown as an empty field.
                double value = letter == 'R' ? b.BendRadius - b.Diameter / 2 : i < b.Dimensions.Count ? b.Dimensions[i] : 0;
                fields.Add(new ParameterField
                {
                    Key = letter.ToString(),
                    Label = letter == 'R' ? "Specified internal radius R mm" : code == "77" && letter == 'C' ? "C: number of turns (fractional allowed)" : letter + " mm" + (r.FreeDimension.Contains(letter) ? " (free dimension)" : ""),
                    Kind = "Number", Value = value > 0 ? value.ToString("R", CultureInfo.InvariantCulture) : ""
                });
            }
            // A grade outside the listed notations falls back to "H".
            fields.Add(new ParameterField { Key = "Steel", Label = "British steel notation", Kind = "Choice", Choices = new[] { "H", "A", "B", "C", "D", "S", "X" }, Value = new[] { "H", "A", "B", "C", "D", "S", "X" }.Contains(b.Grade) ? b.Grade : "H" });
            fields.Add(new ParameterField { Key = "Specification", Label = "Steel product standard and grade", Value = b.Detailing.SteelSpecification, Required = true });
            fields.Add(new ParameterField { Key = "Fabrication", Label = "Dimensioned fabrication drawing reference", Value = b.Detailing.FabricationReference, Required = true });
            // Shape 99 keeps the bar's own free dimension; other codes prefill the rule's.
            fields.Add(new ParameterField { Key = "Free", Label = "Free dimension (use 99 if different from the standard)", Value = code == "99" ? b.Detailing.FreeDimension : r.FreeDimension });
            // The review always starts unchecked, so it must be confirmed again on every edit.
            fields.Add(new ParameterField { Key = "Review", Label = "Dimensions, bend angles, projections, radii and 4d straights checked against the drawing?", Kind = "Choice", Choices = new[] { "Not checked", "Checked" }, Value = "Not checked" });
            fields.Add(new ParameterField { Key = "Reference", Label = "Dimensional check calculation / checker reference", Value = b.Detailing.BritishShapeReviewReference });
            return fields;
        }

        public static Bar Parse(Bar original, string code, Dictionary<string, string> values, bool generate)
        {
            Bar b = original.Copy(); BritishShapeRule r = BritishShapes.Get(code);
            b.Standard = "BS 8666:2020"; b.ShapeCode = code; b.Grade = values["Steel"];
            b.Detailing.SteelSpecification = values["Specification"].Trim(); b.Detailing.FabricationReference = values["Fabrication"].Trim();
            b.Detailing.FreeDimension = values["Free"].Trim();
            // For standard codes each letter from A up to the code's dimension count is read with
            // invariant culture; an empty or missing value throws. Shape 99 keeps the copied
            // dimensions.
            if (code != "99")
                b.Dimensions = Enumerable.Range(0, BritishShapes.DimensionCount(code)).Select(i => double.Parse(values[((char)('A' + i)).ToString()], CultureInfo.InvariantCulture)).ToList();
            // This inverts the field shown by Fields: an internal radius of 32 with a 16 mm bar
            // stores 40.
            if (r.Dimensions.Contains('R'))
                b.BendRadius = double.Parse(values["R"], CultureInfo.InvariantCulture) + b.Diameter / 2;
            // Standard codes must keep the rule's free dimension; a different one is rejected.
            if (code != "99" && b.Detailing.FreeDimension != r.FreeDimension)
                throw new ArgumentException("Use shape 99 when a different dimension must accommodate fabrication tolerance.");
            if (string.IsNullOrWhiteSpace(b.Detailing.FabricationReference))
                throw new ArgumentException("Record the dimensioned fabrication drawing reference.");
            if (code == "99" && string.IsNullOrWhiteSpace(b.Detailing.FreeDimension))
                throw new ArgumentException("Designate the free dimension on the special-shape sketch.");
            BritishShapes.Validate(b);
            if (generate) BritishShapes.Configure(b);
            b.Detailing.BritishShapeCode = code;
            b.Detailing.BritishShapeDimensions = new List<double>(b.Dimensions);
            b.Detailing.BritishSpecifiedRadius = r.Dimensions.Contains('R') ? b.BendRadius : (double?)null;
            // Review data is cleared before the optional RecordReview, so a save left unchecked
            // carries no earlier review.
            b.Detailing.BritishShapeReviewReference = ""; b.Detailing.BritishShapeReviewSignature = "";
            if (values["Review"] == "Checked") BritishShapes.RecordReview(b, values["Reference"]);
            if (generate)
            {
                LengthEvaluation evaluation = new StandardService().Evaluate(b, new Settings());
                // Only generated bars are length-checked, using the larger of geometry and cutting
                // length.
                if (Math.Max(evaluation.GeometryLength, evaluation.CuttingLength) > Settings.MaximumBarLength)
                    throw new ArgumentException("Cutting length exceeds 13,000 mm. Detail designed laps/couplers on separate bars.");
            }
            return b;
        }
    }
}
