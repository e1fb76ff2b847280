/*
 * Tests the agent's HTTP API over a raw socket against one agent started with --listen. xUnit
 * builds a single ListeningAgent for the whole LoopbackApiTests class and disposes it afterwards,
 * so every test shares its process, its PIN, its profile and its count of wrong PINs. The lockout
 * test has its own agent, so the five wrong PINs it sends cannot lock the shared one. Session
 * calls first pair with the PIN to get a token, then pass that token in a header.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace FenroVo.WDRT.Agent.Tests
{
    public class LoopbackApiTests : IClassFixture<ListeningAgent>
    {
        private readonly ListeningAgent _listening;

        public LoopbackApiTests(ListeningAgent listening)
        {
            _listening = listening;
        }

        private string Token()
        {
            // Every call pairs again and returns a fresh header line ending in CRLF, ready for
            // Http's extraHeaders.
            return "X-WDRT-Session-Token: " + _listening.Pair() + "\r\n";
        }

        [Fact]
        public void ListenPrintsItsStatusAndPairsOnlyWithThePin()
        {
            Dictionary<string, object> status = AgentProfile.Json(_listening.StatusLine);
            Assert.Equal("listening", status["status"]);
            // The serializer yields JSON integers as int, so the literal compares equal.
            Assert.Equal(47831, status["port"]);
            Assert.Equal(ListeningAgent.Pin, status["pairingPin"]);

            string health = AgentProfile.Http("GET", "/v1/health");
            Assert.StartsWith("HTTP/1.1 200", health);
            Assert.Equal("online", AgentProfile.Json(AgentProfile.BodyOf(health))["status"]);

            Assert.Equal(true, AgentProfile.Json(AgentProfile.BodyOf(AgentProfile.Http("POST", "/v1/pair/request")))["requiresLocalPinApproval"]);
            // This class sends two wrong PINs to the shared agent, which keeps it below the five
            // that lock pairing.
            Assert.StartsWith("HTTP/1.1 401", AgentProfile.Http("POST", "/v1/pair/verify", "", "{\"pin\":\"000000\"}"));
            // The PIN wrapped in 9s contains the right digits but is not equal to it, so matching
            // must be exact, not by substring.
            Assert.StartsWith("HTTP/1.1 401", AgentProfile.Http("POST", "/v1/pair/verify", "", "{\"pin\":\"9" + ListeningAgent.Pin + "9\"}"));
            // A session token is 64 lowercase hex characters.
            Assert.Matches("^[0-9a-f]{64}$", _listening.Pair());
        }

        [Fact]
        public void AClientThatDropsItsConnectionMidRequestLeavesTheAgentRunning()
        {
            using (TcpClient client = new TcpClient("127.0.0.1", WdrtSecurityGuard.LoopbackPort))
            {
                // The headers are never ended with a blank line, so the agent is left waiting for
                // the rest of the request.
                byte[] partial = Encoding.ASCII.GetBytes("POST /v1/pair/verify HTTP/1.1\r\nHost: 127.0.0.1\r\n");
                client.GetStream().Write(partial, 0, partial.Length);
                Thread.Sleep(300);
                // A zero-second linger makes closing the socket reset the connection instead of
                // ending it gracefully.
                client.LingerState = new LingerOption(true, 0);
            }
            Thread.Sleep(1000);
            // After a second the agent must still be running and still answering other clients.
            Assert.False(_listening.Agent.HasExited);
            Assert.StartsWith("HTTP/1.1 200", AgentProfile.Http("GET", "/v1/health"));
        }

        [Fact]
        public void SessionEndpointsNeedTheSessionToken()
        {
            Assert.StartsWith("HTTP/1.1 401", AgentProfile.Http("POST", "/v1/scan/start"));
            Assert.StartsWith("HTTP/1.1 401", AgentProfile.Http("POST", "/v1/scan/start", "X-WDRT-Session-Token: forged\r\n"));

            string scan = AgentProfile.Http("POST", "/v1/scan/start", Token());
            Assert.StartsWith("HTTP/1.1 200", scan);
            Assert.StartsWith("WDRT-SCAN-", (string)((Dictionary<string, object>)AgentProfile.Json(AgentProfile.BodyOf(scan))["report"])["reportId"]);
            // With a valid token, an unknown path gives 404, not 401.
            Assert.StartsWith("HTTP/1.1 404", AgentProfile.Http("GET", "/v1/unknown", Token()));
        }

        [Fact]
        public void DryRunRemovalSavesAPendingReportAndChangesNothing()
        {
            // The fixture's Home is the agent's HOME, so the installer lands where the agent's
            // scan looks.
            string installer = Path.Combine(_listening.Profile.Home, "Downloads", "wps_setup.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(installer));
            File.WriteAllText(installer, "");

            Dictionary<string, object> result = AgentProfile.Json(AgentProfile.BodyOf(
                AgentProfile.Http("POST", "/v1/remove/execute", Token(), "{\"dryRun\":true}")));
            Dictionary<string, object> report = (Dictionary<string, object>)result["report"];
            // Single requires the installer to be the only action in the shared profile.
            Dictionary<string, object> action = ((IEnumerable)report["executedActions"]).Cast<Dictionary<string, object>>().Single();

            Assert.Equal("dry_run", report["executionMode"]);
            Assert.Equal("simulated_dry_run", action["status"]);
            Assert.Equal(installer, action["targetPath"]);
            // In dry-run mode the target stays on disk.
            Assert.True(File.Exists(installer));
            string saved = (string)result["savedPath"];
            Assert.True(File.Exists(saved));

            string pending = AgentProfile.BodyOf(AgentProfile.Http("GET", "/v1/reports/pending", Token()));
            // A pending report is identified by the file name of its saved path, without the
            // extension.
            Assert.Contains(((IEnumerable)AgentProfile.Json(pending)["reports"]).Cast<Dictionary<string, object>>(),
                r => (string)r["reportId"] == Path.GetFileNameWithoutExtension(saved));
        }

        [Fact]
        public void HostAndOriginGuardsAndCors()
        {
            // The connection is loopback in both cases; only the Host header differs, and a bare
            // localhost with no port is accepted.
            Assert.StartsWith("HTTP/1.1 403", AgentProfile.Http("GET", "/v1/health", "", "", "evil.example:47831"));
            Assert.StartsWith("HTTP/1.1 200", AgentProfile.Http("GET", "/v1/health", "", "", "localhost"));

            string foreign = AgentProfile.Http("GET", "/v1/health", "Origin: https://evil.example\r\n");
            Assert.StartsWith("HTTP/1.1 403", foreign);
            // A refused origin gets no CORS header at all.
            Assert.DoesNotContain("Access-Control-Allow-Origin", foreign);

            string allowed = AgentProfile.Http("GET", "/v1/health", "Origin: https://fenrovo.net\r\n");
            Assert.StartsWith("HTTP/1.1 200", allowed);
            Assert.Contains("Access-Control-Allow-Origin: https://fenrovo.net\r\n", allowed);

            // A preflight for a session endpoint must allow the custom token header.
            string preflight = AgentProfile.Http("OPTIONS", "/v1/scan/start", "Origin: http://localhost:3000\r\n");
            Assert.StartsWith("HTTP/1.1 204", preflight);
            Assert.Contains("Access-Control-Allow-Headers: Content-Type, X-WDRT-Session-Token", preflight);
        }
    }

    public class PairingLockoutTests
    {
        [Fact]
        public void FiveWrongPinsLockPairingUntilTheAgentRestarts()
        {
            // A separate agent keeps the lockout from reaching the shared class fixture.
            using (ListeningAgent listening = new ListeningAgent())
            {
                // The PINs 000000 to 000004 are five distinct wrong ones; after them even the
                // right PIN gets 401 with a restart message.
                for (int i = 0; i < 5; i++)
                    Assert.StartsWith("HTTP/1.1 401", AgentProfile.Http("POST", "/v1/pair/verify", "", "{\"pin\":\"00000" + i + "\"}"));
                string refused = AgentProfile.Http("POST", "/v1/pair/verify", "", "{\"pin\":\"" + ListeningAgent.Pin + "\"}");
                Assert.StartsWith("HTTP/1.1 401", refused);
                Assert.Contains("restart the agent", refused);
            }
        }
    }
}
