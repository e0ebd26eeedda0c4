/*
 * Maps the extraction tool's stage names to diagnostic phases with Chinese status text, and
 * shortens image-file progress messages to a folder/file label. It also tests whether an output
 * file was written during the current run, and packs a finished command into a run result. That
 * result lists only the expected artifacts that exist under the output directory and carries a
 * next-step hint chosen by stage.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

internal sealed partial class MechanicalDiagnosticService
{
    /// <summary>
    /// Any stage beginning with "image_" is caught before the switch, so every image sub-step
    /// reports the export_images phase. Unlisted stages fall back to extract_brep. "completed"
    /// stays in export_images because its detail says LLM generation is still pending.
    /// </summary>
    private static (string Phase, string Detail) MapExtractionStageToDiagnosticPhase(string stage)
    {
        if (stage.StartsWith("image_", StringComparison.OrdinalIgnoreCase))
        {
            return ("export_images", "正在导出零件图、装配体高亮图和内部组件组图片。");
        }

        return stage switch
        {
            "connect_solidworks" or "open_doc" or "get_solidworks_utilities" or "enumerate_components" =>
                ("extract_brep", "正在提取装配体 B-rep。"),
            "enumerate_component" =>
                ("extract_brep", "正在枚举装配体组件。"),
            "enumerate_component_skipped_standard" =>
                ("extract_brep", "标准件/外购件已跳过详细 B-rep。"),
            "enumerate_component_completed" =>
                ("extract_brep", "已完成当前非标件 B-rep 提取。"),
            "enumerate_components_completed" =>
                ("classify_components", "正在标记零件、标准件和内部组件组。"),
            "build_axis_groups" =>
                ("classify_components", "正在整理装配轴线和同轴关系。"),
            "build_assembly_face_contacts" or "verify_trimmed_contact_pair" =>
                ("verify_contacts", "正在验证零件之间的有限接触面。"),
            "verify_trimmed_contact_pair_failed" =>
                ("verify_contacts", "一个组件对的有限接触面验证失败，正在继续处理其他组件对。"),
            "verify_trimmed_contacts_completed" =>
                ("verify_contacts", "有限接触面验证已完成。"),
            "skip_section_workflow" or "write_report" =>
                ("classify_components", "正在整理组件证据并写入提取报告。"),
            "export_model_images" =>
                ("export_images", "正在导出零件图、装配体高亮图和内部组件组图片。"),
            "failed" =>
                ("failed", "B-rep 或有限接触面提取失败。"),
            "completed" =>
                ("export_images", "B-rep 和图片证据已提取，等待 LLM 生成功能介绍和局部子图。"),
            _ =>
                ("extract_brep", "正在提取装配体 B-rep。"),
        };
    }

    /// <summary>
    /// Blank or whitespace messages yield an empty string. For image stages, a message ending in
    /// .jpg, .jpeg or .png is treated as a path and cut to its parent folder and file name, so
    /// out\images\gear.png becomes images/gear.png. A path with no parent folder returns just the
    /// file name.
    /// </summary>
    private static string FormatProgressDetail(string stage, string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return "";
        }

        if (stage.StartsWith("image_", StringComparison.OrdinalIgnoreCase))
        {
            if (message.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                message.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                message.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                var directory = Path.GetFileName(Path.GetDirectoryName(message) ?? "");
                var file = Path.GetFileName(message);
                return string.IsNullOrWhiteSpace(directory) ? file : $"{directory}/{file}";
            }
        }

        return message;
    }

    /// <summary>
    /// The file counts as fresh if it exists and was last written no earlier than two seconds
    /// before startedAt, compared in local time, so a write landing just before the recorded start
    /// still counts.
    /// </summary>
    private static bool FreshFileExists(string path, DateTimeOffset startedAt)
    {
        var info = new FileInfo(path);
        return info.Exists && info.LastWriteTime >= startedAt.LocalDateTime.AddSeconds(-2);
    }

    private MechanicalDiagnosticRunResult BuildRunResult(
        string stage,
        string modelPath,
        string outputDir,
        MechanicalCommandResult command,
        IEnumerable<string> expectedRelativePaths)
    {
        // Each expected relative path is resolved against outputDir, and paths whose artifact does
        // not exist are dropped rather than reported.
        var artifacts = expectedRelativePaths
            .Select(relative => MechanicalArtifact.From(outputDir, relative))
            .Where(artifact => artifact.Exists)
            .ToList();

        // Ok depends only on a zero exit code; NextHint is empty for any stage other than evidence
        // and semantic_bridge.
        return new MechanicalDiagnosticRunResult
        {
            Ok = command.ExitCode == 0,
            Stage = stage,
            ModelPath = modelPath,
            OutputDir = outputDir,
            Command = command,
            Artifacts = artifacts,
            NextHint = stage switch
            {
                "evidence" => "下一步可运行 semantic_bridge，把 B-rep/图片证据包按零件交给 AI 生成局部子图集合。",
                "semantic_bridge" => "下一步应回查知识库完整规则，并让 AI 对局部子图、侦查卡线索和规则证据撰写最终判定。",
                _ => "",
            },
        };
    }
}
