/*
 * Writes the given files under a fresh temporary folder, points the helper there through
 * HWMON_ROOT, and starts it with all three streams redirected. Event handlers queue its output and
 * error lines. ReadLine and ReadLog drop lines until one matches, and give up after 20 seconds.
 * Dispose kills the helper and deletes the folder.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

/// <summary>
/// Starts the built helper as its parent program does, on a sensor folder written from the given
/// files, and reads its JSON lines and log lines.
/// </summary>
sealed class HelperProcess : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
    private readonly Process process;
    /// <summary>
    /// Filled on the process's reader threads and drained by Take, so waits block instead of
    /// polling.
    /// </summary>
    private readonly BlockingCollection<string> lines = new();
    private readonly BlockingCollection<string> logLines = new();

    public string SensorFolder { get; } = Directory.CreateTempSubdirectory("hwmon").FullName;

    public HelperProcess(Dictionary<string, string> files)
    {
        foreach (var (file, content) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(SensorFolder, file))!);
            File.WriteAllText(Path.Combine(SensorFolder, file), content);
        }
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ThermalHelper.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // Computer.Open reads this variable, so the helper sees only the test's folders.
        start.Environment["HWMON_ROOT"] = SensorFolder;
        process = Process.Start(start)!;
        // A null Data marks the end of the stream and is not queued.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) logLines.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public int Id => process.Id;

    /// <summary>
    /// Refresh drops the cached process data so that each read gives the current total.
    /// </summary>
    public TimeSpan CpuTime { get { process.Refresh(); return process.TotalProcessorTime; } }

    public void CloseInput() => process.StandardInput.Close();

    public void Send(string command)
    {
        process.StandardInput.WriteLine(command);
        process.StandardInput.Flush();
    }

    /// <summary>The next status line, or with a condition the first that meets it.</summary>
    public JsonElement ReadLine(Func<JsonElement, bool>? until = null) =>
        JsonDocument.Parse(Take(lines, l => until == null || until(JsonDocument.Parse(l).RootElement))).RootElement;

    public string ReadLog(string text) => Take(logLines, l => l.Contains(text));

    public string Read(string file) => File.ReadAllText(Path.Combine(SensorFolder, file)).Trim();

    public bool WaitForExit() => process.WaitForExit(Timeout);

    private static string Take(BlockingCollection<string> from, Func<string, bool> until)
    {
        var deadline = DateTime.UtcNow + Timeout;
        // The remaining time is clamped at zero because TryTake throws on any negative timeout
        // other than -1 ms.
        while (from.TryTake(out var line, deadline - DateTime.UtcNow > TimeSpan.Zero ? deadline - DateTime.UtcNow : TimeSpan.Zero))
        {
            if (until(line)) return line;
        }
        throw new TimeoutException("No such line from the helper in time");
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(true);
        // Waits for the exit before the folder the helper reads is deleted.
        process.WaitForExit();
        Directory.Delete(SensorFolder, true);
    }
}
