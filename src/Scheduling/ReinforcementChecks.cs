/*
 * Compares one selected reinforcement check against a required and a provided value and returns a
 * Pass or Fail status with a message. Checks lists the six selectable names, Code maps each to a
 * requirement code, and Unit picks mm2 for steel area and mm otherwise.
 */
using System;
using System.Globalization;
using ObtaVio.Core;

namespace ObtaVio.Scheduling
{
    public sealed class ReinforcementCheckResult
    {
        public string Status { get; set; }
        public string Message { get; set; }
    }

    public static class ReinforcementChecker
    {
        public static readonly string[] Checks = { "Steel area", "Cover", "Clear spacing", "Link spacing", "Anchorage length", "Lap length" };

        public static string Code(string check)
        {
            switch (check)
            {
                case "Steel area": return "MINIMUM_STEEL";
                case "Cover": return "COVER";
                case "Clear spacing": return "CLEAR_SPACING";
                case "Link spacing": return "LINK_SPACING";
                case "Anchorage length": return "ANCHORAGE";
                case "Lap length": return "LAP_LENGTH";
                default: throw new ArgumentException("Choose a reinforcement check.");
            }
        }

        public static string Unit(string check)
        {
            return check == "Steel area" ? "mm2" : "mm";
        }

        public static ReinforcementCheckResult Compare(string check, double required, double provided)
        {
            // Called only for validation: an unknown check name throws before any comparison.
            Code(check);
            // Unlike DetailingChecks, a zero requirement is rejected here; NaN or infinity in
            // either argument also throws.
            if (!Bar.Finite(required) || !Bar.Finite(provided) || required <= 0 || provided < 0)
                throw new ArgumentException("Enter a positive requirement and a nonnegative provided value.");
            // Link spacing is the only upper bound; every other check is a minimum. Example:
            // required 40 and provided 39.9999995 pass, because 39.9999995 + 1e-6 ≥ 40.
            bool upper = check == "Link spacing";
            bool passes = upper ? provided <= required + 1e-6 : provided + 1e-6 >= required;
            // Invariant culture keeps a point as the decimal separator regardless of the machine
            // locale.
            return new ReinforcementCheckResult
            {
                Status = passes ? "Pass" : "Fail",
                Message = check + ": provided " + provided.ToString("0.###", CultureInfo.InvariantCulture) + " " +
                    Unit(check) + "; " + (upper ? "maximum" : "minimum") + " required " +
                    required.ToString("0.###", CultureInfo.InvariantCulture) + " " + Unit(check) +
                    ". This result covers the selected comparison only."
            };
        }
    }
}
