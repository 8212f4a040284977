/*
 * Gives each test its own stub and temp folders, plus a way to run the built exe under mono as a
 * child process. The registry folder is chosen once per test process and handed to every child, so
 * the tests and the exe read the same keys. The shared keys are wiped on construction and on
 * disposal.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The exe and this process share one file registry, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InfInstaller.Tests
{
    /// <summary>
    /// Runs the built InfInstaller.exe under mono, as the README's start command does, with this
    /// test's own STUB_ROOT and TMPDIR and the stand-ins in stubs/ first on PATH.
    /// </summary>
    public abstract class InfInstallerRun : IDisposable
    {
        // Mono reads MONO_REGISTRY_PATH once per process, so it is set before the first registry call.
        protected static readonly string RegistryPath = SetRegistryPath();
        /// <summary>
        /// Assumes the test binaries sit five folders below the repository root. OutputDirectory
        /// takes the exe's configuration folder from the name of the parent of the test output
        /// folder.
        /// </summary>
        private static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        protected static readonly string OutputDirectory = Path.Combine(RepoRoot, "src", "bin",
            new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48");

        /// <summary>
        /// A new GUID per instance, and xUnit creates one instance per test, so no two tests share
        /// stub or temp folders.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "InfInstallerTests", Guid.NewGuid().ToString("N"));
        protected readonly string StubRoot;
        protected readonly string TempDir;

        protected InfInstallerRun()
        {
            StubRoot = Directory.CreateDirectory(Path.Combine(_root, "stub")).FullName;
            TempDir = Directory.CreateDirectory(Path.Combine(_root, "tmp")).FullName;
            // Also cleared here, so keys left behind by an earlier test that never disposed cannot
            // reach this one.
            ClearRegistry();
        }

        public void Dispose()
        {
            ClearRegistry();
            Directory.Delete(_root, true);
        }

        private static string SetRegistryPath()
        {
            string path = Path.Combine(Path.GetTempPath(), "InfInstallerTests", "registry-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", path);
            return path;
        }

        private static void ClearRegistry()
        {
            // Passing false skips the exception when the key does not exist.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.ClassesRoot.DeleteSubKeyTree("CLSID", false);
            foreach (string hive in Registry.Users.GetSubKeyNames())
            {
                Registry.Users.DeleteSubKeyTree(hive, false);
            }
        }

        protected int Run(string command, out string output, string exe = null, int timeout = -1)
        {
            var psi = new ProcessStartInfo("mono", $"\"{exe ?? Path.Combine(OutputDirectory, "InfInstaller.exe")}\" {command}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            psi.EnvironmentVariables["STUB_ROOT"] = StubRoot;
            psi.EnvironmentVariables["TMPDIR"] = TempDir;
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryPath;
            psi.EnvironmentVariables["PATH"] = Path.Combine(RepoRoot, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (Process process = Process.Start(psi))
            {
                // On timeout the child is killed, but its output and exit code are still read.
                // Callers that expect the kill ignore the code.
                if (!process.WaitForExit(timeout))
                {
                    process.Kill();
                }
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        protected int Run(string command)
        {
            return Run(command, out _);
        }
    }
}
