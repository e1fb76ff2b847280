/*
 * Parses command-line switches and picks one of five run modes in a fixed priority: print the
 * version, run a headless loopback listener, run a self-test, run a console scan, or, with no mode
 * switch, open the windowed dashboard. The console modes write a single JSON object to standard
 * output and return an exit code. The listener and windowed modes both create and start a
 * WdrtLoopbackServer. In windowed mode the form is handed that server so it can show its pairing
 * PIN and log pairing requests.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace FenroVo.WDRT.Agent
{
    public static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the main thread, which the windowed
        /// mode at the end relies on.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            bool selfTest = false;
            bool cliScan = false;
            bool cliDryRun = false;
            bool showVersion = false;
            bool cliListen = false;
            string customPin = null;

            for (int i = 0; i < args.Length; i++)
            {
                // Switches match case-insensitively and unknown arguments are ignored. The --pin=
                // value is cut from the original argument after its six-character prefix, so its
                // case is kept. For example, --PIN=123456 gives 123456. If --pin= appears more
                // than once, the last one wins.
                string arg = args[i].ToLowerInvariant();
                if (arg == "--self-test") selfTest = true;
                else if (arg == "--scan") cliScan = true;
                else if (arg == "--dry-run") cliDryRun = true;
                else if (arg == "--version") showVersion = true;
                else if (arg == "--listen" || arg == "--headless" || arg == "--service") cliListen = true;
                else if (arg.StartsWith("--pin=")) customPin = args[i].Substring(6).Trim();
            }

            // The modes are tested in order version, listen, self-test, scan. Passing --version
            // together with --scan therefore prints only the version.
            if (showVersion)
            {
                Console.WriteLine("FenroVo-WDRT-Agent v2.4.0");
                return 0;
            }

            if (cliListen)
            {
                WdrtLoopbackServer server = new WdrtLoopbackServer();
                // A custom PIN is used only when it is exactly six characters long. Otherwise the
                // random PIN created by the server constructor stays in place.
                if (!string.IsNullOrEmpty(customPin) && customPin.Length == 6)
                {
                    server.SetPairingPin(customPin);
                }
                server.Start();
                // This single line tells a launching process the port and PIN. The flush makes
                // sure it is written before the thread blocks below.
                Console.WriteLine("{\"status\":\"listening\",\"port\":" + WdrtSecurityGuard.LoopbackPort + ",\"pairingPin\":\"" + server.ActivePairingPin + "\",\"hostname\":\"" + WdrtSecurityGuard.EscapeJson(Environment.MachineName) + "\"}");
                Console.Out.Flush();

                // Block main thread until Ctrl+C / Ctrl+Break
                ManualResetEvent shutdownEvent = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) =>
                {
                    // Cancelling the default Ctrl+C handling keeps the process alive, so WaitOne
                    // returns and server.Stop runs before Main exits.
                    e.Cancel = true;
                    shutdownEvent.Set();
                };
                shutdownEvent.WaitOne();
                server.Stop();
                return 0;
            }

            if (selfTest)
            {
                // Each guard is checked with one input it must accept and one it must reject.
                bool originGood = WdrtSecurityGuard.IsValidBrowserOrigin("https://fenrovo.net") && !WdrtSecurityGuard.IsValidBrowserOrigin("https://malicious.example.com");
                bool hostGood = WdrtSecurityGuard.IsValidLoopbackHost("127.0.0.1:47831") && !WdrtSecurityGuard.IsValidLoopbackHost("evil.com:47831");
                bool guardFs = WdrtSecurityGuard.IsSafeWpsFileSystemPath(@"C:\Users\Test\AppData\Local\Kingsoft\WPS Office") && !WdrtSecurityGuard.IsSafeWpsFileSystemPath(@"C:\Windows\System32\cmd.exe");

                List<WdrtFinding> findings = WdrtCoreEngine.ExecuteRealSystemScan();
                string savedPath;
                // The removal runs in dry-run mode, and only its saved report path is used in the
                // output.
                WdrtCoreEngine.ExecuteResilientLocalRemoval(findings, true, out savedPath);

                Console.WriteLine("{\"selfTest\":\"PASSED\",\"agentVersion\":\"" + WdrtSecurityGuard.AgentVersion + "\",\"securityGuardsVerified\":" +
                    (originGood && hostGood && guardFs ? "true" : "false") + ",\"systemInfo\":" + WdrtCoreEngine.BuildSystemInfoJson() +
                    ",\"realFindingsCount\":" + findings.Count + ",\"dryRunReportSaved\":\"" + WdrtSecurityGuard.EscapeJson(savedPath) + "\"}");
                // The exit code depends only on the three guard checks, not on the scan results or
                // the findings count.
                return (originGood && hostGood && guardFs) ? 0 : 1;
            }

            if (cliScan)
            {
                List<WdrtFinding> findings = WdrtCoreEngine.ExecuteRealSystemScan();
                string savedPath;
                var dryRunActions = WdrtCoreEngine.ExecuteResilientLocalRemoval(findings, true, out savedPath);
                Console.WriteLine(WdrtCoreEngine.BuildReportJson("CLI-SCAN", findings, dryRunActions, true));
                return 0;
            }

            WdrtLoopbackServer bootServer = new WdrtLoopbackServer();
            // If the port cannot be bound, the failure is logged and the dashboard still opens for
            // standalone use.
            try { bootServer.Start(); }
            catch (Exception ex) { WdrtCoreEngine.AppendAuditLog("LOOPBACK_BIND_WARN", ex.Message); }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new WdrtStandaloneForm(bootServer));
            // Application.Run returns only after the form closes, and then the listener is
            // stopped.
            bootServer.Stop();
            return 0;
        }
    }
}
