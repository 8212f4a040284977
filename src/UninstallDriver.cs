/*
 * Detects and removes older camera device-transform driver packages and their Media Foundation
 * registration, as a detect/remediate pair. DetectState reports an issue when PnpUtilHelper finds
 * a driver below the highest installed version, or when any transform entry still chains the
 * component's CLSID. RemediateWithFullCheck allows removal only in a 01:00–05:00 local window with
 * the camera idle, unless a forced flag or a seven-day deferral expiry overrides both gates, and
 * it retries with doubling delays. Remediate instead keeps only the version of the INF bundled
 * beside the executable. State between runs lives in the LorrivioRemoval key under HKLM.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace SytaVan
{
    internal static class UninstallDriver
    {

        /// <summary>
        /// Returns IssueDetected when either check finds something and Compliant otherwise. Because
        /// || short-circuits, the registry scan runs only when no old driver is found.
        /// </summary>
        public static int DetectState()
        {
            LorrivioLoggerRemoval.Log("InfInstaller: Invoked with args: -detect");

            if (OldDriverExists() || DmftChainExists())
            {
                LorrivioLoggerRemoval.Log("Detection: issue present");
                return (int)LorrivioExitCode.IssueDetected;
            }

            LorrivioLoggerRemoval.Log("Detection: system compliant");
            return (int)LorrivioExitCode.Compliant;
        }

        public static int RemediateWithFullCheck()
        {
            // With the defaults, the lambda runs up to five times with waits of 60, 120, 240 and
            // 480 seconds between failures. A fully deferred run therefore blocks for about
            // fifteen minutes before returning Deferred.
            bool success = RetryExecutor.ExecuteWithBackoff(() =>
            {
                // IsDeferralExpired is evaluated only when ForcedRun is not 1. On its first call
                // it stamps FirstSeenUtc, which starts the seven-day clock.
                bool forced = DeferralPolicy.IsForced() || DeferralPolicy.IsDeferralExpired();

                if (!forced)
                {
                    // Both gates return false so the retry loop waits and tries again; a later
                    // attempt may fall inside the window or find the camera idle.
                    if (!DeferralWindow.IsWithinWindow())
                    {
                        LorrivioLoggerRemoval.Log("Outside deferral window");
                        return false;
                    }

                    if (CameraGuard.IsCameraInUse())
                    {
                        LorrivioLoggerRemoval.Log("Camera in use");
                        return false;
                    }
                }
                else
                {
                    LorrivioLoggerRemoval.Log("Forced execution due to deferral expiry");
                }

                // Apply remediation
                RemoveOldPririnexSnDmftDrivers();
                // Deletes the whole LorrivioRemoval key, which resets the deferral clock, before the
                // two markers below are written into it.
                DeferralPolicy.Clear();
                // This is skipped when Windows Update already reports a pending reboot, in which
                // case RebootRequested stays absent.
                RebootManager.RequestRebootCoalesced();

                WriteSuccessMarker();
                return true;
            });

            // Exceptions thrown inside the lambda are not caught in this method, so they reach the
            // caller instead of becoming Deferred.
            if (!success)
            {
                LorrivioLoggerRemoval.Log("Remediation deferred or failed");
                return (int)LorrivioExitCode.Deferred;
            }

            LorrivioLoggerRemoval.Log("Remediation successful");
            return (int)LorrivioExitCode.Compliant;
        }

        /// <summary>
        /// Reads lnvvsndmft.inf from the application's base directory, the same file Remediate
        /// uses, and returns its version as text. Nothing here catches failures.
        /// </summary>
        public static string getBundledDriverVersion()
        {
            var bundledInfPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lnvvsndmft.inf");
            return InfVersionReader.ReadDriverVersion(bundledInfPath).ToString();
        }

      

        /// <summary>
        /// Unlike RemediateWithFullCheck, this path has no time-window, camera or deferral gate.
        /// Each attempt removes every package except the bundled version and succeeds only if that
        /// version alone remains. Five failed attempts give Partial, and any exception, including
        /// one while reading the INF, returns 1.
        /// </summary>
        public static int Remediate()
        {
            LorrivioLoggerRemoval.Log("InfInstaller: Invoked with args: -removedriver");
            try
            {
                var bundledInfPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lnvvsndmft.inf");
                var bundledVersion = InfVersionReader.ReadDriverVersion(bundledInfPath);

                LorrivioLoggerRemoval.Log($"Bundled lnvvsndmft driver version: {bundledVersion}");

                var success = RetryExecutor.ExecuteWithBackoff(() =>
                {
                    PnpUtilHelper.RemoveAllExceptVersion(bundledVersion);
                    return PnpUtilHelper.IsOnlyTargetVersionInstalled(bundledVersion);
                });

                if (!success)
                {
                    LorrivioLoggerRemoval.Log("Driver remediation failed after retries");
                    return (int)LorrivioExitCode.Partial;
                }

                LorrivioLoggerRemoval.Log("Driver remediation successful");
                return (int)LorrivioExitCode.Compliant;
            }
            catch (Exception ex)
            {
                LorrivioLoggerRemoval.Log("Exception during driver remediation: {0}", ex);
                return 1;
            }
        }

        private static bool OldDriverExists()
        {
            return PnpUtilHelper.AnyPririnexDriverBelowHighest();
        }
        /// <summary>
        /// Scans every Transforms subkey for a CameraDeviceMftClsidChain multi-string containing
        /// the CLSID as a case-insensitive substring, so braces or surrounding text do not matter.
        /// A value of another type fails the as-cast and is skipped, and a missing root key returns
        /// false.
        /// </summary>
        private static bool DmftChainExists()
        {
            using (var root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows Media Foundation\Transforms"))
            {
                if (root == null) return false;

                foreach (var sub in root.GetSubKeyNames())
                {
                    // The null-conditional covers a subkey that is removed between enumeration and
                    // opening, since OpenSubKey then returns null.
                    using (var key = root.OpenSubKey(sub))
                    {
                        var chain = key?.GetValue("CameraDeviceMftClsidChain") as string[];
                        if (chain != null &&
                            chain.Any(v => v.IndexOf(@"7F644C1A-51CF-4C10-9268-87C4B97692D9",
                                                      StringComparison.OrdinalIgnoreCase) >= 0))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Recreates the LorrivioRemoval key that Clear just deleted and stores whole seconds since
        /// the Unix epoch as a QWORD; the long cast truncates any fraction.
        /// </summary>
        private static void WriteSuccessMarker()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Evritra\LorrivioRemoval"))
            {
                long unixTime = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                key.SetValue("LastSuccessUtc", unixTime, RegistryValueKind.QWord);
            }
        }
        private static void RemoveOldPririnexSnDmftDrivers()
        {
            PnpUtilHelper.RemovePririnexDriversBelowHighest();
        }

        /// <summary>
        /// Treats the camera as in use when any consent-store app entry has LastUsedTimeStop equal
        /// to 0, meaning it started with no recorded stop. Machine-wide NonPackaged entries are
        /// checked first, then each loaded user hive. Any exception counts as in use, so
        /// remediation defers instead of proceeding on unread state.
        /// </summary>
        private static class CameraGuard
        {
            public static bool IsCameraInUse()
            {
                try
                {
                    // Check global webcam consent
                    if (CheckWebcamKey(Registry.LocalMachine,
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam\NonPackaged"))
                    {
                        return true;
                    }

                    // Check user-specific consent
                    using (var users = Registry.Users)
                    {
                        foreach (var sid in users.GetSubKeyNames())
                        {
                            // This skips well-known service SIDs such as S-1-5-18. Per-user
                            // _Classes hives still pass the prefix test but lack this path, so
                            // OpenSubKey returns null for them.
                            if (!sid.StartsWith("S-1-5-21-", StringComparison.Ordinal)) continue;

                            string path = sid +
                                          @"\Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam";
                            using (var key = users.OpenSubKey(path))
                            {
                                // Apps are checked both as direct children of webcam and under its
                                // NonPackaged child, so both levels are examined.
                                if (key != null && (CheckWebcamChildren(key) || CheckWebcamKey(key, "NonPackaged")))
                                    return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LorrivioLoggerRemoval.Log("Camera usage check failed: {0}", ex);
                    return true;
                }

                return false;
            }

            private static bool CheckWebcamKey(RegistryKey root, string path)
            {
                using (var key = root.OpenSubKey(path))
                    return key != null && CheckWebcamChildren(key);
            }

            private static bool CheckWebcamChildren(RegistryKey parent)
            {
                // Look for app usage entries with LastUsedTimeStop == 0
                foreach (var app in parent.GetSubKeyNames())
                {
                    using (var sub = parent.OpenSubKey(app))
                    {
                        if (sub == null) continue;
                        var stop = sub.GetValue("LastUsedTimeStop");
                        // The pattern requires a boxed long, which is how a REG_QWORD is returned.
                        // A DWORD 0 or a missing value does not count as active.
                        if (stop is long l && l == 0)
                        {
                            LorrivioLoggerRemoval.Log("Camera ACTIVE: {0}", sub.Name);
                            return true;
                        }
                    }
                }
                return false;
            }
        }
        private static class RetryExecutor
        {
            /// <summary>
            /// With the defaults, attempts start at 0, 60, 180, 420 and 900 seconds, and there is
            /// no sleep after the last failure. The action's first true ends the loop immediately.
            /// </summary>
            public static bool ExecuteWithBackoff(Func<bool> action, int max = 5, int delaySec = 60)
            {
                int attempt = 0;
                int currentDelay = delaySec;

                while (attempt < max)
                {
                    if (action()) return true;

                    attempt++;
                    if (attempt < max)
                    {
                        LorrivioLoggerRemoval.Log("Retrying in {0}s", currentDelay);
                        Thread.Sleep(currentDelay * 1000);
                        currentDelay *= 2;
                    }
                }

                return false;
            }
        }

        private static class DeferralPolicy
        {
            private const string Key = @"SOFTWARE\Evritra\LorrivioRemoval";
            private const int MaxDays = 7;

            private static long GetUnixTimeSecondsUtc()
            {
                return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            }

            /// <summary>
            /// CreateSubKey makes the key if missing, and using now as the GetValue default gives a
            /// first call an age of zero. FirstSeenUtc is written only once, so later calls measure
            /// from that first sighting. The deferral expires once 604800 seconds (seven days) have
            /// passed.
            /// </summary>
            public static bool IsDeferralExpired()
            {
                using (var key = Registry.LocalMachine.CreateSubKey(Key))
                {
                    long now = GetUnixTimeSecondsUtc();
                    long first = Convert.ToInt64(key.GetValue("FirstSeenUtc", now));

                    if (key.GetValue("FirstSeenUtc") == null)
                        key.SetValue("FirstSeenUtc", now, RegistryValueKind.QWord);

                    var age = TimeSpan.FromSeconds(now - first);
                    return age.TotalDays >= MaxDays;
                }
            }

            public static bool IsForced()
            {
                // A null key yields null, which Convert.ToInt32 turns into 0, so a missing key or
                // value means not forced. A string "1" also converts and counts.
                using (var key = Registry.LocalMachine.OpenSubKey(Key))
                    return Convert.ToInt32(key?.GetValue("ForcedRun", 0)) == 1;
            }

            public static void Clear()
            {
                // Passing false suppresses the exception when the key is already gone, so clearing
                // twice does not throw.
                Registry.LocalMachine.DeleteSubKeyTree(Key, false);
            }
        }

        private static class DeferralWindow
        {
            /// <summary>
            /// Both bounds are inclusive and compared against local time, so 01:00:00 and 05:00:00
            /// qualify while 00:59 and 05:01 do not.
            /// </summary>
            private static readonly TimeSpan Start = new TimeSpan(1, 0, 0);
            private static readonly TimeSpan End = new TimeSpan(5, 0, 0);

            public static bool IsWithinWindow()
            {
                var now = DateTime.Now.TimeOfDay;
                return now >= Start && now <= End;
            }
        }

        private static class RebootManager
        {
            /// <summary>
            /// Only records the request by writing RebootRequested=1; nothing here restarts the
            /// machine.
            /// </summary>
            public static void RequestRebootCoalesced()
            {
                if (IsRebootPending()) return;

                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Evritra\LorrivioRemoval"))
                    key.SetValue("RebootRequested", 1, RegistryValueKind.DWord);
            }

            private static bool IsRebootPending()
            {
                // Only whether the key exists matters here.
                using (var key = Registry.LocalMachine
                    .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                    return key != null;
            }
        }

    }
}
