// Stand-in for Windows' package deployment service (Windows.Management.Deployment and
// Windows.ApplicationModel), with only the members InfInstaller calls. Installed packages are the
// folders under $STUB_ROOT/WindowsApps, each named by its full name
// Name_Version_Arch_ResourceId_PublisherId; removal deletes the folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.ApplicationModel;

namespace Windows.ApplicationModel
{
    public sealed class PackageId
    {
        internal PackageId(string fullName)
        {
            string[] parts = fullName.Split('_');
            FullName = fullName;
            FamilyName = parts[0] + "_" + parts[parts.Length - 1];
        }

        public string FullName { get; }
        public string FamilyName { get; }
    }

    public sealed class Package
    {
        internal Package(string fullName)
        {
            Id = new PackageId(fullName);
        }

        public PackageId Id { get; }
    }
}

namespace Windows.Management.Deployment
{
    public enum RemovalOptions
    {
        RemoveForAllUsers = 0x80000
    }

    public sealed class DeploymentResult
    {
        internal DeploymentResult(Exception extendedErrorCode)
        {
            ExtendedErrorCode = extendedErrorCode;
            ErrorText = extendedErrorCode?.Message ?? string.Empty;
        }

        public Exception ExtendedErrorCode { get; }
        public string ErrorText { get; }
    }

    public sealed class PackageManager
    {
        // ERROR_INSTALL_PACKAGE_NOT_FOUND
        private const int PackageNotFound = unchecked((int)0x80073CF1);

        private static string AppsDirectory
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("STUB_ROOT") ?? "/tmp/infinstaller-stubs";
                return Path.Combine(root, "WindowsApps");
            }
        }

        public IEnumerable<Package> FindPackages()
        {
            if (!Directory.Exists(AppsDirectory))
            {
                return Enumerable.Empty<Package>();
            }
            return Directory.GetDirectories(AppsDirectory).Select(d => new Package(Path.GetFileName(d))).ToList();
        }

        /// <summary>
        /// The stub ignores removalOptions and deletes the package folder either way. In Windows,
        /// RemoveForAllUsers removes the package for every user on the machine, not only for the
        /// caller.
        /// </summary>
        public Task<DeploymentResult> RemovePackageAsync(string packageFullName, RemovalOptions removalOptions)
        {
            return Task.Run(() =>
            {
                string folder = Path.Combine(AppsDirectory, packageFullName);
                if (!Directory.Exists(folder))
                {
                    return new DeploymentResult(new COMException("Package " + packageFullName + " is not installed.", PackageNotFound));
                }
                Directory.Delete(folder, true);
                return new DeploymentResult(null);
            });
        }
    }
}
