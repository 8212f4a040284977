/*
 * Finds and removes duplicate copies of one driver package from the driver store by running
 * pnputil.exe and parsing its text output. EnumerateDrivers runs /enum-drivers, and ParseDrivers
 * splits the output into one DriverInfo per blank-line-separated block. The public methods then
 * filter those records on TargetInf before comparing versions. Each check or removal
 * re-enumerates, so a check followed by a removal runs pnputil twice. Deletion goes through
 * ExecutePnpUtil with /delete-driver on the published oemNN.inf name, and RemoveAllExceptVersion
 * also deletes two services and a ProgramData folder. All progress and errors go to
 * LorrivioLoggerRemoval.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SytaVan
{
    internal static class PnpUtilHelper
    {
        /// <summary>
        /// Matched case-insensitively against each record's original INF name, not against the
        /// oemNN.inf published name.
        /// </summary>
        private const string TargetInf = "lnvvsndmft.inf";

        public static bool AnyPririnexDriverBelowHighest()
        {
            DriverInfo[] pririnexDriversArray = GetPririnexDrivers();

            // Zero or one copy leaves nothing to compare, and it also keeps GetHighestVersion from
            // indexing an empty array.
            if (pririnexDriversArray.Length <= 1)
                return false;

            Version highestVer = GetHighestVersion(pririnexDriversArray);

            foreach (var drv in pririnexDriversArray)
            {
                if (drv.Version != null && drv.Version < highestVer)
                {
                    LorrivioLoggerRemoval.Log("Found lower driver {0} v{1} (highest is v{2})", drv.OemInf, drv.Version, highestVer);
                    return true;
                }
            }
            return false;
        }

        public static void RemovePririnexDriversBelowHighest()
        {
            // Same filter as AnyPririnexDriverBelowHighest, so the check and the removal agree on
            // which copies count.
            DriverInfo[] drivers = GetPririnexDrivers();
            if (drivers.Length <= 1)
            {
                LorrivioLoggerRemoval.Log("Only one or no lnvvsndmft driver present. Nothing to remove.");
                return;
            }

            Version highest = GetHighestVersion(drivers);
            LorrivioLoggerRemoval.Log("Highest lnvvsndmft version detected: {0}", highest);

            foreach (var drv in drivers)
            {
                if (drv.Version != null && drv.Version < highest)
                {
                    LorrivioLoggerRemoval.Log("Removing lower driver {0} ({1}) v{2}", drv.OemInf, drv.InfName, drv.Version);
                    // pnputil deletes by the published oemNN.inf name; /uninstall also takes it
                    // off devices using it and /force deletes it even while in use. Output isn't
                    // captured and the exit code only reaches the log.
                    ExecutePnpUtil($"/delete-driver {drv.OemInf} /uninstall /force", capture: false);
                }
            }
        }

        /// <summary>
        /// Keeps only copies whose version equals keepVersion in all four parts and deletes every
        /// other versioned copy; if none matches, all are deleted. Parsed versions always have four
        /// parts, so a three-part keepVersion such as 2.58.65 matches nothing.
        /// </summary>
        public static void RemoveAllExceptVersion(Version keepVersion)
        {
            // Same filter as GetPririnexDrivers, so copies without a parsed version are neither
            // kept nor deleted.
            var drivers = EnumerateDrivers().Where(d => d.InfName.Equals(TargetInf, StringComparison.OrdinalIgnoreCase) && d.Version != null).ToList();

            if (drivers.Count <= 1)
            {
                LorrivioLoggerRemoval.Log("Only one or no lnvvsndmft driver present. Nothing to remove.");
                return;
            }

            foreach (var drv in drivers)
            {
                if (drv.Version.Equals(keepVersion))
                {
                    LorrivioLoggerRemoval.Log("Keeping driver {0} version {1}", drv.OemInf, drv.Version);
                    continue;
                }

                LorrivioLoggerRemoval.Log("Removing driver modified {0} version {1} (keeping {2})", drv.OemInf, drv.Version, keepVersion);
                // The service and folder steps run once per deleted copy, so with two older copies
                // they run twice and the second pass meets services already deleted.
                DeleteService("EvritraVisionService");
                DeleteService("EvritraVisionSetupService");
                ExecutePnpUtil($"/delete-driver {drv.OemInf} /uninstall /force", capture: false);
                LorrivioLoggerRemoval.Log("Removing Aware exe / folder if existing");
                DeleteAwareExeAndFolder();
                LorrivioLoggerRemoval.Log("After DeleteAwareExeAndFolder  ");
            }
        }

        /// <summary>
        /// Ends processes whose executable lies under the ProgramData folder, then deletes that
        /// folder with retries. Failures are logged, never thrown, and the folder remains if all
        /// three attempts fail.
        /// </summary>
        public static void DeleteAwareExeAndFolder()
        {
            // Target folder under ProgramData
            string awareFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Evritra", "EvritraView");

            LorrivioLoggerRemoval.Log("Entering method -> DeleteAwareExeAndFolder. Target: " + awareFolder);

            try
            {
                // 1. Identify and Terminate the process
                var processes = Process.GetProcessesByName("Evritra Aware+ App");
                // GetProcessesByName takes the name without .exe; a name match alone kills
                // nothing, as each hit is checked by path below.
                LorrivioLoggerRemoval.Log($"Found {processes.Length} processes matching the name.");

                foreach (var proc in processes)
                {
                    try
                    {
                        string procPath = string.Empty;

                        // Safe wrapper for MainModule access
                        var pathTask = Task.Run(() =>
                        {
                            return proc.MainModule.FileName;
                        });

                        if (pathTask.Wait(2000))
                        {
                            procPath = pathTask.Result;
                        }
                        else
                        {
                            LorrivioLoggerRemoval.Log($"Skipping process {proc.Id} - Name lookup timed out.");
                            continue;
                        }
                        // Use StartsWith instead of Contains for the path to ensure it belongs to the app
                        if (procPath.StartsWith(awareFolder, StringComparison.OrdinalIgnoreCase))
                        {
                            LorrivioLoggerRemoval.Log("Killing process at: " + procPath);
                            proc.Kill();
                            // Give Windows time to release the file lock
                            proc.WaitForExit(3000);
                        }
                    }
                    catch (Exception ex)
                    {
                        LorrivioLoggerRemoval.Log($"Process inspection failed for PID {proc.Id}: {ex.Message}");
                    }
                    finally
                    {
                        // Runs for every process, including after the continue on a timed-out
                        // lookup.
                        proc.Dispose();
                    }
                }

                // 2. Extended Wait for file handle release
                System.Threading.Thread.Sleep(2000);

                // 3. Clean Deletion
                if (Directory.Exists(awareFolder))
                {
                    // Ensure directory and all files are writable/deletable
                    ResetAttributes(new DirectoryInfo(awareFolder));

                    // Retry Delete loop
                    for (int i = 0; i < 3; i++)
                    {
                        try
                        {
                            // A recursive delete fails on read-only entries, hence ResetAttributes
                            // first. Three attempts with a 1-second pause after each failure give
                            // up after about 3 seconds, logging each failure and leaving the
                            // folder.
                            Directory.Delete(awareFolder, true);
                            LorrivioLoggerRemoval.Log("Successfully deleted: " + awareFolder);
                            break;
                        }
                        catch (Exception ex)
                        {
                            LorrivioLoggerRemoval.Log($"Delete attempt {i + 1} failed: {ex.Message}");
                            System.Threading.Thread.Sleep(1000);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-process handling, such as ResetAttributes
                // throwing on an entry it can't change, in which case no delete is attempted.
                LorrivioLoggerRemoval.Log("Critical Error in DeleteAwareExeAndFolder: " + ex.Message);
            }

            LorrivioLoggerRemoval.Log("Exiting method - DeleteAwareExeAndFolder");
        }

        // Helper to clear "Read-Only" attributes before deletion
        private static void ResetAttributes(DirectoryInfo directory)
        {
            // Recursive enumeration sets every nested file and folder to Normal; the root folder's
            // own attributes are left as they are.
            foreach (FileInfo file in directory.GetFiles("*", SearchOption.AllDirectories))
            {
                file.Attributes = FileAttributes.Normal;
            }
            foreach (DirectoryInfo dir in directory.GetDirectories("*", SearchOption.AllDirectories))
            {
                dir.Attributes = FileAttributes.Normal;
            }
        }

        private static void DeleteService(string serviceName)
        {
            // Stops the service, waiting up to 10 seconds, then deletes its registration with
            // sc.exe; each step catches its own errors, so a failed stop still leads to the
            // delete.
            LorrivioLoggerRemoval.Log("Method -> DeleteService -> Target: " + serviceName);

            // 1. Stop the service
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    // Reading Status on a service that doesn't exist throws
                    // InvalidOperationException, which is how the missing-service case reaches the
                    // first catch. A service already stopping is left to finish.
                    if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                    {
                        LorrivioLoggerRemoval.Log("Method -> DeleteService -> Stopping " + serviceName + "...");
                        sc.Stop();
                        // If the service isn't stopped within 10 seconds, WaitForStatus throws and
                        // the general catch logs it.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        LorrivioLoggerRemoval.Log("Method -> DeleteService -> Service stopped successfully.");
                    }
                }
            }
            catch (InvalidOperationException)
            {
                LorrivioLoggerRemoval.Log("Method -> DeleteService -> Service " + serviceName + " not found. Skipping stop.");
            }
            catch (Exception ex)
            {
                LorrivioLoggerRemoval.Log("Method -> DeleteService -> Error stopping service: " + ex.Message);
            }

            // 2. Delete the service using sc.exe
            // Using "delete" does not require "stop" first, but it helps clean up faster if the service 
            // is currently in the process of dying.
            try
            {
                // Quoting keeps a name with spaces as one argument.
                var psi = new ProcessStartInfo("sc.exe", $"delete \"{serviceName}\"");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                // The method moves on after 5 seconds whether or not sc.exe finished, and its exit
                // code is not read, so the next line logs whenever nothing threw.
                using (var p = Process.Start(psi)) p?.WaitForExit(5000); // Wait 5s for deletion
                LorrivioLoggerRemoval.Log("Method -> DeleteService -> Service " + serviceName + " deleted.");
            }
            catch (Exception ex)
            {
                LorrivioLoggerRemoval.Log("Method -> DeleteService -> Critical error during delete: " + ex.Message);
            }
        }

        /// <summary>
        /// True only when exactly one record has the target INF name and its version equals
        /// expected in all four parts. Unlike the other filters this counts versionless records, so
        /// one versioned plus one versionless copy gives false.
        /// </summary>
        public static bool IsOnlyTargetVersionInstalled(Version expected)
        {
            var drivers = EnumerateDrivers().Where(d => d.InfName.Equals(TargetInf, StringComparison.OrdinalIgnoreCase)).ToList();
            return drivers.Count == 1 && drivers[0].Version != null && drivers[0].Version.Equals(expected);
        }

        /// <summary>
        /// Dropping records with no parsed version lets callers compare versions without null
        /// checks.
        /// </summary>
        private static DriverInfo[] GetPririnexDrivers()
        {
            return EnumerateDrivers()
                .Where(d => string.Equals(d.InfName, TargetInf, StringComparison.OrdinalIgnoreCase) && d.Version != null)
                .ToArray();
        }

        /// <summary>
        /// Each call starts a fresh pnputil process with captured output.
        /// </summary>
        private static DriverInfo[] EnumerateDrivers()
        {
            string raw = ExecutePnpUtil("/enum-drivers", capture: true);
            return ParseDrivers(raw);
        }


        /// <summary>
        /// A block is kept only if it has an oemNN.inf name and another .inf name; its version may
        /// be null. A block that throws while parsing is logged and skipped.
        /// </summary>
        private static DriverInfo[] ParseDrivers(string text)
        {
            var list = new List<DriverInfo>();

            // Split output into individual driver blocks
            // The pnputil output is separated by blank lines between driver entries
            string[] blocks = Regex.Split(text, @"\r?\n\r?\n");

            foreach (string block in blocks)
            {
                try
                {
                    // 1. Find the OEM INF (e.g., oem15.inf)
                    Match oemMatch = Regex.Match(block, @"oem\d+\.inf", RegexOptions.IgnoreCase);

                    // 2. Find the driver file (e.g., lnvvsndmft.inf)
                    string infName = null;
                    // This pattern also matches the oemNN.inf name, which the StartsWith check
                    // skips; any INF whose own name starts with oem is skipped the same way.
                    foreach (Match m in Regex.Matches(block, @"\b[\w\.-]+\.inf\b", RegexOptions.IgnoreCase))
                    {
                        // Skip the oemXX.inf itself, we want the actual INF
                        if (!m.Value.StartsWith("oem", StringComparison.OrdinalIgnoreCase))
                        {
                            infName = m.Value;
                            break;
                        }
                    }

                    // 3. Find driver version (like 2.58.65.0)
                    Match verMatch = Regex.Match(block, @"(\d+\.\d+\.\d+\.\d+)");

                    // Value is an empty string when a match fails, which the checks below rely on.
                    string oemInf = oemMatch.Value;
                    string versionStr = verMatch.Value;

                    if (string.IsNullOrEmpty(oemInf) || string.IsNullOrEmpty(infName))
                        continue;

                    Version ver = null;
                    // The first four-part dotted run anywhere in the block is taken; ver stays
                    // null when no such run exists or TryParse rejects a part too large for an
                    // int.
                    if (!string.IsNullOrEmpty(versionStr))
                        Version.TryParse(versionStr, out ver);

                    list.Add(new DriverInfo
                    {
                        OemInf = oemInf,
                        InfName = infName,
                        Version = ver
                    });
                }
                catch (Exception ex)
                {
                    LorrivioLoggerRemoval.Log($"Error parsing driver block: {ex.Message}");
                }
            }

            // An empty result is returned rather than thrown, so callers see it as no matching
            // driver.
            if (list.Count == 0)
            {
                LorrivioLoggerRemoval.Log("Warning: No drivers found. Check if PnpUtil output is empty or blocked.");
            }

            return list.ToArray();
        }

        /// <summary>
        /// Reads an XML listing of DriverPackage elements with PublishedName, OriginalName and
        /// Version children. Packages missing either name are skipped, and malformed XML is logged
        /// and yields an empty array.
        /// </summary>
        private static DriverInfo[] ParseDriversXml(string xmlText)
        {
            var list = new List<DriverInfo>();

            try
            {
                XDocument doc = XDocument.Parse(xmlText);

                // Typical format: <DriverStore><DriverPackage>...</DriverPackage></DriverStore>
                var driverPackages = doc.Descendants("DriverPackage");

                foreach (var pkg in driverPackages)
                {
                    string publishedName = pkg.Element("PublishedName")?.Value;  // oemXX.inf
                    string originalName = pkg.Element("OriginalName")?.Value;    // lnvvsndmft.inf
                    string versionStr = pkg.Element("Version")?.Value;

                    if (!string.IsNullOrEmpty(publishedName) && !string.IsNullOrEmpty(originalName))
                    {
                        Version ver = null;
                        if (!string.IsNullOrEmpty(versionStr))
                            Version.TryParse(versionStr, out ver);

                        list.Add(new DriverInfo
                        {
                            OemInf = publishedName,
                            InfName = originalName,
                            Version = ver
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                LorrivioLoggerRemoval.Log($"Error parsing driver XML: {ex.Message}");
            }

            return list.ToArray();
        }


        private static Version GetHighestVersion(DriverInfo[] drivers)
        {
            Version highest = drivers[0].Version;
            foreach (var d in drivers)
            {
                if (d.Version > highest)
                    highest = d.Version;
            }
            return highest;
        }

        /// <summary>
        /// Returns group 1 of the first case-insensitive match, trimmed, or null when nothing
        /// matches; a pattern without a capture group gives an empty string on a match.
        /// </summary>
        private static string Match(string text, string pattern)
        {
            var m = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            return m.Groups[1].Value.Trim();
        }

        /// <summary>
        /// Runs pnputil.exe and kills it after 60 seconds. With capture, stdout and ERR:-prefixed
        /// stderr lines form one string; without, the result is empty. Any exception, such as
        /// pnputil not starting, is logged and gives null.
        /// </summary>
        private static string ExecutePnpUtil(string args, bool capture = false)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "pnputil.exe",
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = capture,
                RedirectStandardError = capture
            };
            LorrivioLoggerRemoval.Log("Method -> ExecutePnpUtil -> new ProcessStartInfo end");
            try
            {
                using (var p = new Process { StartInfo = psi })
                {
                    StringBuilder outputBuilder = new StringBuilder();

                    if (capture)
                    {
                        LorrivioLoggerRemoval.Log("Method -> ExecutePnpUtil -> capture is true");
                        // Event handler to capture output live
                        p.OutputDataReceived += (s, e) =>
                        {
                            // Handlers run on pool threads, possibly both at once, so appends lock
                            // the builder; the null Data event that ends each stream is ignored.
                            if (e.Data != null) lock (outputBuilder) outputBuilder.AppendLine(e.Data);
                        };
                        p.ErrorDataReceived += (s, e) =>
                        {
                            if (e.Data != null) lock (outputBuilder) outputBuilder.AppendLine("ERR: " + e.Data);
                        };
                    }

                    LorrivioLoggerRemoval.Log("Method -> ExecutePnpUtil -> before p.Start()");
                    p.Start();
                    LorrivioLoggerRemoval.Log("Method -> ExecutePnpUtil -> after p.Start()");

                    if (capture)
                    {
                        LorrivioLoggerRemoval.Log("Method -> ExecutePnpUtil -> BeginOutputReadLine()");
                        // Asynchronous reading is only valid after Start, which is why it follows
                        // it.
                        p.BeginOutputReadLine();
                        LorrivioLoggerRemoval.Log("Method -> ExecutePnpUtil -> between BeginOutputReadLine() && BeginErrorReadLine");
                        p.BeginErrorReadLine();
                        LorrivioLoggerRemoval.Log("Method -> ExecutePnpUtil -> BeginErrorReadLine()");
                    }

                    // Wait for process to exit (60s), but NEVER block indefinitely
                    if (!p.WaitForExit(60000))
                    {
                        LorrivioLoggerRemoval.Log("Method -> ExecutePnpUtil -> Timeout (60s) for args: " + args + ". Terminating process.");
                        p.Kill();
                        // The parameterless WaitForExit waits for the process to end and, with
                        // redirection, for both streams to reach end of file, so ExitCode is
                        // readable and captured lines are complete.
                        p.WaitForExit();
                    }
                    else if (capture)
                    {
                        // Let the asynchronous readers flush the remaining output
                        p.WaitForExit();
                    }

                    LorrivioLoggerRemoval.Log("Method -> ExecutePnpUtil -> Before -> outputBuilder");

                    // Retrieve what we have captured so far
                    string result = outputBuilder.ToString();

                    LorrivioLoggerRemoval.Log("pnputil {0} -> exit {1}", args, p.ExitCode);
                    if (capture && !string.IsNullOrWhiteSpace(result))
                        LorrivioLoggerRemoval.Log(result);

                    LorrivioLoggerRemoval.Log("Returning from pnputil method");
                    return result;
                }
            }
            catch (Exception ex)
            {
                LorrivioLoggerRemoval.Log("Method -> ExecutePnpUtil -> Error occurred but continuing: " + ex.Message);
                // Null, unlike the empty string of a normal uncaptured run, marks a failure to
                // start, wait or read the exit code.
                return null;
            }
        }

        /// <summary>
        /// OemInf is the published name used for deletion, InfName the original INF name, and
        /// Version is null when none was parsed.
        /// </summary>
        private sealed class DriverInfo
        {
            public string OemInf;
            public string InfName;
            public Version Version;
        }
    }
}
