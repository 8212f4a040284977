/*
 * Appends timestamped lines to one log file per process, named from when the logger was first
 * used. The static Log formats the message and passes it to the single lazily created instance,
 * which adds the time of day and hands the line to LogToFile for writing. Every exception along
 * this path is caught and dropped, so callers never see a logging failure.
 */
using System;
using System.Globalization;
using System.IO;

namespace SytaVan
{
    public class LorrivioLogger
    {
        #region [Holder]

        private static LorrivioLogger _instance;
        public static LorrivioLogger GetInstance()
        {
            // Created on first use and then reused, so all messages share one file path.
            return _instance ?? (_instance = new LorrivioLogger());
        }

        public static void Log(string format, params object[] args)
        {
            try
            {
                GetInstance().Log(string.Format(format, args));
            }
            catch (Exception)
            {

            }
        }

        #endregion

        #region [Lifecycle]

        private LorrivioLogger()
        {
            // Machine-level TEMP, not the service account's own; where it is unset (off Windows),
            // the process's temp folder.
            _pathToLogDirectory = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine) ?? Path.GetTempPath();
            // Taken once here, so every line of this run goes into the same file.
            _logCreationTime = DateTime.Now.ToString("yy-MM-dd_hh-mm-ss-fff", CultureInfo.InvariantCulture);
            LogFilePath = GenerateLogFilepath();
        }

        #endregion

        #region [Members]

        private string LogFilePath;
        private readonly string _pathToLogDirectory;
        private readonly string _logCreationTime;

        private void Log(string message)
        {
            try
            {
                // For example, "Start" logged at 14:03:07.250 becomes "14:03:07.250", two tabs,
                // then "Start".
                string preformattedText = string.Format("{0}\t\t{1}", DateTime.Now.ToString("HH:mm:ss.fff"), message);

                LogToFile(preformattedText);
            }
            catch (Exception)
            {

            }
        }

        private void LogToFile(string text)
        {
            if (text == null)
            {
                return;
            }

            try
            {
                // The file is opened for appending on each line and created if missing, so earlier
                // lines are kept and no handle stays open between writes.
                using (StreamWriter sw = File.AppendText(LogFilePath))
                {
                    sw.WriteLine(text);
                    sw.Close();
                }
            }
            catch (Exception)
            {

            }
        }

        private string GenerateLogFilepath()
        {
            // The construction stamp makes the name, so each new process starts a separate file in
            // the chosen temp directory.
            return Path.Combine(_pathToLogDirectory, string.Format("InfInstallerLog._{0}.log", _logCreationTime));
        }

        #endregion
    }
}
