/*
 * Turns an existing stair, picked as plan rectangles and a section outline in one XY drawing
 * plane, into scheduled reinforcement bars with their plan and section detail views. Validate
 * checks the picked geometry and the DogLegStairParameters. Hard mistakes throw ArgumentException,
 * and fit problems are recorded through a StairPlacementReview. Build runs Validate, builds beam
 * cages, then main and distribution bars for each flight, then two-layer meshes for each landing.
 * It then names bars and views, applies the scheduling standard, spaces the callouts and publishes
 * the review. Preview, MappingPreview and Highlight add outline strokes to a scene for the picked
 * regions, filtered by a scope of All, Plans, Sections or Connections.
 */
using System;
using System.Linq;
using ObtaVio.Core;

namespace ObtaVio.Geometry
{
    public static class ExistingStair
    {
        /// <summary>
        /// Z component of the 2D cross product. Its sign tells which side of a the vector b lies
        /// on. When a is a unit vector, its magnitude is the perpendicular distance of b from the
        /// line along a.
        /// </summary>
        static double Cross(V3 a, V3 b) { return a.X * b.Y - a.Y * b.X; }
        /// <summary>
        /// Rotates a vector 90 degrees counterclockwise in the XY plane and drops Z. For example,
        /// (1,0,0) becomes (0,1,0).
        /// </summary>
        static V3 Left(V3 a) { return new V3(-a.Y, a.X, 0); }

        /// <summary>
        /// Every picked point must be finite and have Z within 0.00001 of zero, so the 2D Cross,
        /// Left and Intersection helpers apply to it.
        /// </summary>
        static void Point(V3 p)
        {
            if (!Bar.Finite(p.X) || !Bar.Finite(p.Y) || !Bar.Finite(p.Z) || Math.Abs(p.Z) > 0.00001)
                throw new ArgumentException("Pick finite points in the stair's saved drawing plane.");
        }

        /// <summary>
        /// Builds a rectangle frame from two corner picks and a width pick. X runs from Start to
        /// End, and Y is the left normal flipped to face WidthPoint. Width is the perpendicular
        /// distance of WidthPoint from the main line. For example, Start (0,0), End (3000,0) and
        /// WidthPoint (500,-1200) give x (1,0) and a signed width of -1200, so y becomes (0,-1) and
        /// Width 1200.
        /// </summary>
        public static Area Measure(StairPlanArea p)
        {
            Point(p.Start); Point(p.End); Point(p.WidthPoint);
            var main = p.End - p.Start;
            if (main.Length < 1)
                throw new ArgumentException("Pick different start and end corners for the plan area.");
            // The length check above ensures the main vector is at least 1 unit long before it is
            // normalised.
            var x = main.Unit();
            var y = Left(x);
            double width = V3.Dot(p.WidthPoint - p.Start, y);
            if (Math.Abs(width) < 1)
                throw new ArgumentException("Pick the opposite side of the plan area to define its width.");
            // Flipping Y keeps Width positive and makes At(along, across) reach into the picked
            // region for positive across values.
            if (width < 0) { y = y * -1; width = -width; }
            return new Area { Start = p.Start, X = x, Y = y, Length = main.Length, Width = width };
        }

        /// <summary>
        /// Returns the four rectangle corners in order around the outline, starting at the Start
        /// corner. Measure validates the picks again on every call.
        /// </summary>
        public static System.Collections.Generic.List<V3> Boundary(StairPlanArea p)
        {
            var a = Measure(p);
            return new System.Collections.Generic.List<V3>
            {
                a.At(0, 0), a.At(a.Length, 0), a.At(a.Length, a.Width), a.At(0, a.Width)
            };
        }

        /// <summary>
        /// Local rectangle frame. At maps an (along, across) pair to drawing coordinates as Start
        /// plus X times along plus Y times across.
        /// </summary>
        public sealed class Area
        {
            public V3 Start, X, Y; public double Length, Width;
            public V3 At(double along, double across) { return Start + X * along + Y * across; }
        }

        /// <summary>
        /// Slab thickness measured as the perpendicular distance from WaistPoint to the sloping
        /// soffit line through Soffit[1] and Soffit[2]. The absolute value ignores which side the
        /// point lies on. For example, a soffit from (0,0) to (3000,1500) has unit slope
        /// (0.894,0.447), and a waist point at (0,200) gives 0.894*200 = 178.9.
        /// </summary>
        public static double Waist(ExistingStairFlight f)
        {
            if (f.Soffit.Count != 4)
                throw new ArgumentException(f.Name + ": pick the sloping bottom line and the outside landing corners shown in the picture.");
            var slope = (f.Soffit[2] - f.Soffit[1]).Unit();
            return Math.Abs(Cross(slope, f.WaistPoint - f.Soffit[1]));
        }

        /// <summary>
        /// Intersects the line a + u*t with the line b + v*s, solving t = Cross(b-a, v) / Cross(u,
        /// v). Near-parallel lines throw, which here means the soffit is not inclined relative to
        /// the horizontal direction.
        /// </summary>
        static V3 Intersection(V3 a, V3 u, V3 b, V3 v)
        {
            double d = Cross(u, v);
            if (Math.Abs(d) < 0.00000001)
                throw new ArgumentException("The flight must slope between its horizontal landing soffits.");
            return a + u * (Cross(b - a, v) / d);
        }
        /// <summary>
        /// Rejects NaN, infinity, zero and negative values with a message built from the given
        /// name.
        /// </summary>
        static void Positive(double v, string name)
        {
            if (!Bar.Finite(v) || v <= 0) throw new ArgumentException(name + " must be positive.");
        }

        /// <summary>
        /// Records a review finding, rather than throwing, when the first or last bar centre lies
        /// closer than cover + d/2 to an edge of the extent. For example, extent 1200, cover 25 and
        /// d 12 require a first offset of at least 31 and a last centre of at most 1169, with
        /// 0.00001 tolerance.
        /// </summary>
        static void CheckStations(Distribution stations, double extent, double cover, double d, string name,
            StairPlacementReview review, string role)
        {
            review.Require(stations.FirstOffset >= cover + d / 2 - 0.00001 &&
                stations.FirstOffset + (stations.Count - 1) * stations.ActualSpacing <= extent - cover - d / 2 + 0.00001,
                name + ": edited distribution extends outside the picked concrete limits.", role);
        }

