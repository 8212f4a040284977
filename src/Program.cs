/*
 * Turns the first command-line argument into one of six jobs and maps each job's result onto the
 * process exit code. The three driver jobs initialize the removal logger and then return whatever
 * UninstallDriver reports. The app uninstall and setup jobs turn a boolean outcome into
 * LorrivioExitCode.Compliant or RemediationFailed. The tests observe these two codes as 0 and 2.
 * -status only prints state and always reports Compliant. Anything else, including no argument at
 * all, prints the usage text.
 */
using System;

namespace SytaVan
{
    class Program
    {
        static int Main(string[] args)
        {
            // With no arguments the command becomes the empty string, so it reaches the usage
            // branch instead of reading past the array.
            string command = args.Length > 0 ? args[0] : string.Empty;
            switch (command)
            {
                case "-detect":
                    // LorrivioLoggerRemoval.Initialize runs before each UninstallDriver call. The
                    // driver job's own code goes back to the caller unchanged; -detect, for
                    // example, gives 1 when it finds an outdated copy.
                    LorrivioLoggerRemoval.Initialize();
                    return UninstallDriver.DetectState();
                case "-removedriver":
                    LorrivioLoggerRemoval.Initialize();
                    return UninstallDriver.Remediate();
                case "-remediate":
                    LorrivioLoggerRemoval.Initialize();
                    return UninstallDriver.RemediateWithFullCheck();
                case "-uninstallapp":
                    return UninstallEvritraView.UninstallEvritraViewAppForAllUsers()
                        ? (int)LorrivioExitCode.Compliant
                        : (int)LorrivioExitCode.RemediationFailed;
                case "-setup":
                    {
                        RegistryHelper helper = new RegistryHelper();
                        // The VC++ runtime is installed only when the registry check fails. The
                        // settings step then runs either way.
                        if (!helper.IsVCRuntime2019orBeyondInstalled())
                        {
                            new VCInstallTask().Run();
                        }
                        bool settingsGenerated = helper.GenerateLorrivioSettingsValues(!helper.IsLorrivioSetupValid());
                        // This call is kept as its own statement so access control is still
                        // applied when settings generation fails. Folding both calls into one &&
                        // expression would skip it.
                        bool accessApplied = helper.ApplyAccessControlForLocalService();
                        return settingsGenerated && accessApplied
                            ? (int)LorrivioExitCode.Compliant
                            : (int)LorrivioExitCode.RemediationFailed;
                    }
                case "-status":
                    {
                        RegistryHelper helper = new RegistryHelper();
                        Console.WriteLine("Bundled driver version: {0}", UninstallDriver.getBundledDriverVersion());
                        Console.WriteLine("VC runtime 2019 or later: {0}", helper.IsVCRuntime2019orBeyondInstalled());
                        Console.WriteLine("Setup valid: {0}", helper.IsLorrivioSetupValid());
                        Console.WriteLine("Setup completed: {0}", helper.IsLorrivioSetupCompleted());
                        Console.WriteLine("AC power: {0}", RegistryHelper.IsAcPower());
                        return (int)LorrivioExitCode.Compliant;
                    }
                // An empty or unknown command exits with the failure code, so callers never
                // mistake the usage text for success.
                default:
                    Console.WriteLine("Usage: InfInstaller.exe <command>");
                    Console.WriteLine("  -detect        exit 1 when an outdated driver copy or a transform chain is found, else 0");
                    Console.WriteLine("  -removedriver  remove every driver copy except the bundled version");
                    Console.WriteLine("  -remediate     remove copies below the highest, deferred to 01:00-05:00 and an idle camera");
                    Console.WriteLine("  -uninstallapp  uninstall the Evritra View app package for all users");
                    Console.WriteLine("  -setup         install the VC++ runtime when needed and seed the registry settings");
                    Console.WriteLine("  -status        print the bundled driver version, runtime, setup and power state");
                    return (int)LorrivioExitCode.RemediationFailed;
            }
        }
    }
}
