/*
 * Audits the included bars and the schedule title for issue under SANS 282:2011 and collects
 * clause-tagged findings in a SansIssueReport. Build checks the required title fields and the date
 * format. For each bar it then checks the mark pattern, member and location, the StandardService
 * evaluation and the maximum length, and finally asks ScheduleService for marks shared by
 * conflicting specifications. A report can be issued only when it holds no findings, and
 * RequireIssue turns a report with findings into an InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ObtaVio.Core;
using ObtaVio.Standards;

namespace ObtaVio.Scheduling
{
    public class IssueFinding
    {
        public string Clause { get; set; }
        public string BarId { get; set; } = "";
        public string Message { get; set; }
    }
    public class SansIssueReport
    {
        public string Standard { get; set; } = "SANS 282:2011";
        public ScheduleTitle Title { get; set; }
        public List<IssueFinding> Findings { get; set; } = new List<IssueFinding>();
        public bool CanIssue { get { return Findings.Count == 0; } }
        public string Status { get { return CanIssue ? "Ready for issue" : "DRAFT - NOT FOR FABRICATION"; } }
    }
    public static class SansIssueAudit
    {
        /// <summary>
        /// Accepts marks of at most three characters: 01 to 99, one or two letters (excluding YZ
        /// and Z followed by a letter), letters then a digit, a letter then 01 to 99, or 01 to 99
        /// then a letter. E-prefixed marks need special end preparation; for example, E1 is valid
        /// only with specialEnd, and 00 never matches.
        /// </summary>
        public static bool ValidMark(string mark, bool specialEnd)
        {
            if (string.IsNullOrEmpty(mark) || mark.Length > 3) return false;
            if (mark.StartsWith("E", StringComparison.Ordinal) && !specialEnd) return false;
            return Regex.IsMatch(mark, "^(?:(?:0[1-9]|[1-9][0-9])|(?:[A-X][A-Z]?|Y[A-Y]?|Z)|" +
                "(?:[A-X][A-Z]?|Y[A-Y]?|Z)[0-9]|[A-Z](?:0[1-9]|[1-9][0-9])|(?:0[1-9]|[1-9][0-9])[A-Z])$");
        }
        public static SansIssueReport Build(IEnumerable<Bar> source, Settings settings)
        {
            // Bars not flagged IncludeInSchedule are ignored by every later check, including the
            // mark-conflict build.
            var included = source.Where(b => b.IncludeInSchedule).ToList();
            // A null title is replaced by a new ScheduleTitle, so the field loop below reads an
            // empty title instead of throwing.
            var report = new SansIssueReport { Title = settings.Title ?? new ScheduleTitle() };
            Action<string, string, string> add = (clause, id, message) =>
                report.Findings.Add(new IssueFinding
                {
                    Clause = clause,
                    BarId = id,
                    Message = message
                });
            var t = report.Title;
            // Each pair is a label followed by its value; a blank value adds a clause 5.2 finding
            // with an empty BarId, which marks it as schedule-wide.
            foreach (var item in new string[][]
            {
                new[] { "Project name", t.ProjectName }, new[] { "Project number", t.ProjectNumber },
                new[] { "Component", t.Component }, new[] { "Location", t.Location },
                new[] { "Layout drawing reference", t.DrawingReference }, new[] { "Schedule number", t.ScheduleNumber },
                new[] { "Design organization", t.DesignOrganization }, new[] { "Prepared date", t.PreparedDate },
                new[] { "Engineer initials", t.EngineerInitials }, new[] { "Checker initials", t.CheckerInitials } })
                if (string.IsNullOrWhiteSpace(item[1])) add("5.2", "", item[0] + " is required.");
            DateTime date;
            // The date format is checked only when a date is present, because a blank date has
            // already been reported by the loop above.
            if (!string.IsNullOrWhiteSpace(t.PreparedDate) && !DateTime.TryParseExact(t.PreparedDate,
                "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                add("5.2(g)", "", "Prepared date must use yyyy-MM-dd.");
            if (included.Count == 0) add("5.1", "", "Schedule contains no included bars.");
            var svc = new StandardService();
            foreach (var b in included)
            {
                if (!ValidMark(b.Mark, !string.IsNullOrWhiteSpace(b.SpecialEndPreparation)))
                    add("5.3", b.Id, "Invalid mark or reserved E prefix without special end preparation: " + b.Mark);
                if (!string.IsNullOrWhiteSpace(b.SpecialEndPreparation))
                    add("4.1.2 / 5.5.2", b.Id, "Special end preparation needs a dimensioned fabrication detail; not implemented.");
                if (string.IsNullOrWhiteSpace(b.Member) || string.IsNullOrWhiteSpace(b.Location))
                    add("5.2(c)", b.Id, "Member and location are required.");
                // The evaluation's Review text becomes the finding when the bar is not under SANS
                // or its rules were not applied.
                var measured = svc.Evaluate(b, settings);
                if (!StandardService.IsSans(b) || !measured.RulesApplied)
                    add("Table 1 / 5.7", b.Id, measured.Review);
                // The longer of the geometry length and the cutting length is compared with
                // Settings.MaximumBarLength.
                if (Math.Max(measured.GeometryLength, measured.CuttingLength) > Settings.MaximumBarLength)
                    add("Project maximum / 4.1.5", b.Id, "Bar exceeds the project maximum of 13,000 mm; separate bars with designed laps or couplers are required.");
            }
            try
            {
                // Conflicts are the rows that ScheduleService.Build marks as Conflict. An
                // ArgumentException from that build is recorded as a 5.3 finding instead of
                // propagating.
                foreach (var conflict in new ScheduleService().Build(included, settings).Where(r => r.Conflict))
                    add("5.3", string.Join(",", conflict.BarIds), "Mark identifies conflicting bar specifications: " + conflict.Mark);
            }
            catch (ArgumentException e) { add("5.3", "", e.Message); }
            add("5.1.1 / Tables 3, 4", "", "Compliant sheet layout and separate fabric schedule are not yet implemented.");
            add("4.2 / 5.5.2 / Annex A", "", "Full shape catalogue, custom dimensioned details and run-off designation remain incomplete.");
            add("7 / 8", "", "Material certification and manufacturing inspection require external evidence; software calculation is not certification.");
            return report;
        }
        /// <summary>
        /// Throws when the report holds any finding; the message carries the status text and the
        /// finding count.
        /// </summary>
        public static void RequireIssue(SansIssueReport report)
        {
            if (!report.CanIssue)
                throw new System.InvalidOperationException(report.Status + ": " + report.Findings.Count + " unresolved SANS issue findings.");
        }
    }
}
