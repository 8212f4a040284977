using System;
using System.IO;

namespace SytaVan
{
    internal static class InfVersionReader
    {
        /// <summary>
        /// Returns the version from the "DriverVer = date,version" line of the INF's [Version]
        /// section; an INF without one throws.
        /// </summary>
        public static Version ReadDriverVersion(string infPath)
        {
            bool inVersionSection = false;
            foreach (string rawLine in File.ReadAllLines(infPath))
            {
                // Text after ';' is a comment.
                string line = rawLine.Split(';')[0].Trim();
                if (line.StartsWith("["))
                {
                    inVersionSection = line.Equals("[Version]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                int equals = line.IndexOf('=');
                if (inVersionSection && equals > 0 &&
                    line.Substring(0, equals).Trim().Equals("DriverVer", StringComparison.OrdinalIgnoreCase))
                {
                    string[] parts = line.Substring(equals + 1).Split(',');
                    return Version.Parse(parts[parts.Length - 1].Trim());
                }
            }

            throw new InvalidDataException($"No DriverVer in the [Version] section of {infPath}");
        }
    }
}
