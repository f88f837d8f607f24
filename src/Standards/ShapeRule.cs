/*
 * Plain data holders for shape rules, bend allowances and length-evaluation results; they hold no
 * logic, so whatever fills and reads them decides their values and order.
 */
using ObtaVio.Core;

namespace ObtaVio.Standards
{
    public class ShapeRule
    {
        public string Name { get; set; }
        public string Standard { get; set; }
        public string Code { get; set; }
        public string Source { get; set; }
        public string LengthBasis { get; set; } = "External bending dimensions; Table 1 approximation";
        public bool Verified { get; set; }
    }
    public class BendAllowances
    {
        public double InternalRadius { get; set; }     public double Bend { get; set; }
        public double Hook { get; set; }
        public bool NonPreferred { get; set; }
    }
    public class LengthEvaluation
    {
        public bool MaterialValid { get; set; }
        /// <summary>
        /// Starts empty rather than null, unlike Review, so it can be read before anything sets it.
        /// </summary>
        public string MaterialReview { get; set; } = "";
        public double GeometryLength { get; set; }
        public double CalculatedLength { get; set; }
        public double CuttingLength { get; set; }
        public bool RulesApplied { get; set; }
        public string Review { get; set; }
        /// <summary>
        /// Holds a default basis text until a caller replaces it.
        /// </summary>
        public string Basis { get; set; } = "Measured geometry";
    }
}