        /// <summary>
        /// Builds the flight's concrete section polygon and checks each bar segment against it with
        /// cover + d/2 clearance. Straight segments are checked directly, and bulged segments are
        /// split into chords. Polygon and bar points are both shifted by the polygon's minimum
        /// corner before the containment checks.
        /// </summary>
        static void CheckSection(Bar bar, ExistingStairFlight f, V3 normal, V3 horizontal, double waist)
        {
            var start = f.Soffit[1];
            var end = f.Soffit[2];
            var slope = (end - start).Unit();
            // top and topEnd are where the waist's top face, a line parallel to the soffit at
            // waist distance, meets the landing top faces raised by LandingThickness above
            // Soffit[1] and Soffit[2].
            var top = Intersection(start + new V3(0, f.LandingThickness, 0), horizontal, start + normal * waist, slope);
            var topEnd = Intersection(end + new V3(0, f.LandingThickness, 0), horizontal, start + normal * waist, slope);
            // The eight points trace the soffit from the outer lower corner to the outer upper
            // corner, then come back along the top faces. The landing tops are lifted by
            // LandingThickness.
            var pts = f.Soffit.Concat(new[]
            {
                f.Soffit[3] + new V3(0, f.LandingThickness, 0), topEnd, top,
                f.Soffit[0] + new V3(0, f.LandingThickness, 0)
            }).ToList();
            double ox = pts.Min(p => p.X), oy = pts.Min(p => p.Y);
            var origin = new V3(ox, oy, 0);
            var poly = SlabPolygon.Create(pts);
            double limit = bar.Cover + bar.Diameter / 2;
            for (int i = 0; i < bar.Vertices.Count - 1; i++)
            {
                var a = bar.Vertices[i]; var b = bar.Vertices[i + 1];
                // A bulge below 1e-9 is treated as a straight segment.
                if (Math.Abs(a.Bulge) < 0.000000001)
                {
                    if (!poly.ContainsSegment(a.Point - origin, b.Point - origin, limit - 0.0001))
                        throw new ArgumentException(f.Name + ": edited main bar does not maintain cover inside the mapped section.");
                    continue;
                }
                // Bulge is tan(angle/4), so the included angle is 4*atan(bulge). The centre lies
                // on the chord's left normal at dist(1-b²)/(4b) from the chord midpoint. For
                // example, bulge 1 gives a semicircle with its centre at the midpoint.
                double angle = 4 * Math.Atan(a.Bulge), dist = (b.Point - a.Point).Length;
                V3 u = (b.Point - a.Point).Unit(), n = Left(u);
                var centre = (a.Point + b.Point) * 0.5 + n * (dist * (1 - a.Bulge * a.Bulge) / (4 * a.Bulge));
                var rv = a.Point - centre;
                // The arc is split into at least 16 chords, or 32 per radian of included angle. A
                // quarter bend of about 1.571 rad gives ceil(50.3) = 51 steps.
                int steps = Math.Max(16, (int)Math.Ceiling(Math.Abs(angle) * 32));
                // P(k) rotates the start radius by angle*k/steps about the centre. A negative
                // bulge rotates clockwise.
                Func<int, V3> P = k => { double q = angle * k / steps; return centre + rv * Math.Cos(q) + Left(rv) * Math.Sin(q); };
                for (int k = 0; k < steps; k++)
                {
                    // Sag is the greatest gap between one chord and its arc, r(1 - cos(step/2)).
                    // The required clearance for that chord is reduced by it.
                    double sag = rv.Length * (1 - Math.Cos(Math.Abs(angle) / (2 * steps)));
                    if (!poly.ContainsSegment(P(k) - origin, P(k + 1) - origin, limit - sag - 0.0001))
                        throw new ArgumentException(f.Name + ": a main bar bend does not maintain cover inside the mapped section.");
                }
            }
        }

        /// <summary>
        /// Hard input errors throw ArgumentException immediately, while fit and thickness findings
        /// go to the review. When no review is passed, a new one honours the layout's
        /// AllowPlacementWithWarnings flag. The checks run in this order: parameters, identities,
        /// flight overlaps, each flight, each landing, then landing overlaps.
        /// </summary>
        public static void Validate(ExistingStairLayout layout, DogLegStairParameters p,
            StairPlacementReview review = null)
        {
            // The null-conditional read lets a null layout reach the next check and throw its
            // message rather than a null reference error.
            if (review == null) review = new StairPlacementReview(layout?.AllowPlacementWithWarnings == true);
            if (layout == null || layout.Flights.Count == 0)
                throw new ArgumentException("Add at least one flight from the existing plan and section.");
            if (layout.Flights.Count > 30 || layout.Landings.Count > 60)
                throw new ArgumentException("Use at most 30 flights and 60 landing regions per stair.");
            if (string.IsNullOrWhiteSpace(p.Member))
                throw new ArgumentException("Enter the stair member name.");
            if (layout.PlanDisplay != "Representative" && layout.PlanDisplay != "All")
                throw new ArgumentException("Choose Representative or All for plan bars.");
            if (p.SchedulingStandard != "SANS 282:2011" && p.SchedulingStandard != "BS 8666:2020")
                throw new ArgumentException("Select the drawing scheduling standard.");
            // Each of the five diameters must be positive, finite and no more than 40.
            foreach (var diameter in new[] { p.MainDiameter, p.TopDiameter, p.DistributionDiameter,
                p.LandingMainDiameter, p.LandingSecondaryDiameter })
            {
                Positive(diameter, "Bar diameter");
                if (diameter > 40) throw new ArgumentException("Stair diameters must not exceed 40 mm.");
            }
            foreach (var spacing in new[] { p.MainSpacing, p.TopSpacing, p.DistributionSpacing,
                p.LandingMainSpacing, p.LandingSecondarySpacing }) Positive(spacing, "Bar spacing");
            if (!Bar.Finite(p.Cover) || p.Cover < 0) throw new ArgumentException("Cover must be finite and nonnegative.");
            Positive(p.LandingAnchorage, "Landing anchorage");
            Positive(p.SupportExtension, "Support extension");
            Positive(p.BendRadius, "Bend radius");
            if (p.TopArrangement != "Continuous" && p.TopArrangement != "SupportZones")
                throw new ArgumentException("Choose Continuous or SupportZones top reinforcement.");

            // Identities are pooled across flights, landings and beams and must be non-blank and
            // distinct. Build's role prefixes "F", "L" and "B" plus Id, and Highlight's single
            // lookup by id, depend on this.
            var ids = layout.Flights.Select(f => f.Id)
                .Concat(layout.Landings.Select(l => l.Id))
                .Concat(layout.Beams.Select(b => b.Id)).ToList();
            if (ids.Any(string.IsNullOrWhiteSpace) || ids.Distinct().Count() != ids.Count)
                throw new ArgumentException("Each mapped flight, landing and beam needs a unique identity.");
            // Pairwise test, quadratic in the flight count, which the check above caps at 30.
            for (int i = 0; i < layout.Flights.Count; i++)
                for (int j = i + 1; j < layout.Flights.Count; j++)
                    if (Overlap(layout.Flights[i].Plan, layout.Flights[j].Plan))
                        throw new ArgumentException("Mapped flight plan regions overlap. Use separate layouts for flights on different floors, or re-pick the regions.");
            foreach (var f in layout.Flights)
            {
                var area = Measure(f.Plan);
                if (f.Soffit.Count != 4)
                    throw new ArgumentException(f.Name + ": the sloping bottom line and both outside landing corners are required.");
                // Only Point(p1) is inside the foreach body. The waist point and landing thickness
                // checks run once per flight.
                foreach (var p1 in f.Soffit) Point(p1); Point(f.WaistPoint); Positive(f.LandingThickness, "Landing thickness");
                // The section slope is the raw soffit vector. Both its horizontal and vertical
                // components must be at least 10, so the flight is visibly inclined in the drawing
                // frame.
                var slope = f.Soffit[2] - f.Soffit[1];
                double run = Math.Abs(slope.X);
                if (run < 10 || Math.Abs(slope.Y) < 10)
                    throw new ArgumentException(f.Name + ": pick an inclined flight; sections use the saved drawing frame's horizontal direction.");
                // The plan length must match the section's horizontal run within the larger of 2
                // units and 0.1%. A run of 3000 allows 3, and a run of 1000 allows 2.
                if (Math.Abs(area.Length - run) > Math.Max(2, run * 0.001))
                    throw new ArgumentException(f.Name + ": plan run " + area.Length.ToString("0.#") + " mm differs from section horizontal run " + run.ToString("0.#") + " mm. Pick the same flight in PLAN and SECTION at the same drawing scale.");
                // Each outer landing corner must be level with its soffit end within 0.1, and must
                // lie outward along the run direction. If the run goes +X, Soffit[0].X must be
                // less than Soffit[1].X and Soffit[3].X must be greater than Soffit[2].X.
                double horizontalSign = Math.Sign(slope.X);
                if (Math.Abs(f.Soffit[0].Y - f.Soffit[1].Y) > 0.1 ||
                    Math.Abs(f.Soffit[3].Y - f.Soffit[2].Y) > 0.1 ||
                    horizontalSign * (f.Soffit[1].X - f.Soffit[0].X) <= 0 ||
                    horizontalSign * (f.Soffit[3].X - f.Soffit[2].X) <= 0)
                    throw new ArgumentException(f.Name + ": pick the bottom outside corner of each flat landing, level with its highlighted end of the sloping line.");
                Positive(Waist(f), "Measured stair slab thickness");
                // The waist must exceed both covers plus one main, one top and two distribution
                // bars. For example, cover 25, main 12, top 10 and distribution 8 need more than
                // 88.
                review.Require(Waist(f) > 2*p.Cover + p.MainDiameter + p.TopDiameter + 2*p.DistributionDiameter,
                    f.Name + ": stair slab thickness does not fit the selected cover and reinforcement layers.", "F" + f.Id);
                // A landing end without a support beam must be thicker than two covers plus, on
                // each face, both mesh bars and the larger flight bar.
                foreach (bool top in new[] { false, true })
                {
                    double thickness = ExistingStairSection.Thickness(f, top);
                    Positive(thickness, "Landing thickness");
                    if (ExistingStairSection.Beam(layout, f, top) == null)
                        review.Require(thickness > 2 * p.Cover + 2 * (p.LandingMainDiameter + p.LandingSecondaryDiameter + Math.Max(p.MainDiameter, p.TopDiameter)),
                            f.Name + ": " + (top ? "upper" : "lower") + " landing thickness does not clear mesh and anchored flight bars.", "F" + f.Id);
                }
                Positive(f.MinimumBentTail, "Straight bent-end tail");
                if (!Bar.Finite(f.MainFirstOffset) || f.MainFirstOffset < 0)
                    throw new ArgumentException(f.Name + ": first-bar offset must be nonnegative.");
                StairLandingBends.Validate(f);
                // The slab normal is turned toward WaistPoint and must point upward (positive Y),
                // so the picked soffit line lies below the steps.
                var normal = Left(slope.Unit());
                if (V3.Dot(f.WaistPoint - f.Soffit[1], normal) < 0) normal = normal * -1;
                if (normal.Y <= 0) throw new ArgumentException(f.Name + ": check the sloping stair slab thickness and choose the bottom line below the steps.");
                // The plan width must exceed two covers plus twice the larger main or top
                // diameter.
                if (area.Width <= 2 * p.Cover + 2 * Math.Max(p.MainDiameter, p.TopDiameter))
                    throw new ArgumentException(f.Name + ": plan width does not clear the reinforcement.");
            }
            foreach (var landing in layout.Landings)
            {
                var area = Measure(landing.Plan);
                Positive(landing.Thickness, "Landing thickness");
                // A landing must fit two mesh layers, X and Y, on each face inside both covers. A
                // failure is a review finding tagged with the landing's "L" role.
                review.Require(landing.Thickness > 2 * p.Cover + 2 * (p.LandingMainDiameter + p.LandingSecondaryDiameter),
                    landing.Name + ": landing thickness does not fit two mesh layers.", "L" + landing.Id);
                if (landing.HasSection)
                {
                    Point(landing.SectionStart); Point(landing.SectionEnd); Point(landing.ConcreteSide);
                    // The landing section line must match the plan's main length within 2 units.
                    // Build spaces the section dots along it as if it were the plan's X axis.
                    if (Math.Abs((landing.SectionEnd - landing.SectionStart).Length - Measure(landing.Plan).Length) > 2)
                        throw new ArgumentException(landing.Name + ": section length must match its plan's main direction.");
                    // The concrete-side pick must lie at least 1 unit off the section line, so the
                    // side it chooses is unambiguous.
                    if (Math.Abs(Cross((landing.SectionEnd - landing.SectionStart).Unit(),
                        landing.ConcreteSide - landing.SectionStart)) < 1)
                        throw new ArgumentException(landing.Name + ": pick the concrete side of the landing soffit.");
                }
            }
            // Overlapping landings are rejected because each mapped landing gets its own full
            // meshes.
            for (int i = 0; i < layout.Landings.Count; i++)
                for (int j = i + 1; j < layout.Landings.Count; j++)
                    if (Overlap(layout.Landings[i].Plan, layout.Landings[j].Plan))
                        throw new ArgumentException("Landing regions overlap. Map shared landings once to avoid counting mesh twice.");
        }

