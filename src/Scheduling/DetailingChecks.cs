/*
 * Produces the schedule findings for one bar. Check merges three sources into a list of
 * ScheduleIssue entries: the standard's evaluated design rules, project-level geometry checks and
 * the designer's recorded requirements. DetailingContext.Resolve supplies the recorded
 * requirements, provided values and verification signatures that Check compares against the bar.
 * Signature and DetailingContext.Signature fingerprint the current geometry and shared inputs, so
 * changes made after verification raise stale-evidence findings. RequiredChecks lists the
 * requirement codes a detailed bar must carry, and Check reports any code that neither a recorded
 * requirement nor a standard rule covers. Severity is Error for a proven breach and Not checked
 * where evidence is absent or inconsistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;

namespace ObtaVio.Scheduling
{
    public static class DetailingChecks
    {
        /// <summary>
        /// Builds a JSON fingerprint of the fields the recorded evidence depends on. Metrics are
        /// sorted by key, so dictionary enumeration order cannot change the string. Check compares
        /// this string with the stored VerifiedSignature to decide whether measurements and design
        /// checks still match the geometry.
        /// </summary>
        public static string Signature(Bar bar)
        {
            return Json.Write(new object[]
            {
                ScheduleDiagnostics.FabricationKey(bar),
                bar.Quantity,
                bar.Spacing,
                bar.Cover,
                bar.DetailRole,
                bar.MemberKind,
                bar.DetailingMetrics.OrderBy(p => p.Key).ToArray()
            });
        }

        /// <summary>
        /// Lazily yields the requirement codes a detailed bar must carry, based on location, role,
        /// position and member kind. Link bars get spacing, diameter, area and restraint codes;
        /// other bars get anchorage, steel limits and crack control. For example, a non-link column
        /// bar yields COVER, CLEAR_SPACING, the four main-bar codes, then RESTRAINT,
        /// LAP_CONFINEMENT and SPLICE_PERCENT. RESTRAINT appears at most once because the column
        /// branch excludes LINKS.
        /// </summary>
        public static IEnumerable<string> RequiredChecks(Bar bar)
        {
            // This early exit also guards the Contains calls below, which would throw on a null
            // DetailRole.
            if (string.IsNullOrEmpty(bar.DetailRole)) yield break;
            yield return "COVER";
            yield return "CLEAR_SPACING";
            if (bar.Location == "LINKS")
            {
                yield return "LINK_SPACING";
                yield return "LINK_DIAMETER";
                yield return "TRANSVERSE_AREA";
                yield return "RESTRAINT";
            }
            else
            {
                yield return "ANCHORAGE";
                yield return "MINIMUM_STEEL";
                yield return "MAXIMUM_STEEL";
                yield return "CRACK_CONTROL";
            }
            if (bar.PositionCode == "VERTICAL" || bar.DetailRole == "Starters") yield return "LAP_LENGTH";
            if (bar.DetailRole.Contains("Support") || bar.DetailRole.Contains("Span")) yield return "CURTAILMENT";
            if (bar.MemberKind == "column" && bar.Location != "LINKS")
            {
                yield return "RESTRAINT";
                yield return "LAP_CONFINEMENT";
                yield return "SPLICE_PERCENT";
            }
            if (bar.MemberKind == "footing" || bar.MemberKind == "slab")
            {
                yield return "PUNCHING_DETAIL";
                yield return "INTEGRITY_STEEL";
                yield return "OPENING_TRIM";
            }
            if (bar.MemberKind == "stair") yield return "LANDING_ANCHORAGE";
            // SHEAR_EXEMPTION is demanded only when the bar already records that metric, so the
            // exemption must then be backed by a recorded requirement or a covering standard rule.
            if (bar.DetailingMetrics.ContainsKey("SHEAR_EXEMPTION")) yield return "SHEAR_EXEMPTION";
        }

        /// <summary>
        /// Tags the finding with the bar's member, mark and id; callers set Required, Provided and
        /// RuleReference afterwards when they have numbers.
        /// </summary>
        private static ScheduleIssue Finding(
            Bar b, string code, string severity, string message)
        {
            return new ScheduleIssue
            {
                Code = code,
                Severity = severity,
                Member = b.Member,
                Marks = b.Mark,
                Message = message,
                BarIds = new List<string> { b.Id }
            };
        }

        /// <summary>
        /// Runs in a fixed order. Cover, standard rules, project link spacing, closure and British
        /// bend radii apply to every bar; the method then returns early unless the bar is detailed
        /// or has recorded requirements. Design-basis, staleness, aggregate, missing-code and
        /// per-requirement comparisons follow. Every step only appends, so one bar can yield
        /// several findings.
        /// </summary>
        public static List<ScheduleIssue> Check(Bar b, Settings settings)
        {
            var findings = new List<ScheduleIssue>();
            // data holds the recorded requirements, provided values, rule basis and verification
            // signatures for this bar under these settings.
            var data = DetailingContext.Resolve(b, settings);
            bool detailed = !string.IsNullOrEmpty(b.DetailRole);
            Action<string, string, string> add = (code, severity, text) =>
                findings.Add(Finding(b, code, severity, text));

            if (b.Cover <= 0)
            {
                add("COVER_ZERO", "Error",
                    "Nominal cover must be positive; provide the designer's required cover.");
            }

            var evaluated = Standards.ConcreteDesignRules.Evaluate(b, settings);
            // True when a recorded requirement covered by this code has a finite, non-negative
            // required value and a provided value, taken first from the bar geometry and otherwise
            // from the record. ANCHORAGE_INPUT is looked up as ANCHORAGE.
            Func<string, bool> manualBound = code =>
                data.Requirements.Any(r =>
                    Standards.ConcreteDesignRules.Covers(
                        code == "ANCHORAGE_INPUT" ? "ANCHORAGE" : code, r.Code,
                        b.MemberKind) && r.Required.HasValue &&
                    Bar.Finite(r.Required.Value) && r.Required.Value >= 0 &&
                    (DetailingContext.Provided(b, r.Code, r.Unit)
                        ?? r.Provided).HasValue);
            // Passing rules are dropped. Any other non-pass state is always reported, but a Not
            // checked rule is reported only when no complete manual requirement can stand for it.
            foreach (var rule in evaluated.Where(r =>
                r.State != "Pass" && (r.State != "Not checked" ||
                    !manualBound(r.Code))))
            {
                // Only the Fail state becomes an Error with a _FAIL code; every other reported
                // state becomes Not checked with _NOT_CHECKED.
                var finding = Finding(
                    b, rule.Code + (rule.State == "Fail" ? "_FAIL" : "_NOT_CHECKED"),
                    rule.State == "Fail" ? "Error" : "Not checked",
                    rule.Message + " " + rule.Reference);
                finding.Required = rule.Required;
                finding.Provided = rule.Provided;
                finding.RuleReference = rule.Reference;
                findings.Add(finding);
            }

            // Detailed links may use any authored spacing, but not exceed the
            // project's independently checked spacing limit when one is set.
            double maxLinkSpacing;
            // The 0.000001 mm tolerance stops rounding noise from failing a spacing equal to the
            // limit. For example, with a limit of 200, a spacing of 200.0000005 passes and 200.01
            // fails.
            if (b.Location == "LINKS" &&
                b.DetailingMetrics.TryGetValue("PROJECT_MAX_LINK_SPACING",
                    out maxLinkSpacing) &&
                b.Spacing > maxLinkSpacing + 0.000001)
            {
                add("PROJECT_LINK_SPACING_FAIL", "Error",
                    "Actual link spacing exceeds the checked project spacing limit of " +
                    maxLinkSpacing + " mm.");
            }

            // Closed point lists are primarily an overlap convention. If the
            // schedule type does not already imply a link/hook, closure itself
            // must not create or justify a hook detail.
            if (b.Closed &&
                (!Standards.StandardService.IsBritish(b) ||
                 b.ShapeCode != "77") &&
                (b.Shape == "RectangularLink" || b.Shape == "CircularLink" ||
                 b.Location == "LINKS"))
            {
                // Closed British bars with shape code 77 are the only exempt case. A closed
                // RectangularLink under another standard, or a British one with any other shape
                // code, is flagged.
                add("LINK_CLOSURE_UNDEFINED", "Not checked",
                    "A geometric closed loop is not an anchored link. Provide an explicit hooked shape or a dimensioned closure detail before fabrication issue.");
            }

            // Verify bend radii of British shape codes against the minimum
            // internal radius and mandrel diameter for each bar size.
            if (Standards.StandardService.IsBritish(b) && b.ShapeCode != "77" &&
                b.ShapeCode != "98")
            {
                double[] bsDiameters = { 6, 8, 10, 12, 16, 20, 25, 32, 40, 50 };
                double[] bsMinimumRadii = { 12, 16, 20, 24, 32, 70, 87, 112, 140, 175 };
                double[] bsMandrelDiameters = { 24, 32, 40, 48, 64, 140, 175, 224, 280, 350 };
                // The three tables are parallel arrays indexed by the bar diameter's position in
                // bsDiameters; a diameter not listed exactly skips the radius loop.
                int bsIndex = Array.IndexOf(bsDiameters, b.Diameter);
                if (bsIndex >= 0)
                {
                    double minRadius = bsMinimumRadii[bsIndex];
                    // An open bar has one fewer edge than vertices; a closed bar also has the edge
                    // from the last vertex back to the first, which the modulo index below
                    // reaches.
                    int edges = b.Closed ? b.Vertices.Count : b.Vertices.Count - 1;
                    for (int i = 0; i < edges; i++)
                    {
                        double bulge = b.Vertices[i].Bulge;
                        // A near-zero bulge is a straight segment with no bend to check.
                        if (Math.Abs(bulge) < 1e-9) continue;
                        double chord = (b.Vertices[(i + 1) % b.Vertices.Count].Point -
                                        b.Vertices[i].Point).Length;
                        // Bulge geometry: chord coefficient (1+b^2)/4|b| is
                        // centreline radius; subtract the half diameter for
                        // the internal bend radius.
                        double radius = chord * (1 + bulge * bulge) /
                                        (4 * Math.Abs(bulge)) - b.Diameter / 2.0;
                        // Example: a bulge of 1 over a 100 mm chord gives 100 × 2 / 4 = 50 mm
                        // centreline radius. A 12 mm bar then has a 44 mm internal radius, which
                        // is compared with 24 mm from the table and passes.
                        if (radius < minRadius - 1e-6)
                            add("BS_BEND_RADIUS_FAIL", "Error",
                                "Internal bend radius " + radius.ToString("0.###") +
                                " mm is below the British scheduling minimum " +
                                minRadius + " mm; minimum mandrel diameter " +
                                bsMandrelDiameters[bsIndex] +
                                " mm. Check the project material and bending specification.");
                    }
                }

                // Shape 99 needs the free dimension named in the resolved detailing data; blank or
                // whitespace counts as missing.
                if (b.ShapeCode == "99" && string.IsNullOrWhiteSpace(data.FreeDimension))
                    add("BS_TOLERANCE_DIMENSION_MISSING", "Not checked",
                        "Designate the dimension that accommodates fabrication tolerance on the project sketch.");
            }

            // Bars that are neither detailed nor carry recorded requirements stop here with only
            // the geometric findings above.
            if (!detailed && data.Requirements.Count == 0) return findings;

            // An empty or Unspecified design code is reported but does not stop the remaining
            // checks.
            if (string.IsNullOrWhiteSpace(settings.DesignCode) ||
                settings.DesignCode == "Unspecified") add("DESIGN_BASIS_MISSING", "Not checked",
                "Select the structural design code and edition independently of the scheduling standard.");

            if (detailed && string.IsNullOrEmpty(b.MemberKind))
                add("MEMBER_CONTEXT_MISSING", "Not checked",
                    "Regenerate this legacy wizard detail to capture its member type and geometric check values.");
            // The recorded RuleBasis must equal the design code and National Annex joined by " |
            // ". For example, code X with annex Y must read "X | Y"; any other text flags a
            // change.
            if (data.Requirements.Count > 0 &&
                data.RuleBasis != settings.DesignCode + " | " + settings.NationalAnnex)
                add("DESIGN_BASIS_CHANGED", "Not checked",
                    "The project design code or National Annex changed since these requirements were recorded. Recheck this set against the active basis.");

            // Requirements recorded before the project workflow naturally carry
            // no shared inputs. Once values are recorded, later active-project
            // material, cover or member changes must not silently leave them.
            if (data.Requirements.Any(r => r.Required.HasValue) &&
                ((settings.DetailingDefaults?.Active ?? false) ||
                 !string.IsNullOrEmpty(data.VerifiedContextSignature)))
            {
                // The comparison runs only when some requirement holds a required value and either
                // project detailing defaults are active or a context signature was stored earlier.
                if (data.VerifiedContextSignature !=
                    DetailingContext.Signature(b, settings))
                    add("DESIGN_INPUTS_CHANGED", "Not checked",
                        "Shared material or cover inputs changed. Recheck this set with the active detailing inputs.");
            }

            var signature = Signature(b);
            // Geometry is current only on an exact string match. Any change in fabrication key,
            // quantity, spacing, cover, role, member kind or metrics breaks it.
            bool geometryCurrent = data.VerifiedSignature == signature;
            if (data.ProvidedValues != null && data.ProvidedValues.Count > 0 &&
                !geometryCurrent)
                add("MEASURED_INPUTS_STALE", "Not checked",
                    "Geometry changed after anchorage/lap measurements were entered. Recheck the measured values.");
            if (!geometryCurrent && data.Requirements.Count > 0)
                add("DESIGN_EVIDENCE_STALE", "Not checked",
                    "Reinforcement changed since the design checks were recorded. Recheck provided values against the current geometry.");

            // NaN, infinite, zero and negative aggregate sizes are all reported; the clear-spacing
            // boundary below uses the aggregate only when it is positive.
            if (!Bar.Finite(data.AggregateSize) || data.AggregateSize <= 0)
            {
                add("AGGREGATE_SIZE_MISSING", "Not checked",
                    "Specify maximum aggregate size for clear-spacing verification.");
            }

            // A code counts as missing only if no recorded requirement has that exact code and no
            // evaluated standard rule covers it for this member kind.
            var required = RequiredChecks(b);
            foreach (var code in required)
            {
                bool present = data.Requirements.Any(r => r.Code == code);
                bool evaluatedByStandard = evaluated.Any(r =>
                    Standards.ConcreteDesignRules.Covers(r.Code, code, b.MemberKind));
                if (!present && !evaluatedByStandard)
                {
                    add(code + "_MISSING", "Not checked",
                        "Provide required/provided values for " +
                        code.Replace('_', ' ') + ".");
                }
            }

            // Each requirement passes through four stages in turn: unit, relation, completeness,
            // then comparison. The first stage that fails adds one finding and continue skips the
            // rest, so each requirement yields at most one finding.
            foreach (var rule in data.Requirements)
            {
                // A requirement with no required value is left to the standard whenever some
                // evaluated rule covers its code.
                if (!rule.Required.HasValue &&
                    evaluated.Any(r => Standards.ConcreteDesignRules.Covers(
                        r.Code, rule.Code, b.MemberKind))) continue;
                // Actual detailed bars are the authority. A reserved weaker
                // value cannot relieve a failing provided bar.
                var provided = DetailingContext.Provided(b, rule.Code, rule.Unit);
                if (rule.Code == "MINIMUM_STEEL" || rule.Code == "MAXIMUM_STEEL")
                {
                    // Beam and column sections use mm2/section; only distributed
                    // mesh steel uses mm2/m.
                    if (rule.Unit != "mm2" && rule.Unit != "mm2/m"
                        || ((b.MemberKind == "beam" || b.MemberKind == "column")
                            && rule.Unit != "mm2"))
                    {
                        // The test rejects a unit that is neither mm2 nor mm2/m, and also a beam
                        // or column using anything but mm2. For example, a slab with mm2/m is
                        // accepted but a beam with mm2/m is rejected.
                        add(rule.Code + "_UNIT_INVALID", "Error",
                            "Use mm2 for beam/column section steel; mesh steel may use mm2/m.");
                        continue;
                    }
                }
                // These codes are compared directly with drawing dimensions, so only mm is
                // accepted.
                if ((rule.Code == "COVER" || rule.Code == "CLEAR_SPACING" ||
                     rule.Code == "LINK_SPACING" || rule.Code == "LINK_DIAMETER" ||
                     rule.Code == "ANCHORAGE" || rule.Code == "LAP_LENGTH" ||
                     rule.Code == "CRACK_CONTROL") && rule.Unit != "mm")
                {
                    add(rule.Code + "_UNIT_INVALID", "Error",
                        rule.Code + " must use mm to compare with drawing geometry.");
                    continue;
                }
                // Lower-bound codes must use Minimum and upper-bound codes Maximum. Codes in
                // neither list skip this test but must still name Minimum or Maximum at the
                // completeness step.
                if (((rule.Code == "COVER" || rule.Code == "CLEAR_SPACING" ||
                      rule.Code == "LINK_DIAMETER" || rule.Code == "ANCHORAGE" ||
                      rule.Code == "LAP_LENGTH" || rule.Code == "MINIMUM_STEEL" ||
                      rule.Code == "TRANSVERSE_AREA") &&
                     rule.Relation != "Minimum") ||
                    ((rule.Code == "LINK_SPACING" || rule.Code == "MAXIMUM_STEEL" ||
                      rule.Code == "CRACK_CONTROL" || rule.Code == "SPLICE_PERCENT" ||
                      rule.Code == "RESTRAINT") &&
                     rule.Relation != "Maximum"))
                {
                    add(rule.Code + "_RELATION_INVALID", "Error",
                        "Incorrect comparison direction for " + rule.Code + ".");
                    continue;
                }
                // The effective provided value prefers the geometry-derived one over the recorded
                // one. A missing, non-finite or negative value on either side, or an unknown
                // relation, leaves the comparison Not checked.
                if (!rule.Required.HasValue || !(provided ?? rule.Provided).HasValue ||
                    !Bar.Finite(rule.Required.Value) || !Bar.Finite((provided ?? rule.Provided).Value) ||
                    rule.Required.Value < 0 || (provided ?? rule.Provided).Value < 0 ||
                    new[] { "Minimum", "Maximum" }.Contains(rule.Relation) == false)
                {
                    add(rule.Code + "_INCOMPLETE", "Not checked",
                        "Incomplete requirement, provided value, comparison for " +
                        rule.Code + ".");
                    continue;
                }
                double actual = (provided ?? rule.Provided).Value;
                double boundary = rule.Required.Value;
                // For clear spacing the boundary becomes the largest of the recorded requirement,
                // the bar diameter and the aggregate size plus 5 mm. For example, required 20,
                // diameter 25 and aggregate 20 give max(20, max(25, 25)) = 25.
                if ((rule.Code == "CLEAR_SPACING") && data.AggregateSize > 0)
                    boundary = Math.Max(boundary,
                        Math.Max(b.Diameter, data.AggregateSize + 5));
                // The tolerance lies on the passing side for both relations, so a value equal to
                // the boundary within rounding passes.
                bool pass = rule.Relation == "Minimum"
                    ? actual + 0.000001 >= boundary
                    : actual <= boundary + 0.000001;
                if (!pass)
                {
                    var finding = Finding(b, rule.Code + "_FAIL", "Error",
                        rule.Code + ": provided " + actual + " " + rule.Unit +
                        ", required " + rule.Relation.ToLowerInvariant() + " " +
                        boundary + " " + rule.Unit + ". " + rule.Reference);
                    // The finding records the adjusted boundary rather than the raw recorded
                    // requirement, so it agrees with the message.
                    finding.Required = boundary;
                    finding.Provided = actual;
                    finding.RuleReference = rule.Reference;
                    findings.Add(finding);
                }
            }
            return findings;
        }
    }
}
