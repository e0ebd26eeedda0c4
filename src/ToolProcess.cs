/*
 * Starts an external program with an argument list, waits for it to exit, and returns its exit
 * code, both output streams, and its start and end times. DotnetRun builds the argument list that
 * runs a project in Release through dotnet run.
 */
using System.Diagnostics;

internal sealed record ToolProcessResult(int ExitCode, string StandardOutput, string StandardError, DateTimeOffset StartedAt, DateTimeOffset CompletedAt);

/// <summary>
/// Runs a tool program to its end with both output streams captured.
/// </summary>
internal static class ToolProcess
{
    public static async Task<ToolProcessResult> RunAsync(string fileName, IEnumerable<string> arguments, string workingDirectory)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var argument in arguments)
        {
            // ArgumentList passes each argument separately, so paths containing spaces need no
            // quoting.
            startInfo.ArgumentList.Add(argument);
        }

        var startedAt = DateTimeOffset.Now;
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start " + fileName);
        // Both streams start being read before the wait, since a child that fills an unread pipe
        // would block and never exit.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        // The read tasks are awaited after exit to collect any text still pending.
        return new ToolProcessResult(process.ExitCode, await stdoutTask, await stderrTask, startedAt, DateTimeOffset.Now);
    }

    /// <summary>The arguments of `dotnet run` on a tool project in Release.</summary>
    public static IEnumerable<string> DotnetRun(string projectPath, IEnumerable<string> arguments) =>
        new[] { "run", "--project", projectPath, "-c", "Release", "--" }.Concat(arguments);
}
