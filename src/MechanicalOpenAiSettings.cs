/*
 * Holds the AI service settings and builds them from configuration. Blank or missing keys fall
 * back to defaults and present values are trimmed, and the Resolve methods let a per-request model
 * name override the configured one.
 */
using System.Globalization;

/// <summary>
/// The AI service settings, read from the configuration keys named like the environment the tools
/// get: OPENAI_API_KEY, OPENAI_MODEL, OPENAI_TEXT_MODEL, OPENAI_BASE_URL, OPENAI_API_MODE
/// (chat_completions or responses), OPENAI_MAX_IMAGES, OPENAI_PROXY.
/// </summary>
internal sealed class MechanicalOpenAiSettings
{
    public string ApiKey { get; set; } = "";
    public string Model { get; set; } = "";
    public string TextModel { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public string ApiMode { get; set; } = "";
    public string Proxy { get; set; } = "";
    public int MaxImages { get; set; }

    public bool HasApiKey => !string.IsNullOrWhiteSpace(ApiKey);

    public static MechanicalOpenAiSettings FromConfiguration(IConfiguration configuration)
    {
        // A key counts as missing when it is null, empty or whitespace, so a key set to spaces
        // gets the fallback.
        string Read(string key, string fallback) =>
            string.IsNullOrWhiteSpace(configuration[key]) ? fallback : configuration[key]!.Trim();

        // TextModel falls back to the resolved Model, not to a fixed name, so setting only
        // OPENAI_MODEL changes both.
        var model = Read("OPENAI_MODEL", "gpt-4.1");
        // Trailing slashes are removed from the base URL. A non-integer OPENAI_MAX_IMAGES falls
        // back to 4, while zero or a negative number is kept as given.
        return new MechanicalOpenAiSettings
        {
            ApiKey = Read("OPENAI_API_KEY", ""),
            Model = model,
            TextModel = Read("OPENAI_TEXT_MODEL", model),
            BaseUrl = Read("OPENAI_BASE_URL", "https://api.openai.com/v1").TrimEnd('/'),
            ApiMode = Read("OPENAI_API_MODE", "chat_completions"),
            Proxy = Read("OPENAI_PROXY", ""),
            MaxImages = int.TryParse(Read("OPENAI_MAX_IMAGES", "4"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxImages) ? maxImages : 4
        };
    }

    public string ResolveModel(string? requested) => string.IsNullOrWhiteSpace(requested) ? Model : requested.Trim();

    public string ResolveTextModel(string? requested) => string.IsNullOrWhiteSpace(requested) ? TextModel : requested.Trim();

    /// <summary>
    /// Throws only when the key is blank, so a missing key surfaces as an exception where it is
    /// required rather than as an empty string.
    /// </summary>
    public string RequireApiKey() =>
        HasApiKey ? ApiKey : throw new InvalidOperationException("OPENAI_API_KEY is not configured.");
}
