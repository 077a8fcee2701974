/*
 * Prepares a fresh working folder for the renderer, and runs a Python mobile print server for the
 * whole test run. The static constructor runs once, on the first use of any member. It switches
 * the current directory into WorkDir, copies the configuration files, configures logging and loads
 * the settings. It then writes a settings file with a free port, starts the server, and waits for
 * its "listening" line. Finally it copies the server's certificate where the renderer reads it and
 * hooks cleanup to process exit. The other helpers run external programs through Run. These
 * include openssl, Ghostscript, mono, python3 and a netsh script on PATH, plus pairing helpers
 * built on the Renderer singleton.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using iPrntRenderer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace iPrntRenderer.Tests
{
    /// <summary>
    /// Lays out the renderer's folders in a fresh working directory (Global.DIR_LOC is relative under Mono),
    /// and runs the stand-in mobile print server of stubs/mobileserver for the whole test run.
    /// </summary>
    public static class TestEnvironment
    {
        /// <summary>
        /// CodeBase is a URI, and LocalPath turns it into a plain file path.
        /// </summary>
        public static readonly string BinDir = Path.GetDirectoryName(new Uri(typeof(TestEnvironment).Assembly.CodeBase).LocalPath);
        public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(BinDir, "..", "..", "..", ".."));
        public static readonly string WorkDir = Path.Combine(Path.GetTempPath(), "iprntrend-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Binding to port 0 lets the operating system pick a free port, which is then released so
        /// the Python server can bind it.
        /// </summary>
        public static readonly int ServerPort = FreePort();
        public static readonly string Server = "127.0.0.1:" + ServerPort;
        public const string AuthKey = "stand-in-key";
        public static readonly string DriverUri = "https://" + Server + "/iprint/drivers/generic";
        private static Process standIn;

        static TestEnvironment()
        {
            Directory.CreateDirectory(WorkDir);
            // Paths built from Global.DIR_LOC land inside WorkDir only because the directory is
            // switched before the copies below.
            Environment.CurrentDirectory = WorkDir;
            foreach (string file in new[] { Global.confFileName, Global.DefaultConfigFileName })
                File.Copy(Path.Combine(BinDir, "conf", file), Global.DIR_LOC + Global.confDir + file, true);
            Directory.CreateDirectory(Global.DIR_LOC + Global.jobsDir);
            // Logging and configuration are set up from the copied files, so this must follow the
            // copy loop.
            RendererLogManager.Configure(Global.DIR_LOC + Global.confDir);
            ConfigProperties.Instance.load(Global.appConfigFile);

            string standInDir = Path.Combine(RepoRoot, "stubs", "mobileserver");
            // The template is edited by plain text replacement, so each change applies only if the
            // template holds exactly that text. For example, "\"port\": 443" becomes the chosen
            // port, such as "\"port\": 40123". driversDir is made absolute because the server
            // starts with WorkDir as its current directory.
            File.WriteAllText(StandInSettings, File.ReadAllText(Path.Combine(standInDir, "settings.json"))
                .Replace("\"port\": 443", "\"port\": " + ServerPort)
                .Replace("\"driversDir\": \"drivers\"", "\"driversDir\": \"" + Path.Combine(standInDir, "drivers") + "\""));
            standIn = Process.Start(new ProcessStartInfo("python3", Quote(Path.Combine(standInDir, "mobileserver.py")) + " serve" + StandInOptions)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // stderr is drained and discarded in the background, so a full error pipe cannot stall
            // the server.
            standIn.ErrorDataReceived += (sender, e) => { };
            standIn.BeginErrorReadLine();
            // This blocks until the first line of output; if the server exits first, ReadLine
            // returns null and the assertion fails with that message.
            string line = standIn.StandardOutput.ReadLine();
            Assert.True(line != null && line.StartsWith("listening"), "the stand-in server did not start: " + line);
            // This follows the "listening" line because it copies cert.cer out of the server's
            // state folder.
            TrustStandIn();
            // Cleanup may run on both DomainUnload and ProcessExit. Each step swallows errors, so
            // a second run finding the process killed and the folder gone does no harm. The
            // directory is switched away before WorkDir is deleted.
            EventHandler cleanup = (sender, e) =>
            {
                try { standIn.Kill(); standIn.WaitForExit(5000); } catch (Exception) { }
                try { Environment.CurrentDirectory = Path.GetTempPath(); Directory.Delete(WorkDir, true); } catch (Exception) { }
            };
            AppDomain.CurrentDomain.DomainUnload += cleanup;
            AppDomain.CurrentDomain.ProcessExit += cleanup;
        }

        /// <summary>
        /// The folder passed to the server as --state; it holds cert.cer and backs the "state"
        /// admin command.
        /// </summary>
        public static string StandInState
        {
            get { return Path.Combine(WorkDir, "ms-state"); }
        }

        public static string StandInSettings
        {
            get { return Path.Combine(WorkDir, "ms-settings.json"); }
        }

        /// <summary>
        /// The leading space lets it be appended straight after other arguments.
        /// </summary>
        private static string StandInOptions
        {
            get { return " --settings " + Quote(StandInSettings) + " --state " + Quote(StandInState); }
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void TrustStandIn()
        {
            // Overwrites any earlier copy, so calling this again picks up the server's current
            // certificate.
            File.Copy(Path.Combine(StandInState, "cert.cer"), Global.DIR_LOC + Global.certDir + "127.0.0.1" + Global.RestConsts.CERTNAME, true);
        }

        public static string Quote(string value)
        {
            // Keeps a path with spaces as one argument.
            return "\"" + value + "\"";
        }

        /// <summary>
        /// Runs a command of the stand-in's administrator command line and gives what it printed.
        /// </summary>
        public static string Admin(string arguments)
        {
            string output;
            // The exit code is not checked; the output is stdout followed by stderr.
            Run("python3", Quote(Path.Combine(RepoRoot, "stubs", "mobileserver", "mobileserver.py")) + " " + arguments + StandInOptions, null, out output);
            return output;
        }

        /// <summary>
        /// The stand-in server's state.
        /// </summary>
        public static Dictionary<string, object> StandInStateNow()
        {
            // JavaScriptSerializer turns JSON objects into nested Dictionary<string, object>
            // values, which the caller casts.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Admin("state"));
        }

        public static Dictionary<string, object> RendererAtStandIn(string rendererId)
        {
            Dictionary<string, object> renderers = (Dictionary<string, object>)StandInStateNow()["renderers"];
            // Gives null when the server has no entry for that renderer id.
            return renderers.ContainsKey(rendererId) ? (Dictionary<string, object>)renderers[rendererId] : null;
        }

        public static int Run(string program, string arguments, string input, out string output)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = WorkDir
            }))
            {
                // Closing stdin after writing gives the program end-of-input; null input sends
                // nothing.
                process.StandardInput.Write(input ?? "");
                process.StandardInput.Close();
                string error = null;
                // stderr is read on another thread while stdout is read here. Reading one pipe to
                // the end first could block forever if the other pipe filled.
                Thread errorReader = new Thread(() => error = process.StandardError.ReadToEnd());
                errorReader.Start();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Joined before use so error holds all of stderr.
                errorReader.Join();
                output += error;
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Runs action with a stand-in netsh (Windows' network shell) first on PATH, for this process and the programs
        /// it starts: it records each command line and exits with 1 for those that start with one of failing, else 0.
        /// Gives the recorded command lines.
        /// </summary>
        public static string[] WithNetsh(Action action, params string[] failing)
        {
            string dir = Path.Combine(WorkDir, "netsh-bin"), calls = Path.Combine(dir, "calls"), script = Path.Combine(dir, "netsh"), output;
            Directory.CreateDirectory(dir);
            // Removing the old log means only this action's calls are returned; deleting a missing
            // file is not an error.
            File.Delete(calls);
            string cases = "";
            foreach (string command in failing)
                cases += "  \"" + command + "\"*) exit 1;;\n";
            File.WriteAllText(script, "#!/bin/sh\necho \"$*\" >> " + Quote(calls) + "\ncase \"$*\" in\n" + cases + "esac\nexit 0\n");
            Run("chmod", "+x " + Quote(script), null, out output);
            string path = Environment.GetEnvironmentVariable("PATH");
            // Prepended with the ":" separator so this netsh is found first; programs started by
            // the action inherit this PATH.
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try
            {
                action();
            }
            finally
            {
                // The old PATH is restored even if the action throws.
                Environment.SetEnvironmentVariable("PATH", path);
            }
            // If netsh was never run, no log exists and an empty array is returned.
            return File.Exists(calls) ? File.ReadAllLines(calls) : new string[0];
        }

        /// <summary>
        /// Runs iPrntRendCmd in the working directory with the given arguments and typed answers.
        /// </summary>
        public static int Command(string input, out string output, params string[] arguments)
        {
            // Each argument is quoted separately; Run starts mono with WorkDir as the working
            // directory and returns its exit code.
            string line = Quote(Path.Combine(BinDir, "iPrntRendCmd.exe"));
            foreach (string argument in arguments)
                line += " " + Quote(argument);
            return Run("mono", line, input, out output);
        }

        /// <summary>
        /// Pairs the renderer of this process with the stand-in server, unless it is paired already.
        /// </summary>
        public static PairedMobileServer Pair()
        {
            PairedMobileServer server = null;
            if (!Renderer.Instance.GetPairedServerbyDNS(Server, ref server))
            {
                Assert.Equal(0, Renderer.Instance.RegisterMe(Server, AuthKey, DriverUri, null, Global.defaultRestServerPortNonSecure, "test-renderer", true));
                Assert.True(Renderer.Instance.GetPairedServerbyDNS(Server, ref server));
            }
            return server;
        }

        /// <summary>
        /// Forgets every pairing of this process's renderer without telling the servers.
        /// </summary>
        public static void Unpair()
        {
            // The list is copied first so removals during the loop do not change the collection
            // being enumerated.
            foreach (PairedMobileServer server in new List<PairedMobileServer>(Renderer.Instance.PairedServers))
                Renderer.Instance.UnRegisterMeLocally(server.ServerDNS);
        }

        /// <summary>
        /// Creates a PDF of the given number of pages with Ghostscript.
        /// </summary>
        public static string MakePdf(string name, int pages)
        {
            string path = Path.Combine(WorkDir, name);
            string output;
            // The PostScript loop runs from 1 to pages, drawing each page's number and ending the
            // page. For example, pages = 3 gives pages showing 1, 2 and 3.
            Assert.Equal(0, Run("gs", "-q -sDEVICE=pdfwrite -o " + Quote(path) + " -c \"/Helvetica findfont 20 scalefont setfont 1 1 " + pages + " { 72 700 moveto 3 string cvs show showpage } for\"", null, out output));
            return path;
        }

        /// <summary>
        /// The number of pages Ghostscript reads back from a PostScript or PDF file.
        /// </summary>
        public static int PageCount(string path)
        {
            string output;
            Run("gs", "-q -dBATCH -dNOPAUSE -sDEVICE=bbox " + Quote(path), null, out output);
            // The bbox device prints one %%HiResBoundingBox line per page into the combined
            // output. Splitting on it gives one more piece than there are pages, so 3 pages give 4
            // pieces and a result of 3.
            return output.Split(new[] { "%%HiResBoundingBox" }, StringSplitOptions.None).Length - 1;
        }
    }
}
