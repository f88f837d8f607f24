/*
 * Holds the project-wide scheduling settings and the parameter records for the retaining wall,
 * stair, beam and slab wizards, plus small helpers for JSON round trips and SHA-256 text hashing.
 * Settings.Validate checks user-edited settings: it first hands off to the bar setup and detailing
 * defaults, then checks its own ranges. ProjectCodes links settings to parameter records. Family
 * works out SANS or British, Select switches the family and resets bar setup state tied to the old
 * one, and New builds a parameter record stamped with the matching scheduling standard. For
 * British projects New also sets British centreline bend radii. The definition and edit classes
 * are plain settable property bags, and JsonIgnore keeps one field out of serialized form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObtaVio.Core
{
    public class Settings
    {
        public const double MaximumBarLength = 13000.0;
        /// <summary>
        /// False until ProjectCodes.Select runs; while false, ProjectCodes.Family ignores
        /// CodeFamily and infers the family from DesignCode instead.
        /// </summary>
        public bool ProjectCodeSelected { get; set; }
        public List<MemberRecord> Members { get; set; } = new List<MemberRecord>();
        public BarSetup BarSetup { get; set; } = new BarSetup();
        /// <summary>
        /// Read by ProjectCodes.Family only once ProjectCodeSelected is true; Select writes it
        /// together with that flag.
        /// </summary>
        public string CodeFamily { get; set; } = "SANS";
        public string DefaultSteelSpecification { get; set; } = "";
        public DetailingDefaults DetailingDefaults { get; set; } = new DetailingDefaults();
        /// <summary>
        /// Validate rejects any value containing 8666 or 282, so a scheduling standard cannot be
        /// entered as the design code; ProjectCodes.Select overwrites this with the chosen family's
        /// default design code.
        /// </summary>
        public string DesignCode { get; set; } = "Unspecified";
        public string NationalAnnex { get; set; } = "";
        /// <summary>
        /// Validate accepts only the exact strings Member or Schedule, so other casing or null
        /// fails.
        /// </summary>
        public string MarkScope { get; set; } = "Member";
        public ScheduleTitle Title { get; set; } = new ScheduleTitle();
        public double Density { get; set; } = 7850;
        public double DefaultDiameter { get; set; } = 16;
        public double DefaultSpacing { get; set; } = 150;
        public double DefaultCover { get; set; } = 25;
        public double TextHeight { get; set; } = 75;
        public double AnnotationScale { get; set; } = 25;
        public double PaperTextHeight { get; set; } = 2.5;
        public double CuttingIncrement { get; set; } = 1;
        /// <summary>
        /// Only the exact strings Up or Nearest pass Validate.
        /// </summary>
        public string Rounding { get; set; } = "Up";
        public string Notation { get; set; } = "CountTypeDiameterSpacing";
        /// <summary>
        /// Validate rejects a null dictionary, any blank key and any value outside 1 to 255.
        /// </summary>
        public Dictionary<string, short> LayerColors { get; set; } = new Dictionary<string, short>
        {
            {"SB-REBAR-TOP",1}, {"SB-REBAR-BOTTOM",3}, {"SB-LINKS",6}, {"SB-LABELS",2}, {"SB-RANGES",4},
            {"SB-CONCRETE",8}, {"SB-DIMENSIONS",7}, {"SB-SCHEDULES",7}, {"SB-LEADERS",1}
        };
        /// <summary>
        /// Throws ArgumentException on the first broken rule and returns normally when all hold. A
        /// null BarSetup or DetailingDefaults is skipped rather than rejected, so only sub-objects
        /// that are present get checked.
        /// </summary>
        public void Validate()
        {
            if (BarSetup != null) BarSetup.Validate();
            if (DetailingDefaults != null) DetailingDefaults.Validate();
            // A null DesignCode is treated as empty and passes this check.
            if ((DesignCode ?? "").Contains("8666") || (DesignCode ?? "").Contains("282"))
                throw new ArgumentException("Select a structural design code; scheduling standards BS 8666 and SANS 282 are separate.");
            if (MarkScope != "Member" && MarkScope != "Schedule") throw new ArgumentException("Choose Member or Schedule mark scope.");
            // Density must lie in (0, 30000], while text height and cutting increment only need to
            // be finite and positive; for example 0.5 passes and 0 fails.
            if (!Bar.Finite(Density) || Density <= 0 || Density > 30000 || !Bar.Finite(TextHeight) || TextHeight <= 0 || !Bar.Finite(CuttingIncrement) || CuttingIncrement <= 0)
                throw new ArgumentException("Invalid density, text height or cutting increment.");
            if (!Bar.Finite(AnnotationScale) || AnnotationScale <= 0 || !Bar.Finite(PaperTextHeight) || PaperTextHeight <= 0)
                throw new ArgumentException("Annotation scale and paper text height must be positive.");
            // Cover may be zero but not negative, diameter must lie in (0, 100], and spacing must
            // be above zero.
            if (!Bar.Finite(DefaultDiameter) || DefaultDiameter <= 0 || DefaultDiameter > 100 || !Bar.Finite(DefaultSpacing) || DefaultSpacing <= 0 || !Bar.Finite(DefaultCover) || DefaultCover < 0)
                throw new ArgumentException("Invalid default diameter, spacing or cover.");
            if (Rounding != "Up" && Rounding != "Nearest") throw new ArgumentException("Rounding must be Up or Nearest.");
            if (LayerColors == null || LayerColors.Any(p => string.IsNullOrWhiteSpace(p.Key) || p.Value < 1 || p.Value > 255)) throw new ArgumentException("Invalid layer color configuration.");
        }
    }
    /// <summary>
    /// Free-text title block fields, each starting as an empty string so none is null after
    /// construction; Settings.Validate checks none of them.
    /// </summary>
    public class ScheduleTitle
    {
        public string ProjectName { get; set; } = ""; public string ProjectNumber { get; set; } = ""; public string Component { get; set; } = ""; public string Location { get; set; } = ""; public string DrawingReference { get; set; } = ""; public string ScheduleNumber { get; set; } = ""; public string Revision { get; set; } = ""; public string DesignOrganization { get; set; } = ""; public string PreparedDate { get; set; } = ""; public string EngineerInitials { get; set; } = ""; public string CheckerInitials { get; set; } = "";
    }
    public static class Json
    {
        /// <summary>
        /// Case-insensitive names let stored JSON with differently cased property names still bind;
        /// output is compact, not indented.
        /// </summary>
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = false, PropertyNameCaseInsensitive = true };
        public static string Write<T>(T value) { return JsonSerializer.Serialize(value, Options); }
        /// <summary>
        /// The serializer returns null for the JSON literal null, and that case is turned into an
        /// ArgumentException here; malformed JSON still surfaces as the serializer's own exception.
        /// </summary>
        public static T Read<T>(string value) { T result = JsonSerializer.Deserialize<T>(value, Options); if (result == null) throw new ArgumentException("Metadata is empty."); return result; }
    }
    public static class PortableHash
    {
        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-256 and returns 64 uppercase hex characters:
        /// BitConverter writes hyphen-separated pairs such as 0A-1F, and the hyphens are stripped.
        /// Equal text gives an equal string, and a null value throws from Encoding.GetBytes.
        /// </summary>
        public static string Text(string value)
        {
            using (System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create())
            {
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
            }
        }
    }
    public static class ProjectCodes
    {
        /// <summary>
        /// Before a family is chosen, a DesignCode containing 8110 maps to British and anything
        /// else, null included, maps to SANS. After selection the stored CodeFamily wins, even if
        /// DesignCode is edited later.
        /// </summary>
        public static string Family(Settings s) { return !s.ProjectCodeSelected ? ((s.DesignCode ?? "").Contains("8110") ? "British" : "SANS") : s.CodeFamily; }
        /// <summary>
        /// Any family other than British, including an unexpected CodeFamily string, yields the
        /// SANS scheduling standard.
        /// </summary>
        public static string Scheduling(Settings s) { return Family(s) == "British" ? "BS 8666:2020" : "SANS 282:2011"; }
        /// <summary>
        /// Requires s.BarSetup to be non-null. Switching to a different family clears the bar
        /// setup's grade, shape code, remembered dimensions and bend radius, so values chosen under
        /// the old family are not carried over; reselecting the same family leaves them alone.
        /// </summary>
        public static void Select(Settings s, string family)
        {
            if (family != "SANS" && family != "British") throw new ArgumentException("Choose SANS or British.");
            if (s.CodeFamily != family) { s.BarSetup.Grade = ""; s.BarSetup.ShapeCode = ""; s.BarSetup.LastDimensions.Clear(); s.BarSetup.LastBendRadius = null; }
            s.CodeFamily = family; s.ProjectCodeSelected = true;
            // DesignCode and the family fields are assigned before Validate runs, so they are
            // already changed if Validate throws on some other field.
            s.DesignCode = family == "British" ? "BS 8110-1:1997" : "SANS 10100-1:2000"; s.Validate();
        }
        /// <summary>
        /// Creates a record with its class defaults and then adjusts it for the current family. T
        /// may be any type with a public parameterless constructor, and types without the named
        /// property or the listed parameter classes pass through unchanged.
        /// </summary>
        public static T New<T>(Settings s) where T : new()
        {
            T p = new T();
            // Found by name through reflection, so any parameter class with a public
            // SchedulingStandard property gets the project's standard in place of its SANS default
            // initializer.
            System.Reflection.PropertyInfo r = typeof(T).GetProperty("SchedulingStandard");
            if (r != null) r.SetValue(p, Scheduling(s), null);
            if (Family(s) == "British")
            {
                // British radii are computed from the record's own default diameters; a stair with
                // MainDiameter 12 and EdgeDiameter 10 gets BendRadius 24 + 6 = 30 and
                // EdgeBendRadius 20 + 5 = 25. A default diameter missing from the British list
                // makes New throw.
                DogLegStairParameters st = p as DogLegStairParameters; if (st != null) { st.BendRadius = BritishCentrelineRadius(st.MainDiameter); st.EdgeBendRadius = BritishCentrelineRadius(st.EdgeDiameter); }
                SlabParameters sl = p as SlabParameters; if (sl != null) sl.EdgeRadius = BritishCentrelineRadius(sl.EdgeDiameter);
                FootingParameters f = p as FootingParameters; if (f != null) f.StarterRadius = BritishCentrelineRadius(f.StarterDiameter);
            }
            return p;
        }
        /// <summary>
        /// Finds the diameter in the nominal list by exact double equality, then adds half the
        /// diameter to the value at the same index in the second table. For example, 16 is at index
        /// 4, giving 32 + 8 = 40, and 20 gives 70 + 10 = 80. Values such as 14 or 16.0001 are not
        /// found and throw.
        /// </summary>
        public static double BritishCentrelineRadius(double diameter)
        {
            int i = Array.IndexOf(new[] { 6.0, 8.0, 10.0, 12.0, 16.0, 20.0, 25.0, 32.0, 40.0, 50.0 }, diameter);
            if (i < 0) throw new ArgumentException("Choose a British nominal bar diameter.");
            return new[] { 12.0, 16.0, 20.0, 24.0, 32.0, 70.0, 87.0, 112.0, 140.0, 175.0 }[i] + diameter / 2;
        }
    }
    /// <summary>
    /// Plain input record for the retaining wall; no setter checks its value, so ranges have to be
    /// enforced where the record is consumed.
    /// </summary>
    public sealed class RetainingWallParameters
    {
        public double KeyOffset { get; set; }
        /// <summary>
        /// Starts as the SANS string; ProjectCodes.New replaces it through reflection with the
        /// project's scheduling standard.
        /// </summary>
        public string SchedulingStandard { get; set; } = "SANS 282:2011";
        public string BritishSteelNotation { get; set; } = "H";
        public string BritishSteelSpecification { get; set; } = "";
        public string Member { get; set; } = "Retaining wall 1";
        public string PlanDisplay { get; set; } = "Representative";
        public double Length { get; set; } = 6000;
        public double StemHeight { get; set; } = 3000;
        public double StemThickness { get; set; } = 300;
        public double Toe { get; set; } = 800;
        public double Heel { get; set; } = 1400;
        public double BaseThickness { get; set; } = 400;
        public double StemCover { get; set; } = 40;
        public double BaseCover { get; set; } = 75;
        public double AggregateSize { get; set; } = 20;
        public double RearVerticalDiameter { get; set; } = 16;
        public double RearVerticalSpacing { get; set; } = 150;
        public double RearAnchorage { get; set; } = 600;
        public double FrontVerticalDiameter { get; set; } = 12;
        public double FrontVerticalSpacing { get; set; } = 200;
        public double FrontEmbedment { get; set; } = 200;
        public double HorizontalDiameter { get; set; } = 12;
        public double HorizontalSpacing { get; set; } = 200;
        public double TopBaseDiameter { get; set; } = 16;
        public double TopBaseSpacing { get; set; } = 150;
        public double BottomBaseDiameter { get; set; } = 16;
        public double BottomBaseSpacing { get; set; } = 150;
        public double BaseLongitudinalDiameter { get; set; } = 12;
        public double BaseLongitudinalSpacing { get; set; } = 200;
        /// <summary>
        /// Held as a string rather than a bool, defaulting to No, in the same style as the EdgeBars
        /// fields.
        /// </summary>
        public string ShearKey { get; set; } = "No";
        public double KeyWidth { get; set; } = 350;
        public double KeyDepth { get; set; } = 350;
        public double KeyDiameter { get; set; } = 12;
        public double KeySpacing { get; set; } = 150;
        public double DrawingScale { get; set; } = 50;
    }
    /// <summary>
    /// One view of a bar set: its drawn paths and range paths, grip settings and label placement,
    /// with PathVisible thinning the paths when MaxVisiblePaths caps how many are shown.
    /// </summary>
    public sealed class RebarDetailView
    {
        public string Name { get; set; } = ""; public string DisplayName { get; set; } = "";
        public V3 Normal { get; set; } = new V3(0, 0, 1); public V3 TextDirection { get; set; } = new V3(1, 0, 0);
        public List<List<Vertex>> Paths { get; set; } = new List<List<Vertex>>();
        public List<List<Vertex>> RangePaths { get; set; } = new List<List<Vertex>>();
        /// <summary>
        /// Nullable, so that no grip leg can be told apart from leg zero.
        /// </summary>
        public int? StartGripLeg { get; set; } public int? EndGripLeg { get; set; }
        public double StartGripScale { get; set; } = 1; public double EndGripScale { get; set; } = 1;
        public bool IsDistributionPlan { get; set; }
        public bool ReferencePresentation { get; set; }
        /// <summary>
        /// Zero or negative means no cap; PathVisible reads it.
        /// </summary>
        public int MaxVisiblePaths { get; set; }
        /// <summary>
        /// Keeps MaxVisiblePaths evenly spread indices, and for a cap of two or more these include
        /// the first and last path. With 10 paths and a cap of 3, i runs from 0 to 2 and picks
        /// round(0) = 0, round(4.5) = 4 and round(9) = 9, because Math.Round rounds 4.5 to the even
        /// 4.
        /// </summary>
        public bool PathVisible(int index)
        {
            // With no cap, or no more paths than the cap, every path is visible.
            if (MaxVisiblePaths <= 0 || Paths.Count <= MaxVisiblePaths) return true;
            // Handled separately because the general formula divides by MaxVisiblePaths - 1, which
            // would be zero. Only the middle index Count / 2 is kept, for example 5 of 10 paths.
            if (MaxVisiblePaths == 1) return index == Paths.Count / 2;
            for (int i = 0; i < MaxVisiblePaths; i++) if (index == (int)Math.Round(i * (Paths.Count - 1.0) / (MaxVisiblePaths - 1))) return true;
            return false;
        }
        public bool ThinLines { get; set; }
        public List<V3> Dots { get; set; } = new List<V3>();
        public List<string> Handles { get; set; } = new List<string>();
        public double AnnotationScale { get; set; }
        public V3 LabelPosition { get; set; }
        public V3 LeaderPoint { get; set; }
        public bool OrthogonalLeader { get; set; }
    }
    public sealed class DogLegStairParameters
    {
        /// <summary>
        /// Starts as the SANS string; ProjectCodes.New sets the project's standard through
        /// reflection.
        /// </summary>
        public string SchedulingStandard { get; set; } = "SANS 282:2011";
        public string Member { get; set; } = "Stair 1";
        public double TotalRise { get; set; } = 2800;
        public double HalfLandingLevel { get; set; } = 1400;
        public int LowerRisers { get; set; } = 8;
        public int UpperRisers { get; set; } = 8;
        public double Going { get; set; } = 300;
        public double FlightWidth { get; set; } = 1200;
        public double WellGap { get; set; } = 150;
        public double BottomLanding { get; set; } = 1200;
        public double HalfLanding { get; set; } = 1500;
        public double TopLanding { get; set; } = 1200;
        public double Waist { get; set; } = 180;
        public double LandingThickness { get; set; } = 200;
        public double Cover { get; set; } = 25;
        public double MainDiameter { get; set; } = 12;
        public double MainSpacing { get; set; } = 150;
        public double TopDiameter { get; set; } = 12;
        public double TopSpacing { get; set; } = 150;
        public string TopArrangement { get; set; } = "SupportZones";
        public double SupportExtension { get; set; } = 900;
        public double LandingAnchorage { get; set; } = 600;
        /// <summary>
        /// For British projects ProjectCodes.New replaces this default with the British centreline
        /// radius for MainDiameter.
        /// </summary>
        public double BendRadius { get; set; } = 80;
        public double DistributionDiameter { get; set; } = 10;
        public double DistributionSpacing { get; set; } = 200;
        public double LandingMainDiameter { get; set; } = 12;
        public double LandingMainSpacing { get; set; } = 150;
        public double LandingSecondaryDiameter { get; set; } = 10;
        public double LandingSecondarySpacing { get; set; } = 200;
        public string EdgeBars { get; set; } = "Yes";
        public double EdgeDiameter { get; set; } = 10;
        public double EdgeSpacing { get; set; } = 200;
        public double EdgeLeg { get; set; } = 300;
        /// <summary>
        /// For British projects ProjectCodes.New replaces this default with the British centreline
        /// radius for EdgeDiameter.
        /// </summary>
        public double EdgeBendRadius { get; set; } = 40;
        public double ViewGap { get; set; } = 1400;
    }
    /// <summary>
    /// Base for a placed wizard member: a local frame of origin and three axes, outline handles,
    /// generated bar ids and per-role bar edits, shared by the stair, beam and slab definitions.
    /// </summary>
    public class WizardDefinition
    {
        /// <summary>
        /// Each new instance gets a fresh GUID as 32 hex digits with no hyphens; a deserializer
        /// that sets Id replaces it with the stored value.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public V3 Origin { get; set; }
        public V3 AxisX { get; set; } = new V3(1, 0, 0);
        public V3 AxisY { get; set; } = new V3(0, 1, 0);
        public V3 Normal { get; set; } = new V3(0, 0, 1);
        public List<string> OutlineHandles { get; set; } = new List<string>();
        public List<string> BarIds { get; set; } = new List<string>();
        public List<BarSetEdit> BarEdits { get; set; } = new List<BarSetEdit>();
    }
    /// <summary>
    /// ExistingLayout stays null unless assigned, whereas Parameters starts as a default stair
    /// record.
    /// </summary>
    public sealed class StairDefinition : WizardDefinition
    {
        public DogLegStairParameters Parameters { get; set; } = new DogLegStairParameters();
        public ExistingStairLayout ExistingLayout { get; set; }
    }
    public sealed class StairPlanArea { public V3 Start { get; set; } public V3 End { get; set; } public V3 WidthPoint { get; set; } }
    public sealed class ExistingStairFlight
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Flight";
        public StairPlanArea Plan { get; set; } = new StairPlanArea();
        public V3 WaistPoint { get; set; }
        public double LandingThickness { get; set; } = 200;
        public List<V3> Soffit { get; set; } = new List<V3>();
        /// <summary>
        /// Nullable, so an unset thickness or radius can be told apart from zero, unlike
        /// LandingThickness, which defaults to 200.
        /// </summary>
        public double? LowerLandingThickness { get; set; }
        public double? UpperLandingThickness { get; set; }
        public double? LandingBendRadius { get; set; }
        public double MainFirstOffset { get; set; }
        /// <summary>
        /// Empty by default; these strings have the same form as the Id strings of
        /// StairSupportBeam.
        /// </summary>
        public string LowerBeamId { get; set; } = "";
        public string UpperBeamId { get; set; } = "";
        /// <summary>
        /// Both ends are stored as strings that default to Straight rather than as an enum.
        /// </summary>
        public string LowerLandingEnd { get; set; } = "Straight";
        public string UpperLandingEnd { get; set; } = "Straight";
        public double LandingBentTail { get; set; } = 100;
        public double MinimumBentTail { get; set; } = 100;
        public List<V3> ConcreteSection { get; set; } = new List<V3>();
        public List<StairSourceReference> Sources { get; set; } = new List<StairSourceReference>();
    }
    public sealed class ExistingStairLanding
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Landing";
        public StairPlanArea Plan { get; set; } = new StairPlanArea();
        public double Thickness { get; set; } = 200;
        public bool HasSection { get; set; }
        public V3 SectionStart { get; set; }
        public V3 SectionEnd { get; set; }
        public V3 ConcreteSide { get; set; }
        public List<StairSourceReference> Sources { get; set; } = new List<StairSourceReference>();
    }
    public sealed class StairSourceReference { public string Handle { get; set; } public string Signature { get; set; } }
    public sealed class StairSupportBeam
    {
        /// <summary>
        /// Each beam gets a fresh hyphen-free GUID string on construction, in the same form as the
        /// flight and landing ids.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Ground beam";
        public StairPlanArea Plan { get; set; } = new StairPlanArea();
        public double Width { get; set; } = 450;
        public double Depth { get; set; } = 450;
        public double MainDiameter { get; set; } = 20;
        public int TopCount { get; set; } = 2;
        public int BottomCount { get; set; } = 3;
        public double LinkDiameter { get; set; } = 8;
        public double LinkSpacing { get; set; } = 150;
        public double Cover { get; set; } = 30;
        public string LinkShapeCode { get; set; } = "Automatic";
        public V3 SectionOrigin { get; set; }
        public List<StairSourceReference> Sources { get; set; } = new List<StairSourceReference>();
    }
    /// <summary>
    /// Groups the flights, landings, support beams and reference lines of one stair; each list
    /// starts empty, while SpaceHandle stays null unless assigned.
    /// </summary>
    public sealed class ExistingStairLayout
    {
        public double AnnotationHeight { get; set; } = 62.5;
        public string PlanDisplay { get; set; } = "Representative";
        public bool AllowPlacementWithWarnings { get; set; }
        public string SpaceHandle { get; set; }
        public List<ExistingStairFlight> Flights { get; set; } = new List<ExistingStairFlight>();
        public List<ExistingStairLanding> Landings { get; set; } = new List<ExistingStairLanding>();
        public List<StairSupportBeam> Beams { get; set; } = new List<StairSupportBeam>();
        public List<StairReferenceLine> ReferenceLines { get; set; } = new List<StairReferenceLine>();
        public double ConnectionDetailScale { get; set; }
    }
    public sealed class StairReferenceLine
    {
        public V3 Start { get; set; }
        public V3 End { get; set; }
        public bool IsPlan { get; set; }
    }
    /// <summary>
    /// Edits for one bar role. Nullable members keep unset apart from an explicit value such as
    /// zero, and the two extension maps are keyed by an int.
    /// </summary>
    public sealed class BarSetEdit
    {
        public string Role { get; set; } = ""; public double? Diameter { get; set; }
        public string Grade { get; set; }
        public double? Spacing { get; set; } public int? Quantity { get; set; } public double? Cover { get; set; } public double? Radius { get; set; }
        /// <summary>
        /// LegLengths has no initializer and may be null, unlike the two extension dictionaries,
        /// which start empty.
        /// </summary>
        public List<double?> LegLengths { get; set; } public Dictionary<int, double> StartLegExtensions { get; set; } = new Dictionary<int, double>(); public Dictionary<int, double> EndLegExtensions { get; set; } = new Dictionary<int, double>();
        public double StartExtension { get; set; } public double EndExtension { get; set; } public double RangeStartExtension { get; set; } public double RangeEndExtension { get; set; }
        public string Mark { get; set; } public string Member { get; set; } public string PositionCode { get; set; } public bool? IncludeInSchedule { get; set; } public string Remarks { get; set; } public string SpecialEndPreparation { get; set; } public bool Suppressed { get; set; }
        public bool ReviewMemberFit { get; set; }
        /// <summary>
        /// Left out of serialized JSON, so after a write and a read it comes back as a new empty
        /// list.
        /// </summary>
        [JsonIgnore]
        public List<string> FitWarnings { get; set; } = new List<string>();
        public Dictionary<string, string> LeaderTexts { get; set; } = new Dictionary<string, string>();
        public DetailingEvidence Detailing { get; set; }
    }
    public sealed class WizardBarInfo
    {
        public string DisplayName { get; set; } = "";
        public List<V3> ControlPoints { get; set; } = new List<V3>();
        /// <summary>
        /// Bars are distributed by spacing unless this is cleared; RequestedSpacing starts at zero.
        /// </summary>
        public bool DistributeBySpacing { get; set; } = true; public double RequestedSpacing { get; set; }
        public double DistributionSpan { get; set; }
        public double RangeScale { get; set; } = 1.0;
        public bool QuantityLocked { get; set; }
        public bool ReviewMemberFit { get; set; }
        public V3 StartGrip { get; set; }
        public V3 EndGrip { get; set; }
        public V3 StartTangent { get; set; }
        public V3 EndTangent { get; set; }
        public bool HasEndGrips { get; set; }
        public V3 RangeStart { get; set; }
        public V3 RangeEnd { get; set; }
        public bool HasRangeGrips { get; set; }
    }
    public sealed class BeamParameters
    {
        public int MemberCount { get; set; } = 1;
        public string LinkShapeCode { get; set; } = "Automatic";
        public string BritishSteelNotation { get; set; } = "H";
        public string BritishSteelSpecification { get; set; } = "";
        public double AggregateSize { get; set; } = 20;
        public double LinkSpacingLimit { get; set; } = 300;
        public string LinkExemptionReference { get; set; } = "";
        /// <summary>
        /// Starts as the SANS string; ProjectCodes.New sets the project's standard through
        /// reflection.
        /// </summary>
        public string SchedulingStandard { get; set; } = "SANS 282:2011";
        public double SideDiameter { get; set; } = 12;
        public double SideSpacing { get; set; } = 250;
        public string Member { get; set; } = "Beam 1";
        public double SectionGap { get; set; } = 1000;
        public int SectionsPerRow { get; set; } = 4;
        public string Arrangement { get; set; } = "SimplySupported";
        /// <summary>
        /// Held as text, defaulting to a single value of 5000, rather than as a list of numbers.
        /// </summary>
        public string Spans { get; set; } = "5000";
        public string GridLabels { get; set; } = "";
        public double DrawingScale { get; set; } = 50;
        public double Width { get; set; } = 300;
        public double Depth { get; set; } = 600;
        public double Cover { get; set; } = 30;
        public double SupportWidth { get; set; } = 300;
        public double MainDiameter { get; set; } = 20;
        public int TopCount { get; set; } = 2;
        public int BottomCount { get; set; } = 3;
        public int ExtraCount { get; set; } = 2;
        public double Curtailment { get; set; } = 0.3;
        public double LinkDiameter { get; set; } = 8;
        public double LinkSpacing { get; set; } = 150;
        public double LinkRadius { get; set; } = 40;
    }
    public sealed class BeamDefinition : WizardDefinition
    {
        public BeamParameters Parameters { get; set; } = new BeamParameters();
        /// <summary>
        /// Stays 0 when missing from stored data, because an int property keeps its default.
        /// </summary>
        public int SectionLayoutVersion { get; set; }
    }
    public sealed class SlabParameters
    {
        /// <summary>
        /// Starts as the SANS string; ProjectCodes.New sets the project's standard through
        /// reflection.
        /// </summary>
        public string SchedulingStandard { get; set; } = "SANS 282:2011";
        public string Member { get; set; } = "Slab 1";
        public string PlanDisplay { get; set; } = "Schematic";
        public double DrawingScale { get; set; } = 50;
        public string Boundary { get; set; } = "";
        public double Width { get; set; } = 3000;
        public double Length { get; set; } = 4000;
        public double Thickness { get; set; } = 200;
        public double Cover { get; set; } = 25;
        public string BottomArrangement { get; set; } = "TwoWay";
        public double BottomXDiameter { get; set; } = 12;
        public double BottomXSpacing { get; set; } = 150;
        public double BottomYDiameter { get; set; } = 10;
        public double BottomYSpacing { get; set; } = 200;
        public string TopArrangement { get; set; } = "FullMat";
        public double TopXDiameter { get; set; } = 12;
        public double TopXSpacing { get; set; } = 150;
        public double TopYDiameter { get; set; } = 10;
        public double TopYSpacing { get; set; } = 200;
        public double SupportWidth { get; set; } = 900;
        public string EdgeBars { get; set; } = "No";
        public double EdgeDiameter { get; set; } = 10;
        public double EdgeSpacing { get; set; } = 200;
        public double EdgeLeg { get; set; } = 300;
        /// <summary>
        /// For British projects ProjectCodes.New replaces this from EdgeDiameter; the default 10
        /// gives 20 + 5 = 25.
        /// </summary>
        public double EdgeRadius { get; set; } = 40;
        public double ViewGap { get; set; } = 1400;
    }
    public sealed class SlabDefinition : WizardDefinition
    {
        public SlabParameters Parameters { get; set; } = new SlabParameters();
        /// <summary>
        /// Stays 0 when missing from stored data, because the property has no initializer.
        /// </summary>
        public int OutputVersion { get; set; }
    }
}
