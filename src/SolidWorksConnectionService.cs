/*
 * Connects to a running SolidWorks instance through COM, starting it from the configured
 * executable when no instance answers, and then opens documents, highlights faces or features in a
 * part, and reports the active document and sketch. Each public operation runs its COM work on a
 * new single-threaded-apartment thread, which it starts and joins at once. Any exception from that
 * thread is captured and rethrown on the caller's thread, except in the status read, which returns
 * it as a message. Late-bound reflection calls through InvokeCom back up typed interop calls, and
 * their failures mostly become null, empty or false results instead of exceptions. Face matching
 * scores every face of every body against the target's surface type, box, centre and area, and
 * selects the lowest score if it is 18 or less.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Agent4.Api.Runtime.Diagnostics;

/// <summary>
/// Holds only the configured paths and a lock, so each call looks up the running SolidWorks afresh
/// and no COM object outlives a single operation.
/// </summary>
internal sealed class SolidWorksConnectionService
{
    private readonly AppPaths _paths;
    /// <summary>
    /// Serialises EnsureConnected so that two callers cannot both launch SolidWorks at once.
    /// </summary>
    private readonly object _lock = new();

    public SolidWorksConnectionService(AppPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// Returns at once if an instance already answers; otherwise it launches the executable and
    /// polls. The lock is held for the whole wait, so other callers of EnsureConnected block for up
    /// to about 45 seconds.
    /// </summary>
    public SolidWorksConnectionResult EnsureConnected()
    {
        lock (_lock)
        {
            var connected = TryConnectSta();
            if (connected.Ok) return connected;

            // The executable path is checked only after the first connect attempt fails, so a
            // missing or bad path does no harm while SolidWorks is already running.
            var exe = _paths.SolidWorksExe;
            if (string.IsNullOrWhiteSpace(exe))
            {
                throw new FileNotFoundException("project_paths.json 中没有配置 solidworks_exe。");
            }
            if (!File.Exists(exe))
            {
                throw new FileNotFoundException("SolidWorks 启动路径不存在：" + exe);
            }

            // The launched process handle is disposed at once; the SolidWorks instance itself is
            // found later through the COM running object table, not through this handle.
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? _paths.Agent4Root
            })?.Dispose();

            // Sleeping 1.5 s before each try gives about 30 attempts within 45 s. The deadline is
            // checked before the sleep, so the last attempt can fall slightly past it.
            var deadline = DateTime.UtcNow.AddSeconds(45);
            Exception? lastError = null;
            while (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(1500);
                var attempt = TryConnectSta();
                // Started marks a result that needed a launch, as opposed to one found on the
                // first try.
                if (attempt.Ok) return attempt with { Started = true };
                // Only the most recent failure message is kept, and it is appended to the timeout
                // text.
                if (!string.IsNullOrWhiteSpace(attempt.Message)) lastError = new InvalidOperationException(attempt.Message);
            }

            throw new TimeoutException("已尝试启动 SolidWorks，但 45 秒内没有连接成功。" + (lastError == null ? "" : " 最后错误：" + lastError.Message));
        }
    }

    /// <summary>
    /// Makes sure SolidWorks is connected, then opens the file silently and makes the application
    /// window visible. The returned result is the connection result with its message replaced, and
    /// any failure is rethrown on the calling thread.
    /// </summary>
    public SolidWorksConnectionResult OpenDocument(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("标准零件路径为空。", nameof(path));
        if (!File.Exists(path)) throw new FileNotFoundException("标准零件文件不存在：" + path);

        var connected = EnsureConnected();
        Exception? error = null;
        SolidWorksConnectionResult result = connected;
        var thread = new Thread(() =>
        {
            try
            {
                // A negative HRESULT means the ProgID is not registered; ThrowExceptionForHR turns
                // it into an exception, which the catch below stores.
                var clsidResult = CLSIDFromProgID("SldWorks.Application", out var clsid);
                if (clsidResult < 0) Marshal.ThrowExceptionForHR(clsidResult);

                var runningApp = GetActiveObject(ref clsid, IntPtr.Zero);
                if (runningApp is not SolidWorks.Interop.sldworks.SldWorks app)
                {
                    throw new InvalidOperationException("已连接 SolidWorks，但无法获取 SldWorks 应用对象。");
                }

                app.Visible = true;
                var ext = Path.GetExtension(path).ToLowerInvariant();
                // The document type comes from the lowercased extension: ".SLDASM" gives assembly
                // and ".slddrw" gives drawing, while every other extension, including unknown
                // ones, is opened as a part.
                var docType = ext == ".sldasm"
                    ? (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocASSEMBLY
                    : ext == ".slddrw"
                        ? (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocDRAWING
                        : (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocPART;

                var errors = 0;
                var warnings = 0;
                var doc = app.OpenDoc6(path, docType, (int)SolidWorks.Interop.swconst.swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
                // Any non-zero error code counts as failure even when a document object came back,
                // but warnings alone are accepted.
                if (doc == null || errors != 0)
                {
                    throw new InvalidOperationException($"SolidWorks 打开文档失败，errors={errors}, warnings={warnings}");
                }

                result = connected with { Message = "已打开标准零件：" + Path.GetFileName(path) };
                Marshal.ReleaseComObject(doc);
                Marshal.ReleaseComObject(runningApp);
            }
            catch (Exception ex)
            {
                error = ex;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        // The worker thread cannot throw to the caller, so its exception is stored and rethrown
        // here after Join.
        if (error != null) throw error;
        return result;
    }

    /// <summary>
    /// Tries the most precise highlight first. It scores and selects a single face, then falls back
    /// to selecting the target's source feature, and otherwise returns an unsuccessful result that
    /// reports the best face score. Argument and COM errors are thrown; a failure to match is not.
    /// </summary>
    public HighlightResult HighlightTarget(string partPath, HighlightTarget target)
    {
        if (target == null) throw new ArgumentNullException(nameof(target));
        if (string.IsNullOrWhiteSpace(partPath)) throw new ArgumentException("标准零件路径为空。", nameof(partPath));
        if (!File.Exists(partPath)) throw new FileNotFoundException("标准零件文件不存在：" + partPath);

        EnsureConnected();

        // Placeholder result; on every path that completes without an exception, the worker
        // overwrites it.
        HighlightResult result = new(false, "", "", "没有找到可高亮对象：" + target.Label, 0, target.Description);
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try
            {
                var clsidResult = CLSIDFromProgID("SldWorks.Application", out var clsid);
                if (clsidResult < 0) Marshal.ThrowExceptionForHR(clsidResult);

                var runningApp = GetActiveObject(ref clsid, IntPtr.Zero);
                if (runningApp is not SolidWorks.Interop.sldworks.SldWorks app)
                {
                    throw new InvalidOperationException("已连接 SolidWorks，但无法获取 SldWorks 应用对象。");
                }

                app.Visible = true;
                var doc = GetOpenPartDocument(app, partPath);
                if (doc == null) throw new InvalidOperationException("SolidWorks 当前没有打开标准零件。");
                // Face scoring needs PartDoc bodies, so assemblies and drawings are rejected here
                // rather than being scored as having no faces.
                if (doc.GetType() != (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocPART)
                {
                    throw new InvalidOperationException("当前活动文档不是零件，无法做功能面高亮。");
                }

                // Clearing first leaves only the new face or feature selected, so a stale
                // selection is never mistaken for the highlight.
                doc.ClearSelection2(true);

                if (TrySelectMatchingFace(doc, target, out var faceResult))
                {
                    doc.GraphicsRedraw2();
                    result = faceResult;
                }
                else if (TrySelectSourceFeature(doc, target.SourceFeature, out var selected))
                {
                    doc.GraphicsRedraw2();
                    result = new HighlightResult(true, "feature", selected, $"面级匹配不稳定，已回退高亮来源特征：{selected}。讲解对象：{target.Label}。", 0, target.Description);
                }
                else
                {
                    // faceResult is still filled when face matching fails: it holds
                    // double.MaxValue if no face could be scored, or the best rejected candidate's
                    // score.
                    result = new HighlightResult(false, "none", "", $"没有匹配到 {target.Label}。面级候选分数={faceResult.Score:0.###}，来源特征={target.SourceFeature}。", faceResult.Score, target.Description);
                }

                Marshal.ReleaseComObject(doc);
                Marshal.ReleaseComObject(runningApp);
            }
            catch (Exception ex)
            {
                error = ex;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error != null) throw error;
        return result;
    }

    /// <summary>
    /// Reuses the active document when its path matches partPath; otherwise it asks SolidWorks to
    /// open the file as a part, and throws on any non-zero error code.
    /// </summary>
    private static SolidWorks.Interop.sldworks.ModelDoc2? GetOpenPartDocument(
        SolidWorks.Interop.sldworks.SldWorks app,
        string partPath)
    {
        // The typed IActiveDoc2 property is tried first, with a late-bound read of ActiveDoc as
        // the fallback when it yields null.
        var activeDoc = app.IActiveDoc2 ?? InvokeCom(app, "ActiveDoc") as SolidWorks.Interop.sldworks.ModelDoc2;
        if (activeDoc != null && SamePath(ReadDocumentPath(activeDoc), partPath))
        {
            return activeDoc;
        }

        var errors = 0;
        var warnings = 0;
        var doc = app.OpenDoc6(
            partPath,
            (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocPART,
            (int)SolidWorks.Interop.swconst.swOpenDocOptions_e.swOpenDocOptions_Silent,
            "",
            ref errors,
            ref warnings);
        if (doc == null || errors != 0)
        {
            throw new InvalidOperationException($"SolidWorks 打开标准零件失败，errors={errors}, warnings={warnings}");
        }
        return doc;
    }

    /// <summary>
    /// A failing typed GetPathName call falls back to a late-bound call; a null from either becomes
    /// an empty string.
    /// </summary>
    private static string ReadDocumentPath(SolidWorks.Interop.sldworks.ModelDoc2 doc)
    {
        try
        {
            return doc.GetPathName() ?? "";
        }
        catch
        {
            return Convert.ToString(InvokeCom(doc, "GetPathName")) ?? "";
        }
    }

    /// <summary>
    /// Compares normalised full paths case-insensitively, so "C:\x\..\Part.SLDPRT" matches
    /// "c:\part.sldprt". An empty side never matches, so a document with an empty path name cannot
    /// count as the requested file.
    /// </summary>
    private static bool SamePath(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        try
        {
            return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // GetFullPath throws on malformed paths; the raw strings are then compared, still
            // case-insensitively.
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Unlike the other public methods, this never launches SolidWorks and never throws: failures,
    /// including no running instance, come back as a status whose first flag is false and whose
    /// message is the error text.
    /// </summary>
    public SolidWorksDocumentStatus GetActiveDocumentStatus()
    {
        // The positional arguments run: connected, has document, type code, type name, title,
        // message, sketch active, sketch name, reference name, reference type, reference COM type,
        // reference debug text, then the selection, circle and dimension lists.
        SolidWorksDocumentStatus result = new(false, false, 0, "none", "", "尚未连接 SolidWorks。", false, "", "", 0, "", "", new List<SelectedObjectInfo>(), new List<SketchCircleInfo>(), new List<SketchDimensionInfo>());
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try
            {
                var clsidResult = CLSIDFromProgID("SldWorks.Application", out var clsid);
                if (clsidResult < 0) Marshal.ThrowExceptionForHR(clsidResult);

                var runningApp = GetActiveObject(ref clsid, IntPtr.Zero);
                var app = runningApp as SolidWorks.Interop.sldworks.SldWorks;
                // The cast to SldWorks may fail, so a late-bound ActiveDoc read on the raw COM
                // object covers that case.
                var doc = app?.IActiveDoc2 ?? InvokeCom(runningApp, "ActiveDoc") as SolidWorks.Interop.sldworks.ModelDoc2;
                if (doc == null)
                {
                    // Connected but with no document: the runtime object is released and the
                    // lambda returns early, so the full status below is never built.
                    result = new SolidWorksDocumentStatus(true, false, 0, "none", "", "SolidWorks 已连接，但当前没有打开任何文档。", false, "", "", 0, "", "", new List<SelectedObjectInfo>(), new List<SketchCircleInfo>(), new List<SketchDimensionInfo>());
                    Marshal.ReleaseComObject(runningApp);
                    return;
                }

                var typeCode = doc.GetType();
                var title = doc.GetTitle() ?? "";
                var activeSketch = ReadActiveSketchStatus(doc);
                result = new SolidWorksDocumentStatus(
                    true,
                    true,
                    typeCode,
                    DocumentTypeName(typeCode),
                    title,
                    "已读取当前 SolidWorks 文档。",
                    activeSketch.Active,
                    activeSketch.Name,
                    activeSketch.ReferenceName,
                    activeSketch.ReferenceType,
                    activeSketch.ReferenceComType,
                    activeSketch.ReferenceDebug,
                    activeSketch.SelectedObjects,
                    activeSketch.Circles,
                    activeSketch.Dimensions);
                Marshal.ReleaseComObject(doc);
                Marshal.ReleaseComObject(runningApp);
            }
            catch (Exception ex)
            {
                error = ex;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error != null)
        {
            return new SolidWorksDocumentStatus(false, false, 0, "none", "", error.Message, false, "", "", 0, "", "", new List<SelectedObjectInfo>(), new List<SketchCircleInfo>(), new List<SketchDimensionInfo>());
        }
        return result;
    }

    /// <summary>
    /// The selection is read before the try, so it is reported even when the sketch query throws.
    /// Without an active sketch, or on an exception, the Active flag is false and the debug field
    /// carries the reason.
    /// </summary>
    private static ActiveSketchStatus ReadActiveSketchStatus(SolidWorks.Interop.sldworks.ModelDoc2 doc)
    {
        var selected = ReadSelectedObjects(doc);
        try
        {
            var sketchManager = doc.SketchManager;
            var activeSketch = sketchManager == null ? null : sketchManager.ActiveSketch;
            if (activeSketch == null)
            {
                return new ActiveSketchStatus(false, "", "", 0, "", "SketchManager.ActiveSketch returned null.", selected, new List<SketchCircleInfo>(), new List<SketchDimensionInfo>());
            }

            var sketchName = "";
            // The sketch's name is read from its owning feature; if GetFeature fails late-bound,
            // the name stays empty.
            if (InvokeCom(activeSketch, "GetFeature") is SolidWorks.Interop.sldworks.Feature feature)
            {
                sketchName = feature.Name ?? "";
            }

            var referenceType = 0;
            // GetReferenceEntity fills referenceType through the ref argument, which is passed
            // along to describe the reference and is also reported raw.
            object? rawReference = activeSketch.GetReferenceEntity(ref referenceType);
            var reference = DescribeSketchReference(doc, rawReference, referenceType, selected);
            var circles = ReadActiveSketchCircles(activeSketch);
            var dimensions = ReadActiveSketchDimensions(activeSketch);
            return new ActiveSketchStatus(true, sketchName, reference.Name, referenceType, reference.ComType, reference.Debug, selected, circles, dimensions);
        }
        catch (Exception ex)
        {
            return new ActiveSketchStatus(false, "", "", 0, "", ex.Message, selected, new List<SketchCircleInfo>(), new List<SketchDimensionInfo>());
        }
    }

    /// <summary>
    /// Collects the non-construction arcs of the active sketch as circles in millimetres, reporting
    /// each one's diameter, its centre if known, and whether it is closed.
    /// </summary>
    private static List<SketchCircleInfo> ReadActiveSketchCircles(SolidWorks.Interop.sldworks.Sketch activeSketch)
    {
        List<SketchCircleInfo> circles = new();
        var segmentsRaw = activeSketch.GetSketchSegments();
        foreach (var segmentObj in ToObjectList(segmentsRaw))
        {
            if (segmentObj is not SolidWorks.Interop.sldworks.SketchSegment segment) continue;
            var segmentType = segment.GetType();
            if (segmentType != (int)SolidWorks.Interop.swconst.swSketchSegments_e.swSketchARC) continue;
            if (IsConstructionGeometry(segment)) continue;
            if (segment is not SolidWorks.Interop.sldworks.SketchArc arc) continue;

            var center = arc.GetCenterPoint2() as SolidWorks.Interop.sldworks.SketchPoint;
            var start = arc.GetStartPoint2() as SolidWorks.Interop.sldworks.SketchPoint;
            var end = arc.GetEndPoint2() as SolidWorks.Interop.sldworks.SketchPoint;
            var centerMm = ReadSketchPointMm(center);
            var startMm = ReadSketchPointMm(start);
            var endMm = ReadSketchPointMm(end);
            var rawRadiusM = arc.GetRadius();
            // The API radius is in metres: 0.0025 m gives 2.5 mm and so a reported diameter of
            // 5.0. When the radius reads zero or less, the distance from the centre point to the
            // start point is used instead, and arcs still at zero are dropped.
            var radiusMm = rawRadiusM * 1000.0;
            if (radiusMm <= 0 && centerMm != null && startMm != null)
            {
                radiusMm = DistanceMm(centerMm, startMm);
            }
            if (radiusMm <= 0) continue;
            // An arc counts as a full circle when either endpoint is unknown or when its start and
            // end lie within 0.001 mm of each other.
            var isFullCircle = startMm == null || endMm == null || DistanceMm(startMm, endMm) <= 0.001;
            circles.Add(new SketchCircleInfo(
                Math.Round(radiusMm * 2.0, 4),
                centerMm == null ? null : Math.Round(centerMm[0], 4),
                centerMm == null ? null : Math.Round(centerMm[1], 4),
                centerMm == null ? null : Math.Round(centerMm[2], 4),
                isFullCircle,
                segmentObj.GetType().FullName ?? segmentObj.GetType().Name));
        }
        return circles;
    }

    /// <summary>
    /// Lists the active sketch's non-angular dimensions in millimetres, named by their selection
    /// name or else by Name.
    /// </summary>
    private static List<SketchDimensionInfo> ReadActiveSketchDimensions(SolidWorks.Interop.sldworks.Sketch activeSketch)
    {
        List<SketchDimensionInfo> dimensions = new();
        var raw = InvokeCom(activeSketch, "GetDimensions");
        foreach (var item in ToObjectList(raw))
        {
            // Items may come back as Dimension or DisplayDimension; a late-bound GetDimension
            // covers any other wrapper, and items that resolve to nothing are skipped.
            SolidWorks.Interop.sldworks.Dimension? dim = item as SolidWorks.Interop.sldworks.Dimension;
            if (dim == null && item is SolidWorks.Interop.sldworks.DisplayDimension display)
            {
                dim = display.GetDimension() as SolidWorks.Interop.sldworks.Dimension;
            }
            dim ??= InvokeCom(item, "GetDimension") as SolidWorks.Interop.sldworks.Dimension;
            if (dim == null) continue;
            // SystemValue is in metres, or radians for an angle. Angles, and zero and negative
            // values, are left out, so only lengths appear.
            if (dim.GetType() == (int)SolidWorks.Interop.swconst.swDimensionParamType_e.swDimensionParamTypeDoubleAngular) continue;
            // For example, a SystemValue of 0.012 gives 12 mm, rounded to four decimals when
            // added.
            var valueMm = dim.SystemValue * 1000.0;
            if (valueMm <= 0) continue;
            var name = FirstNonEmpty(dim.GetNameForSelection(), dim.Name);
            dimensions.Add(new SketchDimensionInfo(name, Math.Round(valueMm, 4)));
        }
        return dimensions;
    }

    /// <summary>
    /// If the property cannot be read, the segment is treated as regular geometry and kept.
    /// </summary>
    private static bool IsConstructionGeometry(SolidWorks.Interop.sldworks.SketchSegment segment)
    {
        try
        {
            return segment.ConstructionGeometry;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Converts from metres to millimetres, so an X of 0.01 becomes 10. A null point gives null,
    /// which callers use to mean that the point is unknown.
    /// </summary>
    private static double[]? ReadSketchPointMm(SolidWorks.Interop.sldworks.SketchPoint? point)
    {
        if (point == null) return null;
        var x = point.X * 1000.0;
        var y = point.Y * 1000.0;
        var z = point.Z * 1000.0;
        return new[] { x, y, z };
    }

    /// <summary>
    /// Resolves a display name for the sketch's reference entity. It tries, in order: the selected
    /// datum plane when the reference is null, a named RefPlane, the RefPlane behind GetFeature,
    /// the feature tree or the selection for a datum-plane type, then any direct name, then any
    /// feature name. The debug string records which route succeeded.
    /// </summary>
    private static SketchReferenceInfo DescribeSketchReference(
        object doc,
        object? reference,
        int referenceType,
        List<SelectedObjectInfo> selectedObjects)
    {
        if (reference == null)
        {
            var selectedDatum = selectedObjects.FirstOrDefault(x => x.IsDatumPlane);
            if (selectedDatum != null)
            {
                return new SketchReferenceInfo(selectedDatum.Name, "selection", $"GetReferenceEntity returned null. Fallback to selected datum plane. reference_type={referenceType}.");
            }
            return new SketchReferenceInfo("", "null", $"GetReferenceEntity returned null. reference_type={referenceType}.");
        }

        var comType = reference.GetType().FullName ?? reference.GetType().Name;
        // Every property here is read late-bound, so an object without the member yields an empty
        // string instead of an error.
        var typeName = Convert.ToString(InvokeCom(reference, "GetTypeName2")) ?? "";
        var directName = FirstNonEmpty(
            Convert.ToString(InvokeCom(reference, "Name")),
            Convert.ToString(InvokeCom(reference, "Name2")));
        if (typeName.Equals("RefPlane", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(directName))
        {
            return new SketchReferenceInfo(directName, comType, $"GetReferenceEntity returned Feature RefPlane. reference_type={referenceType}.");
        }

        var feature = InvokeCom(reference, "GetFeature");
        var featureType = feature == null ? "" : Convert.ToString(InvokeCom(feature, "GetTypeName2")) ?? "";
        var featureName = feature == null ? "" : Convert.ToString(InvokeCom(feature, "Name")) ?? "";
        if (featureType.Equals("RefPlane", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(featureName))
        {
            return new SketchReferenceInfo(featureName, comType, $"GetReferenceEntity returned RefPlane object; GetFeature resolved datum plane. reference_type={referenceType}.");
        }

        // A datum-plane reference whose name could not be read directly is matched by COM identity
        // against the RefPlane features in the tree before falling back to the selection.
        if (referenceType == (int)SolidWorks.Interop.swconst.swSelectType_e.swSelDATUMPLANES)
        {
            var matched = FindMatchingRefPlaneFeatureName(doc, reference);
            if (!string.IsNullOrWhiteSpace(matched))
            {
                return new SketchReferenceInfo(matched, comType, $"GetReferenceEntity returned swSelDATUMPLANES; matched RefPlane in feature tree. reference_type={referenceType}.");
            }

            var selectedDatum = selectedObjects.FirstOrDefault(x => x.IsDatumPlane);
            if (selectedDatum != null)
            {
                return new SketchReferenceInfo(selectedDatum.Name, comType, $"GetReferenceEntity returned swSelDATUMPLANES; fallback to selected datum plane. reference_type={referenceType}.");
            }
        }

        if (!string.IsNullOrWhiteSpace(directName))
        {
            return new SketchReferenceInfo(directName, comType, $"GetReferenceEntity returned named object. reference_type={referenceType}; type_name={typeName}.");
        }

        if (!string.IsNullOrWhiteSpace(featureName))
        {
            return new SketchReferenceInfo(featureName, comType, $"GetReferenceEntity feature fallback. reference_type={referenceType}; feature_type={featureType}.");
        }

        return new SketchReferenceInfo("", comType, $"Could not resolve sketch reference name. reference_type={referenceType}; type_name={typeName}; feature_type={featureType}.");
    }

    /// <summary>
    /// Walks the feature tree from FirstFeature and returns the name of the first RefPlane whose
    /// COM identity equals the reference's, comparing both the feature itself and its specific
    /// feature object. The walk stops after 5000 features or when GetNextFeature yields null.
    /// </summary>
    private static string FindMatchingRefPlaneFeatureName(object doc, object reference)
    {
        var refIdentity = ComIdentity(reference);
        // Without a usable identity for the reference, nothing could match, so the tree walk is
        // skipped.
        if (refIdentity == IntPtr.Zero) return "";
        var feature = InvokeCom(doc, "FirstFeature");
        var guard = 0;
        while (feature != null && guard++ < 5000)
        {
            var typeName = Convert.ToString(InvokeCom(feature, "GetTypeName2")) ?? "";
            if (typeName.Equals("RefPlane", StringComparison.OrdinalIgnoreCase))
            {
                if (ComIdentity(feature) == refIdentity)
                {
                    return Convert.ToString(InvokeCom(feature, "Name")) ?? "";
                }

                var specific = InvokeCom(feature, "GetSpecificFeature2");
                if (specific != null && ComIdentity(specific) == refIdentity)
                {
                    return Convert.ToString(InvokeCom(feature, "Name")) ?? "";
                }
            }
            feature = InvokeCom(feature, "GetNextFeature");
        }
        return "";
    }

    /// <summary>
    /// Reports every selected object with its 1-based index, type code, name, runtime type and
    /// datum-plane flag. Any exception ends the loop and returns the entries gathered so far.
    /// </summary>
    private static List<SelectedObjectInfo> ReadSelectedObjects(object doc)
    {
        List<SelectedObjectInfo> result = new();
        try
        {
            var selectionManager = InvokeCom(doc, "SelectionManager");
            if (selectionManager == null) return result;
            // -1 is passed as the mark argument to the count, object and type calls alike, so all
            // three address the same set of selected items.
            var count = Convert.ToInt32(InvokeCom(selectionManager, "GetSelectedObjectCount2", -1) ?? 0);
            for (var i = 1; i <= count; i++)
            {
                var selected = InvokeCom(selectionManager, "GetSelectedObject6", i, -1);
                var type = Convert.ToInt32(InvokeCom(selectionManager, "GetSelectedObjectType3", i, -1) ?? 0);
                // A null object still adds an entry, so list positions stay in line with the
                // selection indices.
                if (selected == null)
                {
                    result.Add(new SelectedObjectInfo(i, type, "", "null", "", false));
                    continue;
                }

                var selectedTypeName = Convert.ToString(InvokeCom(selected, "GetTypeName2")) ?? "";
                var selectedName = FirstNonEmpty(
                    Convert.ToString(InvokeCom(selected, "Name")),
                    Convert.ToString(InvokeCom(selected, "Name2")));
                var feature = InvokeCom(selected, "GetFeature");
                // An object without a name of its own takes the name of its owning feature.
                if (string.IsNullOrWhiteSpace(selectedName) && feature != null)
                {
                    selectedName = Convert.ToString(InvokeCom(feature, "Name")) ?? "";
                }
                var featureTypeName = feature == null ? "" : Convert.ToString(InvokeCom(feature, "GetTypeName2")) ?? "";
                // An object counts as a datum plane if its selection type, its own type name or
                // its feature's type name says so; any one of the three is enough.
                var isDatum = type == (int)SolidWorks.Interop.swconst.swSelectType_e.swSelDATUMPLANES
                    || selectedTypeName.Equals("RefPlane", StringComparison.OrdinalIgnoreCase)
                    || featureTypeName.Equals("RefPlane", StringComparison.OrdinalIgnoreCase);
                result.Add(new SelectedObjectInfo(i, type, selectedName, selected.GetType().FullName ?? selected.GetType().Name, FirstNonEmpty(selectedTypeName, featureTypeName), isDatum));
            }
        }
        catch
        {
        }
        return result;
    }

    /// <summary>
    /// Scores every face of every body and keeps the lowest score. On a tie the earlier face wins,
    /// because only a strictly lower score replaces the best. The face is then selected only if its
    /// score is 18 or less, and result describes the outcome either way.
    /// </summary>
    private static bool TrySelectMatchingFace(SolidWorks.Interop.sldworks.ModelDoc2 doc, HighlightTarget target, out HighlightResult result)
    {
        result = new HighlightResult(false, "face", "", "没有找到匹配的功能面。", double.MaxValue, target.Description);
        if (doc is not SolidWorks.Interop.sldworks.PartDoc partDoc) return false;

        var expectedBox = target.BBoxMm;
        var expectedCenter = target.CenterMm;
        var expectedArea = target.AreaMm2;

        SolidWorks.Interop.sldworks.Face2? best = null;
        var bestScore = double.MaxValue;
        var bestIndex = 0;
        // Faces are numbered from 1 across all bodies in visiting order, which yields labels such
        // as "face-7".
        var candidateIndex = 0;

        try
        {
            var bodiesRaw = partDoc.GetBodies2((int)SolidWorks.Interop.swconst.swBodyType_e.swAllBodies, true);
            foreach (var body in ToObjectList(bodiesRaw))
            {
                if (body == null) continue;
                var facesRaw = InvokeCom(body, "GetFaces");
                foreach (var faceObj in ToObjectList(facesRaw))
                {
                    if (faceObj is not SolidWorks.Interop.sldworks.Face2 face) continue;
                    candidateIndex++;
                    var score = ScoreFace(face, target, expectedBox, expectedCenter, expectedArea);
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = face;
                        bestIndex = candidateIndex;
                    }
                }
            }
        }
        catch
        {
            return false;
        }

        result = new HighlightResult(false, "face", $"face-{bestIndex}", "找到候选面，但置信度不足。", bestScore, target.Description);
        // With a surface-type mismatch costing 100 and a missing box or centre costing 30, a face
        // with either problem can never pass the 18 limit.
        if (best == null || bestScore > 18.0) return false;

        var selected = false;
        try
        {
            // The typed Select4 is tried first; the late-bound call below runs when the cast
            // fails, the call throws or it returns false.
            if (best is SolidWorks.Interop.sldworks.Entity entity)
            {
                selected = entity.Select4(false, null);
            }
        }
        catch
        {
        }

        if (!selected)
        {
            selected = Convert.ToBoolean(InvokeCom(best, "Select4", false, null) ?? false);
        }
        if (!selected) return false;

        result = new HighlightResult(true, "face", $"face-{bestIndex}", "已高亮 " + target.Label + "。" + target.Description, bestScore, target.Description);
        return true;
    }

    /// <summary>
    /// Lower scores mean closer matches. Wrong surface type adds 100, each box coordinate adds its
    /// error up to 25, and without a box the centre distance adds up to 50. Missing geometry adds a
    /// flat 30, and the relative area error adds up to 15.
    /// </summary>
    private static double ScoreFace(SolidWorks.Interop.sldworks.Face2 face, HighlightTarget target, IReadOnlyList<double> expectedBox, IReadOnlyList<double> expectedCenter, double? expectedArea)
    {
        double score = 0;
        var actualType = "";
        try
        {
            if (face.GetSurface() is SolidWorks.Interop.sldworks.Surface surface)
            {
                actualType = SurfaceKind(surface);
            }
        }
        catch
        {
        }

        if (!string.IsNullOrWhiteSpace(target.RawSurfaceType))
        {
            // A surface that cannot be read keeps an empty kind, so whenever the target names a
            // type, it scores as a mismatch.
            score += actualType.Equals(target.RawSurfaceType, StringComparison.OrdinalIgnoreCase) ? 0.0 : 100.0;
        }

        var actualBox = TryGetFaceBoxMm(face);
        if (expectedBox.Count >= 6 && actualBox.Count >= 6)
        {
            for (var i = 0; i < 6; i++)
            {
                // All six box values are compared in millimetres: if each is 2 mm off, this adds
                // 12, and a 10% area error then adds 1.5, so the total of 13.5 stays under the
                // limit.
                score += Math.Min(25.0, Math.Abs(expectedBox[i] - actualBox[i]));
            }
        }
        else if (expectedCenter.Count >= 3 && actualBox.Count >= 6)
        {
            // The centre is the midpoint of the box's first and second triples.
            var actualCenter = new[] { (actualBox[0] + actualBox[3]) / 2.0, (actualBox[1] + actualBox[4]) / 2.0, (actualBox[2] + actualBox[5]) / 2.0 };
            score += Math.Min(50.0, DistanceMm(expectedCenter.ToArray(), actualCenter));
        }
        else
        {
            score += 30.0;
        }

        if (expectedArea != null)
        {
            try
            {
                var actualArea = face.GetArea() * 1_000_000.0;
                // GetArea returns square metres, which are scaled here to mm². Expected 200 and
                // actual 180 adds 20 / 200 × 15 = 1.5. The divisor is at least 1, so very small
                // areas do not inflate the error.
                score += Math.Min(15.0, Math.Abs(expectedArea.Value - actualArea) / Math.Max(1.0, expectedArea.Value) * 15.0);
            }
            catch
            {
            }
        }

        return score;
    }

    /// <summary>
    /// Finds the named feature case-insensitively and selects it without appending to the
    /// selection; any exception, or an empty name, returns false.
    /// </summary>
    private static bool TrySelectSourceFeature(SolidWorks.Interop.sldworks.ModelDoc2 doc, string featureName, out string selectedName)
    {
        selectedName = "";
        if (string.IsNullOrWhiteSpace(featureName)) return false;
        try
        {
            var feature = FindFeatureByName(doc, featureName);
            if (feature == null) return false;
            // The tree's own spelling of the name is reported rather than the requested one.
            selectedName = feature.Name ?? featureName;
            return feature.Select2(false, 0);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Walks the tree from FirstFeature with late-bound GetNextFeature; the walk stops at the first
    /// object that is not a Feature, at a null, or after 5000 steps.
    /// </summary>
    private static SolidWorks.Interop.sldworks.Feature? FindFeatureByName(SolidWorks.Interop.sldworks.ModelDoc2 doc, string featureName)
    {
        var feature = InvokeCom(doc, "FirstFeature");
        var guard = 0;
        while (feature != null && guard++ < 5000)
        {
            if (feature is not SolidWorks.Interop.sldworks.Feature typed) break;
            if (string.Equals(typed.Name, featureName, StringComparison.OrdinalIgnoreCase)) return typed;
            feature = InvokeCom(typed, "GetNextFeature");
        }
        return null;
    }

    /// <summary>
    /// Checks plane, cylinder, cone and sphere in that order. Any other surface, or one whose
    /// checks throw, becomes "unknown", which these names only match when the target names the same
    /// text.
    /// </summary>
    private static string SurfaceKind(SolidWorks.Interop.sldworks.Surface surface)
    {
        try
        {
            if (surface.IsPlane()) return "plane";
            if (surface.IsCylinder()) return "cylinder";
            if (surface.IsCone()) return "cone";
            if (surface.IsSphere()) return "sphere";
        }
        catch
        {
        }
        return "unknown";
    }

    /// <summary>
    /// Converts the first six box values from metres to millimetres, rounded to six decimals. A
    /// failure gives an empty list, which ScoreFace treats as having no box.
    /// </summary>
    private static List<double> TryGetFaceBoxMm(SolidWorks.Interop.sldworks.Face2 face)
    {
        try
        {
            var box = ToDoubleList(face.GetBox());
            return box.Take(6).Select(value => Math.Round(value * 1000.0, 6)).ToList();
        }
        catch
        {
            return new List<double>();
        }
    }

    /// <summary>
    /// Checks reachability only. The result is Ok exactly when the running instance could be
    /// fetched, and on failure the message carries the captured error text or a default.
    /// </summary>
    private static SolidWorksConnectionResult TryConnectSta()
    {
        SolidWorksConnectionResult result = new(false, false, "", "");
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try
            {
                var clsidResult = CLSIDFromProgID("SldWorks.Application", out var clsid);
                if (clsidResult < 0) Marshal.ThrowExceptionForHR(clsidResult);

                var runningApp = GetActiveObject(ref clsid, IntPtr.Zero);
                // Visible and RevisionNumber are read late-bound, so a failed read leaves an empty
                // string and does not fail the connection.
                var visible = InvokeCom(runningApp, "Visible")?.ToString() ?? "";
                var revision = InvokeCom(runningApp, "RevisionNumber")?.ToString() ?? "";
                result = new SolidWorksConnectionResult(true, false, revision, "宸茶繛鎺?SolidWorks銆俈isible=" + visible);
                Marshal.ReleaseComObject(runningApp);
            }
            catch (Exception ex)
            {
                error = ex;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();

        if (!result.Ok)
        {
            return new SolidWorksConnectionResult(false, false, "", error?.Message ?? "无法连接 SolidWorks。");
        }
        return result;
    }

    /// <summary>
    /// Returns an HRESULT, which callers test for a negative value to detect failure.
    /// </summary>
    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
    private static extern int CLSIDFromProgID(string progId, out Guid clsid);

    /// <summary>
    /// PreserveSig false makes a failing HRESULT surface as a .NET exception, which is how
    /// TryConnectSta reports that no instance is running.
    /// </summary>
    [DllImport("oleaut32.dll", PreserveSig = false)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    private static extern object GetActiveObject(ref Guid clsid, IntPtr reserved);

    /// <summary>
    /// Reads a property first and falls back to calling a method of the same name. Null covers both
    /// a missing member and a member that returned null.
    /// </summary>
    private static object? InvokeCom(object target, string name)
    {
        try
        {
            return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, Array.Empty<object>());
        }
        catch
        {
            try
            {
                return target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, Array.Empty<object>());
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// With arguments, only a method call is tried, and any failure becomes null.
    /// </summary>
    private static object? InvokeCom(object target, string name, params object[] args)
    {
        try
        {
            return target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, args);
        }
        catch
        {
            return null;
        }
    }

    private static object? InvokeComByRefInt(object target, string name, ref int value)
    {
        try
        {
            var args = new object[] { value };
            var result = target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, args);
            if (args.Length > 0 && args[0] is int updated)
            {
                value = updated;
            }
            return result;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Skips null and whitespace-only strings, so (" ", "Plane1") gives "Plane1"; it returns an
    /// empty string when none qualify.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        return "";
    }

    /// <summary>
    /// Gets the object's IUnknown pointer and releases it again in finally; the returned value
    /// serves only for the equality checks in FindMatchingRefPlaneFeatureName. Null or a failing
    /// conversion gives zero.
    /// </summary>
    private static IntPtr ComIdentity(object? value)
    {
        if (value == null) return IntPtr.Zero;
        IntPtr unknown = IntPtr.Zero;
        try
        {
            unknown = Marshal.GetIUnknownForObject(value);
            return unknown;
        }
        catch
        {
            return IntPtr.Zero;
        }
        finally
        {
            if (unknown != IntPtr.Zero)
            {
                Marshal.Release(unknown);
            }
        }
    }
    /// <summary>
    /// COM calls may return null, a typed array, another array or a single object; each shape
    /// becomes a list, with null giving an empty one and a single object one element.
    /// </summary>
    private static List<object> ToObjectList(object? value)
    {
        if (value == null) return new List<object>();
        if (value is object[] objects) return objects.ToList();
        if (value is Array array)
        {
            var result = new List<object>();
            foreach (var item in array) result.Add(item);
            return result;
        }
        return new List<object> { value };
    }

    /// <summary>
    /// Items that cannot be converted are dropped, so the list can be shorter than the source
    /// array. The six-value checks in ScoreFace rely on this.
    /// </summary>
    private static List<double> ToDoubleList(object? value)
    {
        if (value == null) return new List<double>();
        if (value is double[] doubles) return doubles.ToList();
        if (value is Array array)
        {
            var result = new List<double>();
            foreach (var item in array)
            {
                try
                {
                    result.Add(Convert.ToDouble(item));
                }
                catch
                {
                }
            }
            return result;
        }
        try
        {
            return new List<double> { Convert.ToDouble(value) };
        }
        catch
        {
            return new List<double>();
        }
    }

    private static int ToInt(object? value, int fallback = 0)
    {
        if (value == null) return fallback;
        try
        {
            return Convert.ToInt32(value);
        }
        catch
        {
            return fallback;
        }
    }

    private static double ToDouble(object? value, double fallback = 0.0)
    {
        if (value == null) return fallback;
        try
        {
            return Convert.ToDouble(value);
        }
        catch
        {
            return fallback;
        }
    }

    private static bool HasComMember(object target, string name)
    {
        return InvokeCom(target, name) != null;
    }

    /// <summary>
    /// Arrays with fewer than three values give double.MaxValue, so an unknown point never looks
    /// close.
    /// </summary>
    private static double DistanceMm(double[] a, double[] b)
    {
        if (a.Length < 3 || b.Length < 3) return double.MaxValue;
        var dx = a[0] - b[0];
        var dy = a[1] - b[1];
        var dz = a[2] - b[2];
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Maps the document type code to the name reported in the status; codes other than part,
    /// assembly and drawing become "unknown".
    /// </summary>
    private static string DocumentTypeName(int typeCode)
    {
        return typeCode switch
        {
            (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocPART => "part",
            (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocASSEMBLY => "assembly",
            (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocDRAWING => "drawing",
            _ => "unknown"
        };
    }
}