        /// <summary>
        /// Separating-axis test for two rectangles, projecting both outlines onto each rectangle's
        /// own X and Y axes. Shapes that meet or overlap by up to 0.1 count as separate. For
        /// example, projections [0,3000] and [2999.95,5000] give 3000 &lt;= 3000.05, so there is no
        /// overlap.
        /// </summary>
        static bool Overlap(StairPlanArea a, StairPlanArea b)
        {
            var aa = Measure(a); var bb = Measure(b);
            var pa = Boundary(a); var pb = Boundary(b);
            var axes = new[] { aa.X, aa.Y, bb.X, bb.Y };
            foreach (var axis in axes)
            {
                double amax = pa.Max(q => V3.Dot(q, axis));
                double bmin = pb.Min(q => V3.Dot(q, axis));
                double bmax = pb.Max(q => V3.Dot(q, axis));
                double amin = pa.Min(q => V3.Dot(q, axis));
                if (amax <= bmin + 0.1 || bmax <= amin + 0.1) return false;
            }
            return true;
        }

        /// <summary>
        /// Creates one bar set from control points. WizardBars.Corners applies the edit, and two
        /// resulting corners give a straight bar, while more are filleted with the radius. Position
        /// codes starting with "T" set TOP location and the top layer. A suppressed edit still
        /// builds and returns the bar, so callers can run checks and add views, but it is not added
        /// to the scene.
        /// </summary>
        static Bar Add(StairScene scene, DogLegStairParameters p, BarSetEdit edit, string role,
            double diameter, int count, double spacing, string position, System.Collections.Generic.List<V3> control, double radius,
            StairPlacementReview review)
        {
            var corners = WizardBars.Corners(control, edit);
            bool straight = corners.Count == 2;
            var points = straight
                ? corners.Select(q => new Vertex(q, 0)).ToList()
                : DogLegStair.Fillet(corners, radius);
            var bar = new Bar
            {
                Member = p.Member,
                DetailRole = role,
                Mark = "1",
                Diameter = diameter,
                Quantity = count,
                Spacing = spacing,
                Cover = edit.Cover ?? p.Cover,
                PositionCode = position,
                Location = position.StartsWith("T") ? "TOP" : "BOTTOM",
                Layer = position.StartsWith("T") ? "SB-REBAR-TOP" : "SB-REBAR-BOTTOM",
                Shape = straight ? "Straight" : "Custom",
                Vertices = points,
                Origin = corners[0],
                AxisX = (corners[1] - corners[0]).Unit(),
                BendRadius = radius
            };
            bar.AxisY = Left(bar.AxisX);
            if (straight)
            {
                // Straight bars get shape code 20 with a single dimension, the corner-to-corner
                // length. Bent bars stay Custom with a remark.
                bar.Standard = "SANS 282:2011"; bar.ShapeCode = "20";
                bar.Dimensions = new System.Collections.Generic.List<double> { (corners[1] - corners[0]).Length };
            }
            else bar.Remarks = "Mapped existing stair; dimensioned inclined bar with project anchorage.";
            // Finish receives the same corners and radius used to build the vertices, plus the
            // review's stock check.
            WizardBars.Finish(bar, edit, corners, radius, spacing, review.CheckStock);
            if (!edit.Suppressed) scene.Bars.Add(bar);
            return bar;
        }

        /// <summary>
        /// Appends a section-style detail view to the bar. Null paths or dots become empty lists.
        /// </summary>
        internal static void View(Bar b, string name, System.Collections.Generic.List<System.Collections.Generic.List<Vertex>> paths,
            System.Collections.Generic.List<V3> dots, V3 label, V3 tip, bool plan = false)
        {
            b.DetailViews.Add(new RebarDetailView
            {
                Name = name,
                Paths = paths ?? new System.Collections.Generic.List<System.Collections.Generic.List<Vertex>>(),
                Dots = dots ?? new System.Collections.Generic.List<V3>(),
                LabelPosition = label,
                LeaderPoint = tip,
                ReferencePresentation = true,
                OrthogonalLeader = true,
                ThinLines = true,
                IsDistributionPlan = plan
            });
        }

