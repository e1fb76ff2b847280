/*
 * Builds the desktop window: a header showing host, OS, privilege level and the server's pairing
 * PIN, a row of four action buttons, and a read-only log box. The buttons call the same
 * WdrtCoreEngine scan and removal routines the HTTP endpoints use, running them directly on the UI
 * thread. Each finding or action result is written to the log. The last scan result is kept so the
 * dry-run and removal buttons can reuse it, and the server's pairing-request event is forwarded to
 * the log through BeginInvoke.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FenroVo.WDRT.Agent
{
    /// <summary>
    /// Highly secured standalone Professional Dashboard Form for direct offline/online dismantling.
    /// </summary>
    public sealed class WdrtStandaloneForm : Form
    {
        private readonly WdrtLoopbackServer _server;
        private readonly Label _lblStatus;
        private readonly Label _lblPin;
        private readonly TextBox _txtConsole;
        /// <summary>
        /// Starts empty, so the first dry run or removal performs its own scan.
        /// </summary>
        private System.Collections.Generic.List<WdrtFinding> _lastFindings = new System.Collections.Generic.List<WdrtFinding>();

        public WdrtStandaloneForm(WdrtLoopbackServer server)
        {
            _server = server;
            this.Text = "FenroVo WDRT v2.4.0 — WPS Office Deep Removal Agent (Standalone + Web Host)";
            this.Size = new Size(860, 620);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(11, 13, 20);
            this.ForeColor = Color.FromArgb(241, 245, 249);
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            // Header Panel
            Panel header = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.FromArgb(18, 21, 32), Padding = new Padding(16) };
            Label lblTitle = new Label
            {
                Text = "FenroVo WDRT — WPS Office Deep Removal Utility",
                Font = new Font("Segoe UI", 14.0f, FontStyle.Bold),
                ForeColor = Color.FromArgb(249, 115, 22),
                AutoSize = true,
                Location = new Point(16, 14)
            };

            // OS family, architecture and elevation are read once here, so the label shows their
            // values at construction time.
            _lblStatus = new Label
            {
                Text = "Host: " + Environment.MachineName + " | OS: " + WdrtWindowsCompat.DetectOsFamily() + " (" + WdrtWindowsCompat.GetArchitecture() + ") | Admin: " + (WdrtWindowsCompat.IsElevatedAdministrator() ? "Elevated Administrator" : "Standard User") + " | Loopback API: 127.0.0.1:47831",
                ForeColor = Color.FromArgb(148, 163, 184),
                AutoSize = true,
                Location = new Point(16, 48)
            };

            _lblPin = new Label
            {
                Text = "Web Pairing PIN: " + _server.ActivePairingPin,
                Font = new Font("Consolas", 12.0f, FontStyle.Bold),
                ForeColor = Color.FromArgb(16, 185, 129),
                AutoSize = true,
                Location = new Point(620, 22)
            };

            header.Controls.Add(lblTitle);
            header.Controls.Add(_lblStatus);
            header.Controls.Add(_lblPin);

            // Actions Panel
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(12, 10, 12, 10), BackColor = Color.FromArgb(15, 17, 26) };
            
            Button btnScan = CreateButton("1. Deep Scan (Standalone)", Color.FromArgb(37, 99, 235));
            btnScan.Click += (s, e) => RunStandaloneScan();

            Button btnDryRun = CreateButton("2. Dry Run Preview", Color.FromArgb(217, 119, 6));
            btnDryRun.Click += (s, e) => RunStandaloneRemoval(true);

            Button btnRemove = CreateButton("3. Authorized Removal (Offline-Safe)", Color.FromArgb(220, 38, 38));
            btnRemove.Click += (s, e) => RunStandaloneRemoval(false);

            Button btnReport = CreateButton("4. Export Report Folder", Color.FromArgb(16, 185, 129));
            // Opens Explorer on the reports folder under the engine's storage directory.
            btnReport.Click += (s, e) => System.Diagnostics.Process.Start("explorer.exe", Path.Combine(WdrtCoreEngine.GetStorageDirectory(), "reports"));

            actions.Controls.Add(btnScan);
            actions.Controls.Add(btnDryRun);
            actions.Controls.Add(btnRemove);
            actions.Controls.Add(btnReport);

            // Console Terminal
            _txtConsole = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(8, 10, 15),
                ForeColor = Color.FromArgb(226, 232, 240),
                Font = new Font("Consolas", 10.0f),
                BorderStyle = BorderStyle.None
            };

            // Docking is laid out from the last-added control back to the first. The header
            // therefore takes the top edge, the actions sit beneath it, and the console fills what
            // is left. Changing the add order changes the layout.
            this.Controls.Add(_txtConsole);
            this.Controls.Add(actions);
            this.Controls.Add(header);

            LogLine("FenroVo WDRT Standalone & Web-Integrated Agent Initialized.");
            LogLine("Loopback API bound exclusively to http://127.0.0.1:" + WdrtSecurityGuard.LoopbackPort);
            LogLine("Offline Resilience: Removal operations continue locally even if browser/internet disconnects.");
            LogLine("Enter Pairing PIN [" + _server.ActivePairingPin + "] on https://fenrovo.net/wps-removal or operate directly below.");

            // Raised on a server thread, so the log line is marshalled to the UI thread.
            _server.OnPairingRequested += origin => BeginInvoke((Action)(() =>
                LogLine("Pairing requested by " + origin + ": enter PIN [" + _server.ActivePairingPin + "] on that site to approve.")));
        }

        private static Button CreateButton(string text, Color bg)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                BackColor = bg,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Padding = new Padding(8, 4, 8, 4),
                Margin = new Padding(0, 0, 10, 0)
            };
        }

        private void LogLine(string msg)
        {
            // Uses local time to the second, and AppendText scrolls the box to the new end. It
            // must run on the UI thread, which is why the server event goes through BeginInvoke.
            _txtConsole.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg + Environment.NewLine);
        }

        private void RunStandaloneScan()
        {
            LogLine("Starting 12-Module Deep Scan...");
            // Replaces the cached findings that the dry-run and removal buttons reuse.
            _lastFindings = WdrtCoreEngine.ExecuteRealSystemScan();
            LogLine("Scan complete. Detected components: " + _lastFindings.Count);
            foreach (var f in _lastFindings)
            {
                LogLine("  [" + f.Id + "] (" + f.EngineModule + ") " + f.ItemName + " -> " + f.TargetLocation);
            }
            // The clean verdict depends only on the scan returning an empty list.
            if (_lastFindings.Count == 0)
            {
                LogLine("VERDICT: CLEAN — No active WPS Office installations or residual services found on this machine.");
            }
        }

        private void RunStandaloneRemoval(bool dryRun)
        {
            // Cached findings from the last scan are reused. An empty cache triggers a new scan,
            // so after a scan that found nothing, each click scans again.
            if (_lastFindings.Count == 0)
            {
                _lastFindings = WdrtCoreEngine.ExecuteRealSystemScan();
            }

            // Only a real removal asks for confirmation; a dry run proceeds without a prompt.
            if (!dryRun)
            {
                DialogResult confirm = MessageBox.Show("Confirm authorized WPS Office removal?\n\nThis operation runs locally to completion even if internet disconnects, and saves a full report in %LocalAppData%\\FenroVo\\WDRT\\reports.", "FenroVo WDRT — Explicit User Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (confirm != DialogResult.Yes)
                {
                    LogLine("Removal cancelled by user.");
                    return;
                }
            }

            string reportPath;
            // The engine returns one result per action and sets reportPath through the out
            // parameter.
            System.Collections.Generic.List<WdrtActionResult> ops = WdrtCoreEngine.ExecuteResilientLocalRemoval(_lastFindings, dryRun, out reportPath);
            foreach (var op in ops)
            {
                // Status is upper-cased only for display in the log.
                LogLine("  [" + op.Status.ToUpperInvariant() + "] " + op.OperationType + ": " + op.Message);
            }
            LogLine("Report saved locally: " + reportPath);
            LogLine("Report queued in pending_sync (will only sync to FenroVo cloud upon your explicit consent).");
        }
    }
}
