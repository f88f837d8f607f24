/*
 * Builds fabrication keys that identify bars which would be cut and bent identically, and uses
 * them to produce a sorted, deduplicated list of schedule issues for a set of bars. Analyze first
 * computes one key per included bar and reuses it in every later check. Those checks cover member
 * records, per-bar standard and fabrication results, mark clashes and mixed standards. Issue
 * assembles each finding with its own key. The final pass merges findings that would read the same
 * and orders them by severity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObtaVio.Core;
using ObtaVio.Standards;

namespace ObtaVio.Scheduling
{
    public static class ScheduleDiagnostics
    {
        /// <summary>
        /// Null becomes empty, so names compare as trimmed, upper-case, culture-independent text.
        /// </summary>
        public static string Name(string value)
        {
            return (value ?? "").Trim().ToUpperInvariant();
        }

        private static string Number(double value)
        {
            // Rounding to six places before formatting keeps tiny floating errors from splitting
            // otherwise equal keys. A value such as -0.0000001 rounds to zero and prints "0"
            // rather than "-0".
            double rounded = Math.Round(value, 6);
            return rounded == 0 ? "0" : rounded.ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The steel specification comes from the detailing context under the given settings, so
        /// the key can differ from the settings-free overload below.
        /// </summary>
        public static string FabricationKey(Bar bar, Settings settings)
        {
            return FabricationKeyCore(bar, DetailingContext.SteelSpecification(bar, settings));
        }

        /// <summary>
        /// With no Detailing the specification is null, and it enters the key as an empty name.
        /// </summary>
        public static string FabricationKey(Bar bar)
        {
            return FabricationKeyCore(bar, bar.Detailing?.SteelSpecification);
        }

        /// <summary>
        /// The geometry part of the key is the ordinally smallest of several encodings of the same
        /// polyline. These cover forward and reverse travel, every start vertex when the bar is
        /// closed, and both mirror images. A closed bar with n vertices yields 4n candidates and an
        /// open bar yields 4. A bar therefore keys the same however it was drawn.
        /// </summary>
        private static string FabricationKeyCore(Bar bar, string steelSpecification)
        {
            var sequences = new List<string>();
            int n = bar.Vertices.Count;
            foreach (int direction in new[] { 1, -1 })
            {
                // An open bar has fixed ends, so only the first start is tried, and its direction
                // alone picks the order.
                int starts = bar.Closed ? n : 1;
                for (int start = 0; start < starts; start++)
                {
                    foreach (int reflection in new[] { 1, -1 })
                    {
                        // Adding n*n keeps the dividend non-negative when travelling backwards,
                        // because direction*i never goes below -(n-1).
                        int[] order = Enumerable.Range(0, n).Select(i => bar.Closed
                            ? (start + direction * i + n * n) % n
                            : (direction == 1 ? i : n - 1 - i)).ToArray();
                        var values = new List<string>();
                        for (int i = 0; i < n; i++)
                        {
                            bool hasSegment = bar.Closed || i < n - 1;
                            int vertex = order[i];
                            int next = order[(i + 1) % n];
                            // The bulge is read from the segment's start vertex. Travelling
                            // backwards starts the segment at the other end, so it takes the next
                            // vertex's bulge with its sign flipped. The last vertex of an open bar
                            // has no outgoing segment and records 0.
                            double bulge = !hasSegment ? 0.0 : direction == 1 ? bar.Vertices[vertex].Bulge : -bar.Vertices[next].Bulge;
                            values.Add(Number(bulge * reflection));
                            if (bar.Closed || (i > 0 && i < n - 1))
                            {
                                var previousName = bar.Vertices[vertex].Point - bar.Vertices[order[(i + n - 1) % n]].Point;
                                var nextSegment = bar.Vertices[next].Point - bar.Vertices[vertex].Point;
                                // The turn value is the signed sine of the angle between incoming
                                // and outgoing segments about the plane normal. A coincident
                                // vertex makes the length product near zero, and the turn is then
                                // written as 0 instead of dividing by it.
                                double turnDenominator = previousName.Length * nextSegment.Length;
                                values.Add(Number(turnDenominator < 1e-12 ? 0.0 : V3.Dot(V3.Cross(previousName, nextSegment), bar.PlaneNormal.Unit()) / turnDenominator * reflection));
                            }
                            // Distances from this vertex to every later vertex in the order fix
                            // the shape's proportions independently of position and rotation.
                            for (int previous = i + 1; previous < n; previous++)
                                values.Add(Number((bar.Vertices[order[previous]].Point - bar.Vertices[vertex].Point).Length));
                        }
                        sequences.Add(string.Join(";", values));
                    }
                }
            }
            // Two bars share a key only if all these fields match once normalised. Bend radius
            // counts only for SANS shape 51 and British shapes 12 and 67, and is null for every
            // other bar.
            return Json.Write<object[]>(new object[] {
                Name(bar.Grade),
                Number(bar.Diameter),
                Name(bar.Shape),
                Name(bar.Standard),
                Name(bar.ShapeCode),
                bar.Dimensions.Select(Number).ToArray(),
                (bar.ShapeCode == "51" && global::ObtaVio.Standards.StandardService.IsSans(bar)) ||
                (global::ObtaVio.Standards.StandardService.IsBritish(bar) && new[] { "12", "67" }.Contains(bar.ShapeCode)) ? Number(bar.BendRadius) : null,
                bar.Closed,
                sequences.OrderBy(v => v, StringComparer.Ordinal).First(),
                Name(bar.SpecialEndPreparation),
                Name(steelSpecification)
            });
        }

        /// <summary>
        /// Without settings a fresh instance is used, and it is validated before any check reads
        /// it.
        /// </summary>
        public static List<ScheduleIssue> Analyze(IEnumerable<Bar> source, Settings settings = null)
        {
            settings = settings ?? new Settings();
            settings.Validate();
            var bars = source.Where(b => b.IncludeInSchedule).ToList();
            // Keys are computed once per bar Id and reused by every grouping below. ToDictionary
            // throws if two included bars share an Id.
            var specs = bars.ToDictionary(b => b.Id, b => FabricationKey(b, settings));
            var issues = new List<ScheduleIssue>();

            // All bars without a member record are reported together as a single warning.
            var unassigned = bars.Where(b => string.IsNullOrWhiteSpace(b.MemberId)).ToList();
            if (unassigned.Count > 0)
                issues.Add(Issue("MEMBER_UNASSIGNED", "Warning", unassigned, specs,
                    "Reinforcement has no explicit member assignment. Stored quantities are counted once. Use Assign to member to represent repeated physical members."));

            foreach (var group in bars.Where(b => !string.IsNullOrWhiteSpace(b.MemberId)).GroupBy(b => Name(b.Member)))
            {
                var distinct = group.GroupBy(b => b.MemberId).ToList();
                if (distinct.Count > 1)
                {
                    // Each member record is summarised as its fabrication keys with per-member
                    // quantity, Quantity divided by MemberMultiplier. A record of 8 bars with
                    // multiplier 2 and a record of 4 bars with multiplier 1 both give 4 and do not
                    // conflict.
                    var signatures = distinct.Select(g => string.Join(";", g.GroupBy(b => specs[b.Id]).OrderBy(a => a.Key, StringComparer.Ordinal).Select(c => c.Key + ":" + c.Sum(b => b.Quantity / b.MemberMultiplier).ToString()))).Distinct().ToList();
                    if (signatures.Count > 1)
                        issues.Add(Issue("MEMBER_DEFINITION_CONFLICT", "Warning", group.ToList(), specs,
                            "Different member records share this name but have different reinforcement or per-member quantities. Verify the member names and represented physical counts."));
                }
            }

            foreach (var bar in bars)
            {
                var evaluation = new StandardService().Evaluate(bar, settings);
                // The longer of geometry and cutting length is tested, and the small tolerance
                // keeps a bar of exactly 13,000 mm from failing through rounding.
                double measured = Math.Max(evaluation.GeometryLength, evaluation.CuttingLength);
                if (measured > 13000.000001)
                    issues.Add(Issue("BAR_TOO_LONG", "Error", new List<Bar> { bar }, specs,
                        "Bar exceeds the 13,000 mm maximum allowable length. Provide separate bars with project-designed laps or couplers."));

                // Invalid input is recognised only by the prefix of the review text, and that text
                // becomes the issue message.
                if ((StandardService.IsSans(bar) && evaluation.Review.StartsWith("INVALID SANS INPUT:")) ||
                    (StandardService.IsBritish(bar) && evaluation.Review.StartsWith("INVALID BS INPUT:")))
                    issues.Add(Issue("STANDARD_INPUT_INVALID", "Error", new List<Bar> { bar }, specs, evaluation.Review));

                // British bars and SANS shape 99 are flagged "Not checked" when the evaluation
                // applied no rules.
                if (StandardService.IsBritish(bar) || (StandardService.IsSans(bar) && bar.ShapeCode == "99"))
                {
                    if (!evaluation.RulesApplied)
                        issues.Add(Issue(StandardService.IsBritish(bar) ? "BS_SHAPE_REVIEW" : "SPECIAL_SHAPE_REVIEW", "Not checked", new List<Bar> { bar }, specs, evaluation.Review));
                }
                if (StandardService.IsSans(bar) || StandardService.IsBritish(bar))
                {
                    if (!evaluation.MaterialValid)
                        issues.Add(Issue("MATERIAL_INVALID", "Error", new List<Bar> { bar }, specs, evaluation.MaterialReview));
                }
                foreach (var check in FabricationChecks.Check(bar, settings))
                {
                    // Fabrication check keys are replaced so that they include the bar Id and its
                    // detailing signature.
                    check.Key = Json.Write<object[]>(new object[] { check.Code, bar.Id, check.Message, check.Required, check.Provided, DetailingChecks.Signature(bar) });
                    issues.Add(check);
                }
            }

            // A "Schedule" scope treats all bars as one group. Any other scope groups bars by
            // normalised member name, so marks need only be unique within a member.
            var markScopeGroups = bars.GroupBy(b => settings.MarkScope == "Schedule" ? "SCHEDULE" : Name(b.Member));
            foreach (var scopeGroup in markScopeGroups)
            {
                foreach (var markGroup in scopeGroup.GroupBy(b => Name(b.Mark)))
                {
                    var items = markGroup.ToList();
                    // A mark carrying more than one fabrication key is an error. The message names
                    // the visible fields that differ.
                    if (items.Select(b => specs[b.Id]).Distinct().Count() > 1)
                    {
                        var differences = new List<string>();
                        if (items.Select(b => b.Diameter).Distinct().Count() > 1) differences.Add("diameter");
                        if (items.Select(b => Name(b.Grade)).Distinct().Count() > 1) differences.Add("steel type");
                        if (items.Select(b => Name(b.ShapeCode) + "/" + Name(b.Shape)).Distinct().Count() > 1) differences.Add("shape");
                        if (items.Select(b => Json.Write(b.Dimensions)).Distinct().Count() > 1) differences.Add("bending dimensions");
                        if (items.Select(b => Name(b.SpecialEndPreparation)).Distinct().Count() > 1) differences.Add("end preparation");
                        if (items.Select(b => Name(b.Standard)).Distinct().Count() > 1) differences.Add("length basis");
                        // No listed field differs, so the keys must differ only in polyline
                        // geometry, bend radius, closure or steel specification.
                        if (differences.Count == 0) differences.Add("geometry / bends");
                        issues.Add(Issue("MARK_CONFLICT", "Error", items, specs,
                            "Different bars share this mark: " + string.Join(", ", differences) + " differ. Assign distinct marks after review."));
                    }
                }
                // The reverse case: one fabrication key under several marks is only a warning.
                foreach (var specGroup in scopeGroup.GroupBy(b => specs[b.Id]))
                {
                    var items = specGroup.ToList();
                    if (items.Select(b => Name(b.Mark)).Distinct().Count() > 1)
                        issues.Add(Issue("DUPLICATE_SPECIFICATION", "Warning", items, specs,
                            "Matching fabrication specifications have different marks. Review whether these bars should share one mark."));
                }
            }

            // Standards are compared as raw strings, and bars scheduled as geometry only are left
            // out.
            var comparable = bars.Where(b => b.Standard != "Geometry only").ToList();
            if (comparable.Select(b => b.Standard).Distinct().Count() > 1)
                issues.Add(Issue("MIXED_STANDARDS", "Error", comparable, specs, "Separate schedules are required for different scheduling standards."));

            // Issues that match on every displayed field are merged into the first one. The merged
            // issue keeps the union of bar Ids, and its Key becomes a JSON array of the distinct
            // keys. The stable sort then lists errors first, "Not checked" next and everything
            // else last, ordered by member and marks.
            return issues
                .GroupBy(i => Json.Write<object[]>(new object[] { i.Code, i.Severity, Name(i.Member), Name(i.Marks), i.Message, i.Required, i.Provided, i.RuleReference }))
                .Select(g =>
                {
                    var first = g.First();
                    if (g.Count() > 1)
                    {
                        first.BarIds = g.SelectMany(i => i.BarIds).Distinct().OrderBy(id => id, StringComparer.Ordinal).ToList();
                        first.Key = Json.Write(g.Select(i => i.Key).Distinct().OrderBy(k => k, StringComparer.Ordinal).ToArray());
                    }
                    return first;
                })
                .OrderBy(i => i.Severity == "Error" ? 0 : i.Severity == "Not checked" ? 1 : 2)
                .ThenBy(i => i.Member, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.Marks, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The shown callers pass a non-empty list, and member and the key's member name are taken
        /// from the first bar.
        /// </summary>
        private static ScheduleIssue Issue(string code, string severity, List<Bar> bars, Dictionary<string, string> specs, string message)
        {
            var ids = bars.Select(b => b.Id).OrderBy(id => id, StringComparer.Ordinal).ToList();
            var issue = new ScheduleIssue
            {
                Code = code, Severity = severity, Member = bars[0].Member,
                Marks = string.Join(", ", bars.Select(b => b.Mark.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(m => m, StringComparer.OrdinalIgnoreCase)),
                Message = message, BarIds = ids,
                Key = Json.Write<object[]>(new object[] { code, Name(bars[0].Member), ids, bars.OrderBy(b => b.Id, StringComparer.Ordinal).Select(b => new[] { Name(b.Mark), specs[b.Id] }).ToArray() })
            };
            return issue;
        }
    }
}
