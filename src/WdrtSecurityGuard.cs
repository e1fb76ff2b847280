/*
 * Gatekeeping helpers for a local agent. They check the Host and Origin headers of incoming
 * requests against fixed case-insensitive sets, and they screen file, registry and scheduled-task
 * targets by substring patterns tied to one office suite. They also sign payloads with HMAC-SHA256
 * and escape strings for hand-built JSON. Every member is static and pure, and the only shared
 * state is the read-only lists.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace FenroVo.WDRT.Agent
{
    public static class WdrtSecurityGuard
    {
        public const int LoopbackPort = 47831;
        public const string AgentVersion = "2.4.0";

        /// <summary>
        /// Entries carry no trailing slash, because IsValidBrowserOrigin strips one from the header
        /// before the lookup.
        /// </summary>
        private static readonly HashSet<string> AllowedOrigins = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "https://fenrovo.net", "https://toolsite.example", "https://www.toolsite.example",
            "http://localhost:3005", "http://127.0.0.1:3005", "http://localhost:3000"
        };

        /// <summary>
        /// Entries are matched against the whole trimmed Host header, so "localhost" passes with no
        /// port or with only this port; "localhost:8080" fails.
        /// </summary>
        private static readonly HashSet<string> AllowedHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "127.0.0.1:47831", "localhost:47831", "127.0.0.1", "localhost"
        };

        /// <summary>WPS extended allowlist.</summary>
        public static readonly string[] AllowedProcessNames = new[]
        {
            "wps", "et", "wpp", "wpspdf", "wpscloudsvr", "wpscenter", "wpsupdate", "wpsnotify",
            "ksolaunch", "qingbang", "wpsonline", "ksobackup", "ksotray", "wpsrenderer", "wpscloud"
        };

        public static readonly string[] AllowedServiceNames = new[]
        {
            "wpscloudsvr", "Kingsoft_WPS_UpdateService", "WPSOfficeService", "KingsoftCloudService"
        };

        public static bool IsValidLoopbackHost(string hostHeader)
        {
            if (string.IsNullOrEmpty(hostHeader))
                return false;
            return AllowedHosts.Contains(hostHeader.Trim());
        }

        public static bool IsValidBrowserOrigin(string originHeader)
        {
            if (string.IsNullOrEmpty(originHeader))
                return false;
            return AllowedOrigins.Contains(originHeader.Trim().TrimEnd('/'));
        }

        public static bool IsSafeWpsFileSystemPath(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
                return false;
            // This rejects any ".." substring, including harmless names such as "a..b".
            if (fullPath.Contains(".."))
                return false;
            // Slashes are normalized and the text lowercased first, so "C:/Users/X/AppData/..." is
            // tested the same as its backslash form. Each test is a substring anywhere in the
            // path, not a prefix from the drive root.
            string p = fullPath.Replace('/', '\\').ToLowerInvariant();
            return p.Contains("\\appdata\\local\\kingsoft")
                || p.Contains("\\appdata\\roaming\\kingsoft")
                || p.Contains("\\programdata\\kingsoft")
                || p.Contains("\\program files\\kingsoft")
                || p.Contains("\\program files (x86)\\kingsoft")
                || p.Contains("\\start menu\\programs\\wps office")
                || p.Contains("\\desktop\\wps office")
                || p.Contains("\\temp\\kingsoft")
                || p.Contains("\\temp\\wps")
                || (p.Contains("\\downloads\\wps") && p.EndsWith(".exe"));
        }

        public static bool IsSafeWpsRegistryKey(string keyPath)
        {
            if (string.IsNullOrEmpty(keyPath))
                return false;
            // Unlike the file check, separators are not normalized, so a key written with forward
            // slashes matches none of these patterns.
            string p = keyPath.ToLowerInvariant();
            return p.Contains("software\\kingsoft")
                || p.Contains("software\\wow6432node\\kingsoft")
                || p.Contains("uninstall\\kingsoft office")
                || p.Contains("shellex\\contextmenuhandlers\\kingsoft")
                || p.Contains("wps.docx") || p.Contains("wps.xlsx") || p.Contains("wps.pptx") || p.Contains("wps.pdf");
        }

        public static bool IsSafeWpsTaskName(string taskName)
        {
            if (string.IsNullOrEmpty(taskName))
                return false;
            string t = taskName.ToLowerInvariant();
            // The match is case-insensitive and can occur anywhere in the name, so "MyWpsHelper"
            // qualifies.
            return t.Contains("wps") || t.Contains("kingsoft");
        }

        public static string ComputeHmacHex(string secret, string payload)
        {
            // The secret's UTF-8 bytes form the key, and the payload is hashed as UTF-8 text.
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                byte[] hash = h.ComputeHash(Encoding.UTF8.GetBytes(payload));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                    sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        public static string EscapeJson(string s)
        {
            if (s == null) return "";
            // Backslashes are doubled first so the escapes added after them are not doubled again.
            // Other control characters pass through unchanged, and null yields an empty string
            // rather than JSON null.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }
    }
}
