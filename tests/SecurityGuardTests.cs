/*
 * Calls the security guard's static checks directly, with no agent process, on paths, registry
 * keys, task names, origins, hosts and JSON escaping. Each test lists inputs that must be accepted
 * and near misses that must be refused.
 */
using Xunit;

namespace FenroVo.WDRT.Agent.Tests
{
    public class SecurityGuardTests
    {
        [Fact]
        public void FileSystemPathsInsideKnownLeftoversAreAcceptedAndOthersRefused()
        {
            Assert.True(WdrtSecurityGuard.IsSafeWpsFileSystemPath(@"C:\Users\A\AppData\Local\Kingsoft\WPS Office"));
            // Forward slashes and upper-case folder names are accepted, so the match ignores
            // separator style and letter case.
            Assert.True(WdrtSecurityGuard.IsSafeWpsFileSystemPath("/home/a/AppData/Roaming/Kingsoft"));
            Assert.True(WdrtSecurityGuard.IsSafeWpsFileSystemPath(@"C:\PROGRAM FILES (X86)\Kingsoft\WPS Office"));
            Assert.True(WdrtSecurityGuard.IsSafeWpsFileSystemPath(@"C:\Users\A\Desktop\WPS Office.lnk"));
            Assert.True(WdrtSecurityGuard.IsSafeWpsFileSystemPath(@"C:\Users\A\Downloads\wps_setup.exe"));

            // A Downloads file that only starts with wps is not enough.
            Assert.False(WdrtSecurityGuard.IsSafeWpsFileSystemPath(@"C:\Users\A\Downloads\wps_notes.pdf"));
            // Climbing out of an accepted folder with .. is refused.
            Assert.False(WdrtSecurityGuard.IsSafeWpsFileSystemPath(@"C:\Users\A\AppData\Local\Kingsoft\..\..\Documents"));
            Assert.False(WdrtSecurityGuard.IsSafeWpsFileSystemPath(@"C:\Windows\System32\cmd.exe"));
            // The parent of a known leftover folder is itself refused.
            Assert.False(WdrtSecurityGuard.IsSafeWpsFileSystemPath(@"C:\Users\A\AppData\Local"));
            Assert.False(WdrtSecurityGuard.IsSafeWpsFileSystemPath(""));
        }

        [Fact]
        public void RegistryKeysOfTheSuiteAreAcceptedAndOthersRefused()
        {
            Assert.True(WdrtSecurityGuard.IsSafeWpsRegistryKey(@"HKCU\Software\Kingsoft\Office"));
            Assert.True(WdrtSecurityGuard.IsSafeWpsRegistryKey(@"HKLM\SOFTWARE\Wow6432Node\Kingsoft"));
            Assert.True(WdrtSecurityGuard.IsSafeWpsRegistryKey(@"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\Kingsoft Office"));
            Assert.True(WdrtSecurityGuard.IsSafeWpsRegistryKey(@"HKCR\*\shellex\ContextMenuHandlers\Kingsoft"));
            Assert.True(WdrtSecurityGuard.IsSafeWpsRegistryKey(@"HKCR\WPS.Docx.6"));

            // A shared startup key is refused as a whole key.
            Assert.False(WdrtSecurityGuard.IsSafeWpsRegistryKey(@"HKLM\Software\Microsoft\Windows\CurrentVersion\Run"));
            Assert.False(WdrtSecurityGuard.IsSafeWpsRegistryKey(""));
        }

        [Fact]
        public void TaskNamesNamingTheSuiteAreAcceptedAndOthersRefused()
        {
            Assert.True(WdrtSecurityGuard.IsSafeWpsTaskName(@"\WPS Office Update Task"));
            Assert.True(WdrtSecurityGuard.IsSafeWpsTaskName(@"\KINGSOFT\Cloud"));

            Assert.False(WdrtSecurityGuard.IsSafeWpsTaskName(@"\Microsoft\Windows\Defrag\ScheduledDefrag"));
            // Null is refused rather than thrown on.
            Assert.False(WdrtSecurityGuard.IsSafeWpsTaskName(null));
        }

        [Fact]
        public void OnlyListedOriginsAndLoopbackHostsAreAccepted()
        {
            Assert.True(WdrtSecurityGuard.IsValidBrowserOrigin("https://fenrovo.net"));
            // Surrounding spaces, upper-case scheme and host, and a trailing slash are all
            // tolerated.
            Assert.True(WdrtSecurityGuard.IsValidBrowserOrigin(" HTTP://LOCALHOST:3000/ "));
            // A listed host used as a prefix of another domain is refused.
            Assert.False(WdrtSecurityGuard.IsValidBrowserOrigin("https://fenrovo.net.evil.example"));
            // The scheme must match as well as the host.
            Assert.False(WdrtSecurityGuard.IsValidBrowserOrigin("http://fenrovo.net"));
            Assert.False(WdrtSecurityGuard.IsValidBrowserOrigin(""));

            // A loopback host is accepted with or without a port.
            Assert.True(WdrtSecurityGuard.IsValidLoopbackHost("127.0.0.1:47831"));
            Assert.True(WdrtSecurityGuard.IsValidLoopbackHost("LOCALHOST"));
            Assert.False(WdrtSecurityGuard.IsValidLoopbackHost("evil.com:47831"));
            Assert.False(WdrtSecurityGuard.IsValidLoopbackHost(null));
        }

        [Fact]
        public void EscapeJsonEscapesEachSpecialCharacterOnce()
        {
            // Backslashes become \\, quotes become \", and CR, LF and tab become \r, \n and \t;
            // the backslash added before a quote is not doubled again.
            Assert.Equal(@"C:\\Kingsoft\\\""x\""\r\n\t", WdrtSecurityGuard.EscapeJson("C:\\Kingsoft\\\"x\"\r\n\t"));
            // Null gives an empty string.
            Assert.Equal("", WdrtSecurityGuard.EscapeJson(null));
        }
    }
}
