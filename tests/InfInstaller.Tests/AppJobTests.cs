/*
 * Checks the -uninstallapp job against the stub package manager, where a package is a folder under
 * STUB_ROOT/WindowsApps. The tests assert which folders remain, the exit code and the removal log
 * text. One test calls the async uninstall in-process, so it must set STUB_ROOT on this process
 * itself. Run sets it only for the child.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SytaVan;
using Xunit;

namespace InfInstaller.Tests
{
    public class AppJobTests : InfInstallerRun
    {
        private const string CameraSettings = "E046963F.cameraSettings_1.0.0.0_x64__k1h2ywk1493x8";
        private const string OtherApp = "Contoso.Notes_3.1.0.0_x64__8wekyb3d8bbwe";

        /// <summary>
        /// The folder name is the package full name. The stub's PackageId splits that name on '_'
        /// to get the family name.
        /// </summary>
        private string Install(string fullName)
        {
            return Directory.CreateDirectory(Path.Combine(StubRoot, "WindowsApps", fullName)).FullName;
        }

        [Fact]
        public void UninstallAppRemovesOnlyTheCameraSettingsPackage()
        {
            string camera = Install(CameraSettings);
            string other = Install(OtherApp);

            Assert.Equal(0, Run("-uninstallapp"));
            Assert.False(Directory.Exists(camera));
            Assert.True(Directory.Exists(other));
            Assert.Contains("Verification passed", File.ReadAllText(Directory.GetFiles(Path.Combine(TempDir, "LorrivioRemoval"))[0]));

            // Not found is a failed remediation.
            Assert.Equal(2, Run("-uninstallapp"));
        }

        [Fact]
        public async Task UninstallAsyncRemovesThePackage()
        {
            string camera = Install(CameraSettings);
            Environment.SetEnvironmentVariable("STUB_ROOT", StubRoot);

            Assert.True(await UninstallEvritraView.UninstallEvritraViewAppForAllUsersAsync());
            Assert.False(Directory.Exists(camera));
        }

        [Fact]
        public void NoCommandPrintsTheUsage()
        {
            Assert.NotEqual(0, Run("", out string output));
            Assert.Contains("-uninstallapp", output);
        }
    }
}
