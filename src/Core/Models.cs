/*
 * Defines the stored form of a single reinforcement bar and of a group of bars placed along a
 * range. A Bar carries schedule data, planar geometry as vertices, handles of drawn objects, and
 * the detailing evidence and metrics that DetailingContext reads. Validate checks the presentation
 * choices, version rules and numeric ranges, and that every vertex lies in the plane given by
 * PlaneNormal. Copy returns the bar read back from its own JSON text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObtaVio.Core;

/// <summary>A reinforcement centreline and its schedule/drawing data.</summary>
public class Bar {
	/// <summary>
	/// Only 1 and 2 pass Validate, and version 2 also needs a MemberId.
	/// </summary>
	public int Version { get; set; } = 1;
	public string Id { get; set; } = Guid.NewGuid().ToString("N");
	public string GroupId { get; set; } = "";
	public string Member { get; set; } = "Member 1";
	public string Mark { get; set; } = "B1";
	public double Diameter { get; set; } = 16;
	public string Grade { get; set; } = "Y";
	public string Shape { get; set; } = "Straight";
	public string ShapeCode { get; set; } = "UNVERIFIED";
	public string Standard { get; set; } = "Geometry only";
	public List<double> Dimensions { get; set; } = new List<double>();
	public double BendRadius { get; set; } = 50;
	public int Quantity { get; set; } = 1;
	public double Cover { get; set; } = 25;
	public string Layer { get; set; } = "SB-REBAR-BOTTOM";
	public string Location { get; set; } = "BOTTOM";
	public string PositionCode { get; set; } = "";
	public string Representation { get; set; } = "Auto";
	public bool IncludeInSchedule { get; set; } = true;
	/// <summary>
	/// The default placement plane is XY with a +Z normal, matching AxisX and AxisY.
	/// </summary>
	public V3 PlaneNormal { get; set; } = new V3(0, 0, 1);
	public V3 AxisX { get; set; } = new V3(1, 0, 0);
	public V3 AxisY { get; set; } = new V3(0, 1, 0);
	public string DrawingView { get; set; } = "Top";
	public string Curtailment { get; set; } = "None";
	/// <summary>
	/// Validate keeps this between 1 and 10000. MemberQuantities.Total divides Quantity by it, so
	/// Quantity must be a multiple of it once a member is assigned.
	/// </summary>
	public int MemberMultiplier { get; set; } = 1;
	public string MemberId { get; set; } = "";
	public List<Vertex> Vertices { get; set; } = new List<Vertex>();
	public string GeometryHandle { get; set; } = "";
	public string DrawingId { get; set; } = "";
	public string LabelHandle { get; set; } = "";
	public string LeaderHandle { get; set; } = "";
	public string SectionHandle { get; set; } = "";
	public List<string> PresentationHandles { get; set; } = new List<string>();
	public List<V3> LeaderRoute { get; set; } = new List<V3>();
	public Dictionary<string, string> LeaderTexts { get; set; } = new Dictionary<string, string>();
	/// <summary>
	/// Zero means no spacing. DetailingContext.Provided returns null for area per metre unless
	/// spacing is positive.
	/// </summary>
	public double Spacing { get; set; }
	public bool SpacingIsMaximum { get; set; }
	/// <summary>Fractional position of the leader landing point along the generated reinforcement.</summary>
	public double? LabelAnchorFraction { get; set; }
	public V3 Origin { get; set; }
	public bool Closed { get; set; }
	public string Remarks { get; set; } = "";
	public string SpecialEndPreparation { get; set; } = "";
	/// <summary>
	/// May be null. Resolve and Provided then treat the bar as having no evidence.
	/// </summary>
	public DetailingEvidence Detailing { get; set; } = new DetailingEvidence();
	public string MemberKind { get; set; } = "";
	/// <summary>
	/// Keys are read by DetailingContext.Provided, either directly by check code or as the steel
	/// area keys.
	/// </summary>
	public Dictionary<string, double> DetailingMetrics { get; set; } = new Dictionary<string, double>();
	public string DetailId { get; set; } = "";
	public string DetailRole { get; set; } = "";
	public WizardBarInfo Wizard { get; set; }
	public List<string> PlacementWarnings { get; set; } = new List<string>();
	public bool InteractivePlacement { get; set; }
	public List<RebarDetailView> DetailViews { get; set; } = new List<RebarDetailView>();
	public Bar Copy() => Json.Read<Bar>(Json.Write(this));

	/// <summary>
	/// The view must be one of six names and curtailment one of four. Matching is case-sensitive,
	/// so "top" fails.
	/// </summary>
	public void ValidatePresentation() {
		if (!new[] { "Top", "Bottom", "Front", "Back", "Left", "Right" }.Contains(DrawingView)
			|| !new[] { "None", "First", "Last", "Both" }.Contains(Curtailment))
			throw new ArgumentException("Choose a supported drawing view and curtailment marker.");
	}
	/// <summary>
	/// Checks run in order and the first failure throws, so the message reports the earliest broken
	/// rule.
	/// </summary>
	public void Validate() {
		ValidatePresentation();
		if (Version != 1 && Version != 2) throw new ArgumentException("Unsupported bar metadata version.");
		if (Version == 2 && string.IsNullOrWhiteSpace(MemberId))
			throw new ArgumentException("Member-aware metadata requires a member assignment.");
		if (string.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(Mark))
			throw new ArgumentException("A bar requires an identifier and mark.");
		if (!Finite(Diameter) || Diameter <= 0 || Diameter > 100)
			throw new ArgumentException("Diameter must be positive and no greater than 100 mm.");
		if (MemberMultiplier < 1 || MemberMultiplier > 10000)
			throw new ArgumentException("Member multiplier must be between 1 and 10000.");
		if (Quantity < 1 || Quantity > 1000000)
			throw new ArgumentException("Quantity must be between 1 and 1000000.");
		if (LabelAnchorFraction.HasValue && (!Finite(LabelAnchorFraction.Value) || LabelAnchorFraction.Value < 0 || LabelAnchorFraction.Value > 1))
			throw new ArgumentException("Leader anchor must lie on the reinforcement.");
		if (!Finite(Cover) || Cover < 0 || !Finite(Spacing) || Spacing < 0)
			throw new ArgumentException("Cover and spacing must be finite and nonnegative.");
		// This also catches a null Vertices list before the plane test below uses Vertices[0].
		if (Vertices == null || Vertices.Count < 2 || Vertices.Any(v => !Finite(v.Point.X) || !Finite(v.Point.Y) || !Finite(v.Point.Z) || !Finite(v.Bulge)))
			throw new ArgumentException("A bar requires finite geometry with at least two vertices.");
		// Uses the same 1e-9 threshold as Unit, so Unit below never throws for this bar.
		if (PlaneNormal.Length < 1e-9)
			throw new ArgumentException("Bar plane normal is invalid.");
		var normal = PlaneNormal.Unit();
		// Each vertex's offset from the first vertex, projected on the unit normal, must stay
		// within 1e-5. With normal (0,0,1), a vertex 0.00002 above the first fails.
		if (Vertices.Any(v => Math.Abs(V3.Dot(v.Point - Vertices[0].Point, normal)) > 1e-5))
			throw new ArgumentException("All bar vertices must lie in its placement plane.");
	}
/// <summary>
/// Rejects NaN and both infinities. DetailingDefaults.Validate uses it too.
/// </summary>
public static bool Finite(double value) => !Double.IsNaN(value) && !Double.IsInfinity(value);
}

/// <summary>
/// Stores the template bar and the range settings for a set of generated bars. It holds data only
/// and has no validation of its own.
/// </summary>
public class BarGroup {
	public int Version { get; set; } = 1;
	public string Id { get; set; } = Guid.NewGuid().ToString("N");
	public Bar Template { get; set; } = new Bar();
	public bool UseTemplateShape { get; set; }
	public V3 PrototypeStart { get; set; }
	public double EndStartOffset { get; set; }
	public V3 Direction { get; set; } = new V3(1, 0, 0);
	public double Length { get; set; } = 1000;
	public double EndLength { get; set; } = 1500;
	public double RequestedSpacing { get; set; } = 150;
	public int LockedQuantity { get; set; } = 5;
	public bool LockQuantity { get; set; }
	public string Pattern { get; set; } = "Parallel";
	public double Stagger { get; set; } = 200;
	public double ReturnLength { get; set; } = 200;
	public V3 Start { get; set; }
	public V3 End { get; set; }
	public bool DeductEndCover { get; set; }
	public bool NeedsReview { get; set; }
	public string RangeHandle { get; set; } = "";
	public string LabelHandle { get; set; } = "";
	public List<string> PresentationHandles { get; set; } = new List<string>();
	public Dictionary<string, List<string>> PresentationSets { get; set; } = new Dictionary<string, List<string>>();
	public Dictionary<string, string> VariantMarks { get; set; } = new Dictionary<string, string>();
	public BarPlacementOptions Placement { get; set; } = new BarPlacementOptions();
	public List<BarZone> Zones { get; set; } = new List<BarZone>();
	public double SectionRangeOffset { get; set; } = -300;
	public V3? CalloutPosition { get; set; }
	public List<V3> LeaderRoute { get; set; } = new List<V3>();
	public List<string> AnnotationHandles { get; set; } = new List<string>();
	public bool ReferenceAnnotationInitialized { get; set; }
}
