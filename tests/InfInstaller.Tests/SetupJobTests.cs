/*
 * Runs -setup and -status against the shared registry and a stubbed power supply. The setup test
 * checks that the runtime installer ran and that the settings keys were seeded. It also checks
 * that a second -setup leaves the LorrivioSetupComplete value the test wrote. The status test
 * flips the AC supply's online file between runs.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace InfInstaller.Tests
{
    public class SetupJobTests : InfInstallerRun
    {
        private const string ComponentKey = @"CLSID\{7F644C1A-51CF-4C10-9268-87C4B97692D9}";

        [Fact]
        public void SetupInstallsTheRuntimeAndSeedsTheSettings()
        {
            // Mono's registry has no ACLs, so ApplyAccessControlForLocalService fails and setup
            // reports RemediationFailed after its other steps.
            Assert.Equal(2, Run("-setup"));
            using (RegistryKey runtime = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
            {
                // The stub installer writes its own assembly build number as Bld, and that number
                // must be at least 27820 here.
                Assert.True((int)runtime.GetValue("Bld") >= 27820);
            }
            using (RegistryKey events = Registry.ClassesRoot.OpenSubKey(ComponentKey + @"\LorrivioEvent"))
            {
                Assert.Equal(0, events.GetValue("LorrivioStreamState"));
            }
            using (RegistryKey settings = Registry.ClassesRoot.OpenSubKey(ComponentKey + @"\LORRIVIOSettings", true))
            {
                Assert.Equal(0, settings.GetValue("LorrivioSetupComplete"));
                settings.SetValue("LorrivioSetupComplete", 1, RegistryValueKind.DWord);
            }
            // The setup log is its own InfInstallerLog._*.log file in TMPDIR, not the removal log
            // folder.
            Assert.Contains("VCInstallTask Run Exit", File.ReadAllText(Directory.GetFiles(TempDir, "InfInstallerLog._*.log")[0]));

            Run("-setup");
            using (RegistryKey settings = Registry.ClassesRoot.OpenSubKey(ComponentKey + @"\LORRIVIOSettings"))
            {
                Assert.Equal(1, settings.GetValue("LorrivioSetupComplete"));
            }
        }

        [Fact]
        public void StatusPrintsTheBundledVersionAndAcPower()
        {
            // A Mains-type supply whose online file reads 1 is reported as AC power. Writing 0
            // makes the next run print False.
            string mains = Directory.CreateDirectory(Path.Combine(StubRoot, "power_supply", "AC")).FullName;
            File.WriteAllText(Path.Combine(mains, "type"), "Mains\n");
            File.WriteAllText(Path.Combine(mains, "online"), "1\n");

            Assert.Equal(0, Run("-status", out string output));
            Assert.Contains("Bundled driver version: 2.58.65.0", output);
            Assert.Contains("AC power: True", output);

            File.WriteAllText(Path.Combine(mains, "online"), "0\n");
            Run("-status", out output);
            Assert.Contains("AC power: False", output);
        }
    }
}
