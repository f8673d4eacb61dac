/*
 * Appends timestamped diagnostic entries to a text file when debug mode is on, and does nothing
 * otherwise. The path is fixed once at construction. Each Write recreates the folder if needed and
 * appends a header and the text, ignoring any I/O failure.
 */
using System;
using System.IO;

namespace LinklyTcpRestBridge
{
    internal sealed class DebugLogger
    {
        private readonly bool _enabled;
        private readonly string _path;
        private readonly object _lock = new object();

        public DebugLogger(BridgeConfig config)
        {
            _enabled = config.DebugMode;
            _path = ResolvePath(config.DebugLogPath);
            if (_enabled)
            {
                Write("DEBUG", "Debug logging enabled. TCP raw frames may contain card data. Secrets and bearer tokens are not logged.");
            }
        }

        public void Write(string area, string text)
        {
            if (!_enabled) return;
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(_path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Each entry is the UTC time with a literal Z and the area on one line, then the
                // text on its own line; null text becomes empty.
                string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}Z] {1}{2}{3}{2}", DateTime.UtcNow, area, Environment.NewLine, text ?? "");
                // The lock only serializes appends made through this instance.
                lock (_lock) File.AppendAllText(_path, line);
            }
            catch
            {
                // Diagnostic logging must never affect the POS transaction path.
            }
        }

        private static string ResolvePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) path = "debug.log";
            // Relative paths are anchored to the application base directory rather than the
            // working directory.
            return Path.IsPathRooted(path) ? path : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }
    }
}
