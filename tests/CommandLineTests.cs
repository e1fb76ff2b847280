/*
 * Runs the agent binary once per test in a fresh profile and checks its exit code and printed
 * output for --version, --self-test and --scan. Because the profile is new, the scan test sees a
 * machine with nothing to find.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace FenroVo.WDRT.Agent.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void VersionPrintsTheVersionLine()
        {
            int exit;
            Assert.Equal("FenroVo-WDRT-Agent v2.4.0", new AgentProfile().RunAgent("--version", out exit).Trim());
            Assert.Equal(0, exit);
        }

        [Fact]
        public void SelfTestVerifiesTheGuardsAndSavesADryRunReport()
        {
            AgentProfile profile = new AgentProfile();
            int exit;
            Dictionary<string, object> result = AgentProfile.Json(profile.RunAgent("--self-test", out exit));

            Assert.Equal(0, exit);
            Assert.Equal(true, result["securityGuardsVerified"]);
            string report = (string)result["dryRunReportSaved"];
            // The report folder sits under LocalApp because the child's XDG_DATA_HOME points
            // there.
            Assert.Equal(Path.Combine(profile.LocalApp, "FenroVo", "WDRT", "reports"), Path.GetDirectoryName(report));
            Assert.True(File.Exists(report));
        }

        [Fact]
        public void ScanOnAnEmptyProfileReportsNothing()
        {
            int exit;
            Dictionary<string, object> report = AgentProfile.Json(new AgentProfile().RunAgent("--scan", out exit));

            Assert.Equal(0, exit);
            Assert.Equal("CLI-SCAN", report["reportId"]);
            Assert.Equal("dry_run", report["executionMode"]);
            Assert.Equal(false, report["wpsDetected"]);
            // The serializer returns JSON arrays as non-generic collections, hence the cast to
            // IEnumerable.
            Assert.Empty((IEnumerable)report["findings"]);
        }
    }
}
