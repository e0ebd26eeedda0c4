using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One in-process instance of the program for all tests; the tool stand-ins it runs share build
/// folders, so the tests run one at a time.
/// </summary>
internal static class TestHost
{
    public static readonly WebApplicationFactory<Program> Factory = new();

    public static HttpClient Client { get; } = Factory.CreateClient();

    public static T Service<T>() where T : notnull => Factory.Services.GetRequiredService<T>();

    public static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    public static string RuntimeDir => Service<AppPaths>().RuntimeDir;

    public static async Task<(int Status, JsonElement Body)> GetAsync(string url)
    {
        var response = await Client.GetAsync(url);
        return ((int)response.StatusCode, await ReadAsync(response));
    }

    public static async Task<(int Status, JsonElement Body)> PostAsync(string url, object? body = null)
    {
        var response = await Client.PostAsJsonAsync(url, body ?? new { });
        return ((int)response.StatusCode, await ReadAsync(response));
    }

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        return response.Content.Headers.ContentType?.MediaType?.Contains("json") == true
            ? JsonDocument.Parse(text).RootElement.Clone()
            : default;
    }
}
