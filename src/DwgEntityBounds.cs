global using DrawingViewBounds = DwgEntityBounds;
using System.Globalization;
using System.Text.Json.Nodes;

/// <summary>
/// An axis-aligned 2-D box in drawing units. A box may have zero width or height (an axial line, a
/// point); Empty, and any box built from non-finite or inverted edges, is not valid and keeps
/// finite zero edges, so that nothing derived from it writes NaN.
/// </summary>
internal readonly record struct DwgEntityBounds
{
    public DwgEntityBounds(double minX, double minY, double maxX, double maxY)
    {
        if (!double.IsFinite(minX) || !double.IsFinite(minY) || !double.IsFinite(maxX) || !double.IsFinite(maxY)
            || minX > maxX || minY > maxY)
        {
            return;
        }
        (MinX, MinY, MaxX, MaxY, IsValid) = (minX, minY, maxX, maxY, true);
    }

    public static DwgEntityBounds Empty => default;

    public double MinX { get; }
    public double MinY { get; }
    public double MaxX { get; }
    public double MaxY { get; }
    public bool IsValid { get; }

    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
    public double CenterX => (MinX + MaxX) / 2d;
    public double CenterY => (MinY + MaxY) / 2d;

    public static DwgEntityBounds FromPoints(double x1, double y1, double x2, double y2) =>
        new(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));

    public DwgEntityBounds Expanded(double pad) => IsValid ? new(MinX - pad, MinY - pad, MaxX + pad, MaxY + pad) : this;

    public bool Intersects(DwgEntityBounds other) =>
        IsValid && other.IsValid && MinX <= other.MaxX && other.MinX <= MaxX && MinY <= other.MaxY && other.MinY <= MaxY;

    /// <summary>"minX,minY,maxX,maxY" in the invariant culture, as the drawing tools take a box.</summary>
    public string ToCliString() => string.Create(CultureInfo.InvariantCulture, $"{MinX},{MinY},{MaxX},{MaxY}");

    public JsonObject ToJson() => new()
    {
        ["min_x"] = IsValid ? MinX : null,
        ["min_y"] = IsValid ? MinY : null,
        ["max_x"] = IsValid ? MaxX : null,
        ["max_y"] = IsValid ? MaxY : null
    };
}
