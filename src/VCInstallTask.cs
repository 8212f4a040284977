/*
 * Runs VC_redist.x64.exe from the application's base directory as a quiet, no-restart install,
 * waits up to 30 seconds, and logs entry and exit.
 */
using System;

namespace SytaVan
{
    class VCInstallTask
    {
        /// <summary>
        /// BaseDirectory normally ends with a separator, so plain concatenation gives a valid path.
        /// </summary>
        string strVCRuntimePath = $"{AppDomain.CurrentDomain.BaseDirectory}VC_redist.x64.exe";
        string strVCRuntimeInstallOption = "/install /quiet /norestart";

        public VCInstallTask() {
            ;
        }

        public void Run() {
            LorrivioLogger.Log("VCInstallTask Run Entry");

            System.Diagnostics.ProcessStartInfo    startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = strVCRuntimePath,
                Arguments = strVCRuntimeInstallOption,
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                UseShellExecute = false
            };

            using (var process = new System.Diagnostics.Process())
            {
                process.StartInfo = startInfo;
                process.Start();
                // After 30 seconds the installer is left running, since disposing the Process
                // object does not stop it, and the exit code is not read.
                process.WaitForExit(30000); // optional timeout
            }

            LorrivioLogger.Log("VCInstallTask Run Exit");
        }
    }   // END OF: class VCInstallTask
}
