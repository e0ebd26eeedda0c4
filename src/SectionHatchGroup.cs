/// <summary>
/// A cluster of parallel oblique lines read as section hatching, with the box around them.
/// </summary>
internal sealed class SectionHatchGroup
{
    public string Id { get; init; } = "";
    public double AngleBucketDeg { get; init; }
    public IReadOnlyList<DwgLineUse> Lines { get; init; } = Array.Empty<DwgLineUse>();
    public DwgEntityBounds Bounds { get; init; }

    public static SectionHatchGroup FromLines(string id, double angleBucketDeg, IReadOnlyList<DwgLineUse> lines)
    {
        // Lines with invalid bounds stay in Lines but are left out of the box. The box is the
        // min/max union of the valid bounds, or Empty when none is valid.
        var valid = lines.Where(line => line.Bounds.IsValid).Select(line => line.Bounds).ToList();
        return new SectionHatchGroup
        {
            Id = id,
            AngleBucketDeg = angleBucketDeg,
            Lines = lines,
            Bounds = valid.Count == 0
                ? DwgEntityBounds.Empty
                : new DwgEntityBounds(valid.Min(b => b.MinX), valid.Min(b => b.MinY), valid.Max(b => b.MaxX), valid.Max(b => b.MaxY))
        };
    }

    /// <summary>
    /// Exposes Bounds.Expanded(pad) on the group itself, and the init-only Bounds is not
    /// reassigned.
    /// </summary>
    public DwgEntityBounds Expanded(double pad) => Bounds.Expanded(pad);
}
