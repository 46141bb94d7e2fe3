// Stand-in for the reSlate runtime's logger: category-tagged lines written to a TextWriter.
using System.Globalization;

namespace reStation.Core;

public sealed class ReStationLogger
{
    private readonly TextWriter _writer;
    private readonly Lock _gate = new();

    public ReStationLogger(TextWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        _writer = writer;
    }

    public void Info(string category, string message) => Write("INFO", category, message);

    public void Warn(string category, string message) => Write("WARN", category, message);

    public void Error(string category, string message) => Write("ERROR", category, message);

    private void Write(string level, string category, string message)
    {
        var line = string.Create(CultureInfo.InvariantCulture,
            $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} [{level}] [{category}] {message}");
        lock (_gate)
        {
            _writer.WriteLine(line);
            _writer.Flush();
        }
    }
}
