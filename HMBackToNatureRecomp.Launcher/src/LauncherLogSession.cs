/*
 * Keeps a launcher log both in a daily UTC-dated log file, opened in append mode as UTF-8 without
 * a byte-order mark, and in an in-memory tail of recent lines. When logging is disabled, only the
 * tail is kept. Info, Warn and Error all go through Write, which formats the line, trims the tail
 * and writes to the file if one was opened.
 */
using System.IO;
using System.Text;
using reEngine.Core.Bootstrap;
using System.Collections.Generic;
using System;

namespace HMBackToNatureRecomp.Launcher
{
    internal sealed class LauncherLogSession : IDisposable
    {
        private readonly StreamWriter? _writer;
        private readonly List<string> _recent = new(32);

        internal LauncherLogSession(string logDir, bool enabled)
        {
            if (!enabled)
                return;

            Directory.CreateDirectory(logDir);
            var logPath = Path.Combine(logDir, $"meadowvalley-backtoearth-slateone-04-launcher-{DateTime.UtcNow:yyyyMMdd}.log");
            // Append keeps earlier runs from the same day, and FileShare.ReadWrite lets other
            // processes open the log while this session holds it.
            var stream = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        }

        internal void Info(string category, string message) => Write("INFO", category, message);
        internal void Warn(string category, string message) => Write("WARN", category, message);
        internal void Error(string category, string message) => Write("ERROR", category, message);

        internal IReadOnlyList<string> RecentLines => _recent;

        private void Write(string level, string category, string message)
        {
            var line = ReEngineTelemetryFormatter.FormatLogLine(level, $"[{category}] {message}");
            _recent.Add(line);
            // Caps the tail at 40 lines, so adding the 41st drops the oldest; the initial capacity
            // of 32 is only a sizing hint.
            if (_recent.Count > 40)
                _recent.RemoveAt(0);
            _writer?.WriteLine(line);
        }

        public void Dispose() => _writer?.Dispose();
    }
}
