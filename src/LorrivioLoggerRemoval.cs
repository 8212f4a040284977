using System;
using System.IO;

namespace SytaVan
{
    internal static class LorrivioLoggerRemoval
    {
        /// <summary>
        /// Uses the machine-wide TEMP, not the per-user one, so the log location does not depend on
        /// the service account's profile; where it is unset (off Windows), the process's temp folder.
        /// </summary>
        private static readonly string TempDir = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine) ?? Path.GetTempPath();
        private static readonly string Dir = Path.Combine(TempDir, "LorrivioRemoval");
        private static string _filePath;
        private static readonly object _lock = new object();

        /// <summary>
        /// Each call starts a new log file named by the UTC second, so two calls within one second
        /// share the same file.
        /// </summary>
        public static void Initialize()
        {
            Directory.CreateDirectory(Dir);
            string ts = DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ssZ");
            _filePath = Path.Combine(Dir, $"LorrivioRemoval_{ts}.log");
            Log("===== LorrivioRemoval started =====");
        }

        /// <summary>
        /// Logging never throws; before Initialize the path is null and every write is silently
        /// dropped.
        /// </summary>
        public static void Log(string format, params object[] args)
        {
            try
            {
                lock (_lock)
                {
                    // The lock serialises appends from callers on different threads within this
                    // process.
                    File.AppendAllText(_filePath, string.Format("{0:u}       {1}{2}", DateTime.UtcNow, string.Format(format, args), Environment.NewLine));
                }
            }
            catch
            {
            }
        }
    }
}
