/*
 * Runs a minimal HTTP/1.1 server on the loopback address that lets a browser page pair with the
 * agent, then trigger scans and removals. A background thread accepts connections and hands each
 * one to the thread pool. There HandleClient reads one request, applies the Host and Origin
 * checks, and routes by path. Pairing state is shared across those threads: the PIN and a session
 * token derived from it are set together, and the verify endpoint compares PINs under a lock and
 * counts failures. The scan, remove and pending-report endpoints need SessionApproved plus a
 * matching token header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace FenroVo.WDRT.Agent
{
    /// <summary>
    /// Highly secure, zero-dependency HTTP Loopback Server binding EXCLUSIVELY to 127.0.0.1.
    /// Protects against DNS Rebinding and malicious cross-origin parsing.
    /// </summary>
    public sealed class WdrtLoopbackServer
    {
        private TcpListener _listener;
        private Thread _thread;
        /// <summary>
        /// Written by Start and Stop and read by the accept thread; volatile so the loop sees the
        /// change.
        /// </summary>
        private volatile bool _running;
        // Wrong PINs are counted; once the limit is reached no PIN is accepted until the agent restarts.
        private const int MaxFailedPinAttempts = 5;
        /// <summary>
        /// Requests run concurrently on pool threads, so the failure counter is only read and
        /// changed under this lock.
        /// </summary>
        private readonly object _pinLock = new object();
        private int _failedPinAttempts;

        public string ActivePairingPin { get; private set; }
        /// <summary>
        /// Set to true by a successful PIN verify. Approval covers the whole agent, not one origin.
        /// </summary>
        public bool SessionApproved { get; set; }
        public string ActiveSessionToken { get; private set; }

        /// <summary>
        /// Raised on a thread-pool thread with the request's Origin, which may be empty. Handlers
        /// that touch UI must marshal back to the UI thread.
        /// </summary>
        public event Action<string> OnPairingRequested;

        public WdrtLoopbackServer()
        {
            // Sets ActivePairingPin and ActiveSessionToken before Start, so every request path
            // sees non-null values.
            RegeneratePairingPin();
        }

        public void SetPairingPin(string pin)
        {
            // A PIN that is null, empty or not exactly six characters is ignored, and the current
            // PIN and token stay unchanged.
            if (string.IsNullOrEmpty(pin) || pin.Length != 6) return;
            ActivePairingPin = pin;
            // A new token is derived with every PIN change, so a token issued for the previous PIN
            // stops matching the gate in HandleClient.
            ActiveSessionToken = WdrtSecurityGuard.ComputeHmacHex(ActivePairingPin, Environment.MachineName + ":" + DateTime.UtcNow.Ticks);
        }

        public void RegeneratePairingPin()
        {
            byte[] rnd = new byte[4];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(rnd);
            }
            // The modulo maps into 0..899999 and the offset into 100000..999999, so any PIN
            // produced has six digits. For example, 1234567 % 900000 = 334567, and adding 100000
            // gives 434567.
            int val = Math.Abs(BitConverter.ToInt32(rnd, 0)) % 900000 + 100000;
            ActivePairingPin = val.ToString();
            ActiveSessionToken = WdrtSecurityGuard.ComputeHmacHex(ActivePairingPin, Environment.MachineName + ":" + DateTime.UtcNow.Ticks);
        }

        public void Start()
        {
            // A second Start while the server is running does nothing.
            if (_running) return;
            _running = true;
            // Binding to IPAddress.Loopback means other machines on the network cannot connect to
            // this port.
            _listener = new TcpListener(IPAddress.Loopback, WdrtSecurityGuard.LoopbackPort);
            _listener.Start();
            // A background thread does not keep the process alive once Main returns.
            _thread = new Thread(ListenLoop) { IsBackground = true };
            _thread.Start();
            WdrtCoreEngine.AppendAuditLog("LOOPBACK_SERVER_STARTED", "127.0.0.1:" + WdrtSecurityGuard.LoopbackPort);
        }

        public void Stop()
        {
            // The flag is cleared before the listener stops. The exception that then breaks the
            // blocked AcceptTcpClient is treated as shutdown, and the loop ends.
            _running = false;
            try { if (_listener != null) _listener.Stop(); } catch { }
        }

        private void ListenLoop()
        {
            while (_running)
            {
                try
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    // Each connection gets its own pool work item, so a slow request does not hold
                    // up accepting new ones.
                    ThreadPool.QueueUserWorkItem(_ => HandleClient(client));
                }
                catch
                {
                    // Accept errors that happen while the server is still running are swallowed,
                    // and the loop keeps accepting.
                    if (!_running) break;
                }
            }
        }

        private void HandleClient(TcpClient client)
        {
            // Disposing the reader, stream and client closes the connection after exactly one
            // request; there is no keep-alive.
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                try
                {
                    // A request line with fewer than two space-separated parts is dropped with no
                    // response.
                    string requestLine = reader.ReadLine();
                    if (string.IsNullOrEmpty(requestLine)) return;

                    string[] parts = requestLine.Split(' ');
                    if (parts.Length < 2) return;

                    string method = parts[0].ToUpperInvariant();
                    // The path includes any query string. Routes below match with StartsWith, so
                    // /v1/health?x=1 and /v1/healthz both reach the health branch.
                    string path = parts[1];
                    string host = "";
                    string origin = "";
                    string sessionToken = "";
                    int contentLength = 0;

                    string header;
                    // Headers are read up to the blank line. A line without a colon, or starting
                    // with a colon, is skipped, and a repeated header keeps its last value. A
                    // Content-Length that does not parse leaves contentLength at 0.
                    while (!string.IsNullOrEmpty(header = reader.ReadLine()))
                    {
                        int colonIdx = header.IndexOf(':');
                        if (colonIdx > 0)
                        {
                            string key = header.Substring(0, colonIdx).Trim();
                            string val = header.Substring(colonIdx + 1).Trim();
                            if (key.Equals("Host", StringComparison.OrdinalIgnoreCase)) host = val;
                            else if (key.Equals("Origin", StringComparison.OrdinalIgnoreCase)) origin = val;
                            else if (key.Equals("X-WDRT-Session-Token", StringComparison.OrdinalIgnoreCase)) sessionToken = val;
                            else if (key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) int.TryParse(val, out contentLength);
                        }
                    }

                    // 1. DNS Rebinding Guard: Reject any Host that is not 127.0.0.1 or localhost
                    if (!WdrtSecurityGuard.IsValidLoopbackHost(host))
                    {
                        // The Origin is still passed on, but WriteHttpResponse adds CORS headers
                        // only if that origin validates.
                        WriteHttpResponse(stream, 403, origin, "{\"success\":false,\"error\":\"Forbidden Host header (DNS rebinding guard)\"}");
                        return;
                    }

                    // 2. Browser CORS Origin Check
                    if (!string.IsNullOrEmpty(origin) && !WdrtSecurityGuard.IsValidBrowserOrigin(origin))
                    {
                        // Requests with no Origin header, such as from non-browser clients, skip
                        // this check. A rejected origin gets no CORS headers, so its page cannot
                        // read this body.
                        WriteHttpResponse(stream, 403, "", "{\"success\":false,\"error\":\"Origin not authorized\"}");
                        return;
                    }

                    // CORS Preflight
                    if (method == "OPTIONS")
                    {
                        // A preflight is answered with 204 and CORS headers but no body, and it
                        // needs no session token.
                        WriteHttpResponse(stream, 204, origin, "");
                        return;
                    }

                    string body = "";
                    // The body is read only for lengths 1 to 65535; zero or a larger length leaves
                    // it empty. It keeps only as many characters as this single Read returned.
                    if (contentLength > 0 && contentLength < 65536)
                    {
                        char[] buffer = new char[contentLength];
                        int read = reader.Read(buffer, 0, contentLength);
                        body = new string(buffer, 0, read);
                    }

                    // Endpoint Routing
                    if (path.StartsWith("/v1/health"))
                    {
                        // The health and both pairing endpoints come before the token gate, so any
                        // request that passed the Host and Origin checks can reach them. Health
                        // counts the *.json files in pending_sync, or reports 0 if that folder
                        // does not exist.
                        string pendingPath = Path.Combine(WdrtCoreEngine.GetStorageDirectory(), "pending_sync");
                        int pendingCount = Directory.Exists(pendingPath) ? Directory.GetFiles(pendingPath, "*.json").Length : 0;
                        string hJson = "{\"success\":true,\"status\":\"online\",\"paired\":" + (SessionApproved ? "true" : "false") + 
                                       ",\"pendingOfflineReports\":" + pendingCount + ",\"systemInfo\":" + WdrtCoreEngine.BuildSystemInfoJson() + "}";
                        WriteHttpResponse(stream, 200, origin, hJson);
                        return;
                    }

                    if (path.StartsWith("/v1/pair/request") && method == "POST")
                    {
                        // The PIN is not sent back here. The page must get it from the user, who
                        // reads it on the dashboard or in the listener's startup line.
                        if (OnPairingRequested != null) OnPairingRequested.Invoke(origin);
                        string pReq = "{\"success\":true,\"requiresLocalPinApproval\":true,\"agentHostname\":\"" + WdrtSecurityGuard.EscapeJson(Environment.MachineName) + "\"}";
                        WriteHttpResponse(stream, 200, origin, pReq);
                        return;
                    }

                    if (path.StartsWith("/v1/pair/verify") && method == "POST")
                    {
                        // Accepts both "pin":"123456" and "pin":123456. The first run of digits
                        // after the key is compared as a string, so extra digits make it fail.
                        Match pinField = Regex.Match(body, "\"pin\"\\s*:\\s*\"?([0-9]+)");
                        bool lockedOut, pinAccepted;
                        lock (_pinLock)
                        {
                            // The lockout is checked and counted inside one lock, so concurrent
                            // guesses cannot slip past the limit. Every rejection counts,
                            // including a missing pin field or an attempt made while locked. After
                            // five wrong PINs, even the correct one is refused.
                            lockedOut = _failedPinAttempts >= MaxFailedPinAttempts;
                            pinAccepted = !lockedOut && pinField.Success && pinField.Groups[1].Value == ActivePairingPin;
                            if (!pinAccepted) _failedPinAttempts++;
                        }
                        if (pinAccepted)
                        {
                            // From here on, any caller that presents the returned token passes the
                            // gate below.
                            SessionApproved = true;
                            WdrtCoreEngine.AppendAuditLog("SESSION_PAIRED", "Origin=" + origin);
                            string pOk = "{\"success\":true,\"sessionToken\":\"" + ActiveSessionToken + "\",\"systemInfo\":" + WdrtCoreEngine.BuildSystemInfoJson() + "}";
                            WriteHttpResponse(stream, 200, origin, pOk);
                        }
                        else
                        {
                            WriteHttpResponse(stream, 401, origin, lockedOut
                                ? "{\"success\":false,\"error\":\"Too many wrong PINs: restart the agent to pair\"}"
                                : "{\"success\":false,\"error\":\"Invalid 6-digit approval PIN\"}");
                        }
                        return;
                    }

                    // Require Session Token for sensitive action endpoints
                    if (!SessionApproved || !string.Equals(sessionToken, ActiveSessionToken, StringComparison.Ordinal))
                    {
                        // Unmatched paths also reach this gate. An unknown path sent without a
                        // valid token therefore gets 401 rather than 404.
                        WriteHttpResponse(stream, 401, origin, "{\"success\":false,\"error\":\"Unauthorized session token\"}");
                        return;
                    }

                    // Scan Endpoint: Executes 12-Module Machine-Level Discoveries
                    if (path.StartsWith("/v1/scan/start") && method == "POST")
                    {
                        // The scan report carries an empty action list, and its id embeds the
                        // current UTC time to the second.
                        List<WdrtFinding> list = WdrtCoreEngine.ExecuteRealSystemScan();
                        string fJson = WdrtCoreEngine.BuildReportJson("WDRT-SCAN-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"), list, new List<WdrtActionResult>(), true);
                        WriteHttpResponse(stream, 200, origin, "{\"success\":true,\"report\":" + fJson + "}");
                        return;
                    }

                    // Removal Endpoint: Executes OFFLINE-RESILIENT DISMANTLE
                    if (path.StartsWith("/v1/remove/execute") && method == "POST")
                    {
                        // It is a dry run only when the body contains exactly this text. Otherwise
                        // the removal runs for real.
                        bool dryRun = body.Contains("\"dryRun\":true");
                        // Removal acts on a fresh scan of the machine, not on any findings the
                        // page might send.
                        List<WdrtFinding> findings = WdrtCoreEngine.ExecuteRealSystemScan();
                        string savedPath;
                        List<WdrtActionResult> ops = WdrtCoreEngine.ExecuteResilientLocalRemoval(findings, dryRun, out savedPath);
                        string reportJson = WdrtCoreEngine.BuildReportJson("WDRT-RMV-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"), findings, ops, dryRun);
                        WriteHttpResponse(stream, 200, origin, "{\"success\":true,\"savedPath\":\"" + WdrtSecurityGuard.EscapeJson(savedPath) + "\",\"report\":" + reportJson + "}");
                        return;
                    }

                    if (path.StartsWith("/v1/reports/pending") && method == "GET")
                    {
                        string pend = Path.Combine(WdrtCoreEngine.GetStorageDirectory(), "pending_sync");
                        // Each file's text is inserted as-is between commas. The result is valid
                        // JSON only if every file holds exactly one JSON value.
                        string[] files = Directory.Exists(pend) ? Directory.GetFiles(pend, "*.json") : new string[0];
                        StringBuilder sb = new StringBuilder("{\"success\":true,\"reports\":[");
                        for (int i = 0; i < files.Length; i++)
                        {
                            if (i > 0) sb.Append(",");
                            sb.Append(File.ReadAllText(files[i], Encoding.UTF8));
                        }
                        sb.Append("]}");
                        WriteHttpResponse(stream, 200, origin, sb.ToString());
                        return;
                    }

                    // Reached by authenticated requests to an unknown path, or to a known path
                    // with the wrong method.
                    WriteHttpResponse(stream, 404, origin, "{\"success\":false,\"error\":\"Endpoint not found\"}");
                }
                catch (Exception ex)
                {
                    // The connection itself may be what failed, so this answer can throw too.
                    try { WriteHttpResponse(stream, 500, "", "{\"success\":false,\"error\":\"" + WdrtSecurityGuard.EscapeJson(ex.Message) + "\"}"); }
                    catch { }
                }
            }
        }

        private static void WriteHttpResponse(NetworkStream stream, int statusCode, string allowedOrigin, string jsonBody)
        {
            // Any code other than 200, 204, 401 and 403, such as 404 or 500, gets the reason text
            // Error.
            string status = statusCode == 200 ? "OK" : (statusCode == 403 ? "Forbidden" : (statusCode == 401 ? "Unauthorized" : (statusCode == 204 ? "No Content" : "Error")));
            byte[] bodyBytes = Encoding.UTF8.GetBytes(jsonBody ?? "");
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("HTTP/1.1 {0} {1}\r\n", statusCode, status);
            sb.Append("Content-Type: application/json; charset=utf-8\r\n");
            // Content-Length counts UTF-8 bytes, which can be more than the character count.
            sb.AppendFormat("Content-Length: {0}\r\n", bodyBytes.Length);
            // Matches HandleClient closing the connection after one response.
            sb.Append("Connection: close\r\n");

            // CORS headers go out only for an origin that passes the same check HandleClient
            // applies.
            if (!string.IsNullOrEmpty(allowedOrigin) && WdrtSecurityGuard.IsValidBrowserOrigin(allowedOrigin))
            {
                sb.AppendFormat("Access-Control-Allow-Origin: {0}\r\n", allowedOrigin);
                sb.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
                sb.Append("Access-Control-Allow-Headers: Content-Type, X-WDRT-Session-Token, X-WDRT-CSRF-Nonce\r\n");
                // Answers browsers that ask permission before a public page reaches a
                // private-network address. Max-Age lets the preflight be cached for 86400 seconds.
                sb.Append("Access-Control-Allow-Private-Network: true\r\n");
                sb.Append("Access-Control-Max-Age: 86400\r\n");
            }
            sb.Append("\r\n");

            byte[] headerBytes = Encoding.UTF8.GetBytes(sb.ToString());
            stream.Write(headerBytes, 0, headerBytes.Length);
            if (bodyBytes.Length > 0) stream.Write(bodyBytes, 0, bodyBytes.Length);
        }
    }
}
