/*
 * Drives the standalone window in the test process itself, so the files it seeds land in the
 * runner's own home rather than in an AgentProfile. The test starts a loopback server, shows the
 * form over it, then clicks the buttons in order. Each step reads the form's console text and
 * checks it against the step before. The scan count feeds the dry-run check, and the saved report
 * path feeds the export check. Work that finishes outside the click is awaited by pumping window
 * messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FenroVo.WDRT.Agent.Tests
{
    /// <summary>Runs in the test run's own profile, with the window under Xvfb.</summary>
    public class DashboardTests
    {
        /// <summary>
        /// Searches the control tree depth first and returns the first control of type T that
        /// matches, looking inside nested containers, or null when none does.
        /// </summary>
        private static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                T found = c as T;
                if (found != null && match(found)) return found;
                found = Find(c, match);
                if (found != null) return found;
            }
            return null;
        }

        private static bool PumpUntil(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Messages are pumped every 50 ms for at most 10 seconds, and done is asked once more
            // at the end, so a condition met exactly at the deadline still passes.
            while (!done() && watch.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return done();
        }

        [Fact]
        public void ButtonsAndPairingRequestsAreLoggedToTheConsole()
        {
            // This is the runner's real profile, so the installer and shortcut stay there after
            // the test.
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string installer = Path.Combine(home, "Downloads", "wps_setup.exe");
            string shortcut = Path.Combine(home, "Desktop", "WPS Office.lnk");
            foreach (string file in new[] { installer, shortcut })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "");
            }

            WdrtLoopbackServer server = new WdrtLoopbackServer();
            server.Start();
            try
            {
                using (WdrtStandaloneForm form = new WdrtStandaloneForm(server))
                {
                    form.Show();
                    // The predicate accepts any TextBox, so the console must be the first TextBox
                    // in depth-first order.
                    TextBox console = Find<TextBox>(form, t => true);
                    Func<string, Button> button = text => Find<Button>(form, b => b.Text == text);
                    Assert.Equal("Web Pairing PIN: " + server.ActivePairingPin, Find<Label>(form, l => l.Text.StartsWith("Web Pairing PIN")).Text);

                    button("1. Deep Scan (Standalone)").PerformClick();
                    Assert.Contains("wps_setup.exe -> " + installer, console.Text);
                    Assert.Contains("WPS Office.lnk -> " + shortcut, console.Text);
                    int found = int.Parse(Regex.Match(console.Text, @"Detected components: (\d+)").Groups[1].Value);

                    button("2. Dry Run Preview").PerformClick();
                    // Each detected component must produce exactly one simulated line, so 3
                    // components give 3 matches.
                    Assert.Equal(found, Regex.Matches(console.Text, @"\[SIMULATED_DRY_RUN\]").Count);
                    string report = Regex.Match(console.Text, "Report saved locally: (.*)").Groups[1].Value.Trim();
                    Assert.True(File.Exists(report));

                    string explorerLog = Path.Combine(home, ".winstub", "explorer.log");
                    button("4. Export Report Folder").PerformClick();
                    // The test waits until explorer.log under .winstub holds exactly the folder of
                    // the saved report.
                    Assert.True(PumpUntil(() => File.Exists(explorerLog) && File.ReadAllText(explorerLog).Trim() == Path.GetDirectoryName(report)));

                    AgentProfile.Http("POST", "/v1/pair/request", "Origin: https://fenrovo.net\r\n");
                    // The request is answered on the server's side, so the console line is awaited
                    // with the message pump running.
                    Assert.True(PumpUntil(() => console.Text.Contains("Pairing requested by https://fenrovo.net")));
                }
            }
            finally
            {
                // Stopping in finally frees the loopback port even when an assertion fails.
                server.Stop();
            }
        }
    }
}
