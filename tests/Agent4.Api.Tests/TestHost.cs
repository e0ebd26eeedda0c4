using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One in-process instance of the program for all tests, pointed at the AI stand-in, which runs
/// as its own process on loopback; the tool stand-ins share build folders, so the tests run one
/// at a time.
/// </summary>
internal static class TestHost
{
    public static readonly string Root = new AppPaths().Agent4Root;

    public static readonly WebApplicationFactory<Program> Factory = CreateFactory(StartAiStandIn());

    // The full drawing run has no time limit of its own and takes minutes on a busy machine.
    public static HttpClient Client { get; } = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = Factory.CreateClient();
        client.Timeout = Timeout.InfiniteTimeSpan;
        return client;
    }

    public static T Service<T>() where T : notnull => Factory.Services.GetRequiredService<T>();

    public static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    public static string Sample(string name) => Path.Combine(Root, "stubs", "samples", name);

    public static string RuntimeDir => Path.Combine(Root, "runtime");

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

    // The settings are captured here, not read from this class, whose initializer runs while the
    // program starts on another thread.
    private static WebApplicationFactory<Program> CreateFactory(string aiBaseUrl) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
            builder.ConfigureAppConfiguration((_, configuration) => configuration.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["OPENAI_BASE_URL"] = aiBaseUrl,
                ["OPENAI_API_KEY"] = "test-key"
            })));

    private static string StartAiStandIn()
    {
        // The pipeline's scripts run with PowerShell 7 (pwsh), installed as a global dotnet tool.
        Environment.SetEnvironmentVariable("PATH", Environment.GetEnvironmentVariable("PATH") + Path.PathSeparator
            + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools"));
        var dll = Directory.EnumerateFiles(Path.Combine(Root, "stubs", "OpenAiStandIn", "bin"), "OpenAiStandIn.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .First();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var url = $"http://127.0.0.1:{port}";
        var process = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, "--urls", url }, UseShellExecute = false, RedirectStandardOutput = true })!;
        process.BeginOutputReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => process.Kill(entireProcessTree: true);
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return url;
            }
            catch (SocketException)
            {
                Thread.Sleep(200);
            }
        }
        throw new InvalidOperationException("the AI stand-in did not start on " + url);
    }
}