        /// <summary>
        /// Adds a plan view whose representative bar is path index round((count-1)*fraction). For
        /// example, 11 paths with fraction 0.2 give index 2. The leader points at that path's
        /// middle vertex. When all is false, only that path is drawn.
        /// </summary>
        internal static void PlanView(Bar bar, string name, System.Collections.Generic.List<System.Collections.Generic.List<Vertex>> paths,
            V3 label, bool all, double fraction, System.Collections.Generic.IEnumerable<V3> projectedControls = null)
        {
            // An empty station list throws here, before any index into paths.
            if (paths.Count == 0) throw new ArgumentException("No bars fit in " + name + ".");
            int representative = (int)Math.Round((paths.Count - 1) * fraction);
            var centre = paths[representative];
            var tip = centre[centre.Count / 2].Point;
            var v = new RebarDetailView
            {
                Name = name,
                Paths = all ? paths : new System.Collections.Generic.List<System.Collections.Generic.List<Vertex>> { centre },
                LabelPosition = label,
                LeaderPoint = tip,
                ReferencePresentation = true,
                OrthogonalLeader = true,
                ThinLines = true,
                IsDistributionPlan = true
            };
            // With two or more bars, a range line joins the middle points of the first and last
            // paths, and each end gets an 80-unit tick perpendicular to it (40 each side).
            if (paths.Count > 1)
            {
                var a = paths[0][paths[0].Count / 2].Point;
                var e = paths[paths.Count - 1][paths[paths.Count - 1].Count / 2].Point;
                v.RangePaths.Add(new System.Collections.Generic.List<Vertex> { new Vertex(a, 0), new Vertex(e, 0) });
                var along = Left((e - a).Unit()) * 40;
                foreach (var pointAtEnd in new[] { a, e })
                    v.RangePaths.Add(new System.Collections.Generic.List<Vertex>
                    {
                        new Vertex(pointAtEnd - along, 0), new Vertex(pointAtEnd + along, 0)
                    });
            }
            if (projectedControls != null) WizardBars.ProjectedEnds(bar, v, projectedControls);
            bar.DetailViews.Add(v);
        }

