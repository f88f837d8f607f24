/*
 * Runs fabrication checks on one bar that need no recorded design requirements: each distinct
 * placement warning, SANS and British minimum bend radii, and closed link geometry without a
 * defined closure. Findings go into one list through a local add helper, each tagged with the
 * bar's member, mark and id. The closure and British radius checks repeat the conditions and
 * tables of DetailingChecks.Check. The difference is that the shape 99 free dimension is read from
 * bar.Detailing rather than from a resolved detailing context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVio.Core;
using ObtaVio.Standards;

namespace ObtaVio.Scheduling
{
    public static class FabricationChecks
    {
        public static List<ScheduleIssue> Check(Bar bar, Settings settings)
        {
            var findings = new List<ScheduleIssue>();
            // A null Detailing is replaced with a new DetailingEvidence so the shape 99 test below
            // can read FreeDimension without a null check.
            var d = bar.Detailing ?? new DetailingEvidence();
            Action<string, string, string> add = (code, severity, message) =>
                findings.Add(new ScheduleIssue
                {
                    Code = code,
                    Severity = severity,
                    Message = message,
                    Member = bar.Member,
                    Marks = bar.Mark,
                    BarIds = new List<string> { bar.Id }
                });
            // Blank warnings are dropped and duplicate texts collapse, so each distinct warning
            // yields exactly one Error finding.
            foreach (string warning in (bar.PlacementWarnings ?? new List<string>())
                .Where(v => !string.IsNullOrWhiteSpace(v)).Distinct())
            {
                add("WIZARD_PLACEMENT_REVIEW", "Error",
                    "Placed with a detailing warning: " + warning);
            }
            // The SANS minimum internal radius comes from StandardService.Allowances for the bar's
            // diameter and grade; each arc is measured with the same bulge formula as the British
            // check.
            if (StandardService.IsSans(bar))
            {
                // An ArgumentException thrown anywhere in this block, from the allowance lookup or
                // the loop, ends the SANS radius check without adding a finding.
                try
                {
                    var svc = new StandardService();
                    double minimum = svc.Allowances(bar.Diameter, bar.Grade).InternalRadius;
                    int edges = bar.Closed ? bar.Vertices.Count : bar.Vertices.Count - 1;
                    for (int i = 0; i < edges; i++)
                    {
                        double bulge = bar.Vertices[i].Bulge;
                        if (Math.Abs(bulge) < 1e-9) continue;
                        double chord = (bar.Vertices[(i + 1) % bar.Vertices.Count].Point -
                                        bar.Vertices[i].Point).Length;
                        double radius = chord * (1 + bulge * bulge) / (4 * Math.Abs(bulge)) -
                                        bar.Diameter / 2.0;
                        if (radius < minimum - 1e-6)
                            add("SANS_BEND_RADIUS_FAIL", "Error",
                                "Internal bend radius " + radius.ToString("0.###") +
                                " mm is below the SANS minimum " + minimum + " mm. Edit the bar radius; shape 99 does not waive bend limits.");
                    }
                }
                catch (ArgumentException) { }
            }
            // Mirror DetailingChecks: shared points must not prove closure for
            // non-link or non-British geometry.
            if (bar.Closed &&
                (!StandardService.IsBritish(bar) || bar.ShapeCode != "77") &&
                (bar.Shape == "RectangularLink" || bar.Shape == "CircularLink" ||
                 bar.Location == "LINKS"))
            {
                add("LINK_CLOSURE_UNDEFINED", "Not checked",
                    "A geometric closed loop is not an anchored link. Provide an explicit hooked shape or a dimensioned closure detail before fabrication issue.");
            }

            // A diameter absent from bsDiameters skips the radius loop, but the shape 99 free
            // dimension test still runs.
            if (StandardService.IsBritish(bar) && bar.ShapeCode != "77" &&
                bar.ShapeCode != "98")
            {
                double[] bsDiameters = { 6, 8, 10, 12, 16, 20, 25, 32, 40, 50 };
                double[] bsMinimumRadii = { 12, 16, 20, 24, 32, 70, 87, 112, 140, 175 };
                double[] bsMandrelDiameters = { 24, 32, 40, 48, 64, 140, 175, 224, 280, 350 };
                int bsIndex = Array.IndexOf(bsDiameters, bar.Diameter);
                if (bsIndex >= 0)
                {
                    double minRadius = bsMinimumRadii[bsIndex];
                    int edges = bar.Closed ? bar.Vertices.Count : bar.Vertices.Count - 1;
                    for (int i = 0; i < edges; i++)
                    {
                        double bulge = bar.Vertices[i].Bulge;
                        if (Math.Abs(bulge) < 1e-9) continue;
                        double chord = (bar.Vertices[(i + 1) % bar.Vertices.Count].Point -
                                        bar.Vertices[i].Point).Length;
                        double radius = chord * (1 + bulge * bulge) /
                                        (4 * Math.Abs(bulge)) - bar.Diameter / 2.0;
                        if (radius < minRadius - 1e-6)
                            add("BS_BEND_RADIUS_FAIL", "Error",
                                "Internal bend radius " + radius.ToString("0.###") +
                                " mm is below the British scheduling minimum " +
                                minRadius + " mm; minimum mandrel diameter " +
                                bsMandrelDiameters[bsIndex] +
                                " mm. Check the project material and bending specification.");
                    }
                }
                if (bar.ShapeCode == "99" && string.IsNullOrWhiteSpace(d.FreeDimension))
                    add("BS_TOLERANCE_DIMENSION_MISSING", "Not checked",
                        "Designate the dimension that accommodates fabrication tolerance on the project sketch.");
            }
            return findings;
        }
    }
}
