/*
 * Starts the renderer's REST server once in this process on a free port, then calls it over plain
 * HTTP with JSON bodies. Each test checks the outcome both in the Renderer singleton and at the
 * server at TestEnvironment.Server. Before Start is called, the port is written to Global, to the
 * Renderer and to the saved state. The last test instead launches the rendering service through a
 * script under a user account and follows its log until the service reports starting and then
 * stopping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using iPrntRenderer;
using Xunit;

namespace iPrntRenderer.Tests
{
    /// <summary>
    /// The renderer's REST management interface, hosted in this process on a free port and called over HTTP
    /// as a mobile print server calls it.
    /// </summary>
    public class RestServiceTests
    {
        private static readonly string BaseUrl;

        static RestServiceTests()
        {
            string port = TestEnvironment.FreePort().ToString();
            Global.defaultRestServerPortNonSecure = port;
            Renderer.Instance.restServerPort = port;
            Renderer.Instance.rebuildPersistentList();   // the REST server reads the port back from the saved state
            IPrintRendRestServer.Instance.Start();
            BaseUrl = String.Format("http://{0}:{1}/msr/", Dns.GetHostEntry(Dns.GetHostName()).HostName, port);
        }

        private static string Call(string method, string path, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            request.Method = method;
            // With no proxy, requests go straight to the local listener.
            request.Proxy = null;
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                using (Stream stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }
            // GetResponse throws WebException on an error status, so a failing call fails the test
            // instead of returning a body.
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        private static Dictionary<string, object> CallJson(string method, string path, string body)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Call(method, path, body));
        }

        private static string RendererJson(string name)
        {
            // The JSON carries the auth key, the server address, the name, the default driver and
            // a formats map. A null name is concatenated as nothing, giving an empty quoted
            // string.
            return "{\"authKey\":\"" + TestEnvironment.AuthKey + "\",\"serverDns\":\"" + TestEnvironment.Server + "\",\"rendererName\":\"" + name
                + "\",\"defaultDriver\":\"" + TestEnvironment.DriverUri + "\",\"formats\":{\"inBuiltPDFRenderer\":\"pdf\"}}";
        }

        private static PairedMobileServer Paired()
        {
            PairedMobileServer server = null;
            return Renderer.Instance.GetPairedServerbyDNS(TestEnvironment.Server, ref server) ? server : null;
        }

        private static bool LogShows(string file, string text, int seconds)
        {
            // Polls every 200 ms until the text appears or the given seconds run out; the file may
            // not exist yet while the service is starting.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
            {
                if (File.Exists(file) && File.ReadAllText(file).Contains(text))
                    return true;
            }
            return false;
        }

        [Fact]
        public void DiscoverAndGetDetailsDescribeTheRenderer()
        {
            TestEnvironment.Pair();
            // discover answers with the secureServer flag as a quoted JSON string.
            Assert.Equal("\"" + Renderer.Instance.secureServer + "\"", Call("GET", "discover", null));
            Dictionary<string, object> details = CallJson("GET", "details?serverDns=" + TestEnvironment.Server, null);
            Assert.Equal(TestEnvironment.DriverUri, details["defaultDriver"]);
            Assert.Equal(Renderer.Instance.restServerPort, details["restServerPort"]);
            Assert.Equal("pdf", ((Dictionary<string, object>)details["formats"])["inBuiltPDFRenderer"]);
        }

        [Fact]
        public void RegisterAndUnRegisterPairAndUnpairBothSides()
        {
            TestEnvironment.Unpair();
            // Registration goes through POST register with the renderer JSON, and the pairing is
            // then checked directly on the singleton.
            Call("POST", "register", RendererJson("rest-renderer"));
            PairedMobileServer server = Paired();
            Assert.NotNull(server);
            Assert.Equal("rest-renderer", TestEnvironment.RendererAtStandIn(server.AssignedRendererId)["rendererName"]);

            // DELETE carrying only the server address unregisters; the asserts expect errorCode 0.
            Dictionary<string, object> status = CallJson("DELETE", "register?serverDns=" + TestEnvironment.Server, null);
            Assert.Equal(0, status["errorCode"]);
            Assert.Null(Paired());
            Assert.Null(TestEnvironment.RendererAtStandIn(server.AssignedRendererId));
        }

        [Fact]
        public void ModifyRendererSendsTheNewNameToTheServer()
        {
            string id = TestEnvironment.Pair().AssignedRendererId;
            Call("PUT", "renderer", RendererJson("renamed-renderer"));
            Assert.Equal("renamed-renderer", TestEnvironment.RendererAtStandIn(id)["rendererName"]);
        }

        [Fact]
        public void ChangeRendererStatusReachesTheServer()
        {
            string id = TestEnvironment.Pair().AssignedRendererId;
            Renderer.Instance.serviceConfigured = false;   // "start" then leaves the job manager alone
            // After stop the server must hold rendererState 2, and after start state 1; both
            // bodies carry an empty name.
            Assert.Equal(0, CallJson("PUT", "status/stop", RendererJson(null))["errorCode"]);
            Assert.Equal(2, TestEnvironment.RendererAtStandIn(id)["rendererState"]);
            Assert.Equal(0, CallJson("PUT", "status/start", RendererJson(null))["errorCode"]);
            Assert.Equal(1, TestEnvironment.RendererAtStandIn(id)["rendererState"]);
        }

        [Fact]
        public void ConfigureServiceRefusesCredentialsThatDoNotLogOn()
        {
            // After JSON unescaping the user name is .\renderuser. The wrong password must give
            // the authentication error code.
            Dictionary<string, object> status = CallJson("PUT", "service", "{\"userName\":\".\\\\renderuser\",\"password\":\"wrong\"}");
            Assert.Equal(Global.GlobalErrors.SERVICE_REGISTRATION_AUTHENTICATION_FAILED, status["errorCode"]);
        }

        [Fact]
        public void TheServiceStartsTheRendererUnderAUserAccountAndStopsIt()
        {
            string dir = Path.Combine(TestEnvironment.WorkDir, "service");
            Directory.CreateDirectory(dir);
            foreach (string file in new[] { Global.confFileName, Global.DefaultConfigFileName })
                File.Copy(Path.Combine(TestEnvironment.BinDir, "conf", file), Path.Combine(dir, Global.DIR_LOC + Global.confDir + file));
            string serviceLog = Path.Combine(dir, Global.DIR_LOC + @"log\Service.log");
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(TestEnvironment.RepoRoot, "stubs", "service", "start-service.sh"),
                @".\renderuser " + TestEnvironment.Quote(dir) + " " + TestEnvironment.Quote(Path.Combine(TestEnvironment.BinDir, "iPrintRenderingService.exe")));
            start.UseShellExecute = false;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");   // the service's own registry
            using (Process script = Process.Start(start))
                script.WaitForExit();
            // The lock file is read for the process id that the finally block signals, so the
            // service is stopped even when a start assert fails.
            string lockFile = Path.Combine(dir, "iPrntRendSrv.lock"), output;
            try
            {
                Assert.True(LogShows(serviceLog, "Service started on", 30), "the service did not start");
                Assert.Contains("Job manager is created.", File.ReadAllText(serviceLog));
            }
            finally
            {
                if (File.Exists(lockFile))
                    TestEnvironment.Run("kill", File.ReadAllText(lockFile).Trim(), null, out output);   // SIGTERM: OnStop
            }
            // Stopping is checked after the finally block, allowing up to 60 seconds for the log
            // to report it.
            Assert.True(LogShows(serviceLog, "Service stoped on", 60), "the service did not stop");
        }
    }
}
