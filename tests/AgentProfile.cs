/*
 * Starts the agent as a child process inside a throwaway home folder and talks to it through its
 * standard output or through raw HTTP on the loopback port. AgentProfile points HOME, the XDG
 * folders and Mono's registry at a new folder, so whatever the agent or the seed script writes
 * stays there. ListeningAgent keeps one agent with --listen running and pairs with it using the
 * PIN it was started with. Tests chain Http, BodyOf and Json: send a request, cut off the headers,
 * then parse the JSON body.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace FenroVo.WDRT.Agent.Tests
{
    /// <summary>
    /// A fresh throwaway profile inside the test run's own one, and the agent started in it the way
    /// a user starts it: mono WdrtAgent.exe ARGS.
    /// </summary>
    public sealed class AgentProfile
    {
        /// <summary>
        /// Each instance gets its own GUID-named folder under the runner's profile, and nothing
        /// creates that folder until Start is called.
        /// </summary>
        public readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "profile-" + Guid.NewGuid().ToString("N"));

        public string LocalApp { get { return Path.Combine(Home, "AppData", "Local"); } }

        public Process Start(string file, string args)
        {
            Directory.CreateDirectory(Home);
            ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            // Mono answers GetFolderPath for the user profile from HOME and for local application
            // data from XDG_DATA_HOME, which is why LocalApp is where the agent's own files land.
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = LocalApp;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, "AppData", "Roaming");
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Home, "machine-registry");
            // This lets Windows-style paths, with backslashes and any letter case, resolve on the
            // Linux file system.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(psi);
        }

        public Process StartAgent(string args)
        {
            return Start("mono", "\"" + typeof(WdrtCoreEngine).Assembly.Location + "\" " + args);
        }

        public string RunAgent(string args, out int exitCode)
        {
            using (Process p = StartAgent(args))
            {
                // Output is read to the end before WaitForExit, so a child that fills the pipe
                // cannot leave both processes waiting on each other.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                exitCode = p.ExitCode;
                return output;
            }
        }

        /// <summary>Seeds one item of each scan section (tests/seed-profile.sh) and starts the "wps" process.</summary>
        public Process Seed()
        {
            string script = Path.Combine(Path.GetDirectoryName(typeof(AgentProfile).Assembly.Location), "seed-profile.sh");
            using (Process p = Start("sh", "\"" + script + "\""))
            {
                // The script's output is drained and a nonzero exit fails the test before the wps
                // process is started from the seeded home.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("seed-profile.sh failed");
            }
            return Start(Path.Combine(Home, "wps"), "600");
        }

        public static Dictionary<string, object> Json(string text)
        {
            // The length limit is raised to its maximum so large scan reports stay under the
            // serializer's limit.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(text);
        }

        /// <summary>Sends one raw HTTP/1.1 request to the loopback API; returns the status line, headers and body.</summary>
        public static string Http(string method, string path, string extraHeaders = "", string body = "", string host = "127.0.0.1:47831")
        {
            using (TcpClient client = new TcpClient("127.0.0.1", WdrtSecurityGuard.LoopbackPort))
            using (NetworkStream stream = client.GetStream())
            {
                byte[] request = Encoding.UTF8.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: " + host + "\r\n" + extraHeaders +
                    "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body);
                stream.Write(request, 0, request.Length);
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }

        public static string BodyOf(string response)
        {
            // The body begins four characters after the first blank line, which is where the
            // headers end.
            return response.Substring(response.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4);
        }
    }

    /// <summary>The agent started with --listen in a profile, killed on Dispose.</summary>
    public sealed class ListeningAgent : IDisposable
    {
        public const string Pin = "482913";
        public readonly AgentProfile Profile = new AgentProfile();
        public readonly Process Agent;
        public readonly string StatusLine;

        public ListeningAgent()
        {
            Agent = Profile.StartAgent("--listen --pin=" + Pin);
            // The constructor blocks until the agent prints its first line, which the tests parse
            // as its JSON status.
            StatusLine = Agent.StandardOutput.ReadLine();
        }

        public string Pair()
        {
            string response = AgentProfile.Http("POST", "/v1/pair/verify", "", "{\"pin\":\"" + Pin + "\"}");
            return (string)AgentProfile.Json(AgentProfile.BodyOf(response))["sessionToken"];
        }

        public void Dispose()
        {
            Agent.Kill();
            Agent.WaitForExit();
            Agent.Dispose();
        }
    }
}
