// Stand-in for the VC++ runtime installer (VC_redist.x64.exe). On /install it records the runtime
// in the registry as the real installer does: Installed = 1 and Bld = this assembly's build number.
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace VCRedist
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (!args.Contains("/install", StringComparer.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("Usage: VC_redist.x64.exe /install [/quiet] [/norestart]");
                return 1;
            }

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
            {
                key.SetValue("Installed", 1, RegistryValueKind.DWord);
                key.SetValue("Bld", Assembly.GetExecutingAssembly().GetName().Version.Build, RegistryValueKind.DWord);
            }
            return 0;
        }
    }
}