        /// <summary>
        /// Validates first, then builds beam cages, flight bars and landing meshes in that order.
        /// Every bar is then named, standardised, laid out and sealed, and the review is published
        /// into the scene. The returned scene holds every unsuppressed bar.
        /// </summary>
        public static StairScene Build(ExistingStairLayout layout, DogLegStairParameters p,
            System.Collections.Generic.IEnumerable<BarSetEdit> changes = null)
        {
            // Edits are materialised once because they are filtered many times below.
            var edits = (changes ?? System.Linq.Enumerable.Empty<BarSetEdit>()).ToList();
            // The predicate marks a role for member-fit review when an edit with ReviewMemberFit
            // matches it exactly or as a hyphenated parent. An edit for "F1" covers "F1-Top" but
            // not "F10-Top".
            var review = new StairPlacementReview(layout?.AllowPlacementWithWarnings == true, null,
                role => edits.Any(e => e.ReviewMemberFit && (role == e.Role || role.StartsWith(e.Role + "-", System.StringComparison.Ordinal))));
            Validate(layout, p, review);
            var scene = new StairScene();
            bool all = layout.PlanDisplay == "All";
            Func<string, BarSetEdit> editFor = role => WizardBars.Edit(edits, role);
            // landingX and landingY are the largest unsuppressed X and Y landing mesh diameters
            // across all landings. They default to the parameter values and reserve depth in
            // flight anchorages and landing sections.
            double landingX = edits.Where(e => e.Role.StartsWith("L") && e.Role.EndsWith("X") && !e.Suppressed)
                .Select(e => e.Diameter ?? p.LandingMainDiameter).DefaultIfEmpty(p.LandingMainDiameter).Max();
            double landingY = edits.Where(e => e.Role.StartsWith("L") && e.Role.EndsWith("Y") && !e.Suppressed)
                .Select(e => e.Diameter ?? p.LandingSecondaryDiameter).DefaultIfEmpty(p.LandingSecondaryDiameter).Max();
            // Beam cages are built first, so flight bars can bend into them and cage bars come
            // first in the scene.
            var cages = ExistingStairBeams.Build(layout, p, edits, review);
            scene.Bars.AddRange(cages.SelectMany(c => c.Bars));

            foreach (var f in layout.Flights)
            {
                var area = Measure(f.Plan);
                var start = f.Soffit[1];
                var end = f.Soffit[2];
                var slope = (end - start).Unit();
                var normal = Left(slope);
                if (V3.Dot(f.WaistPoint - start, normal) < 0) normal = normal * -1;
                // Sections use the drawing's X axis as horizontal, signed in the flight's run
                // direction.
                var horizontal = new V3(Math.Sign(end.X - start.X), 0, 0);
                double waist = Waist(f);
                string root = "F" + f.Id;
                // maxMain, maxDist and maxCover are the largest values among the unsuppressed
                // edits whose roles start with this flight's root. They fall back to the
                // parameters and size the layer checks and distribution depths.
                double maxMain = edits.Where(e => e.Role.StartsWith(root) && !e.Role.Contains("Distribution") && !e.Suppressed)
                    .Select(e => e.Diameter ?? Math.Max(p.MainDiameter, p.TopDiameter)).DefaultIfEmpty(Math.Max(p.MainDiameter, p.TopDiameter)).Max();
                double maxDist = edits.Where(e => e.Role.StartsWith(root) && e.Role.Contains("Distribution") && !e.Suppressed)
                    .Select(e => e.Diameter ?? p.DistributionDiameter).DefaultIfEmpty(p.DistributionDiameter).Max();
                double maxCover = edits.Where(e => e.Role.StartsWith(root) && !e.Suppressed)
                    .Select(e => e.Cover ?? p.Cover).DefaultIfEmpty(p.Cover).Max();
                // Waist check using edited values: two covers, two main layers and two
                // distribution layers.
                review.Require(waist > 2 * maxCover + 2 * maxMain + 2 * maxDist, f.Name + ": edited reinforcement layers do not fit the measured waist.", root);
                foreach (bool top in new[] { false, true })
                    if (ExistingStairSection.Beam(layout, f, top) == null)
                        review.Require(ExistingStairSection.Thickness(f, top) > 2 * maxCover + 2 * (landingX + landingY + maxMain),
                            f.Name + ": edited mesh and flight layers do not fit the " + (top ? "upper" : "lower") + " landing.", root);

                // Each planLabel call increments planRank, stacking this flight's plan labels 200
                // apart, starting 300 beyond the plan width. For example, the first label sits at
                // Width+300 and the second at Width+500.
                int planRank = 0;
                Func<bool, V3> planLabel = top => area.At(area.Length * (top ? 0.75 : 0.25), area.Width + 300 + planRank++ * 200);
                // Maps a section point into plan: its horizontal distance from the lower soffit
                // end becomes the plan's along value, at the given across offset.
                Func<V3, double, V3> project = (q, across) => area.At(V3.Dot(q - start, horizontal), across);
                var mainSets = new System.Collections.Generic.List<System.Tuple<Bar, Distribution, bool>>();

                // Adds one main bar set. top selects bottom or top bars. supportEnd picks the end
                // zone when top bars use SupportZones.
                Action<bool, bool> addMain = (top, supportEnd) =>
                {
                    // The role suffix is -Bottom, -Top, or, for support-zone top bars,
                    // -SupportStart or -SupportEnd.
                    string role = root + (top ? p.TopArrangement == "Continuous" ? "-Top" : supportEnd ? "-SupportEnd" : "-SupportStart" : "-Bottom");
                    var edit = editFor(role);
                    // A support-zone top bar is anchored only at its own end. Bottom and
                    // continuous bars may be anchored at both ends.
                    bool startAllowed = !top || p.TopArrangement == "Continuous" || !supportEnd;
                    bool endAllowed = !top || p.TopArrangement == "Continuous" || supportEnd;
                    bool bendStart = startAllowed && StairLandingBends.Uses(f, false, top);
                    bool bendEnd = endAllowed && StairLandingBends.Uses(f, true, top);
                    double d = WizardBars.Diameter(edit, top ? p.TopDiameter : p.MainDiameter);
                    double cover = edit.Cover ?? p.Cover;
                    double radius = edit.Radius ?? (bendStart || bendEnd ? f.LandingBendRadius ?? p.BendRadius : p.BendRadius);
                    // gap is the depth of the bar centre from the landing soffit, or from the
                    // landing top for top bars, clearing cover and both mesh layers. For example,
                    // cover 25, landingX 12, landingY 10 and d 12 give 53.
                    double gap = cover + landingX + landingY + d / 2.0;
                    double leftThickness = ExistingStairSection.Thickness(f, false), rightThickness = ExistingStairSection.Thickness(f, true);
                    // leftbar is the distance of the bar centre from the soffit along the normal:
                    // cover + d/2 for bottom bars, waist - cover - d/2 for top bars.
                    double leftbar = top ? waist - cover - d / 2 : cover + d / 2;
                    // tend and bend are where the bar's sloping line meets the horizontal bar
                    // level in the lower and upper landing. start0 and end0 extend outward from
                    // them by the straight anchorage length.
                    var tend = ExistingStair.Intersection(start + new V3(0, top ? leftThickness - gap : gap, 0), horizontal, start + normal * leftbar, slope);
                    var bend = ExistingStair.Intersection(end + new V3(0, top ? rightThickness - gap : gap, 0), horizontal, start + normal * leftbar, slope);
                    var start0 = tend - horizontal * p.LandingAnchorage;
                    var end0 = bend + horizontal * p.LandingAnchorage;
                    var supportStart = cages.FirstOrDefault(c => c.Beam.Id == f.LowerBeamId);
                    var supportEnd2 = cages.FirstOrDefault(c => c.Beam.Id == f.UpperBeamId);
                    // Straight anchorage is reviewed only at ends that are allowed, have no
                    // support beam and no landing bend. The required length is compared with the
                    // space StairLandingBends.Available reports.
                    foreach (bool at in new[] { false, true })
                    {
                        if (!(at ? endAllowed : startAllowed) || ((at ? supportEnd2 : supportStart) != null) || (at ? bendEnd : bendStart)) continue;
                        double available = StairLandingBends.Available(f, at, at ? bend : tend, horizontal, cover, d);
                        review.Require(available >= p.LandingAnchorage - 0.000001,
                            StairLandingBends.Name(f, at, top) + ": straight anchorage needs " + p.LandingAnchorage.ToString("0.#") + " mm; only " + Math.Max(0, available).ToString("0.#") + " mm fits after cover. Select this flight > Connections for a bent landing end or its actual support beam, or correct the landing mapping.", role);
                    }
                    // With a support beam at either end, the full soffit length is used. Otherwise
                    // the distance between the two landing kinks is used.
                    V3 delta;
                    if (supportStart != null || supportEnd2 != null)
                        delta = end - start;
                    else delta = bend - tend;
                    double barLength = delta.Length;
                    // Support zones need twice the extension to be shorter than the bar. For
                    // example, a length of 3500 accepts an extension of 1000 but not 1800.
                    review.Require(p.TopArrangement != "SupportZones" || 2 * p.SupportExtension < barLength,
                        f.Name + ": top support zones overlap; reduce their extent or choose continuous top bars.", role);
                    // Each end is chosen in this order: a bend into a mapped support beam, then a
                    // 90-degree landing bend, then a straight horizontal anchorage.
                    var cutStart = startAllowed && supportStart != null
                        ? ExistingStairBeams.BentEnd(layout, f, supportStart, false, top, slope, normal, leftbar, d, cover, radius, scene.Bars, review)
                        : bendStart
                        ? StairLandingBends.End(f, false, top, tend, horizontal, d, cover, radius, review)
                        : new System.Collections.Generic.List<V3> { start0, tend };
                    var cutEnd = endAllowed && supportEnd2 != null
                        ? ExistingStairBeams.BentEnd(layout, f, supportEnd2, true, top, slope, normal, leftbar, d, cover, radius, scene.Bars, review)
                        : bendEnd
                        ? StairLandingBends.End(f, true, top, bend, horizontal, d, cover, radius, review)
                        : new System.Collections.Generic.List<V3> { bend, end0 };
                    // Support-zone bars start or end SupportExtension along the slope from the
                    // kink, or from the soffit end offset by leftbar when a beam supports that
                    // end, joined to that end's cut.
                    var pathPoints = (!top || p.TopArrangement == "Continuous")
                        ? cutStart.Concat(cutEnd).ToList()
                        : supportEnd
                        ? new System.Collections.Generic.List<V3> { supportEnd2 == null ? bend - slope * p.SupportExtension : end + normal * leftbar - slope * p.SupportExtension }.Concat(cutEnd).ToList()
                        : cutStart.Concat(new System.Collections.Generic.List<V3> { supportStart == null ? tend + slope * p.SupportExtension : start + normal * leftbar + slope * p.SupportExtension }).ToList();
                    // Stations across the plan width come from the beam-aware helper and are then
                    // checked against both side covers.
                    var stations = ExistingStairBeams.Stations(f, area, edit, cover, d, top ? p.TopSpacing : p.MainSpacing, cages, review);
                    CheckStations(stations, area.Width, cover, d, f.Name, review, role);
                    var bar = Add(scene, p, edit, role, d, stations.Count, stations.ActualSpacing,
                        top ? "T1" : "B1", pathPoints, radius, review);
                    var polygon = ExistingStairSection.Polygon(layout, f);
                    // Each check below runs through review.Check under this bar's role.
                    review.Check(() => ExistingStairSection.Check(bar, polygon, f.Name), role);
                    review.Check(() => ExistingStairBeams.CheckMain(f, bar, cages, scene.Bars), role);
                    // At a beam-supported end, the first or last leg of the finished bar must be
                    // at least the flight's MinimumBentTail, within 0.00001.
                    review.Require(!((startAllowed && supportStart != null && (bar.Vertices[1].Point - bar.Vertices[0].Point).Length < f.MinimumBentTail - 0.00001) ||
                        (endAllowed && supportEnd2 != null && (bar.Vertices.Last().Point - bar.Vertices[bar.Vertices.Count - 2].Point).Length < f.MinimumBentTail - 0.00001)),
                        f.Name + ": edited bent-end tail is shorter than the selected connection tail.", role);
                    if (bendStart) review.Check(() => StairLandingBends.CheckTail(bar, f, false, top), role);
                    if (bendEnd) review.Check(() => StairLandingBends.CheckTail(bar, f, true, top), role);
                    review.Check(() => StairLandingBends.CheckMain(f, bar, stations, bendStart || bendEnd, mainSets), role);
                    // Suppressed sets stay out of mainSets. Later CheckMain calls for this flight
                    // only compare against sets built earlier that will be placed.
                    if (!edit.Suppressed)
                        mainSets.Add(Tuple.Create(bar, stations, bendStart || bendEnd));
                    // TrimStart removes the leading separator when no earlier remark exists.
                    if (bendStart || bendEnd)
                        bar.Remarks = (bar.Remarks + "; 90-degree landing end with specified radius and straight tail. Fitted horizontal reach is not the specified straight development length; verify bent anchorage capacity, mesh coordination and fabrication detail.").TrimStart(';', ' ');
                    // The note is added when the fitted pitch differs from the requested pitch by
                    // more than 0.01.
                    if (Math.Abs(stations.ActualSpacing - (edit.Spacing ?? (top ? p.TopSpacing : p.MainSpacing))) > 0.01)
                        bar.Remarks += "; Main pitch fitted between side cover planes; selected pitch is a maximum.";
                    if (supportStart != null || supportEnd2 != null)
                        bar.Remarks = (bar.Remarks + "; Bent support end: geometric fit only. Anchorage capacity, bend bearing and support reinforcement require verification.").TrimStart(';',' ');
                    var first = bar.Vertices;
                    View(bar, "Section " + f.Id, new System.Collections.Generic.List<System.Collections.Generic.List<Vertex>> { first }, null,
                        start + horizontal * (supportEnd ? area.Length + 250 : 100) + new V3(0, top ? 600 : -800, 0), first[first.Count / 2].Point);
                    var lines = new System.Collections.Generic.List<System.Collections.Generic.List<Vertex>>();
                    // Each station projects the bar's wizard control points into plan. Consecutive
                    // points closer than 1e-6 are merged, so a vertical leg that projects to a
                    // single plan point is not repeated.
                    var controlsProjected = bar.Wizard.ControlPoints;
                    for (int i = 0; i < stations.Count; i++)
                        lines.Add(controlsProjected.Select(q => new Vertex(project(q, stations.FirstOffset + i * stations.ActualSpacing), 0))
                            .Aggregate(new System.Collections.Generic.List<Vertex>(), (path, v) =>
                            {
                                if (path.Count == 0 || (path.Last().Point - v.Point).Length > 0.000001) path.Add(v);
                                return path;
                            }));
                    // Fractions 0.8 and 0.2 point the top and bottom plan leaders at different
                    // bars.
                    PlanView(bar, "Plan " + f.Id, lines, planLabel(top), all,
                        top ? 0.8 : 0.2, controlsProjected.Select(q => project(q, 0)));
                };

                // Adds a distribution bar set running across the flight at a fixed depth, spaced
                // along the slope.
                Action<bool, bool> addDist = (top, supportEnd) =>
                {
                    string role = root + "-Distribution" + (top ? p.TopArrangement == "Continuous" ? "Top" : supportEnd ? "TopEnd" : "TopStart" : "Bottom");
                    var edit = editFor(role);
                    double d = WizardBars.Diameter(edit, p.DistributionDiameter);
                    double cover = edit.Cover ?? p.Cover;
                    // Bottom distribution bars sit on the main layer at cover + maxMain + d/2, and
                    // top ones sit under it. For example, waist 175, cover 25, maxMain 12 and d 10
                    // give depths of 42 and 133.
                    double rank = top ? waist - cover - maxMain - d / 2.0 : cover + maxMain + d / 2.0;
                    review.Require(rank >= cover + d / 2 && rank <= waist - cover - d / 2, f.Name + ": distribution layer lies outside the waist.", role);
                    double length = (end - start).Length;
                    // In support zones the bars cover only SupportExtension. The end zone starts
                    // at length - extension along the slope, for example 2500 for a length of 3500
                    // and an extension of 1000.
                    double supportedLength = top && p.TopArrangement == "SupportZones" ? p.SupportExtension : length;
                    double offset = top && p.TopArrangement == "SupportZones" && supportEnd ? length - supportedLength : 0;
                    var stations = WizardBars.DistributeCover(edit, supportedLength, cover, d, p.DistributionSpacing);
                    CheckStations(stations, supportedLength, cover, d, f.Name, review, role);
                    // The clear width is rounded down to 10. For example, width 1205, cover 25 and
                    // d 10 leave 1145, which becomes 1140.
                    double extent = Math.Floor((area.Width - 2 * cover - d) / 10.0) * 10.0;
                    var origin = start + slope * (offset + stations.FirstOffset) + normal * rank;
                    var bar = Add(scene, p, edit, role, d, stations.Count, stations.ActualSpacing,
                        top ? "T2" : "B2", new System.Collections.Generic.List<V3> { origin, origin + horizontal * extent }, p.BendRadius, review);
                    // The built bar length replaces the nominal extent, so plan lines are centred
                    // on the bar actually produced after edits.
                    extent = Lengths.BarLength(bar);
                    review.Require(extent <= area.Width - 2 * cover - d + 0.000001, f.Name + ": distribution bar length exceeds the picked width.", role);
                    var centresProjected = new System.Collections.Generic.List<V3>();
                    var lines = new System.Collections.Generic.List<System.Collections.Generic.List<Vertex>>();
                    for (int i = 0; i < stations.Count; i++)
                    {
                        var along = start + slope * (offset + stations.FirstOffset + i * stations.ActualSpacing) + normal * rank;
                        centresProjected.Add(along);
                        var across = project(along, (area.Width - extent) / 2);
                        lines.Add(new System.Collections.Generic.List<Vertex> { new Vertex(across, 0), new Vertex(across + area.Y * extent, 0) });
                    }
                    // Distribution bars appear in section as dots at their centres, with the
                    // leader on the middle dot.
                    View(bar, "Section " + f.Id, null, centresProjected, start + horizontal * (supportEnd ? area.Length + 250 : area.Length * 0.5) + new V3(0, top ? 950 : -1100, 0),
                        centresProjected[centresProjected.Count / 2]);
                    PlanView(bar, "Plan " + f.Id, lines, planLabel(top), all,
                        top ? 0.7 : 0.3, null);
                };

                // Call order matters: mainSets and planRank accumulate across these calls.
                addMain(false, false);
                addMain(true, false);
                if (p.TopArrangement == "SupportZones") addMain(true, true);
                addDist(false, false);
                addDist(true, false);
                if (p.TopArrangement == "SupportZones") addDist(true, true);
            }

            foreach (var landing in layout.Landings)
            {
                var area = Measure(landing.Plan);
                // side 0 is the bottom face and side 1 the top. might 0 gives X bars along the
                // plan length, spaced across the width, and might 1 gives Y bars the other way.
                // Position codes are B1, B2, T1 and T2.
                for (int side = 0; side < 2; side++)
                for (int might = 0; might < 2; might++)
                {
                    bool top = side == 1;
                    string role = "L" + landing.Id + "-" + (top ? "Top" : "Bottom") + (might == 0 ? "X" : "Y");
                    var edit = editFor(role);
                    double d = WizardBars.Diameter(edit, might == 0 ? p.LandingMainDiameter : p.LandingSecondaryDiameter);
                    double cover = edit.Cover ?? p.Cover;
                    double spacing = might == 0 ? p.LandingMainSpacing : p.LandingSecondarySpacing;
                    // The clear bar length along the bar direction is rounded down to 10, then
                    // centred in the region.
                    double extent = Math.Floor(((might == 0 ? area.Length : area.Width) - 2 * cover - d) / 10.0) * 10.0;
                    var stations = WizardBars.DistributeCover(edit, might == 0 ? area.Width : area.Length, cover, d, spacing);
                    CheckStations(stations, might == 0 ? area.Width : area.Length, cover, d, landing.Name, review, role);
                    var direction = might == 0 ? area.X : area.Y;
                    // X bars start centred in length and at the first station across. Y bars start
                    // at the first station along and centred across.
                    var baseCorner = area.At(might == 0 ? (area.Length - extent) / 2 : stations.FirstOffset,
                        might == 0 ? stations.FirstOffset : (area.Width - extent) / 2);
                    var bar = Add(scene, p, edit, role, d, stations.Count, stations.ActualSpacing,
                        (top ? "T" : "B") + (might + 1), new System.Collections.Generic.List<V3> { baseCorner, baseCorner + direction * extent }, p.BendRadius, review);
                    extent = Lengths.BarLength(bar);
                    review.Require(extent <= (might == 0 ? area.Length : area.Width) - 2 * cover - d + 0.000001,
                        landing.Name + ": edited mesh length extends outside its picked region.", role);
                    var lines = new System.Collections.Generic.List<System.Collections.Generic.List<Vertex>>();
                    for (int i = 0; i < stations.Count; i++)
                    {
                        V3 q = might == 0
                            ? area.At((area.Length - extent) / 2, stations.FirstOffset + i * stations.ActualSpacing)
                            : area.At(stations.FirstOffset + i * stations.ActualSpacing, (area.Width - extent) / 2);
                        lines.Add(new System.Collections.Generic.List<Vertex> { new Vertex(q, 0), new Vertex(q + direction * extent, 0) });
                    }
                    // Label rows stack by side*2+might, so the four mesh sets sit 200 apart.
                    PlanView(bar, "Plan " + landing.Id, lines,
                        area.At(area.Length + 250, area.Width + 200 + (side * 2 + might) * 200), all, top ? 0.75 : 0.25, null);
                    if (landing.HasSection)
                    {
                        var xSection = (landing.SectionEnd - landing.SectionStart).Unit();
                        var ySection = Left(xSection);
                        if (V3.Dot(ySection, landing.ConcreteSide - landing.SectionStart) < 0) ySection = ySection * -1;
                        // Y bars sit inside the X layer, so their depth adds the largest X
                        // diameter. For example, cover 25, d 10 and landingX 12 give 42 from the
                        // face.
                        double against = cover + d / 2 + (might == 1 ? landingX : 0);
                        double topOffset = top ? landing.Thickness - against : against;
                        review.Require(topOffset >= cover + d / 2 && topOffset <= landing.Thickness - cover - d / 2,
                            landing.Name + ": mesh layers do not fit the landing.", role);
                        var basePoint = landing.SectionStart + ySection * topOffset;
                        // In section, X bars are drawn as a line and Y bars as dots spaced along
                        // the section direction.
                        if (might == 0)
                        {
                            var o = basePoint + xSection * ((area.Length - extent) / 2);
                            View(bar, "Section " + landing.Id, new System.Collections.Generic.List<System.Collections.Generic.List<Vertex>>
                            {
                                new System.Collections.Generic.List<Vertex> { new Vertex(o, 0), new Vertex(o + xSection * extent, 0) }
                            }, null, basePoint + xSection * (area.Length + 200) + ySection * (top ? 400 : -400),
                                o + xSection * extent * 0.5, false);
                        }
                        else
                        {
                            var dots = Enumerable.Range(0, stations.Count)
                                .Select(i => basePoint + xSection * (stations.FirstOffset + i * stations.ActualSpacing)).ToList();
                            View(bar, "Section " + landing.Id, null, dots, basePoint + xSection * (area.Length + 200) + ySection * (top ? 650 : -650),
                                dots[dots.Count / 2], false);
                        }
                    }
                }
            }
            // The display name is the owner's name plus the role remainder after the letter, id
            // and hyphen. For example, role F3-DistributionTop with id 3 gives "Distribution Top".
            // With no owner found, the id is empty and two characters are skipped.
            foreach (var b in scene.Bars)
            {
                var flight = layout.Flights.FirstOrDefault(f => b.DetailRole.StartsWith("F" + f.Id + "-", StringComparison.Ordinal));
                var mappedLanding = layout.Landings.FirstOrDefault(l => b.DetailRole.StartsWith("L" + l.Id + "-", StringComparison.Ordinal));
                var beam = layout.Beams.FirstOrDefault(v => b.DetailRole.StartsWith("B" + v.Id + "-", StringComparison.Ordinal));
                string name = flight?.Name ?? mappedLanding?.Name ?? beam?.Name;
                string id = flight?.Id ?? mappedLanding?.Id ?? beam?.Id ?? "";
                b.Wizard.DisplayName = name + " - " + b.DetailRole.Substring(1 + id.Length + 1)
                    .Replace("Distribution", "Distribution ").Replace("Support", "Support ");
                foreach (var view in b.DetailViews)
                    view.DisplayName = name + (view.IsDistributionPlan ? " plan" : " section");
            }
            // Standardisation, callout layout and geometry capture run after naming, before the
            // beam metrics are attached.
            WizardBars.ApplyStandard(scene, p.SchedulingStandard, "H", "", review.CheckStock);
            ArrangeCallouts(scene, layout);
            DetailingGeometry.Capture(scene, "stair");
            // Cage bars get the beam section dimensions. Link spacing is recorded only for bars
            // located as LINKS.
            foreach (var cage in cages)
                foreach (var b in cage.Bars)
                {
                    b.MemberKind = "beam";
                    b.DetailingMetrics["SECTION_WIDTH"] = cage.Beam.Width;
                    b.DetailingMetrics["OVERALL_DEPTH"] = cage.Beam.Depth;
                    b.DetailingMetrics["SECTION_AREA"] = cage.Beam.Width * cage.Beam.Depth;
                    if (b.Location == "LINKS") b.DetailingMetrics["PROJECT_MAX_LINK_SPACING"] = cage.Beam.LinkSpacing;
                }
            // Sealing, connection details and publishing the review are the last steps.
            WizardBars.Seal(scene);
            StairConnectionDetails.Add(scene, layout);
            review.Publish(scene);
            return scene;
        }

