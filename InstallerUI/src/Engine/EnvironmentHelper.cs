using System;

namespace InstallerUI.Engine
{
    /// <summary>
    /// Installer Phases including basic environment information
    /// </summary>
    public static class EnvironmentHelper
    {
        /// <summary>
        /// Determines whether the current operation system version is Vista (including Windows 7, Windows 8, etc...) or newer.
        /// </summary>
        public static bool IsVistaOrNewer => Environment.OSVersion.Version.Major >= 6;

        /// <summary>
        /// Determines whether the current operation system is Windows XP 32-bit.
        /// </summary>
        public static bool IsXp32 => Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor == 1;

        /// <summary>
        /// Determines whether the current operation system is Windows XP 64-bit.
        /// </summary>
        public static bool IsXp64 => Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor == 2;

        /// <summary>
        /// Determines whether the current operation system is Windows XP with New Technology File System and Service Pack 3.
        /// </summary>
        public static bool IsXPWithSP3 => Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor == 1 && Environment.OSVersion.ServicePack == "Service Pack 3";
    }
}
