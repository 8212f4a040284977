/*
 * Removes one packaged app for all users through PackageManager after terminating its running
 * processes. The blocking and async entry points take the same steps: close processes, find the
 * package by family name, remove it with RemoveForAllUsers, then query again to confirm it is
 * gone. Both return false, rather than throwing, when the package is missing, removal reports an
 * error, verification still finds it or anything throws. Progress goes through
 * LorrivioLoggerRemoval, which only the blocking entry point initializes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace SytaVan
{
    public static class UninstallEvritraView
    {
        /// <summary>
        /// Compared case-insensitively with each package's Id.FamilyName; the first match is
        /// removed.
        /// </summary>
        private const string TargetPackageFamilyName = "E046963F.cameraSettings_k1h2ywk1493x8";
        /// <summary>
        /// Names without the .exe extension, as GetProcessesByName expects.
        /// </summary>
        private static readonly string[] EvritraViewProcessNames = new[] { "EvritraVision.Imaging" };

        /// <summary>
        /// Attempts to uninstall Evritra View for all users (system-wide).
        /// Requires admin privileges.
        /// Returns true on success.
        /// </summary>
        public static bool UninstallEvritraViewAppForAllUsers()
        {
            // Every call starts a new timestamped log file; without an earlier Initialize, the
            // async variant's Log calls fail silently.
            LorrivioLoggerRemoval.Initialize();

            try
            {
                // Close UI instances first (best-effort)
                CloseEvritraViewProcesses(evritraViewOnly: true);

                LorrivioLoggerRemoval.Log("Uninstall: Attempting to uninstall Evritra View for ALL users...");

                // Listing packages for all users with FindPackages() requires an elevated process;
                // otherwise it throws and the outer catch returns false.
                var pm = new PackageManager();

                // Find package by family name
                var pkg = pm.FindPackages().FirstOrDefault(p => p.Id.FamilyName.Equals(TargetPackageFamilyName, StringComparison.OrdinalIgnoreCase));
                if (pkg == null)
                {
                    LorrivioLoggerRemoval.Log("Uninstall: Package not found: {0}", TargetPackageFamilyName);
                    return false;
                }

                LorrivioLoggerRemoval.Log("Uninstall: Found package: {0}. Removing for all users...", pkg.Id.FullName);

                // Remove package for all users (system-wide)
                var removeTask = pm.RemovePackageAsync(pkg.Id.FullName, RemovalOptions.RemoveForAllUsers);
                // Blocks until the removal finishes; if the operation itself faults, the exception
                // reaches the catch below and the method returns false.
                var result = removeTask.GetAwaiter().GetResult();

                // A null ExtendedErrorCode reads as 0, so no error object counts as success until
                // the verification below checks it.
                int hr = result.ExtendedErrorCode?.HResult ?? 0;
                if (hr == 0)
                {
                    LorrivioLoggerRemoval.Log("Uninstall: Removal reported success. Verifying...");
                    bool stillInstalled = pm.FindPackages().Any(p => p.Id.FamilyName.Equals(TargetPackageFamilyName, StringComparison.OrdinalIgnoreCase));
                    if (!stillInstalled)
                    {
                        LorrivioLoggerRemoval.Log("Uninstall: Verification passed — Evritra View is removed for all users.");
                        return true;
                    }
                    LorrivioLoggerRemoval.Log("Uninstall: Verification failed — Evritra View still appears installed.");
                    return false;
                }
                else
                {
                    string errorText = SafeErrorText(result);
                    // X8 prints the HRESULT's 32-bit pattern, so -2147467259 appears as
                    // 0x80004005.
                    LorrivioLoggerRemoval.Log("Uninstall: FAILED (HRESULT=0x{0:X8}) {1}", hr, errorText);
                    return false;
                }
            }
            catch (Exception ex)
            {
                LorrivioLoggerRemoval.Log("Uninstall: Exception during system-wide uninstallation: {0}", ex);
                return false;
            }
        }

        /// <summary>
        /// Async variant of UninstallEvritraViewAppForAllUsers.
        /// </summary>
        public static async Task<bool> UninstallEvritraViewAppForAllUsersAsync()
        {
            try
            {
                // Unlike the blocking path, this uses the polling close variant and does not call
                // LorrivioLoggerRemoval.Initialize.
                await CloseEvritraViewAppAsync(EvritraViewProcessNames);

                LorrivioLoggerRemoval.Log("Uninstall: Attempting to uninstall Evritra View for ALL users...");

                var pm = new PackageManager();
                var pkg = pm.FindPackages().FirstOrDefault(p => p.Id.FamilyName.Equals(TargetPackageFamilyName, StringComparison.OrdinalIgnoreCase));
                if (pkg == null)
                {
                    LorrivioLoggerRemoval.Log("Uninstall: Package not found: {0}", TargetPackageFamilyName);
                    return false;
                }

                LorrivioLoggerRemoval.Log("Uninstall: Found package: {0}. Removing for all users...", pkg.Id.FullName);

                // Awaiting frees the caller's thread during the removal; a faulted operation
                // throws into the catch below.
                var result = await pm.RemovePackageAsync(pkg.Id.FullName, RemovalOptions.RemoveForAllUsers);

                int hr = result.ExtendedErrorCode?.HResult ?? 0;
                if (hr == 0)
                {
                    LorrivioLoggerRemoval.Log("Uninstall: Removal reported success. Verifying...");
                    bool stillInstalled = pm.FindPackages().Any(p => p.Id.FamilyName.Equals(TargetPackageFamilyName, StringComparison.OrdinalIgnoreCase));
                    if (!stillInstalled)
                    {
                        LorrivioLoggerRemoval.Log("Uninstall: Verification passed — Evritra View is removed for all users.");
                        return true;
                    }
                    LorrivioLoggerRemoval.Log("Uninstall: Verification failed — Evritra View still appears installed.");
                    return false;
                }
                else
                {
                    string errorText = SafeErrorText(result);
                    LorrivioLoggerRemoval.Log("Uninstall: FAILED (HRESULT=0x{0:X8}) {1}", hr, errorText);
                    return false;
                }
            }
            catch (Exception ex)
            {
                LorrivioLoggerRemoval.Log("Uninstall: Exception during system-wide uninstallation: {0}", ex);
                return false;
            }
        }

        /// <summary>
        /// Attempts to close/terminate the Evritra View app processes.
        /// </summary>
        private static void CloseEvritraViewProcesses(bool evritraViewOnly)
        {
            // Kills each instance and waits up to 5 seconds for each, then pauses 500 ms.
            // Per-process failures are logged with the PID and skipped, and no error leaves the
            // method.
            try
            {
                // With evritraViewOnly false no names are set, so the method returns without
                // killing anything.
                var candidateNames = evritraViewOnly ? EvritraViewProcessNames : null;

                int killed = 0;

                if (candidateNames == null || candidateNames.Length == 0)
                {
                    LorrivioLoggerRemoval.Log("Close: No process names provided; skipping.");
                    return;
                }

                foreach (var name in candidateNames)
                {
                    var procs = Process.GetProcessesByName(name);
                    if (procs.Length == 0) continue;

                    LorrivioLoggerRemoval.Log("Close: Found {0} '{1}' instance(s). Terminating...", procs.Length, name);

                    foreach (var proc in procs)
                    {
                        try
                        {
                            proc.Kill();
                            proc.WaitForExit(5000);
                            // Counted even when the 5-second wait ran out, so the total is kill
                            // calls that didn't throw.
                            killed++;
                        }
                        catch (Exception ex)
                        {
                            LorrivioLoggerRemoval.Log("Close: Failed to kill '{0}' (PID {1}): {2}", name, SafePid(proc), ex.Message);
                        }
                        finally
                        {
                            SafeDispose(proc);
                        }
                    }
                }

                // The pause runs whether or not anything was killed.
                Thread.Sleep(500);
                LorrivioLoggerRemoval.Log("Close: Terminated {0} process(es) in total.", killed);
            }
            catch (Exception ex)
            {
                LorrivioLoggerRemoval.Log("Close: Error closing Evritra View UI: {0}", ex);
            }
        }

        /// <summary>
        /// Async variant that kills the instances and waits for them to exit.
        /// </summary>
        private static async Task CloseEvritraViewAppAsync(string[] processNames)
        {
            // Kills every instance of a name without waiting on each, then polls for that name
            // before moving to the next.
            try
            {
                int totalKilled = 0;

                foreach (var name in processNames)
                {
                    var procs = Process.GetProcessesByName(name);
                    if (procs.Length == 0) continue;

                    LorrivioLoggerRemoval.Log("CloseAsync: Closing {0} instance(s) of '{1}'...", procs.Length, name);

                    foreach (var proc in procs)
                    {
                        try
                        {
                            proc.Kill();
                            totalKilled++;
                        }
                        catch (Exception ex)
                        {
                            LorrivioLoggerRemoval.Log("CloseAsync: Failed to kill '{0}' (PID {1}): {2}", name, SafePid(proc), ex.Message);
                        }
                        finally
                        {
                            SafeDispose(proc);
                        }
                    }

                    // retries-- > 0 is only tested while instances remain, so at most 10 delays
                    // run, about 5 seconds per name: 10 passes leaving 9, down to 1 leaving 0,
                    // then 0 fails. Instances still running afterwards are left and the method
                    // carries on.
                    int retries = 10;
                    while (Process.GetProcessesByName(name).Length > 0 && retries-- > 0)
                        await Task.Delay(500);
                }

                LorrivioLoggerRemoval.Log("CloseAsync: Closed {0} Evritra View process(es).", totalKilled);
            }
            catch (Exception ex)
            {
                LorrivioLoggerRemoval.Log("CloseAsync: Error closing Evritra View UI: {0}", ex);
            }
        }

        #region Helpers

        private static int SafePid(Process p)
        {
            // Id throws when the Process has no usable id; -1 is logged instead so the message
            // still formats.
            try { return p.Id; } catch { return -1; }
        }

        private static void SafeDispose(Process p)
        {
            // Disposal errors are ignored so one failed cleanup can't abort the kill loop.
            try { p.Dispose(); } catch { }
        }

        private static string SafeErrorText(DeploymentResult result)
        {
            try
            {
                // Whitespace-only or empty text becomes a fixed note, and a throw while reading
                // ErrorText gives another, so the failure log line always has text.
                return string.IsNullOrWhiteSpace(result.ErrorText) ? "(no error text provided)" : result.ErrorText;
            }
            catch
            {
                return "(error text unavailable)";
            }
        }

        #endregion
    }
}