        /// <summary>
        /// Places labels for every detail view. gap is the larger of 180 and 3.2 annotation
        /// heights: height 2.5 gives 180, height 100 gives 320. Label widths are estimated from the
        /// callout's character count at 0.7 height per character, with a minimum of 800.
        /// </summary>
        static void ArrangeCallouts(StairScene scene, ExistingStairLayout layout)
        {
            double height = layout.AnnotationHeight;
            if (!Bar.Finite(height) || height <= 0)
                throw new ArgumentException("Drawing annotation height must be positive.");
            double gap = Math.Max(180, height * 3.2);
            // The footprint of all mapped plan rectangles sets the left and right margins for the
            // plan label columns.
            var footprint = layout.Flights.SelectMany(f => Boundary(f.Plan))
                .Concat(layout.Landings.SelectMany(l => Boundary(l.Plan)))
                .Concat(layout.Beams.SelectMany(b => Boundary(b.Plan))).ToList();
            double minX = footprint.Min(p => p.X), maxX = footprint.Max(p => p.X), midX = (minX + maxX) / 2;
            var items = scene.Bars.SelectMany(b => b.DetailViews.Select(v => new { Bar = b, View = v })).ToList();
            Func<Bar, double> labelWidth = b => Math.Max(800,
                (b.Quantity.ToString().Length + b.Grade.Length + b.Diameter.ToString("0.##").Length + 13 +
                b.Spacing.ToString("0.##").Length + b.PositionCode.Length) * height * 0.7);

            // Space the long plan key-plan references away from the stair outline. They are walked in order of their leader
            // points and moved down only enough to clear their own label band.
            foreach (bool left in new[] { true, false })
            {
                double previous = double.PositiveInfinity;
                foreach (var x in items.Where(x => x.View.IsDistributionPlan &&
                    (x.View.LeaderPoint.X <= midX) == left).OrderByDescending(x => x.View.LeaderPoint.Y)
                    .ThenBy(x => x.View.LeaderPoint.X).ThenBy(x => x.Bar.DetailRole, StringComparer.Ordinal))
                {
                    // Each label drops only when it would come within one gap of the label above
                    // it. For example, leaders at Y 5000 and 4950 with a gap of 180 place the
                    // second label at 4820.
                    double y = Math.Min(x.View.LeaderPoint.Y, previous - gap);
                    x.View.LabelPosition = new V3(left ? minX - labelWidth(x.Bar) - 350 : maxX + 350, y, 0);
                    previous = y;
                }
            }
            // Section labels are grouped by view name and centred on the group's drawn extents.
            // Top bars stack upward from two gaps above the section, and other bars stack
            // downward.
            foreach (var group in items.Where(x => !x.View.IsDistributionPlan).GroupBy(x => x.View.Name))
            {
                var all = group.SelectMany(x => x.View.Paths.SelectMany(path => path.Select(v => v.Point)).Concat(x.View.Dots)).ToList();
                double gx = (all.Min(p => p.X) + all.Max(p => p.X)) * 0.5;
                double sectionBottom = all.Min(p => p.Y), sectionTop = all.Max(p => p.Y);
                int below = 0, above = 0;
                foreach (var x in group.OrderBy(x => x.View.LeaderPoint.X).ThenBy(x => x.Bar.DetailRole, StringComparer.Ordinal))
                {
                    bool top = x.Bar.Location == "TOP";
                    x.View.LabelPosition = new V3(gx - labelWidth(x.Bar) / 2, top ? sectionTop + gap * (2 + above++) : sectionBottom - gap * (2 + below++), 0);
                }
            }
            // Final collision pass, plan labels first and then by height. Each label box, one
            // width by 1.5 heights and padded by one height, is moved one gap up for TOP bars or
            // down otherwise, up to 100 times, until it clears the boxes already placed.
            var placed = new System.Collections.Generic.List<Tuple<double, double, double, double>>();
            foreach (var x in items.OrderBy(x => x.View.IsDistributionPlan ? 0 : 1)
                .ThenBy(x => x.View.LabelPosition.Y).ThenBy(x => x.Bar.DetailRole, StringComparer.Ordinal))
            {
                double width = labelWidth(x.Bar);
                var p = x.View.LabelPosition;
                int tries = 0;
                while (placed.Any(b => p.X < b.Item2 + height && p.X + width > b.Item1 - height &&
                    p.Y < b.Item4 + height && p.Y + height * 1.5 > b.Item3 - height) && tries++ < 100)
                    p += new V3(0, x.Bar.Location == "TOP" ? gap : -gap, 0);
                x.View.LabelPosition = p;
                placed.Add(Tuple.Create(p.X, p.X + width, p.Y, p.Y + height * 1.5));
            }
        }

