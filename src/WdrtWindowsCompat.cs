/*
 * Reports facts about the running system. These are membership in the Administrators role, an OS
 * family label chosen from the registry build number (falling back to Environment.OSVersion), and
 * operating-system bitness.
 */
using System;
using System.Security.Principal;
using Microsoft.Win32;

namespace FenroVo.WDRT.Agent
{
    /// <summary>Windows 7 / 10 OS detection and elevation checks (v2.4.0).</summary>
    public static class WdrtWindowsCompat
    {
        public static bool IsElevatedAdministrator()
        {
            try
            {
                WindowsIdentity id = WindowsIdentity.GetCurrent();
                WindowsPrincipal p = new WindowsPrincipal(id);
                // Under UAC a filtered token lacks the Administrators role, so this is true only
                // when the process runs elevated.
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                // Any failure counts as not elevated.
                return false;
            }
        }

        public static string DetectOsFamily()
        {
            int build = GetRegistryBuildNumber();
            // For example, build 22631 gives "Windows 11", and 19045 gives "Windows 10".
            if (build >= 22000) return "Windows 11";
            if (build >= 10240) return "Windows 10";
            Version ver = Environment.OSVersion.Version;
            // Only version 6.1 is labeled Windows 7; any other pre-10240 version, such as 6.3,
            // falls through to "Windows 10".
            if (ver.Major == 6 && ver.Minor == 1) return "Windows 7 SP1";
            return "Windows 10";
        }

        public static int GetRegistryBuildNumber()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        // Prefers CurrentBuildNumber and uses CurrentBuild only if the first value
                        // is absent. A non-numeric value drops to the fallback below.
                        object b = key.GetValue("CurrentBuildNumber")
                            ?? key.GetValue("CurrentBuild");
                        int n;
                        if (b != null && int.TryParse(b.ToString(), out n))
                            return n;
                    }
                }
            }
            catch { }
            // Also reached when the key is missing or reading it throws.
            return Environment.OSVersion.Version.Build;
        }

        public static string GetArchitecture()
        {
            // This reflects the OS, not the process, and any 64-bit OS (ARM64 included) is
            // reported as "x64".
            if (!Environment.Is64BitOperatingSystem) return "x86";
            // report OS bitness
            return "x64";
        }
    }
}
