/*
 * Reads and prepares registry state for a component registered under one CLSID in
 * HKEY_CLASSES_ROOT, and also offers two standalone system checks. GenerateLorrivioSettingsValues
 * creates the LorrivioEvent and LORRIVIOSettings subkeys and can seed LorrivioSetupComplete, and
 * ApplyAccessControlForLocalService widens the ACL on the parent CLSID key. IsLorrivioSetupValid
 * and IsLorrivioSetupCompleted then read that value back: the first tests only that it exists, and
 * the second requires it to be 1. IsAcPower queries Win32 power status through P/Invoke, and
 * IsVCRuntime2019orBeyondInstalled compares a build number stored under HKLM. Every registry
 * method catches its own exceptions, logs them and returns false instead of throwing.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SytaVan
{
    class RegistryHelper
    {
        /// <summary>
        /// The byte values match the line-status field of the Win32 SYSTEM_POWER_STATUS structure:
        /// 0 is offline, 1 is online and 255 is unknown.
        /// </summary>
        private enum ACLineStatus : byte
        {
            Offline,
            Online,
            Unknown = 255
        }

        /// <summary>
        /// These are bit flags, so values can combine; for example High plus Charging is 9. 128
        /// means there is no system battery, and 255 means the status is unknown.
        /// </summary>
        private enum BatteryFlag : byte
        {
            High = 1,
            Low = 2,
            Critical = 4,
            Charging = 8,
            NoSystemBattery = 128,
            Unknown = 255
        }
        /// <summary>
        /// Field order and sizes mirror the native structure, four single bytes followed by two
        /// 32-bit integers, so the marshaller can fill it directly; reordering or resizing a field
        /// would shift every value after it.
        /// </summary>
        private struct SystemPowerStatus
        {
            public ACLineStatus LineStatus;
            public BatteryFlag flgBattery;
            public byte BatteryLifePercent;
            public byte Reserved1;
            public Int32 BatteryLifeTime;
            public Int32 BatteryFullLifeTime;
        }

        /// <summary>
        /// SetLastError lets a caller read Marshal.GetLastWin32Error after a failed call.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetSystemPowerStatus(out SystemPowerStatus powerStatus);

        /// <summary>
        /// Returns true only when the line-status byte is exactly Online (1); Offline and Unknown
        /// both give false.
        /// </summary>
        public static bool IsAcPower()
        {
            SystemPowerStatus sps = new SystemPowerStatus();
            GetSystemPowerStatus(out sps);
            if (sps.LineStatus == ACLineStatus.Online)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the x64 runtimes key under HKLM read-only and returns true when its Bld value is
        /// at least 27820. A missing key is logged and gives false. A missing Bld value, or one
        /// that is not a DWORD, makes the cast throw, which the inner catch logs, and the result is
        /// also false.
        /// </summary>
        public bool IsVCRuntime2019orBeyondInstalled()
        {
            LorrivioLogger.Log($"RegistryHelper IsVCRuntime2019orBeyondInstalled Entry");
            bool bRet = false;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
                {
                    if (key != null)
                    {
                        try
                        {
                            // GetValue returns a boxed int only for REG_DWORD, so only a DWORD
                            // value can be compared here. For example, 29000 passes and 27819
                            // fails.
                            if ((int)key.GetValue("Bld") >= 27820)
                            {
                                bRet = true;
                            }
                        }
                        catch (Exception)
                        {
                            LorrivioLogger.Log($"RegistryHelper Getting Bld value failed.");
                        }
                        key.Close();
                    }
                    else
                    {
                        LorrivioLogger.Log($"RegistryHelper Getting registry key object for Bld value failed due to null value.");
                    }
                }
            }
            catch (Exception)
            {
                LorrivioLogger.Log($"RegistryHelper Opening HKLM\\SOFTWARE\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\x64 failed.");
            }
            LorrivioLogger.Log($"RegistryHelper IsVCRuntime2019orBeyondInstalled Exit");
                return bRet;
        }

        /// <summary>
        /// Writes defaultValue only when strValueName is absent, so an existing value of any type
        /// or content is kept. Passing an int makes SetValue store a REG_DWORD. Failures, such as a
        /// key opened without write access, are logged and swallowed, so callers cannot tell
        /// whether the value now exists.
        /// </summary>
        private void TryCreateDwordValueIfNecessary(RegistryKey key, string strValueName, int defaultValue)
        {
            LorrivioLogger.Log($"RegistryHelper TryCreateDwordValueIfNecessary Entry");

            try
            {
                if (key.GetValue(strValueName) == null)
                {
                    key.SetValue(strValueName, defaultValue);
                }
            }
            catch (Exception)
            {
                LorrivioLogger.Log($"RegistryHelper GetValue or SetValue Exception");
            }
            LorrivioLogger.Log($"RegistryHelper TryCreateDwordValueIfNecessary Exit");
        }
        /// <summary>
        /// Ensures both subkeys under the component's CLSID exist. The result reflects only the
        /// LORRIVIOSettings key; an LorrivioEvent failure is logged but does not make it false.
        /// </summary>
        public bool GenerateLorrivioSettingsValues(bool bReset = false)
        {
            LorrivioLogger.Log($"RegistryHelper GenerateLorrivioSettingsValues Entry");
            bool bRet = false;
            try
            {
                // CreateSubKey opens the key if it exists and otherwise creates it along with any
                // missing parents, always with write access, which the value seeding needs.
                // Repeated calls therefore reuse the same keys.
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"CLSID\{7F644C1A-51CF-4C10-9268-87C4B97692D9}\LorrivioEvent"))
                {
                    if (key != null)
                    {
                        // LorrivioStreamState is seeded on every call, not only on reset, and only
                        // when it is absent.
                        TryCreateDwordValueIfNecessary(key, "LorrivioStreamState", 0);
                        key.Close();
                    }
                    else
                    {
                        LorrivioLogger.Log($"Could not create LorrivioEvent subkey");
                    }
                }
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"CLSID\{7F644C1A-51CF-4C10-9268-87C4B97692D9}\LORRIVIOSettings"))
                {
                    if (key != null)
                    {
                        // Even with bReset, an existing LorrivioSetupComplete is left unchanged. Only a
                        // missing value is seeded to 0, which makes IsLorrivioSetupValid true while
                        // IsLorrivioSetupCompleted stays false.
                        if (bReset)
                        {
                            TryCreateDwordValueIfNecessary(key, "LorrivioSetupComplete", 0);
                        }
                        // bRet depends only on the settings key opening, because
                        // TryCreateDwordValueIfNecessary swallows its own errors and gives no
                        // result.
                        bRet = true;
                        key.Close();
                    }
                    else
                    {
                        LorrivioLogger.Log($"Could not create LorrivioSettings registry key");
                    }
                }
            }
            catch (Exception)
            {
                // An exception from either using block lands here. If it came from the first
                // block, the settings key is never attempted and the result is false.
                LorrivioLogger.Log($"RegistryHelper Opening or creating HKCR\\CLSID\\{{7F644C1A-51CF-4C10-9268-87C4B97692D9}}\\LORRIVIOSettings failed.");
            }
            LorrivioLogger.Log($"RegistryHelper GenerateLorrivioSettingsValues Exit");
            return bRet;
        }
        /// <summary>
        /// Grants LocalService full control of the CLSID key. The container and object inherit
        /// flags extend the rule to LorrivioEvent, LORRIVIOSettings and any later subkeys.
        /// </summary>
        public bool ApplyAccessControlForLocalService()
        {
            LorrivioLogger.Log($"RegistryHelper ApplyAccessControlForLocalService Entry");
            bool bRet = false;
            try
            {
                // CreateSubKey both ensures the parent CLSID key exists and opens it writable,
                // which SetAccessControl needs. A caller without rights to change the key's
                // permissions ends in the catch and gets false.
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"CLSID\{7F644C1A-51CF-4C10-9268-87C4B97692D9}"))
                {
                    if (key != null)
                    {
                        // A null domain argument is accepted because LocalService is a well-known
                        // SID that does not depend on any domain.
                        SecurityIdentifier localServiceSid = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
                        // The current ACL is read first and the new rule added to it, so existing
                        // entries are preserved.
                        RegistrySecurity rs = key.GetAccessControl();
                        rs.AddAccessRule(new RegistryAccessRule(
                            localServiceSid,
                            RegistryRights.FullControl,
                            InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow));
                        // The key's permissions change only when this call writes the modified
                        // descriptor back.
                        key.SetAccessControl(rs);
                        bRet = true;
                        key.Close();
                    }
                    else
                    {
                        LorrivioLogger.Log($"RegistryHelper Applying access control to HKCR\\CLSID\\{{7F644C1A-51CF-4C10-9268-87C4B97692D9}} failed as key not found.");
                    }
                }
            }
            catch (Exception)
            {
                LorrivioLogger.Log($"RegistryHelper Applying access control to HKCR\\CLSID\\{{7F644C1A-51CF-4C10-9268-87C4B97692D9}} failed.");
            }
            LorrivioLogger.Log($"RegistryHelper ApplyAccessControlForLocalService Exit");
            return bRet;
        }

        /// <summary>
        /// Completed means LorrivioSetupComplete is exactly the integer 1. A missing value, 0, or a
        /// non-DWORD value all give false.
        /// </summary>
        public bool IsLorrivioSetupCompleted()
        {
            LorrivioLogger.Log($"RegistryHelper IsLorrivioSetupCompleted Entry");
            bool bRet = false;
            try
            {
                // OpenSubKey opens read-only and never creates the key, so both setup checks
                // return false until GenerateLorrivioSettingsValues has made it.
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"CLSID\{7F644C1A-51CF-4C10-9268-87C4B97692D9}\LORRIVIOSettings"))
                {
                    if (key != null)
                    {
                        try
                        {
                            // A missing value, which GetValue returns as null, and a non-int boxed
                            // value both make the cast throw rather than compare. That is how
                            // those cases reach false through the catch below.
                            if ((int)key.GetValue("LorrivioSetupComplete") == 1)
                            {
                                bRet = true;
                            }
                        }
                        catch (Exception)
                        {
                            LorrivioLogger.Log($"RegistryHelper IsLorrivioSetupCompleted failed: get value failed.");
                        }
                        key.Close();
                    }
                    else
                    {
                        LorrivioLogger.Log($"RegistryHelper IsLorrivioSetupCompleted failed: key is NULL");
                    }
                }
            }
            catch (Exception)
            {
                LorrivioLogger.Log($"RegistryHelper Opening HKLM\\CLSID\\{{7F644C1A-51CF-4C10-9268-87C4B97692D9}}\\LORRIVIOSettings failed.");
            }
            LorrivioLogger.Log($"RegistryHelper IsLorrivioSetupCompleted Exit");
            return bRet;
        }
        /// <summary>
        /// Valid means LorrivioSetupComplete exists with any type and content, including 0, so a
        /// freshly reset install passes. A missing key or value gives false, and the result is
        /// included in the exit log line.
        /// </summary>
        public bool IsLorrivioSetupValid()
        {
            LorrivioLogger.Log($"RegistryHelper IsLorrivioSetupValid Entry");
            bool bRet = false;
            try
            {
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"CLSID\{7F644C1A-51CF-4C10-9268-87C4B97692D9}\LORRIVIOSettings"))
                {
                    if (key != null)
                    {
                        try
                        {
                            if (key.GetValue("LorrivioSetupComplete") != null)
                            {
                                bRet = true;
                            }
                        }
                        catch (Exception)
                        {
                            LorrivioLogger.Log($"RegistryHelper IsLorrivioSetupValid failed: get value failed.");
                        }
                        key.Close();
                    }
                    else
                    {
                        LorrivioLogger.Log($"RegistryHelper IsLorrivioSetupValid failed: key is NULL");
                    }
                }
            }
            catch (Exception)
            {
                LorrivioLogger.Log($"RegistryHelper Opening HKLM\\CLSID\\{{7F644C1A-51CF-4C10-9268-87C4B97692D9}}\\LORRIVIOSettings failed.");
            }
            LorrivioLogger.Log($"RegistryHelper IsLorrivioSetupValid Exit={bRet.ToString()}");
            return bRet;
        }
    }
}
