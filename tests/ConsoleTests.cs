using System;
using System.Linq;
using iPrntRenderer;
using Microsoft.Win32;
using Xunit;
using R = iPrntRendResources.Properties.Resources;

namespace iPrntRenderer.Tests
{
    /// <summary>
    /// The console tool's commands, run as a user would: arguments and typed answers in, printed lines and exit code out.
    /// </summary>
    public class ConsoleTests
    {
        /// <summary>
        /// Registry key of the rendering service. Whether it exists decides if -s, -l and -q report
        /// the service as not configured.
        /// </summary>
        private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\" + "iPrntRendSrv";

        /// <summary>
        /// Pass null as input when the command reads nothing from the console. The captured output
        /// goes into the assertion message, so a wrong exit code shows what the tool printed. The
        /// output is returned for further checks.
        /// </summary>
        private static string Run(int expectedExitCode, string input, params string[] arguments)
        {
            string output;
            int exitCode = TestEnvironment.Command(input, out output, arguments);
            Assert.True(expectedExitCode == exitCode, "exit code " + exitCode + ", output: " + output);
            return output;
        }

        /// <summary>
        /// The cases are no arguments, help, an unknown option, -u without its server, and -v with
        /// a surplus argument. Each must exit with 255 and print the usage text, which is
        /// recognized by two of its lines.
        /// </summary>
        [Theory]
        [InlineData()]
        [InlineData("-h")]
        [InlineData("--nosuchoption")]
        [InlineData("-u")]
        [InlineData("-v", "extra")]
        public void UsageForNoWrongOrIncompleteCommand(params string[] arguments)
        {
            string output = Run(255, null, arguments);
            Assert.Contains(R.testconverttops, output);
            Assert.Contains(R.unregisterrenderer, output);
        }

        [Fact]
        public void VersionPrintsTheRendererVersion()
        {
            Assert.Contains(Global.RendererConsts.RENDERER_VERSION, Run(0, null, "-v"));
        }

        [Fact]
        public void ListShowsThePairedServersOrSaysThereAreNone()
        {
            // Unpair first so that -ls has nothing to list. After Pair, the long form
            // --listservers must show both the server address and the renderer id that the server
            // assigned.
            TestEnvironment.Unpair();
            Assert.Contains(R.noneserversregistered, Run(0, null, "-ls"));

            PairedMobileServer server = TestEnvironment.Pair();
            string output = Run(0, null, "--listservers");
            Assert.Contains(TestEnvironment.Server, output);
            Assert.Contains(server.AssignedRendererId, output);
        }

        [Fact]
        public void UnregisterFromAnUnknownServerSaysItIsNotRegistered()
        {
            TestEnvironment.Unpair();
            string output = Run(0, null, "-u", "127.0.0.1:1");
            Assert.Contains(R.notregistered, output);
        }

        [Theory]
        [InlineData("y", true)]
        [InlineData("no", false)]
        public void UnregisterFromAnUnreachableServerOffersToUnregisterLocally(string answer, bool unregistered)
        {
            // The pairing is added by hand and points at port 1 on the loopback address, so the
            // command cannot connect to it. The test relies on rebuildPersistentList to make this
            // entry visible to the tool.
            TestEnvironment.Unpair();
            Renderer.Instance.PairedServers.Add(new PairedMobileServer { ServerDNS = "127.0.0.1:1", ServerMgmtIP = "127.0.0.1:1", AssignedRendererId = "gone" });
            Renderer.Instance.rebuildPersistentList();

            // The answer is typed followed by a newline. Both answers must show the confirmation
            // prompt and the connect failure. Only "y" may print the local-unregister success
            // message.
            string output = Run(0, answer + "\n", "-u", "127.0.0.1:1");
            Assert.Contains(R.Confirmunregisterrendererlocally, output);
            Assert.Contains(R.connectFailure, output);
            Assert.Equal(unregistered, output.Contains(R.unregiterlocallysuccess));

            // The list is re-read so the check covers what was stored, not what is in memory. With
            // "no" the entry stays, and the final Unpair removes it for later tests.
            Renderer.Instance.getRegisteredServersList();
            Assert.Equal(unregistered, !Renderer.Instance.isServersRegistered());
            TestEnvironment.Unpair();
        }

        [Fact]
        public void UnregisterFromThePairedServerChangesBothSides()
        {
            PairedMobileServer server = TestEnvironment.Pair();
            string output = Run(0, null, "-u", TestEnvironment.Server);
            Assert.Contains(R.unregistersuccess.Trim(), output);
            Assert.Null(TestEnvironment.RendererAtStandIn(server.AssignedRendererId));
            Renderer.Instance.getRegisteredServersList();
            Assert.False(Renderer.Instance.isServersRegistered());
        }

        [Fact]
        public void StatusLaunchAndStopFollowTheServiceConfiguration()
        {
            // Passing false to DeleteSubKeyTree means a missing key is not an error. Without the
            // key, -s reports not configured with exit 0, -l reports not configured with exit 1,
            // and -q reports not running with exit 0.
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
            Assert.Contains(R.servicenotconfigured, Run(0, null, "-s"));
            Assert.Contains(R.servicenotconfigured, Run(1, null, "-l"));
            Assert.Contains(R.servicenotrunning, Run(0, null, "-q"));
            try
            {
                // An ObjectName value is enough for -s to move from not configured to not running.
                // The finally block deletes the key again so that later tests see an unconfigured
                // service.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServiceKey))
                    key.SetValue("ObjectName", @".\renderer");
                // No service control manager here: the configured service is never seen running.
                Assert.Contains(R.servicenotrunning, Run(0, null, "-s"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
            }
        }

        [Fact]
        public void ConfigureStopsWhenThePrintSpoolerIsNotRunning()
        {
            // The command is given one empty line of input. It must end with exit code 1 and the
            // spooler-not-running message.
            Assert.Contains(R.spoolernotrunning, Run(1, "\n", "-c"));
        }

        /// <summary>
        /// The -rt command is given the paired server's address, and the failed stop alone must
        /// make it exit with 1.
        /// </summary>
        [Fact]
        public void ReregisterStopsWhenTheServiceCannotBeStopped()
        {
            // No service control manager here: stopping the service fails.
            Assert.Contains(R.stopfailed, Run(1, null, "-rt", TestEnvironment.Server));
        }

        [Fact]
        public void CleanupUnregistersFromEveryServer()
        {
            // WithNetsh hands back the netsh command lines issued while the cleanup runs.
            PairedMobileServer server = TestEnvironment.Pair();
            string output = null;
            // The SSL binding cannot be removed (there is none); the firewall rules are removed all the same.
            string[] netsh = TestEnvironment.WithNetsh(() => output = Run(0, null, "-rc"), "http");
            // The cleanup must issue exactly two firewall-rule deletions, exit with 0 and print
            // its completion message, even though the SSL binding removal fails.
            Assert.Equal(2, netsh.Count(call => call.StartsWith("advfirewall firewall delete rule")));
            Assert.Contains("Renderer cleanup completed.", output);
            Assert.Null(TestEnvironment.RendererAtStandIn(server.AssignedRendererId));
            Renderer.Instance.getRegisteredServersList();
            Assert.False(Renderer.Instance.isServersRegistered());
        }
    }
}
