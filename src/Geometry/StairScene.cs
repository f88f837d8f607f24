/*
 * Holds the pieces of a stair drawing: strokes and text notes tagged with a view name, plus bars
 * and placement issues in one scene.
 */
using ObtaVio.Core;
using System.Collections.Generic;

namespace ObtaVio.Geometry;

public sealed class StairStroke
{
    public bool Closed;
    public string ViewName = "";
    public List<Vertex> Points = new();
    public string Layer = "SB-CONCRETE";
    public int ColorIndex = 256;
}

public sealed class StairNote
{
    public V3 Position;
    public string Text;
    public bool Centered;
    public bool Underline;
    public string ViewName = "";
    public int ColorIndex = 256;
    public double HeightFactor = 1;
}

public sealed class StairScene
{
    public List<StairPlacementIssue> PlacementIssues=new();
    /// <summary>
    /// DetailingGeometry.Capture writes its metrics into these bars in place.
    /// </summary>
    public List<Bar> Bars = new();
    public List<StairStroke> Strokes = new();
    public List<StairNote> Notes = new();
}
