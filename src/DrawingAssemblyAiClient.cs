using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Status is "ok", "empty" or "error", as set by DrawingAssemblyAiClient.CallAsync. RawResponsePath
/// holds the path that was passed in, even when the call failed before anything was written.
/// </summary>
internal sealed class DrawingAssemblyAiResult
{
    public string Text { get; set; } = "";
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public string RawResponsePath { get; set; } = "";
}

/// <summary>
/// The one client of the OpenAI-compatible AI service. apiMode "responses" posts to
/// {baseUrl}/responses, anything else to {baseUrl}/chat/completions; images go inline as base64
/// data URLs. A failure comes back as Status "error" with its message, never as an exception.
/// </summary>
internal static class DrawingAssemblyAiClient
{
    public static async Task<DrawingAssemblyAiResult> CallAsync(
        string model,
        string apiKey,
        string baseUrl,
        string apiMode,
        string proxy,
        string prompt,
        IReadOnlyList<MechanicalEvidenceImage> images,
        int maxImages,
        string rawResponsePath)
    {
        var result = new DrawingAssemblyAiResult { RawResponsePath = rawResponsePath };
        try
        {
            var responsesApi = apiMode.Trim().Equals("responses", StringComparison.OrdinalIgnoreCase);
            // The prompt is always the first content part. The two APIs name the part type
            // differently: "input_text" here, "text" for chat completions.
            var content = new JsonArray { responsesApi ? new JsonObject { ["type"] = "input_text", ["text"] = prompt } : new JsonObject { ["type"] = "text", ["text"] = prompt } };
            // Missing files are dropped before the cap is applied, so maxImages counts only images
            // that exist. A zero or negative cap sends the prompt alone.
            foreach (var image in images.Where(image => File.Exists(image.FilePath)).Take(Math.Max(0, maxImages)))
            {
                var dataUrl = $"data:{image.ContentType};base64,{Convert.ToBase64String(await File.ReadAllBytesAsync(image.FilePath))}";
                // The responses API takes the data URL as a plain string, while chat completions
                // nests it under "url".
                content.Add(responsesApi
                    ? new JsonObject { ["type"] = "input_image", ["image_url"] = dataUrl }
                    : new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = dataUrl } });
            }

            var message = new JsonObject { ["role"] = "user", ["content"] = content };
            var body = responsesApi
                ? new JsonObject { ["model"] = model, ["input"] = new JsonArray { message } }
                : new JsonObject { ["model"] = model, ["messages"] = new JsonArray { message } };

            using var handler = new HttpClientHandler();
            if (!string.IsNullOrWhiteSpace(proxy))
            {
                handler.Proxy = new WebProxy(proxy);
                handler.UseProxy = true;
            }
            // A timeout or network failure throws, and the catch below turns it into Status
            // "error".
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + (responsesApi ? "/responses" : "/chat/completions"))
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            using var response = await client.SendAsync(request);
            var raw = await response.Content.ReadAsStringAsync();
            // The raw body is saved before the status check, so the text of a failed answer is
            // kept on disk too.
            if (!string.IsNullOrWhiteSpace(rawResponsePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(rawResponsePath))!);
                await File.WriteAllTextAsync(rawResponsePath, raw, new UTF8Encoding(false));
            }
            if (!response.IsSuccessStatusCode)
            {
                result.Status = "error";
                result.Message = $"AI service answered {(int)response.StatusCode}: {raw}";
                return result;
            }

            result.Text = ReadText(JsonNode.Parse(raw), responsesApi);
            // "empty" means the service succeeded but no text could be read, which is not the same
            // as "error".
            result.Status = string.IsNullOrWhiteSpace(result.Text) ? "empty" : "ok";
            result.Message = result.Status == "ok" ? "AI response received." : "AI response has no text.";
        }
        catch (Exception ex)
        {
            result.Status = "error";
            result.Message = ex.Message;
        }
        return result;
    }

    private static string ReadText(JsonNode? root, bool responsesApi)
    {
        if (!responsesApi)
        {
            // Only the first choice is read. If content is present but is not a JSON string,
            // GetValue throws and the call reports "error".
            return root?["choices"]?[0]?["message"]?["content"]?.GetValue<string>() ?? "";
        }

        // A top-level output_text wins. Otherwise the output_text parts of every output item are
        // joined with newlines.
        if (root?["output_text"] is JsonValue outputText)
        {
            return outputText.GetValue<string>();
        }
        var texts = (root?["output"] as JsonArray ?? new JsonArray())
            .SelectMany(item => item?["content"] as JsonArray ?? new JsonArray())
            .Where(part => (string?)part?["type"] == "output_text")
            .Select(part => (string?)part?["text"] ?? "");
        return string.Join("\n", texts);
    }
}
