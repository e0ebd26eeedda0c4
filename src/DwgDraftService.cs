/*
 * Extracts entity data from DWG drawings through AutoCAD's COM automation and serves the results
 * as JSON files on disk. Extract validates the request. It then either hands a job to a file-based
 * bridge whose heartbeat is fresh or starts a separate extractor process. In both cases it reads
 * back the manifest.json that the worker writes into the output directory. A private in-process
 * path walks model and paper space with late-bound COM calls, sorts entities into category lists,
 * and writes one JSON file per category plus the manifest. ReadLatestExtraction and
 * ReadCategoryExtraction later read that manifest and its category files from the default output
 * directory, while an instance lock serializes extractions and every COM property or method call
 * goes through a retry loop for busy-server errors.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Win32;

internal sealed class DwgDraftService
{
    /// <summary>
    /// Fallback ProgID for when none of the candidates is registered; DiscoverInstallation also
    /// reports it as DefaultProgId.
    /// </summary>
    private const string DefaultProgId = "AutoCAD.Application.23.1";
    /// <summary>
    /// Used by every JSON write and by bridge job serialization and deserialization. The snake-case
    /// policy also rewrites dictionary keys on output, so a TypeCounts key such as AcDbLine is
    /// written as ac_db_line in the manifest. Keys already in snake case, like those of the entity
    /// dictionaries, stay unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = JsonNamingPolicy.SnakeCaseLower,
    };
    /// <summary>
    /// ResolveProgId checks these in order and takes the first one the registry resolves to a COM
    /// type, so the most specific name is preferred.
    /// </summary>
    private static readonly string[] ProgIdCandidates =
    [
        "AutoCAD.Application.23.1",
        "AutoCAD.Application.23",
        "AutoCAD.Application",
    ];

    /// <summary>
    /// Supplies Agent4Root, which holds the extractor location and is the process working
    /// directory, and RuntimeDir, which holds the log, the bridge and the default output folders.
    /// </summary>
    private readonly AppPaths _paths;
    /// <summary>
    /// Extract holds this for the whole extraction, so at most one extraction per service instance
    /// runs at a time. That includes a bridge wait, which can last as long as the request's
    /// timeout.
    /// </summary>
    private readonly object _lock = new();

    public DwgDraftService(AppPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// Reports AutoCAD presence from two independent sources. The first is the ProgIDs under
    /// HKEY_CLASSES_ROOT whose names start with AutoCAD.Application, sorted case-insensitively and
    /// expanded with CLSID and LocalServer32 details. The second is a fixed list of acad.exe paths.
    /// Found is true if either source yields anything, and only the exe paths that exist are
    /// returned.
    /// </summary>
    public DwgDraftInstallation DiscoverInstallation()
    {
        var progIds = Registry.ClassesRoot.GetSubKeyNames()
            .Where(name => name.StartsWith("AutoCAD.Application", StringComparison.OrdinalIgnoreCase))
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Select(ReadProgIdInfo)
            .ToList();

        var exeCandidates = new[]
        {
            @"D:\Program Files\Autodesk\AutoCAD 2020\acad.exe",
            @"C:\Program Files\Autodesk\AutoCAD 2020\acad.exe",
            @"C:\Program Files\Autodesk\AutoCAD 2021\acad.exe",
            @"C:\Program Files\Autodesk\AutoCAD 2022\acad.exe",
        };

        return new DwgDraftInstallation
        {
            Found = progIds.Count > 0 || exeCandidates.Any(File.Exists),
            DefaultProgId = DefaultProgId,
            ProgIds = progIds,
            AcadExeCandidates = exeCandidates.Where(File.Exists).ToList(),
            Notes =
            [
                "DWG 通过 AutoCAD COM 读取，后续二维图查错以 AutoCAD 路径为主。",
                "AutoCAD COM 调用可能在软件忙碌时返回 RPC_E_CALL_REJECTED，后端已对属性读取和集合遍历做重试。"
            ],
        };
    }

    /// <summary>
    /// Describes the bridge from its heartbeat file alone: Ok is always true, and Alive follows
    /// IsBridgeAlive's 30-second freshness rule. The heartbeat is cloned out of the JsonDocument so
    /// it survives the document's disposal. A heartbeat file that is not valid JSON makes
    /// JsonDocument.Parse throw out of this method.
    /// </summary>
    public DwgDraftBridgeStatus ReadBridgeStatus()
    {
        var bridgeDir = ResolveBridgeDir();
        var heartbeatPath = Path.Combine(bridgeDir, "heartbeat.json");
        var alive = IsBridgeAlive(heartbeatPath);
        JsonElement? heartbeat = null;
        if (File.Exists(heartbeatPath))
        {
            using var document = JsonDocument.Parse(File.ReadAllText(heartbeatPath));
            heartbeat = document.RootElement.Clone();
        }

        return new DwgDraftBridgeStatus
        {
            Ok = true,
            Alive = alive,
            BridgeDir = bridgeDir,
            HeartbeatPath = heartbeatPath,
            LastWriteTimeUtc = File.Exists(heartbeatPath) ? File.GetLastWriteTimeUtc(heartbeatPath) : null,
            Heartbeat = heartbeat,
            Message = alive ? "AutoCAD DWG bridge is online." : "AutoCAD DWG bridge is not online.",
        };
    }

    /// <summary>
    /// Public entry point for a new extraction. The lock is held through validation, the bridge
    /// wait or the extractor process, and the manifest reading.
    /// </summary>
    public DwgDraftExtractionResult Extract(DwgDraftExtractRequest request)
    {
        // 统一转交独立提取器进程，后端只负责路径校验、进程托管和结果读取。
        lock (_lock)
        {
            return RunExternalExtractor(request);
        }
    }

    /// <summary>
    /// Validates the inputs, then uses the bridge when the request asks for it and the bridge is
    /// alive; otherwise it runs the extractor DLL through dotnet and reads its manifest. Each step
    /// is logged through TraceExternalExtractor. It throws ArgumentException for a missing path,
    /// FileNotFoundException for a missing drawing, extractor or manifest, and
    /// InvalidOperationException for a failed start or a nonzero exit.
    /// </summary>
    private DwgDraftExtractionResult RunExternalExtractor(DwgDraftExtractRequest request)
    {
        TraceExternalExtractor("start");
        // Must run before the emptiness check, because a non-empty DrawingPathBase64 replaces
        // DrawingPath; a request that carries only the Base64 form therefore still passes.
        ApplyDrawingPathBase64(request);
        if (string.IsNullOrWhiteSpace(request.DrawingPath))
        {
            throw new ArgumentException("drawing_path 不能为空。", nameof(request));
        }

        // Whitespace and then surrounding double quotes are stripped before the path is made
        // absolute, so a pasted "D:\a b.dwg" with its quotes becomes D:\a b.dwg. Relative paths
        // resolve against the process's current directory.
        var drawingPath = Path.GetFullPath(request.DrawingPath.Trim().Trim('"'));
        TraceExternalExtractor($"drawing_path={drawingPath}");
        if (!File.Exists(drawingPath))
        {
            throw new FileNotFoundException("DWG 文件不存在：" + drawingPath);
        }

        // An explicit ProgId is used as given after trimming; otherwise the first registered
        // candidate is used, or the default.
        var progId = string.IsNullOrWhiteSpace(request.ProgId) ? ResolveProgId() : request.ProgId.Trim();
        TraceExternalExtractor($"prog_id={progId}");
        // Created here so the directory exists for both the bridge and the local process.
        var outputDir = ResolveOutputDir(request.OutputDir);
        Directory.CreateDirectory(outputDir);
        TraceExternalExtractor($"output_dir={outputDir}");

        // The extractor is expected as a built DLL at a fixed path under Agent4Root. It is checked
        // before the bridge is tried, so a missing build fails the request even when the bridge
        // would have handled it.
        var exePath = Path.Combine(
            _paths.Agent4Root,
            "tools",
            "drawing-diagnostics",
            "AutoCadDwgExtractor",
            "bin",
            "Debug",
            "net10.0",
            "AutoCadDwgExtractor.dll");
        TraceExternalExtractor($"extractor_dll={exePath}; exists={File.Exists(exePath)}");
        if (!File.Exists(exePath))
        {
            throw new FileNotFoundException("AutoCAD DWG 提取器尚未编译：" + exePath);
        }

        // TryRunBridgeExtractor returns false only when the heartbeat is missing or stale, and
        // that case falls through to the local process. A failed or timed-out bridge job throws
        // instead and does not fall back.
        if (request.UseBridge && TryRunBridgeExtractor(request, drawingPath, progId, outputDir, out var bridgeResult))
        {
            return bridgeResult;
        }

        // The DLL is run through the dotnet host. Both output streams are redirected so they can
        // be attached to error messages.
        var startInfo = new ProcessStartInfo
        {
            FileName = "dotnet",
            WorkingDirectory = _paths.Agent4Root,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each element as its own argument, so paths with spaces reach the
        // extractor intact.
        startInfo.ArgumentList.Add(exePath);
        startInfo.ArgumentList.Add("--drawing-path");
        startInfo.ArgumentList.Add(drawingPath);
        startInfo.ArgumentList.Add("--output-dir");
        startInfo.ArgumentList.Add(outputDir);
        startInfo.ArgumentList.Add("--prog-id");
        startInfo.ArgumentList.Add(progId);
        startInfo.ArgumentList.Add("--visible");
        startInfo.ArgumentList.Add(request.Visible ? "true" : "false");
        startInfo.ArgumentList.Add("--close-after-extract");
        startInfo.ArgumentList.Add(request.CloseAfterExtract ? "true" : "false");
        startInfo.ArgumentList.Add("--max-entities");
        // A MaxEntities of zero or less becomes 100000, the same default the bridge job and the
        // in-process path use. For example, 0 is sent as "100000" and 250 as "250", both formatted
        // with the invariant culture.
        startInfo.ArgumentList.Add((request.MaxEntities <= 0 ? 100000 : request.MaxEntities).ToString(CultureInfo.InvariantCulture));
        // Optional flags are appended only when set, so the extractor's own defaults apply
        // otherwise.
        if (!string.IsNullOrWhiteSpace(request.MainViewSeedMode))
        {
            startInfo.ArgumentList.Add("--main-view-seed-mode");
            startInfo.ArgumentList.Add(request.MainViewSeedMode.Trim());
        }

        if (!string.IsNullOrWhiteSpace(request.ReuseExtractionDir))
        {
            startInfo.ArgumentList.Add("--reuse-extraction-dir");
            // Normalized the same way as DrawingPath, so the extractor receives an absolute path.
            startInfo.ArgumentList.Add(Path.GetFullPath(request.ReuseExtractionDir.Trim().Trim('"')));
        }

        TraceExternalExtractor("process_start");
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start AutoCadDwgExtractor.");
        TraceExternalExtractor($"process_started pid={process.Id}");
        // Standard error is drained while standard output is read, so a full stderr pipe cannot
        // block the extractor.
        var standardErrorTask = process.StandardError.ReadToEndAsync();
        var standardOutput = process.StandardOutput.ReadToEnd();
        var standardError = standardErrorTask.GetAwaiter().GetResult();
        // Called after both streams have reached end of file, so ExitCode is available once it
        // returns.
        process.WaitForExit();
        TraceExternalExtractor($"process_exit exit_code={process.ExitCode}; stdout_len={standardOutput.Length}; stderr_len={standardError.Length}");
        // A nonzero exit is reported together with both streams, so the extractor's own messages
        // reach the caller.
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"AutoCadDwgExtractor failed. exit={process.ExitCode}\n{standardOutput}\n{standardError}");
        }

        var manifestPath = Path.Combine(outputDir, "manifest.json");
        TraceExternalExtractor($"manifest={manifestPath}; exists={File.Exists(manifestPath)}");
        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException($"AutoCadDwgExtractor did not write manifest: {manifestPath}\n{standardOutput}\n{standardError}");
        }

        // Only entity_count, type_counts, started_auto_cad and category_files are read from the
        // manifest. A missing or non-numeric entity_count becomes 0, and non-numeric type counts
        // are skipped.
        using var manifestDocument = JsonDocument.Parse(File.ReadAllText(manifestPath));
        var root = manifestDocument.RootElement;
        var entityCount = root.TryGetProperty("entity_count", out var entityCountElement) && entityCountElement.ValueKind == JsonValueKind.Number
            ? entityCountElement.GetInt32()
            : 0;
        // Keys are case-insensitive, so two type names that differ only in case collapse into one
        // entry, and the later value wins.
        var typeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("type_counts", out var typeCountsElement) && typeCountsElement.ValueKind == JsonValueKind.Object)
        {
            foreach (var item in typeCountsElement.EnumerateObject())
            {
                if (item.Value.ValueKind == JsonValueKind.Number)
                {
                    typeCounts[item.Name] = item.Value.GetInt32();
                }
            }
        }

        // ExportDir is the output directory chosen here. The category paths come from the
        // manifest, resolved against that directory by ReadCategoryFiles, which drops any entry
        // pointing outside it.
        return new DwgDraftExtractionResult
        {
            Ok = true,
            Source = "AutoCAD COM external extractor",
            ProgId = progId,
            Started = root.TryGetProperty("started_auto_cad", out var startedElement) && startedElement.ValueKind == JsonValueKind.True,
            DrawingPath = drawingPath,
            ExportDir = outputDir,
            ManifestPath = manifestPath,
            EntityCount = entityCount,
            TypeCounts = typeCounts,
            CategoryFiles = ReadCategoryFiles(root, outputDir),
            Message = "已通过 AutoCAD COM 外部提取器提取 DWG：" + Path.GetFileName(drawingPath),
        };
    }

    /// <summary>
    /// File-based handoff: writes a job request into bridgeDir/jobs and polls bridgeDir/results for
    /// a result file with the same job id. result is set to an empty value first because the out
    /// parameter must be assigned on the false path.
    /// </summary>
    private bool TryRunBridgeExtractor(DwgDraftExtractRequest request, string drawingPath, string progId, string outputDir, out DwgDraftExtractionResult result)
    {
        result = new DwgDraftExtractionResult();
        var bridgeDir = ResolveBridgeDir();
        var heartbeatPath = Path.Combine(bridgeDir, "heartbeat.json");
        // A stale or absent heartbeat counts as no bridge, which lets the caller fall back to the
        // local extractor.
        if (!IsBridgeAlive(heartbeatPath))
        {
            TraceExternalExtractor($"bridge_not_available heartbeat={heartbeatPath}");
            return false;
        }

        var jobsDir = Path.Combine(bridgeDir, "jobs");
        var resultsDir = Path.Combine(bridgeDir, "results");
        Directory.CreateDirectory(jobsDir);
        Directory.CreateDirectory(resultsDir);
        // UTC time to the millisecond followed by a 32-character hex GUID. Ids therefore sort by
        // submission time, and two jobs in the same millisecond still differ.
        var jobId = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}";
        var requestPath = Path.Combine(jobsDir, jobId + ".request.json");
        var tempPath = requestPath + ".tmp";
        var resultPath = Path.Combine(resultsDir, jobId + ".result.json");
        // The job carries the same values the local command line would, including the 100000
        // default for MaxEntities. ReuseExtractionDir is either an absolute path or an empty
        // string, never null.
        var job = new DwgBridgeJob
        {
            JobId = jobId,
            DrawingPath = drawingPath,
            OutputDir = outputDir,
            ProgId = progId,
            Visible = request.Visible,
            CloseAfterExtract = request.CloseAfterExtract,
            MaxEntities = request.MaxEntities <= 0 ? 100000 : request.MaxEntities,
            MainViewSeedMode = request.MainViewSeedMode,
            ReuseExtractionDir = string.IsNullOrWhiteSpace(request.ReuseExtractionDir)
                ? ""
                : Path.GetFullPath(request.ReuseExtractionDir.Trim().Trim('"')),
        };
        // Writing under a .tmp name and then moving it means the request appears under its final
        // .request.json name only once it is fully written. The overwrite flag covers an existing
        // file with that name.
        File.WriteAllText(tempPath, JsonSerializer.Serialize(job, JsonOptions));
        File.Move(tempPath, requestPath, overwrite: true);
        TraceExternalExtractor($"bridge_job_submitted job_id={jobId}; bridge_dir={bridgeDir}");

        // A BridgeTimeoutSeconds of zero or less becomes 600 seconds; with the 500 ms sleep below,
        // that is about 1200 polls.
        var timeout = TimeSpan.FromSeconds(request.BridgeTimeoutSeconds <= 0 ? 600 : request.BridgeTimeoutSeconds);
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            // The result file is read as soon as it exists. Invalid JSON makes Deserialize throw,
            // and a null result raises InvalidOperationException.
            if (File.Exists(resultPath))
            {
                var jobResult = JsonSerializer.Deserialize<DwgBridgeJobResult>(File.ReadAllText(resultPath), JsonOptions)
                    ?? throw new InvalidOperationException("Invalid bridge result: " + resultPath);
                TraceExternalExtractor($"bridge_job_result job_id={jobId}; ok={jobResult.Ok}; exit={jobResult.ExitCode}");
                // When the job is not ok, the bridge's error, exit code, stdout and stderr all go
                // into the exception.
                if (!jobResult.Ok)
                {
                    throw new InvalidOperationException($"AutoCAD bridge extraction failed. job={jobId}; exit={jobResult.ExitCode}\n{jobResult.Error}\n{jobResult.Stdout}\n{jobResult.Stderr}");
                }

                // The bridge may name its own manifest path; an empty one defaults to
                // manifest.json in the requested output directory.
                var manifestPath = string.IsNullOrWhiteSpace(jobResult.ManifestPath)
                    ? Path.Combine(outputDir, "manifest.json")
                    : jobResult.ManifestPath;
                if (!File.Exists(manifestPath))
                {
                    throw new FileNotFoundException("AutoCAD bridge did not write manifest: " + manifestPath);
                }

                result = ReadExternalManifest(manifestPath, outputDir, drawingPath, progId, "AutoCAD COM bridge extractor", "Read DWG through AutoCAD bridge: " + Path.GetFileName(drawingPath));
                return true;
            }

            Thread.Sleep(500);
        }

        // Reached only when no result file appears before the deadline.
        throw new TimeoutException($"AutoCAD bridge extraction timed out. job={jobId}; timeout={timeout.TotalSeconds:0}s");
    }

    /// <summary>
    /// Alive means the heartbeat file exists and was last written no more than 30 seconds ago; a
    /// heartbeat written 31 seconds ago gives false. Only the file's timestamp matters, not its
    /// contents.
    /// </summary>
    private bool IsBridgeAlive(string heartbeatPath)
    {
        if (!File.Exists(heartbeatPath))
        {
            return false;
        }

        var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(heartbeatPath);
        return age <= TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// AGENT4_DWG_BRIDGE_DIR, trimmed of whitespace and quotes and made absolute, overrides
    /// RuntimeDir/dwg-draft/bridge.
    /// </summary>
    private string ResolveBridgeDir()
    {
        var value = Environment.GetEnvironmentVariable("AGENT4_DWG_BRIDGE_DIR");
        return string.IsNullOrWhiteSpace(value)
            ? Path.Combine(_paths.RuntimeDir, "dwg-draft", "bridge")
            : Path.GetFullPath(value.Trim().Trim('"'));
    }

    /// <summary>
    /// Builds the result from a manifest written by another process, applying the same count rules
    /// as RunExternalExtractor. Source and message come from the caller, so bridge results can be
    /// told apart from local ones.
    /// </summary>
    private DwgDraftExtractionResult ReadExternalManifest(string manifestPath, string outputDir, string drawingPath, string progId, string source, string message)
    {
        using var manifestDocument = JsonDocument.Parse(File.ReadAllText(manifestPath));
        var root = manifestDocument.RootElement;
        var entityCount = root.TryGetProperty("entity_count", out var entityCountElement) && entityCountElement.ValueKind == JsonValueKind.Number
            ? entityCountElement.GetInt32()
            : 0;
        var typeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("type_counts", out var typeCountsElement) && typeCountsElement.ValueKind == JsonValueKind.Object)
        {
            foreach (var item in typeCountsElement.EnumerateObject())
            {
                if (item.Value.ValueKind == JsonValueKind.Number)
                {
                    typeCounts[item.Name] = item.Value.GetInt32();
                }
            }
        }

        return new DwgDraftExtractionResult
        {
            Ok = true,
            Source = source,
            ProgId = progId,
            Started = root.TryGetProperty("started_auto_cad", out var startedElement) && startedElement.ValueKind == JsonValueKind.True,
            DrawingPath = drawingPath,
            ExportDir = outputDir,
            ManifestPath = manifestPath,
            EntityCount = entityCount,
            TypeCounts = typeCounts,
            CategoryFiles = ReadCategoryFiles(root, outputDir),
            Message = message,
        };
    }

    /// <summary>
    /// Appends one line per call to dwg-draft/extractor-dispatch.log under RuntimeDir, stamped with
    /// local time to the millisecond. The directory is created on every call.
    /// </summary>
    private void TraceExternalExtractor(string message)
    {
        try
        {
            var runtimeDir = Path.Combine(_paths.RuntimeDir, "dwg-draft");
            Directory.CreateDirectory(runtimeDir);
            File.AppendAllText(
                Path.Combine(runtimeDir, "extractor-dispatch.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
        }
        catch
        {
            // 诊断日志不能影响业务主链路。
        }
    }

    /// <summary>
    /// In-process extraction over COM. It validates like RunExternalExtractor, attaches to or
    /// starts AutoCAD, opens the drawing, walks both spaces, and writes the category files and
    /// manifest itself. The document and application objects are released in finally even when
    /// extraction throws. Close is invoked on the document with a false argument only when
    /// CloseAfterExtract is set.
    /// </summary>
    private DwgDraftExtractionResult ExtractOnSta(DwgDraftExtractRequest request)
    {
        ApplyDrawingPathBase64(request);
        if (string.IsNullOrWhiteSpace(request.DrawingPath))
        {
            throw new ArgumentException("drawing_path 不能为空。", nameof(request));
        }

        var drawingPath = Path.GetFullPath(request.DrawingPath.Trim().Trim('"'));
        if (!File.Exists(drawingPath))
        {
            throw new FileNotFoundException("DWG 文件不存在：" + drawingPath);
        }

        var progId = string.IsNullOrWhiteSpace(request.ProgId) ? ResolveProgId() : request.ProgId.Trim();
        var outputDir = ResolveOutputDir(request.OutputDir);
        Directory.CreateDirectory(outputDir);

        var app = ConnectOrCreate(progId, request.Visible, out var started);
        object? doc = null;
        try
        {
            // Waiting both before and after Open gives AutoCAD up to 20 seconds each time to
            // become idle. WaitForQuiescent returns quietly on timeout rather than failing.
            WaitForQuiescent(app, TimeSpan.FromSeconds(20));
            doc = OpenDocument(app, drawingPath);
            WaitForQuiescent(app, TimeSpan.FromSeconds(20));
            // The same 100000 default applies to a non-positive MaxEntities.
            var extraction = ExtractDocument(doc, request.MaxEntities <= 0 ? 100000 : request.MaxEntities);
            // The files are written before the optional Close, so the drawing stays open if
            // writing throws.
            var manifest = WriteExtractionFiles(outputDir, drawingPath, progId, started, extraction);
            if (request.CloseAfterExtract)
            {
                // TryInvoke turns a non-retryable failure into null here, so a failed close does
                // not fail the extraction.
                TryInvoke(doc, "Close", [false]);
            }

            return new DwgDraftExtractionResult
            {
                Ok = true,
                Source = "AutoCAD COM",
                ProgId = progId,
                Started = started,
                DrawingPath = drawingPath,
                ExportDir = outputDir,
                ManifestPath = Path.Combine(outputDir, "manifest.json"),
                EntityCount = extraction.EntitiesCommon.Count,
                TypeCounts = extraction.TypeCounts,
                CategoryFiles = manifest.CategoryFiles,
                Message = "已通过 AutoCAD COM 提取 DWG：" + Path.GetFileName(drawingPath),
            };
        }
        finally
        {
            if (doc is not null)
            {
                ReleaseCom(doc);
            }

            // The application reference is fully released whether this call started AutoCAD or
            // attached to a running instance.
            ReleaseCom(app);
        }
    }

    /// <summary>
    /// Model space is walked before paper space, and both share one maxEntities budget.
    /// </summary>
    private DwgDraftDocumentExtraction ExtractDocument(object doc, int maxEntities)
    {
        var extraction = new DwgDraftDocumentExtraction();
        ExtractSpace(doc, "ModelSpace", extraction, maxEntities);
        ExtractSpace(doc, "PaperSpace", extraction, maxEntities);
        return extraction;
    }

    /// <summary>
    /// Reads Count and records it as the space's total even if the walk is cut short, then fetches
    /// each item by index. The loop stops once the combined entity count reaches maxEntities; for
    /// example, maxEntities 100 with 80 model-space entities leaves room for 20 from paper space. A
    /// space property that cannot be read skips the space.
    /// </summary>
    private void ExtractSpace(object doc, string spaceName, DwgDraftDocumentExtraction extraction, int maxEntities)
    {
        var space = GetProperty(doc, spaceName);
        if (space is null)
        {
            return;
        }

        try
        {
            var count = ToInt(GetProperty(space, "Count")) ?? 0;
            if (string.Equals(spaceName, "ModelSpace", StringComparison.OrdinalIgnoreCase))
            {
                extraction.ModelSpaceCount = count;
            }
            else
            {
                extraction.PaperSpaceCount = count;
            }

            for (var index = 0; index < count; index++)
            {
                if (extraction.EntitiesCommon.Count >= maxEntities)
                {
                    break;
                }

                var entity = GetCollectionItem(space, index);
                // An item that cannot be fetched is skipped without counting toward the limit, and
                // its index is not stored anywhere.
                if (entity is null)
                {
                    continue;
                }

                try
                {
                    ExtractEntity(entity, spaceName, index, extraction);
                }
                finally
                {
                    // Each entity is released right after its data has been copied into plain
                    // values, so no COM reference outlives the loop iteration.
                    ReleaseCom(entity);
                }
            }
        }
        finally
        {
            ReleaseCom(space);
        }
    }

    /// <summary>
    /// Names the entity, counts it by type, records the shared fields in EntitiesCommon, and files
    /// the merged common-plus-detail record into one of dimensions, geometry, annotations or
    /// unknown. Roughness, geometric-tolerance and datum detection then run independently on the
    /// cleaned text and block name. One entity can therefore also land in several of those lists,
    /// each time as a separate copy.
    /// </summary>
    private void ExtractEntity(object entity, string spaceName, int index, DwgDraftDocumentExtraction extraction)
    {
        // Name fallback runs ObjectName, then EntityName, then the runtime type name, so
        // objectName is never empty afterwards.
        var objectName = ReadString(entity, "ObjectName");
        if (string.IsNullOrWhiteSpace(objectName))
        {
            objectName = ReadString(entity, "EntityName");
        }
        if (string.IsNullOrWhiteSpace(objectName))
        {
            objectName = entity.GetType().Name;
        }

        // The first sighting stores 1 and later ones increment; three lines give a count of 3.
        extraction.TypeCounts[objectName] = extraction.TypeCounts.TryGetValue(objectName, out var current)
            ? current + 1
            : 1;

        // These are the keys every record shares. Color and Lineweight are converted to int and
        // become null when the conversion fails.
        var common = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["space"] = spaceName,
            ["index"] = index,
            ["object_name"] = objectName,
            ["handle"] = ReadString(entity, "Handle"),
            ["layer"] = ReadString(entity, "Layer"),
            ["linetype"] = ReadString(entity, "Linetype"),
            ["color"] = ToInt(GetProperty(entity, "Color")),
            ["lineweight"] = ToInt(GetProperty(entity, "Lineweight")),
        };
        extraction.EntitiesCommon.Add(common);

        var details = ExtractDetails(entity, objectName);
        var merged = Merge(common, details);

        // Dimension is tested first, so a name containing both Dimension and Line or Arc is filed
        // as a dimension rather than as geometry.
        if (IsDimension(objectName))
        {
            extraction.Dimensions.Add(merged);
            var dimensionalTolerance = ExtractDimensionalTolerance(common, details);
            if (dimensionalTolerance is not null)
            {
                extraction.DimensionalTolerances.Add(dimensionalTolerance);
            }
        }
        else if (IsGeometry(objectName))
        {
            extraction.Geometry.Add(merged);
        }
        else if (IsAnnotation(objectName))
        {
            extraction.Annotations.Add(merged);
        }
        else
        {
            extraction.UnknownEntities.Add(merged);
        }

        // Only text and effective_name feed the keyword checks. An entity with neither is tested
        // against a single space and matches nothing.
        var text = details.TryGetValue("text", out var textValue) ? Convert.ToString(textValue, CultureInfo.InvariantCulture) ?? "" : "";
        var blockName = details.TryGetValue("effective_name", out var blockNameValue) ? Convert.ToString(blockNameValue, CultureInfo.InvariantCulture) ?? "" : "";
        if (LooksLikeRoughness(text, blockName))
        {
            extraction.Roughness.Add(Merge(common, details));
        }

        if (LooksLikeGeometricTolerance(text, blockName))
        {
            extraction.GeometricTolerances.Add(Merge(common, details));
        }

        if (LooksLikeDatum(text, blockName))
        {
            extraction.Datums.Add(Merge(common, details));
        }
    }

    /// <summary>
    /// Chooses which properties to read from substrings of the object name, and the first match
    /// wins in this order: Line (but not Spline or Dimension), Circle, Arc (but not Dimension),
    /// Spline, Text, Dimension, BlockReference, Hatch, RasterImage. A name matching none yields an
    /// empty dictionary. Unreadable properties become null values, or absent keys in the case of
    /// points.
    /// </summary>
    private static Dictionary<string, object?> ExtractDetails(object entity, string objectName)
    {
        var details = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // Matching ignores case, so names such as Polyline also contain Line and get start and end
        // points here.
        if (objectName.Contains("Line", StringComparison.OrdinalIgnoreCase) && !objectName.Contains("Spline", StringComparison.OrdinalIgnoreCase) && !IsDimension(objectName))
        {
            AddPoint(details, "start", GetProperty(entity, "StartPoint"));
            AddPoint(details, "end", GetProperty(entity, "EndPoint"));
            return details;
        }
        else if (objectName.Contains("Circle", StringComparison.OrdinalIgnoreCase))
        {
            AddPoint(details, "center", GetProperty(entity, "Center"));
            var radius = ToDouble(GetProperty(entity, "Radius"));
            details["radius"] = radius;
            // Diameter is derived from the radius, so a radius of 12.5 gives 25; an unreadable
            // radius leaves both values null.
            details["diameter"] = radius.HasValue ? radius.Value * 2 : null;
        }
        else if (objectName.Contains("Arc", StringComparison.OrdinalIgnoreCase) && !IsDimension(objectName))
        {
            AddPoint(details, "center", GetProperty(entity, "Center"));
            details["radius"] = ToDouble(GetProperty(entity, "Radius"));
            details["start_angle"] = ToDouble(GetProperty(entity, "StartAngle"));
            details["end_angle"] = ToDouble(GetProperty(entity, "EndAngle"));
        }
        else if (objectName.Contains("Spline", StringComparison.OrdinalIgnoreCase))
        {
            AddPoint(details, "start", GetProperty(entity, "StartPoint"));
            AddPoint(details, "end", GetProperty(entity, "EndPoint"));
            details["degree"] = ToInt(GetProperty(entity, "Degree"));
            details["closed"] = ToBool(GetProperty(entity, "Closed"));
        }
        else if (objectName.Contains("Text", StringComparison.OrdinalIgnoreCase))
        {
            // text holds the cleaned string that the later keyword checks use; raw_text keeps the
            // original with its formatting codes.
            var rawText = ReadString(entity, "TextString");
            details["text"] = CleanAcadText(rawText);
            details["raw_text"] = rawText;
            details["height"] = ToDouble(GetProperty(entity, "Height"));
            details["rotation"] = ToDouble(GetProperty(entity, "Rotation"));
            AddPoint(details, "insertion_point", GetProperty(entity, "InsertionPoint"));
        }
        else if (objectName.Contains("Dimension", StringComparison.OrdinalIgnoreCase))
        {
            // For dimensions, text is the cleaned override, so an empty override gives an empty
            // text, and the measured value is kept separately in measurement.
            var textOverride = ReadString(entity, "TextOverride");
            details["measurement"] = ToDouble(GetProperty(entity, "Measurement"));
            details["text_override"] = textOverride;
            details["text"] = CleanAcadText(textOverride);
            AddPoint(details, "text_position", GetProperty(entity, "TextPosition"));
            AddPoint(details, "xline1_point", GetProperty(entity, "XLine1Point"));
            AddPoint(details, "xline2_point", GetProperty(entity, "XLine2Point"));
            AddPoint(details, "dim_line_point", GetProperty(entity, "DimLinePoint"));
            AddPoint(details, "center", GetProperty(entity, "Center"));
            AddPoint(details, "chord_point", GetProperty(entity, "ChordPoint"));
        }
        else if (objectName.Contains("BlockReference", StringComparison.OrdinalIgnoreCase))
        {
            details["name"] = ReadString(entity, "Name");
            details["effective_name"] = ReadString(entity, "EffectiveName");
            details["rotation"] = ToDouble(GetProperty(entity, "Rotation"));
            details["x_scale_factor"] = ToDouble(GetProperty(entity, "XScaleFactor"));
            details["y_scale_factor"] = ToDouble(GetProperty(entity, "YScaleFactor"));
            AddPoint(details, "insertion_point", GetProperty(entity, "InsertionPoint"));
            // Attribute values are joined with spaces into text so block-based symbols can reach
            // the keyword checks. For example, the values Ra and 3.2 give "Ra 3.2", which matches
            // the roughness pattern.
            var attributes = ReadBlockAttributes(entity);
            if (attributes.Count > 0)
            {
                details["attributes"] = attributes;
                details["text"] = string.Join(" ", attributes.Select(item => item.TryGetValue("value", out var value) ? value : null));
            }
        }
        else if (objectName.Contains("Hatch", StringComparison.OrdinalIgnoreCase))
        {
            details["pattern_name"] = ReadString(entity, "PatternName");
            details["pattern_scale"] = ToDouble(GetProperty(entity, "PatternScale"));
        }
        else if (objectName.Contains("RasterImage", StringComparison.OrdinalIgnoreCase))
        {
            details["image_file"] = ReadString(entity, "ImageFile");
        }

        return details;
    }

    /// <summary>
    /// Returns one tag/value row per attribute. No rows come back when HasAttributes is false or
    /// unreadable, or when GetAttributes returns nothing or a non-array. value is the cleaned text
    /// and raw_value the original, and each attribute object is released after reading.
    /// </summary>
    private static List<Dictionary<string, object?>> ReadBlockAttributes(object entity)
    {
        var rows = new List<Dictionary<string, object?>>();
        if (!ToBool(GetProperty(entity, "HasAttributes")).GetValueOrDefault())
        {
            return rows;
        }

        var rawAttributes = TryInvoke(entity, "GetAttributes");
        if (rawAttributes is null)
        {
            return rows;
        }

        if (rawAttributes is Array attributes)
        {
            foreach (var attribute in attributes)
            {
                if (attribute is null)
                {
                    continue;
                }

                rows.Add(new Dictionary<string, object?>
                {
                    ["tag"] = ReadString(attribute, "TagString"),
                    ["value"] = CleanAcadText(ReadString(attribute, "TextString")),
                    ["raw_value"] = ReadString(attribute, "TextString"),
                });
                ReleaseCom(attribute);
            }
        }

        return rows;
    }

    /// <summary>
    /// Builds a tolerance record only when DimensionalToleranceParser.LooksLikeTolerance accepts
    /// the override or the cleaned text; otherwise it returns null. The parsed fields are merged
    /// over the common and detail fields, so they win on equal keys. measurement is then reset to
    /// the value read from details, and numeric_values lists every number found in the cleaned
    /// text.
    /// </summary>
    private static Dictionary<string, object?>? ExtractDimensionalTolerance(
        Dictionary<string, object?> common,
        Dictionary<string, object?> details)
    {
        var textOverride = details.TryGetValue("text_override", out var textOverrideValue)
            ? Convert.ToString(textOverrideValue, CultureInfo.InvariantCulture) ?? ""
            : "";
        var text = details.TryGetValue("text", out var textValue)
            ? Convert.ToString(textValue, CultureInfo.InvariantCulture) ?? ""
            : "";
        if (!DimensionalToleranceParser.LooksLikeTolerance(textOverride, text))
        {
            return null;
        }

        // measurement may be absent or null; in both cases the parser receives null.
        var measurement = details.TryGetValue("measurement", out var measurementValue) ? ToDouble(measurementValue) : null;
        var objectName = common.TryGetValue("object_name", out var objectNameValue)
            ? Convert.ToString(objectNameValue, CultureInfo.InvariantCulture) ?? ""
            : "";
        var parsed = DimensionalToleranceParser.Parse(text, textOverride, measurement, objectName);

        var result = Merge(Merge(common, details), parsed);
        result["measurement"] = measurementValue;
        // For example, the cleaned text "Φ20+0.1/-0.2" gives [20, 0.1, -0.2].
        result["numeric_values"] = ExtractNumbers(text);
        return result;
    }

    /// <summary>
    /// Writes the nine category files first and the manifest last, so the manifest lists files that
    /// already exist. EntityCount counts recorded entities, which can be lower than ModelSpaceCount
    /// plus PaperSpaceCount when the limit was hit or items were skipped.
    /// </summary>
    private DwgDraftManifest WriteExtractionFiles(string outputDir, string drawingPath, string progId, bool started, DwgDraftDocumentExtraction extraction)
    {
        var categoryFiles = new List<DwgDraftCategoryFile>
        {
            WriteCategory(outputDir, "entities-common", "entities-common.json", extraction.EntitiesCommon),
            WriteCategory(outputDir, "geometry", "geometry.json", extraction.Geometry),
            WriteCategory(outputDir, "annotations", "annotations.json", extraction.Annotations),
            WriteCategory(outputDir, "dimensions", "dimensions.json", extraction.Dimensions),
            WriteCategory(outputDir, "dimensional-tolerances", "dimensional-tolerances.json", extraction.DimensionalTolerances),
            WriteCategory(outputDir, "roughness", "roughness.json", extraction.Roughness),
            WriteCategory(outputDir, "geometric-tolerances", "geometric-tolerances.json", extraction.GeometricTolerances),
            WriteCategory(outputDir, "datums", "datums.json", extraction.Datums),
            WriteCategory(outputDir, "unknown-entities", "unknown-entities.json", extraction.UnknownEntities),
        };

        var manifest = new DwgDraftManifest
        {
            Ok = true,
            Schema = "agent4.dwg-draft.extraction.v1",
            Source = "AutoCAD COM",
            ProgId = progId,
            StartedAutoCad = started,
            DrawingPath = drawingPath,
            ExportedAtUtc = DateTime.UtcNow,
            ModelSpaceCount = extraction.ModelSpaceCount,
            PaperSpaceCount = extraction.PaperSpaceCount,
            EntityCount = extraction.EntitiesCommon.Count,
            TypeCounts = extraction.TypeCounts,
            CategoryFiles = categoryFiles,
        };
        WriteJson(Path.Combine(outputDir, "manifest.json"), manifest);
        return manifest;
    }

    /// <summary>
    /// Looks only at manifest.json in the default output directory, taken from the environment
    /// variable or the runtime folder, and not at a directory chosen by an earlier request. A
    /// missing manifest gives Ok false instead of an exception. The root is cloned so it outlives
    /// the JsonDocument.
    /// </summary>
    public DwgDraftLatestExtractionResult ReadLatestExtraction()
    {
        var manifestPath = ResolveManifestPath("");
        if (!File.Exists(manifestPath))
        {
            return new DwgDraftLatestExtractionResult
            {
                Ok = false,
                Found = false,
                ExportDir = Path.GetDirectoryName(manifestPath) ?? "",
                ManifestPath = manifestPath,
                Message = "DWG extraction manifest was not found. Call POST /api/dwg-draft/extract first.",
            };
        }

        using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
        var root = document.RootElement.Clone();
        var exportDir = Path.GetDirectoryName(manifestPath) ?? "";
        var categoryFiles = ReadCategoryFiles(root, exportDir);
        return new DwgDraftLatestExtractionResult
        {
            Ok = true,
            Found = true,
            ExportDir = exportDir,
            ManifestPath = manifestPath,
            LastWriteTimeUtc = File.GetLastWriteTimeUtc(manifestPath),
            Manifest = root,
            CategoryFiles = categoryFiles,
            Message = "Read the latest AutoCAD DWG extraction manifest.",
        };
    }

    /// <summary>
    /// Finds a category by its manifest name or by its file name without extension, ignoring case,
    /// so "Dimensions" and "dimensions" both find dimensions.json. An empty category throws. A
    /// missing manifest, an unknown category or a deleted file gives Ok false, and the last two
    /// cases also list the available categories.
    /// </summary>
    public DwgDraftCategoryExtractionResult ReadCategoryExtraction(string category)
    {
        if (string.IsNullOrWhiteSpace(category))
        {
            throw new ArgumentException("category is required.", nameof(category));
        }

        var manifestPath = ResolveManifestPath("");
        if (!File.Exists(manifestPath))
        {
            return new DwgDraftCategoryExtractionResult
            {
                Ok = false,
                Found = false,
                Category = category,
                ManifestPath = manifestPath,
                Message = "DWG extraction manifest was not found.",
            };
        }

        using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
        var exportDir = Path.GetDirectoryName(manifestPath) ?? "";
        var categories = ReadCategoryFiles(document.RootElement, exportDir);
        var file = categories.FirstOrDefault(item =>
            string.Equals(item.Category, category, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetFileNameWithoutExtension(item.File), category, StringComparison.OrdinalIgnoreCase));
        // Entries rejected by ReadCategoryFiles, such as paths outside the export directory, can
        // never be matched here.
        if (file is null || !File.Exists(file.FullPath))
        {
            return new DwgDraftCategoryExtractionResult
            {
                Ok = false,
                Found = false,
                Category = category,
                ManifestPath = manifestPath,
                ExportDir = exportDir,
                AvailableCategories = categories.Select(item => item.Category).ToList(),
                Message = "DWG extraction category was not found: " + category,
            };
        }

        using var categoryDocument = JsonDocument.Parse(File.ReadAllText(file.FullPath));
        return new DwgDraftCategoryExtractionResult
        {
            Ok = true,
            Found = true,
            Category = file.Category,
            ManifestPath = manifestPath,
            ExportDir = exportDir,
            CategoryPath = file.FullPath,
            LastWriteTimeUtc = File.GetLastWriteTimeUtc(file.FullPath),
            ItemCount = file.ItemCount,
            Data = categoryDocument.RootElement.Clone(),
            AvailableCategories = categories.Select(item => item.Category).ToList(),
            Message = "Read DWG extraction category: " + file.Category,
        };
    }

    /// <summary>
    /// Precedence is the requested directory, then AGENT4_DWG_EXPORT_DIR, then
    /// RuntimeDir/dwg-draft/latest-extraction. The first two are trimmed of whitespace and quotes
    /// and made absolute.
    /// </summary>
    private string ResolveOutputDir(string requested)
    {
        if (!string.IsNullOrWhiteSpace(requested))
        {
            return Path.GetFullPath(requested.Trim().Trim('"'));
        }

        var env = Environment.GetEnvironmentVariable("AGENT4_DWG_EXPORT_DIR");
        if (!string.IsNullOrWhiteSpace(env))
        {
            return Path.GetFullPath(env.Trim().Trim('"'));
        }

        return Path.Combine(_paths.RuntimeDir, "dwg-draft", "latest-extraction");
    }

    /// <summary>
    /// Mutates the request: a non-empty DrawingPathBase64 is decoded as UTF-8 and overwrites
    /// DrawingPath, so QzpcYS5kd2c= becomes C:\a.dwg. Invalid Base64 is reported as
    /// ArgumentException. Bytes that are not valid UTF-8 are decoded with replacement characters
    /// rather than rejected.
    /// </summary>
    private static void ApplyDrawingPathBase64(DwgDraftExtractRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.DrawingPathBase64))
        {
            return;
        }

        try
        {
            request.DrawingPath = Encoding.UTF8.GetString(Convert.FromBase64String(request.DrawingPathBase64.Trim()));
        }
        catch (Exception ex)
        {
            throw new ArgumentException("drawing_path_base64 不是有效的 UTF-8 Base64 路径：" + ex.Message, nameof(request));
        }
    }

    /// <summary>
    /// The public readers pass an empty string, so this resolves to the environment-variable or
    /// runtime default.
    /// </summary>
    private string ResolveManifestPath(string requestedDir)
    {
        var outputDir = ResolveOutputDir(requestedDir);
        return Path.Combine(outputDir, "manifest.json");
    }

    /// <summary>
    /// ItemCount is the collection's Count, or 0 for data that is not an ICollection. Exists is
    /// true because the file has just been written.
    /// </summary>
    private static DwgDraftCategoryFile WriteCategory(string outputDir, string category, string file, object data)
    {
        // File 是相对 manifest 的文件名；FullPath 是可以直接读取的绝对路径。
        var fullPath = Path.Combine(outputDir, file);
        WriteJson(fullPath, data);
        var itemCount = data is System.Collections.ICollection collection ? collection.Count : 0;
        return new DwgDraftCategoryFile
        {
            Category = category,
            File = file,
            FullPath = fullPath,
            ItemCount = itemCount,
            Exists = true,
        };
    }

    /// <summary>
    /// Creates the parent directory, then replaces any existing file with indented snake-case JSON.
    /// </summary>
    private static void WriteJson(string path, object data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        File.WriteAllText(path, JsonSerializer.Serialize(data, JsonOptions));
    }

    /// <summary>
    /// Reads category_files from a manifest and resolves each file against exportDir. Entries
    /// without a category or file name are skipped, and so is any entry whose resolved path does
    /// not start with the resolved export directory, such as ../other.json. A missing or non-array
    /// category_files yields an empty list, and Exists reflects the disk at read time.
    /// </summary>
    private static List<DwgDraftCategoryFile> ReadCategoryFiles(JsonElement manifest, string exportDir)
    {
        if (!manifest.TryGetProperty("category_files", out var categoryElement)
            || categoryElement.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var result = new List<DwgDraftCategoryFile>();
        foreach (var item in categoryElement.EnumerateArray())
        {
            var category = item.TryGetProperty("category", out var categoryValue)
                ? categoryValue.GetString() ?? ""
                : "";
            var file = item.TryGetProperty("file", out var fileValue)
                ? fileValue.GetString() ?? ""
                : "";
            var itemCount = item.TryGetProperty("item_count", out var countValue) && countValue.ValueKind == JsonValueKind.Number
                ? countValue.GetInt32()
                : 0;
            if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(file))
            {
                continue;
            }

            var fullPath = Path.GetFullPath(Path.Combine(exportDir, file));
            var exportRoot = Path.GetFullPath(exportDir);
            if (!fullPath.StartsWith(exportRoot, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            result.Add(new DwgDraftCategoryFile
            {
                Category = category,
                File = file,
                FullPath = fullPath,
                ItemCount = itemCount,
                Exists = File.Exists(fullPath),
            });
        }

        return result;
    }

    /// <summary>
    /// Returns the first candidate the registry resolves to a COM type; otherwise it returns
    /// DefaultProgId even if that is not registered, and the later COM lookup then fails on it.
    /// </summary>
    private static string ResolveProgId()
    {
        return ProgIdCandidates.FirstOrDefault(progId => Type.GetTypeFromProgID(progId, false) is not null)
            ?? DefaultProgId;
    }

    /// <summary>
    /// Attaches to a running instance registered for progId if there is one; otherwise it creates a
    /// new one, and started is true only in that case. Visible is applied either way, and a failure
    /// to set it is ignored. Creation throws if the ProgID is not registered.
    /// </summary>
    private static object ConnectOrCreate(string progId, bool visible, out bool started)
    {
        var existing = TryGetActiveComObject(progId, out _);
        started = false;
        object app;
        if (existing is null)
        {
            var type = Type.GetTypeFromProgID(progId, true)
                ?? throw new InvalidOperationException("找不到 AutoCAD COM ProgID：" + progId);
            app = Activator.CreateInstance(type)
                ?? throw new InvalidOperationException("创建 AutoCAD COM 对象失败：" + progId);
            started = true;
        }
        else
        {
            app = existing;
        }

        TrySetProperty(app, "Visible", visible);
        return app;
    }

    /// <summary>
    /// Calls Documents.Open with the path and true; if that returns nothing, it calls Open again
    /// with the path alone. The Documents collection is released before returning either way.
    /// </summary>
    private static object OpenDocument(object app, string drawingPath)
    {
        var documents = GetProperty(app, "Documents")
            ?? throw new InvalidOperationException("AutoCAD.Application.Documents 不可用。");

        try
        {
            return TryInvoke(documents, "Open", [drawingPath, true])
                ?? TryInvoke(documents, "Open", [drawingPath])
                ?? throw new InvalidOperationException("AutoCAD 打开 DWG 失败：" + drawingPath);
        }
        finally
        {
            ReleaseCom(documents);
        }
    }

    /// <summary>
    /// Polls GetAcadState every 250 ms until IsQuiescent is true or the timeout passes. A missing
    /// state object, a missing IsQuiescent value or any exception ends the wait at once. Reaching
    /// the deadline also returns without error, so callers continue regardless.
    /// </summary>
    private static void WaitForQuiescent(object app, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                var state = TryInvoke(app, "GetAcadState");
                if (state is null)
                {
                    return;
                }

                var quiescent = ToBool(GetProperty(state, "IsQuiescent")) ?? true;
                ReleaseCom(state);
                if (quiescent)
                {
                    return;
                }
            }
            catch
            {
                return;
            }

            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// Late-bound property read. The two retryable COM errors, whether bare or wrapped in
    /// TargetInvocationException, are rethrown so RetryCom can retry them. Every other failure,
    /// such as an unknown property name, yields null.
    /// </summary>
    private static object? GetProperty(object obj, string name)
    {
        return RetryCom(() =>
        {
            try
            {
                return obj.GetType().InvokeMember(
                    name,
                    System.Reflection.BindingFlags.GetProperty,
                    binder: null,
                    target: obj,
                    args: null,
                    culture: CultureInfo.InvariantCulture);
            }
            catch (System.Reflection.TargetInvocationException ex) when (IsRetryableCom(ex.InnerException))
            {
                throw;
            }
            catch (COMException ex) when (IsRetryableCom(ex))
            {
                throw;
            }
            catch
            {
                return null;
            }
        });
    }

    /// <summary>
    /// Tries Item as a property first and then as a method, passing the index. A retryable error in
    /// either attempt goes to RetryCom, while other failures on both kinds yield null.
    /// </summary>
    private static object? GetCollectionItem(object obj, int index)
    {
        return RetryCom(() =>
        {
            foreach (var kind in new[] { System.Reflection.BindingFlags.GetProperty, System.Reflection.BindingFlags.InvokeMethod })
            {
                try
                {
                    return obj.GetType().InvokeMember(
                        "Item",
                        kind,
                        binder: null,
                        target: obj,
                        args: [index],
                        culture: CultureInfo.InvariantCulture);
                }
                catch (System.Reflection.TargetInvocationException ex) when (IsRetryableCom(ex.InnerException))
                {
                    throw;
                }
                catch (COMException ex) when (IsRetryableCom(ex))
                {
                    throw;
                }
                catch
                {
                }
            }

            return null;
        });
    }

    /// <summary>
    /// Method counterpart of GetProperty with the same split: retryable errors go to RetryCom and
    /// other failures return null. A null result therefore cannot be told apart from a method call
    /// that failed.
    /// </summary>
    private static object? TryInvoke(object obj, string name, params object?[] args)
    {
        return RetryCom(() =>
        {
            try
            {
                return obj.GetType().InvokeMember(
                    name,
                    System.Reflection.BindingFlags.InvokeMethod,
                    binder: null,
                    target: obj,
                    args: args,
                    culture: CultureInfo.InvariantCulture);
            }
            catch (System.Reflection.TargetInvocationException ex) when (IsRetryableCom(ex.InnerException))
            {
                throw;
            }
            catch (COMException ex) when (IsRetryableCom(ex))
            {
                throw;
            }
            catch
            {
                return null;
            }
        });
    }

    /// <summary>
    /// Every exception is caught inside the lambda, including the retryable ones, so RetryCom never
    /// sees a failure and the set is attempted only once.
    /// </summary>
    private static void TrySetProperty(object obj, string name, object? value)
    {
        RetryCom(() =>
        {
            try
            {
                obj.GetType().InvokeMember(
                    name,
                    System.Reflection.BindingFlags.SetProperty,
                    binder: null,
                    target: obj,
                    args: [value],
                    culture: CultureInfo.InvariantCulture);
            }
            catch
            {
            }

            return null;
        });
    }

    /// <summary>
    /// Runs action on a new single-threaded-apartment thread and blocks until it finishes. An
    /// exception from the action is captured and rethrown on the calling thread.
    /// </summary>
    private static T RunSta<T>(Func<T> action)
    {
        T result = default!;
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try
            {
                result = action();
            }
            catch (Exception ex)
            {
                error = ex;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error is not null)
        {
            throw error;
        }

        return result;
    }

    /// <summary>
    /// Retries only the errors that IsRetryableCom accepts, up to 120 attempts 100 ms apart (about
    /// 12 seconds of waiting), then rethrows the last one. Any other exception escapes on the first
    /// attempt.
    /// </summary>
    private static object? RetryCom(Func<object?> action)
    {
        Exception? lastException = null;
        for (var attempt = 0; attempt < 120; attempt++)
        {
            try
            {
                return action();
            }
            catch (System.Reflection.TargetInvocationException ex) when (IsRetryableCom(ex.InnerException))
            {
                lastException = ex.InnerException;
                Thread.Sleep(100);
            }
            catch (COMException ex) when (IsRetryableCom(ex))
            {
                lastException = ex;
                Thread.Sleep(100);
            }
        }

        if (lastException is not null)
        {
            throw lastException;
        }

        return action();
    }

    /// <summary>
    /// Compares the HResult, as unsigned, against two fixed values. Callers unwrap
    /// TargetInvocationException before asking, and null or non-COM exceptions are never retryable.
    /// </summary>
    private static bool IsRetryableCom(Exception? ex)
    {
        return ex is COMException com
            && ((uint)com.HResult == 0x80010001 || (uint)com.HResult == 0x8001010A);
    }

    /// <summary>
    /// Returns a new case-insensitive dictionary holding common first, with details overwriting any
    /// equal key. The inputs are not modified, so each call gives an independent copy.
    /// </summary>
    private static Dictionary<string, object?> Merge(Dictionary<string, object?> common, Dictionary<string, object?> details)
    {
        var result = new Dictionary<string, object?>(common, StringComparer.OrdinalIgnoreCase);
        foreach (var item in details)
        {
            result[item.Key] = item.Value;
        }
        return result;
    }

    /// <summary>
    /// A substring test, so names like Polyline or Xline also match Line; ExtractEntity checks
    /// IsDimension before calling this.
    /// </summary>
    private static bool IsGeometry(string objectName)
    {
        return objectName.Contains("Line", StringComparison.OrdinalIgnoreCase)
            || objectName.Contains("Circle", StringComparison.OrdinalIgnoreCase)
            || objectName.Contains("Arc", StringComparison.OrdinalIgnoreCase)
            || objectName.Contains("Spline", StringComparison.OrdinalIgnoreCase)
            || objectName.Contains("Hatch", StringComparison.OrdinalIgnoreCase)
            || objectName.Contains("Wipeout", StringComparison.OrdinalIgnoreCase)
            || objectName.Contains("RasterImage", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDimension(string objectName)
    {
        return objectName.Contains("Dimension", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reached only for names that are neither dimensions nor geometry; Text also covers names such
    /// as MText.
    /// </summary>
    private static bool IsAnnotation(string objectName)
    {
        return objectName.Contains("Text", StringComparison.OrdinalIgnoreCase)
            || objectName.Contains("BlockReference", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// text and blockName are joined with a space. The result matches on an R followed by a or z
    /// and a digit at a word start, such as "Ra 3.2" or "rz6.3", or on a few fixed keywords.
    /// </summary>
    private static bool LooksLikeRoughness(string text, string blockName)
    {
        var value = text + " " + blockName;
        return Regex.IsMatch(value, @"\bR[az]\s*\d", RegexOptions.IgnoreCase)
            || value.Contains("粗糙", StringComparison.OrdinalIgnoreCase)
            || value.Contains("其余", StringComparison.OrdinalIgnoreCase)
            || value.Contains("rough", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches the joined text and block name against fixed keywords and a set of symbol
    /// characters.
    /// </summary>
    private static bool LooksLikeGeometricTolerance(string text, string blockName)
    {
        var value = text + " " + blockName;
        return value.Contains("位置度", StringComparison.OrdinalIgnoreCase)
            || value.Contains("同轴度", StringComparison.OrdinalIgnoreCase)
            || value.Contains("平行度", StringComparison.OrdinalIgnoreCase)
            || value.Contains("垂直度", StringComparison.OrdinalIgnoreCase)
            || value.Contains("圆跳动", StringComparison.OrdinalIgnoreCase)
            || value.Contains("geotol", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(value, @"[⊥∥⌖◎⌯⌭]");
    }

    /// <summary>
    /// Matches the joined text and block name against two fixed keywords, ignoring case.
    /// </summary>
    private static bool LooksLikeDatum(string text, string blockName)
    {
        var value = text + " " + blockName;
        return value.Contains("基准", StringComparison.OrdinalIgnoreCase)
            || value.Contains("datum", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Finds signed integers and decimals in order of appearance. For example, "±0.05 x2" gives
    /// [0.05, 2], because ± is not taken as a sign; exponents are not recognized, and "1,5" gives
    /// [1, 5].
    /// </summary>
    private static List<double> ExtractNumbers(string text)
    {
        return Regex.Matches(text, @"[+-]?\d+(?:\.\d+)?")
            .Select(match =>
            {
                return double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                    ? value
                    : (double?)null;
            })
            .Where(value => value.HasValue)
            .Select(value => value!.Value)
            .ToList();
    }

    /// <summary>
    /// Converts AutoCAD text codes into plain text. %%C, %%D and %%P become Φ, ° and ±; \A and \H
    /// codes are dropped; \S stacks become a/b; braces are removed; \P becomes a space; and runs of
    /// whitespace collapse. For example, {\H2.5;%%C20\S+0.1^-0.2;} gives Φ20+0.1/-0.2. Empty or
    /// blank input gives an empty string.
    /// </summary>
    private static string CleanAcadText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        var value = text
            .Replace("%%C", "Φ", StringComparison.OrdinalIgnoreCase)
            .Replace("%%D", "°", StringComparison.OrdinalIgnoreCase)
            .Replace("%%P", "±", StringComparison.OrdinalIgnoreCase);
        value = Regex.Replace(value, @"\\A\d+;", "");
        value = Regex.Replace(value, @"\\H[^;]+;", "");
        // The a^b stack form is handled before the plain \S form, which would otherwise keep the
        // caret.
        value = Regex.Replace(value, @"\\S([^;]+)\^([^;]*);", "$1/$2");
        value = Regex.Replace(value, @"\\S([^;]+);", "$1");
        value = Regex.Replace(value, @"[{}]", "");
        value = value.Replace(@"\P", " ");
        return Regex.Replace(value, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Adds the key only when the value converts to a non-empty point, so an unreadable point
    /// leaves no key rather than a null value.
    /// </summary>
    private static void AddPoint(Dictionary<string, object?> details, string name, object? value)
    {
        var point = ToPoint(value);
        if (point is not null)
        {
            details[name] = point;
        }
    }

    /// <summary>
    /// Converts a COM coordinate array, so [10.0, 5.0, 0.0] becomes [10, 5, 0]. Non-numeric items
    /// are dropped, and a non-array or an array with no numeric items gives null.
    /// </summary>
    private static List<double>? ToPoint(object? value)
    {
        if (value is Array array)
        {
            var numbers = new List<double>();
            foreach (var item in array)
            {
                if (ToDouble(item) is double number)
                {
                    numbers.Add(number);
                }
            }

            return numbers.Count > 0 ? numbers : null;
        }

        return null;
    }

    /// <summary>
    /// A property that cannot be read comes back as an empty string, never null.
    /// </summary>
    private static string ReadString(object obj, string name)
    {
        return Convert.ToString(GetProperty(obj, name), CultureInfo.InvariantCulture) ?? "";
    }

    private static int? ToInt(object? value)
    {
        try
        {
            return value is null ? null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    private static double? ToDouble(object? value)
    {
        try
        {
            return value is null ? null : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    private static bool? ToBool(object? value)
    {
        try
        {
            return value is null ? null : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fully releases the runtime callable wrapper, so the object must not be used afterwards.
    /// Non-COM values and errors during release are ignored.
    /// </summary>
    private static void ReleaseCom(object? obj)
    {
        try
        {
            if (obj is not null && Marshal.IsComObject(obj))
            {
                Marshal.FinalReleaseComObject(obj);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads registry default values under HKEY_CLASSES_ROOT: the ProgID's description, its CLSID,
    /// and that CLSID's LocalServer32 entry. Each missing key gives an empty string.
    /// </summary>
    private static DwgDraftProgIdInfo ReadProgIdInfo(string progId)
    {
        var clsid = ReadDefaultValue(progId + @"\CLSID");
        return new DwgDraftProgIdInfo
        {
            ProgId = progId,
            Description = ReadDefaultValue(progId),
            Clsid = clsid,
            LocalServer32 = string.IsNullOrWhiteSpace(clsid) ? "" : ReadDefaultValue(@"CLSID\" + clsid + @"\LocalServer32"),
        };
    }

    private static string ReadDefaultValue(string subKey)
    {
        using var key = Registry.ClassesRoot.OpenSubKey(subKey);
        return key?.GetValue("")?.ToString() ?? "";
    }

    /// <summary>
    /// PreserveSig returns the HRESULT as a value, which TryGetActiveComObject then checks.
    /// </summary>
    [DllImport("ole32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    private static extern int CLSIDFromProgID(string progId, out Guid clsid);

    /// <summary>
    /// With PreserveSig false, a failing HRESULT surfaces as an exception, for example when no
    /// instance is registered as running.
    /// </summary>
    [DllImport("oleaut32.dll", PreserveSig = false)]
    [return: MarshalAs(UnmanagedType.Interface)]
    private static extern object GetActiveObject(ref Guid clsid, IntPtr pvReserved);

    /// <summary>
    /// Resolves the ProgID to a CLSID, throwing on a negative HRESULT, then asks for the active
    /// object. Any failure returns null with the message in error, and ConnectOrCreate takes null
    /// to mean no running instance.
    /// </summary>
    private static object? TryGetActiveComObject(string progId, out string error)
    {
        error = "";
        try
        {
            var hr = CLSIDFromProgID(progId, out var clsid);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }

            return GetActiveObject(ref clsid, IntPtr.Zero);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }
}
