/*
 * Runs the agent against a profile seeded with one leftover of each kind and checks both what it
 * reports and what it changes. The first test scans and compares a sorted list of findings, and
 * takes a snapshot of the profile before and after to show the scan writes nothing. The second
 * test removes through the paired API, scans again to show nothing is left, and reads the files
 * under .winstub and the Mono registry. Those show the unrelated items seeded beside the leftovers
 * survive.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace FenroVo.WDRT.Agent.Tests
{
    public class SeededProfileTests
    {
        private static string[] Findings(Dictionary<string, object> report)
        {
            // Each finding becomes one string of category and location, and sorting makes the
            // comparison ignore report order.
            return ((IEnumerable)report["findings"]).Cast<Dictionary<string, object>>()
                .Select(f => f["category"] + " " + f["targetLocation"]).OrderBy(s => s).ToArray();
        }

        /// <summary>
        /// Every file and folder of the profile, with file contents, except the agent's own storage and
        /// the boot time that Mono's registry notes on first use.
        /// </summary>
        private static string[] Snapshot(AgentProfile profile)
        {
            // The snapshot covers every path under Home, with each file's text appended. It leaves
            // out paths containing FenroVo, the agent's storage, and last-btime, which Mono writes
            // on first registry use.
            return Directory.GetFileSystemEntries(profile.Home, "*", SearchOption.AllDirectories)
                .Where(p => !p.Contains("FenroVo") && !p.EndsWith("last-btime"))
                .Select(p => p + (File.Exists(p) ? "=" + File.ReadAllText(p) : "")).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void ScanReportsEachSeededItemOnceAndChangesNothing()
        {
            AgentProfile profile = new AgentProfile();
            // Seed also starts the wps process, which is killed in finally even if an assertion
            // fails.
            using (Process wps = profile.Seed())
            {
                try
                {
                    string roaming = Path.Combine(profile.Home, "AppData", "Roaming");
                    string[] before = Snapshot(profile);
                    int exit;
                    Dictionary<string, object> report = AgentProfile.Json(profile.RunAgent("--scan", out exit));

                    string[] expected =
                    {
                        "installation " + Path.Combine(profile.LocalApp, "Kingsoft", "WPS Office"),
                        "process wps.exe",
                        "service Service::wpscloudsvr",
                        @"scheduled_task \WPS Office Update Task",
                        @"startup HKCU\Software\Microsoft\Windows\CurrentVersion\Run::WPS Cloud",
                        @"startup HKLM\Software\Microsoft\Windows\CurrentVersion\Run::KingsoftUpdate",
                        @"registry HKCU\Software\Kingsoft",
                        @"registry HKLM\Software\Kingsoft",
                        @"registry HKCR\*\shellex\ContextMenuHandlers\Kingsoft",
                        @"file_association HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.docx\UserChoice",
                        "residual_file " + Path.Combine(profile.LocalApp, "Kingsoft"),
                        "residual_file " + Path.Combine(roaming, "Kingsoft"),
                        "residual_file " + Path.Combine(roaming, @"Microsoft\Windows\Start Menu\Programs\WPS Office"),
                        "residual_file " + Path.Combine(profile.Home, "Desktop", "WPS Office.lnk"),
                        "reinstall_source " + Path.Combine(profile.Home, "Downloads", "wps_setup.exe")
                    };
                    Assert.Equal(0, exit);
                    Assert.Equal(expected.OrderBy(s => s), Findings(report));
                    // An identical snapshot means the scan created, changed and deleted nothing
                    // outside the excluded paths.
                    Assert.Equal(before, Snapshot(profile));
                    // A scan must leave the seeded process running.
                    Assert.False(wps.HasExited);
                }
                finally
                {
                    wps.Kill();
                }
            }
        }

        [Fact]
        public void AuthorizedRemovalThroughTheApiRemovesEverySeededItemAndNothingElse()
        {
            // The listening agent is created before seeding and shares its profile, so Seed writes
            // into the home this agent uses.
            ListeningAgent listening = new ListeningAgent();
            AgentProfile profile = listening.Profile;
            string winstub = Path.Combine(profile.Home, ".winstub");
            using (Process wps = profile.Seed())
            {
                using (listening)
                {
                    string response = AgentProfile.Http("POST", "/v1/remove/execute",
                        "X-WDRT-Session-Token: " + listening.Pair() + "\r\n", "{\"dryRun\":false}");
                    Dictionary<string, object> report = (Dictionary<string, object>)AgentProfile.Json(AgentProfile.BodyOf(response))["report"];
                    IEnumerable<Dictionary<string, object>> actions = ((IEnumerable)report["executedActions"]).Cast<Dictionary<string, object>>();

                    Assert.Equal("authorized_removal", report["executionMode"]);
                    // The 15 actions match the 15 findings expected in the scan test above.
                    Assert.Equal(15, actions.Count());
                    Assert.All(actions, a => Assert.Equal("executed", a["status"]));
                }
                // The agent is killed when the inner using ends, and the seeded process must then
                // exit within five seconds.
                Assert.True(wps.WaitForExit(5000));
            }

            int exit;
            // A new agent run over the same profile finds nothing.
            Assert.Equal(new string[0], Findings(AgentProfile.Json(profile.RunAgent("--scan", out exit))));
            Assert.Equal("-s -u -all", File.ReadAllText(Path.Combine(winstub, "uninst.log")).Trim());
            Assert.Equal(Path.Combine(profile.LocalApp, "Kingsoft", "WPS Office", "kwpsshellext.dll"),
                File.ReadAllText(Path.Combine(winstub, "regsvr32.log")).Trim());

            // Each remaining file holds only the unrelated entry the seed put beside the
            // leftovers: one service and one task. The Run key keeps its OneDrive value, and
            // other_setup.exe stays.
            Assert.Equal(new[] { "Spooler Running" }, File.ReadAllLines(Path.Combine(winstub, "services")));
            Assert.Equal(new[] { @"\Microsoft\Windows\Defrag\ScheduledDefrag" }, File.ReadAllLines(Path.Combine(winstub, "tasks")));
            Assert.Contains("OneDrive", File.ReadAllText(Path.Combine(profile.Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml")));
            Assert.True(File.Exists(Path.Combine(profile.Home, "Downloads", "other_setup.exe")));
        }
    }
}
