// Stand-in for the runtime suite's crash bundle writer (Foundation.Core): a text file in the log
// folder with the app, version, UTC time, the exception and the recent log lines.
using System.Globalization;
using System.Text;

namespace Foundation.Core;

public static class CrashBundleService
{
    private static readonly object Gate = new();
    private static Registration? _registration;
    private static bool _hooked;

    private sealed record Registration(
        string LogDirectory, string AppId, string Version,
        Func<IReadOnlyList<string>>? RecentLogs, object? RuntimeState);

    /// <summary>
    /// Writes a crash bundle when an exception goes unhandled in the process. A later call replaces
    /// the earlier registration; the handler is hooked once.
    /// </summary>
    public static void RegisterGlobalHandlers(
        string logDirectory,
        string appId,
        string version,
        Func<IReadOnlyList<string>>? recentLogs = null,
        object? runtimeState = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(appId);

        lock (Gate)
        {
            _registration = new Registration(logDirectory, appId, version, recentLogs, runtimeState);
            if (_hooked)
                return;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            _hooked = true;
        }
    }

    /// <summary>
    /// Writes <c>crash-&lt;appId&gt;-&lt;UTC time&gt;.txt</c> into <paramref name="logDirectory"/>;
    /// false when it could not be written.
    /// </summary>
    public static bool TryWriteCrashBundle(
        string logDirectory, string appId, string version, Exception ex, IReadOnlyList<string>? recentLines) =>
        TryWrite(logDirectory, appId, version, ex, recentLines, runtimeState: null);

    private static void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        Registration? registration;
        lock (Gate)
            registration = _registration;
        if (registration is null)
            return;

        IReadOnlyList<string>? recent = null;
        try { recent = registration.RecentLogs?.Invoke(); }
        catch (Exception) { /* the log itself may be broken; the bundle is still written */ }

        var ex = e.ExceptionObject as Exception
            ?? new InvalidOperationException($"Non-exception object thrown: {e.ExceptionObject}");
        TryWrite(registration.LogDirectory, registration.AppId, registration.Version, ex, recent, registration.RuntimeState);
    }

    private static bool TryWrite(
        string logDirectory, string appId, string version, Exception ex,
        IReadOnlyList<string>? recentLines, object? runtimeState)
    {
        if (string.IsNullOrWhiteSpace(logDirectory) || ex is null)
            return false;

        var now = DateTime.UtcNow;
        var text = new StringBuilder()
            .AppendLine($"App: {appId}")
            .AppendLine($"Version: {version}")
            .AppendLine($"TimeUtc: {now.ToString("O", CultureInfo.InvariantCulture)}")
            .AppendLine($"Exception: {ex.GetType().FullName}: {ex.Message}")
            .AppendLine(ex.ToString());
        if (runtimeState is not null)
            text.AppendLine().AppendLine("Runtime state:").AppendLine(runtimeState.ToString());
        text.AppendLine().AppendLine($"Recent log lines ({recentLines?.Count ?? 0}):");
        foreach (var line in recentLines ?? Array.Empty<string>())
            text.AppendLine(line);

        try
        {
            Directory.CreateDirectory(logDirectory);
            var safeId = string.Concat(appId.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            var stamp = now.ToString("yyyyMMddTHHmmssfffZ", CultureInfo.InvariantCulture);
            var path = Path.Combine(logDirectory, $"crash-{safeId}-{stamp}.txt");
            for (var n = 1; File.Exists(path); n++)
                path = Path.Combine(logDirectory, $"crash-{safeId}-{stamp}.{n}.txt");
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
