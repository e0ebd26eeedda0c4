/// <summary>
/// One category file of an extraction, as listed in its manifest.
/// </summary>
internal sealed class DwgDraftCategoryFile
{
    public string Category { get; set; } = "";
    public string File { get; set; } = "";
    public string FullPath { get; set; } = "";
    public int ItemCount { get; set; }
    public bool Exists { get; set; }
}
