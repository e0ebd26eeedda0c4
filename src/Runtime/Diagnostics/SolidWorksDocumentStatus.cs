/*
 * Bundles connection state, the document's type code, name and title, a message, and the active
 * sketch's fields under ActiveSketch-prefixed names into one positional record.
 */
namespace Agent4.Api.Runtime.Diagnostics;

/// <summary>
/// Record equality compares the three lists by reference, not by their contents.
/// </summary>
internal sealed record SolidWorksDocumentStatus(
    bool Connected,
    bool HasDocument,
    int TypeCode,
    string TypeName,
    string Title,
    string Message,
    bool ActiveSketch,
    string ActiveSketchName,
    string ActiveSketchReferenceName,
    int ActiveSketchReferenceType,
    string ActiveSketchReferenceComType,
    string ActiveSketchReferenceDebug,
    List<SelectedObjectInfo> SelectedObjects,
    List<SketchCircleInfo> ActiveSketchCircles,
    List<SketchDimensionInfo> ActiveSketchDimensions);