        /// <summary>
        /// Draws the picked regions as strokes. Reference lines use colour 8 and are filtered by
        /// scope, with Sections meaning non-plan lines. Soffit polylines appear only when there are
        /// no reference lines. A flight plan that fails Measure is skipped, but landing and beam
        /// plans are not guarded. Beam sections are drawn as width-by-depth rectangles from
        /// SectionOrigin.
        /// </summary>
        static void Overlay(StairScene scene, ExistingStairLayout layout, string scope)
        {
            if (layout.ReferenceLines.Count > 0)
                foreach (var l in layout.ReferenceLines.Where(r => scope == "All" || (scope == "Plans") == r.IsPlan))
                    scene.Strokes.Add(new StairStroke { ColorIndex = 8, Points = new System.Collections.Generic.List<Vertex>
                    {
                        new Vertex(l.Start, 0), new Vertex(l.End, 0)
                    } });
            foreach (var f in layout.Flights)
            {
                if (scope != "Plans" && layout.ReferenceLines.Count == 0)
                    scene.Strokes.Add(new StairStroke { Points = f.Soffit.Select(q => new Vertex(q, 0)).ToList() });
                if (scope != "Sections")
                    try { scene.Strokes.Add(new StairStroke { Closed = true, Points = Boundary(f.Plan).Select(q => new Vertex(q, 0)).ToList() }); }
                    catch (ArgumentException) { }
            }
            foreach (var landing in layout.Landings)
            {
                if (scope != "Sections")
                    scene.Strokes.Add(new StairStroke { Closed = true, Points = Boundary(landing.Plan).Select(q => new Vertex(q, 0)).ToList() });
                if (scope != "Plans" && landing.HasSection)
                    scene.Strokes.Add(new StairStroke { Points = new System.Collections.Generic.List<Vertex>
                    {
                        new Vertex(landing.SectionStart, 0), new Vertex(landing.SectionEnd, 0)
                    } });
            }
            foreach (var b in layout.Beams)
            {
                if (scope != "Sections")
                    scene.Strokes.Add(new StairStroke { Closed = true, Points = Boundary(b.Plan).Select(q => new Vertex(q, 0)).ToList() });
                if (scope != "Plans")
                    scene.Strokes.Add(new StairStroke { Closed = true, Points = new[]
                    {
                        b.SectionOrigin, b.SectionOrigin + new V3(b.Width, 0, 0), b.SectionOrigin + new V3(b.Width, b.Depth, 0),
                        b.SectionOrigin + new V3(0, b.Depth, 0)
                    }.Select(q => new Vertex(q, 0)).ToList() });
            }
        }

