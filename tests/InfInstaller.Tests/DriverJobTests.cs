using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace InfInstaller.Tests
{
    public class DriverJobTests : InfInstallerRun
    {
        private const string RemovalKey = @"SOFTWARE\Evritra\LorrivioRemoval";

        private string Stage(string publishedName, string version)
        {
            string folder = Directory.CreateDirectory(Path.Combine(StubRoot, "DriverStore", publishedName)).FullName;
            File.WriteAllText(Path.Combine(folder, "lnvvsndmft.inf"),
                "[Version]\r\nSignature = \"$WINDOWS NT$\"\r\nClass = Camera\r\nDriverVer = 01/15/2024," + version + "\r\n");
            return folder;
        }

        private string Log()
        {
            return File.ReadAllText(Directory.GetFiles(Path.Combine(TempDir, "LorrivioRemoval"))[0]);
        }

        [Fact]
        public void DetectFindsOutdatedCopiesAndTransformChains()
        {
            string old = Stage("oem3.inf", "2.50.0.0");
            Stage("oem7.inf", "2.58.65.0");
            Assert.Equal(1, Run("-detect"));
            Assert.Contains("Found lower driver oem3.inf v2.50.0.0", Log());

            Directory.Delete(old, true);
            Assert.Equal(0, Run("-detect"));

            // A transform whose camera chain lists the component CLSID counts as found on its own,
            // so detect exits 1 again with no outdated copy left.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows Media Foundation\Transforms\{11111111-2222-3333-4444-555555555555}"))
            {
                key.SetValue("CameraDeviceMftClsidChain", new[] { "{7f644c1a-51cf-4c10-9268-87c4b97692d9}" }, RegistryValueKind.MultiString);
            }
            Assert.Equal(1, Run("-detect"));
        }

        [Fact]
        public void RemoveDriverKeepsOnlyTheBundledVersionAndDeletesTheServices()
        {
            string older = Stage("oem3.inf", "2.50.0.0");
            string bundled = Stage("oem7.inf", "2.58.65.0");
            string newer = Stage("oem9.inf", "2.60.0.0");
            string service = Directory.CreateDirectory(Path.Combine(StubRoot, "Services", "EvritraVisionService")).FullName;
            string setupService = Directory.CreateDirectory(Path.Combine(StubRoot, "Services", "EvritraVisionSetupService")).FullName;

            Assert.Equal(0, Run("-removedriver"));
            Assert.False(Directory.Exists(older));
            Assert.True(Directory.Exists(bundled));
            Assert.False(Directory.Exists(newer));
            Assert.False(Directory.Exists(service));
            Assert.False(Directory.Exists(setupService));
            Assert.Contains("Driver remediation successful", Log());
        }

        [Fact]
        public void RemoveDriverFailsWhenTheBundledInfHasNoDriverVer()
        {
            // Copies the build output so the exe runs beside an INF whose DriverVer sits under
            // [Strings]. InfVersionReader then throws, and the job must exit 1 with the staged
            // copies untouched.
            string copy = Directory.CreateDirectory(Path.Combine(StubRoot, "bin")).FullName;
            foreach (string file in Directory.GetFiles(OutputDirectory))
            {
                File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            }
            File.WriteAllText(Path.Combine(copy, "lnvvsndmft.inf"), "[Version]\r\nSignature = \"$WINDOWS NT$\"\r\n[Strings]\r\nDriverVer = 01/15/2024,9.9.9.9\r\n");
            string staged = Stage("oem3.inf", "2.50.0.0");
            Stage("oem7.inf", "2.58.65.0");

            Assert.Equal(1, Run("-removedriver", out _, Path.Combine(copy, "InfInstaller.exe")));
            Assert.True(Directory.Exists(staged));
            Assert.Contains("Exception during driver remediation", Log());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RemediateRunsAtOnceWhenForcedOrDeferralExpired(bool forced)
        {
            string old = Stage("oem3.inf", "2.50.0.0");
            string current = Stage("oem7.inf", "2.58.65.0");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RemovalKey))
            {
                if (forced)
                {
                    key.SetValue("ForcedRun", 1, RegistryValueKind.DWord);
                }
                else
                {
                    // FirstSeenUtc holds Unix seconds. A value eight days old counts as an expired
                    // deferral, as does ForcedRun, so both cases run at once and log the same
                    // line.
                    long eightDaysAgo = (long)(DateTime.UtcNow.AddDays(-8) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    key.SetValue("FirstSeenUtc", eightDaysAgo, RegistryValueKind.QWord);
                }
            }

            // After removing the copy, the exe sets RebootRequested, records LastSuccessUtc and
            // clears both markers.
            Assert.Equal(0, Run("-remediate"));
            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(current));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RemovalKey))
            {
                Assert.Equal(1, key.GetValue("RebootRequested"));
                Assert.NotNull(key.GetValue("LastSuccessUtc"));
                Assert.Null(key.GetValue("ForcedRun"));
                Assert.Null(key.GetValue("FirstSeenUtc"));
            }
            Assert.Contains("Forced execution due to deferral expiry", Log());
        }

        [Fact]
        public void RemediateDefersWhileADesktopAppUsesTheCamera()
        {
            string old = Stage("oem3.inf", "2.50.0.0");
            Stage("oem7.inf", "2.58.65.0");
            // A NonPackaged webcam consent entry whose LastUsedTimeStop is 0 marks a desktop app
            // that is still using the camera.
            using (RegistryKey app = Registry.Users.CreateSubKey(@"S-1-5-21-1-2-3-1001\Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam\NonPackaged\C:#Program Files#Meet#meet.exe"))
            {
                app.SetValue("LastUsedTimeStop", 0L, RegistryValueKind.QWord);
            }
            // Mono keeps key names in lower case; the hive's name as Windows gives it links to that folder.
            Process.Start("ln", "-s s-1-5-21-1-2-3-1001 \"" + Path.Combine(RegistryPath, "Users", "S-1-5-21-1-2-3-1001") + "\"").WaitForExit();
            // A zone in which it is now about 03:00, inside the 01:00 to 05:00 window.
            int offset = (3 - DateTime.UtcNow.Hour + 36) % 24 - 12;
            // Etc/GMT signs are inverted, so Etc/GMT-N is N hours ahead of UTC. At 20:00 UTC the
            // offset is (3 - 20 + 36) % 24 - 12 = 7, which gives Etc/GMT-7 and a local time of
            // 03:00. The offset stays within -12 to 11.
            Environment.SetEnvironmentVariable("TZ", offset >= 0 ? "Etc/GMT-" + offset : "Etc/GMT+" + -offset);
            try
            {
                // A deferral waits 60 s before the next attempt, so the run is stopped there.
                Run("-remediate", out _, timeout: 10000);
            }
            finally
            {
                // The child inherits TZ from this process. It is cleared here so later runs use
                // the host zone.
                Environment.SetEnvironmentVariable("TZ", null);
            }
            Assert.True(Directory.Exists(old));
            Assert.Contains("Camera in use", Log());
        }
    }
}
