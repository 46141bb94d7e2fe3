// Stand-in for the runtime suite's telemetry log-line formatter (reEngine.Core.Bootstrap).
using System.Globalization;

namespace reEngine.Core.Bootstrap;

public static class ReEngineTelemetryFormatter
{
    /// <summary>
    /// One log line: <c>&lt;UTC time, ISO 8601&gt; [LEVEL] message</c>. Line breaks inside the
    /// message become spaces, so the result stays one line.
    /// </summary>
    public static string FormatLogLine(string level, string message)
    {
        var time = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        var flat = (message ?? string.Empty).Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        var lvl = string.IsNullOrWhiteSpace(level) ? "INFO" : level.Trim().ToUpperInvariant();
        return $"{time} [{lvl}] {flat}";
    }
}