        /// <summary>
        /// Adds colour-2 strokes for the flight, landing or beam with this id. Nothing is added for
        /// a null scene, an empty id or the Connections scope.
        /// </summary>
        public static void Highlight(StairScene scene, ExistingStairLayout layout, string id, string scope = "All")
        {
            if (scene == null || string.IsNullOrEmpty(id) || scope == "Connections") return;
            var f = layout.Flights.FirstOrDefault(x => x.Id == id);
            var l = layout.Landings.FirstOrDefault(x => x.Id == id);
            var v = layout.Beams.FirstOrDefault(x => x.Id == id);
            var area = f?.Plan ?? l?.Plan ?? v?.Plan;
            if (area != null && scope != "Sections")
                scene.Strokes.Add(new StairStroke { ColorIndex = 2, Closed = true, Points = Boundary(area).Select(q => new Vertex(q, 0)).ToList() });
            if (scope != "Plans")
            {
                if (f != null) scene.Strokes.Add(new StairStroke { ColorIndex = 2, Points = f.Soffit.Select(q => new Vertex(q, 0)).ToList() });
                if (v != null) scene.Strokes.Add(new StairStroke { ColorIndex = 2, Closed = true, Points = new[]
                {
                    v.SectionOrigin, v.SectionOrigin + new V3(v.Width, 0, 0), v.SectionOrigin + new V3(v.Width, v.Depth, 0),
                    v.SectionOrigin + new V3(0, v.Depth, 0)
                }.Select(q => new Vertex(q, 0)).ToList() });
            }
        }

        /// <summary>
        /// A mapping-only scene with no bars. The Connections scope shows section outlines.
        /// </summary>
        public static StairScene MappingPreview(ExistingStairLayout layout, string scope = "All")
        {
            var scene = new StairScene();
            Overlay(scene, layout, scope == "Connections" ? "Sections" : scope);
            return scene;
        }

        /// <summary>
        /// Builds the full scene, keeps only the detail views matching the scope and drops bars
        /// left with none. The Plans scope also strips connection-detail strokes and notes starting
        /// with CONNECTION. The outline overlay is added except for Connections.
        /// </summary>
        public static StairScene Preview(ExistingStairLayout layout, DogLegStairParameters p,
            System.Collections.Generic.IEnumerable<BarSetEdit> edits = null, string scope = "All")
        {
            var scene = Build(layout, p, edits);
            if (scope != "All")
            {
                foreach (var b in scene.Bars)
                    b.DetailViews.RemoveAll(v => scope == "Connections" ? !StairConnectionDetails.IsConnection(v) :
                        scope == "Plans" ? !v.IsDistributionPlan : v.IsDistributionPlan);
                scene.Bars.RemoveAll(b => b.DetailViews.Count == 0);
                if (scope == "Plans")
                {
                    scene.Strokes.RemoveAll(s => s.Layer == "SB-CONNECTION-DETAIL");
                    scene.Notes.RemoveAll(n => n.Text.StartsWith("CONNECTION"));
                }
            }
            if (scope != "Connections") Overlay(scene, layout, scope);
            return scene;
        }
    }
}
