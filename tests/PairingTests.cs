/*
 * Drives the Renderer singleton's pairing calls against the server at TestEnvironment.Server and
 * checks both sides: the renderer's PairedServers and driverDictionary, and the record the server
 * keeps, read through TestEnvironment.RendererAtStandIn. Every test starts with
 * TestEnvironment.Pair or Unpair, because all tests share one Renderer and its state carries from
 * test to test. Results are integer codes, either Global.GlobalErrors values or WebExceptionStatus
 * numbers.
 */
using System.Collections.Generic;
using System.IO;
using iPrntRenderer;
using Xunit;

namespace iPrntRenderer.Tests
{
    /// <summary>
    /// Pairing of the renderer with the stand-in mobile print server: registration, unregistration, the updates
    /// the server is told of and the saved state.
    /// </summary>
    public class PairingTests
    {
        /// <summary>
        /// All tests in this class share this one instance, so pairing state left by one test is
        /// what the next test starts from.
        /// </summary>
        private static readonly Renderer renderer = Renderer.Instance;

        private static int Register(string server, string authKey)
        {
            // Every registration in this class goes through here with the name test-renderer and
            // TestEnvironment.DriverUri as the default driver. Later asserts on the server record
            // and on driverDictionary rely on both values.
            return renderer.RegisterMe(server, authKey, TestEnvironment.DriverUri, null, Global.defaultRestServerPortNonSecure, "test-renderer", true);
        }

        private static bool IsPaired()
        {
            PairedMobileServer server = null;
            // GetPairedServerbyDNS reports a match through its bool result and fills the ref
            // argument; only the bool is used here.
            return renderer.GetPairedServerbyDNS(TestEnvironment.Server, ref server);
        }

        private static string ClosedPortServer()
        {
            // Builds an address from a port taken from FreePort; registering there is expected to
            // fail with the connect error, code 2.
            return "127.0.0.1:" + TestEnvironment.FreePort();
        }

        [Fact]
        public void RegisterPairsBothSidesAndRecordsTheDefaultDriver()
        {
            TestEnvironment.Unpair();
            // The dictionary is cleared so that the generic driver's count reflects this pairing
            // alone, and the assert below sees exactly one reference.
            Renderer.driverDictionary.Clear();
            PairedMobileServer server = TestEnvironment.Pair();
            Assert.Equal("test-renderer", TestEnvironment.RendererAtStandIn(server.AssignedRendererId)["rendererName"]);
            Assert.Equal("generic", server.defaultDriverKey);
            // Assert.Single requires exactly one URI entry under generic and returns it. A PACount
            // of 1 is the reference held for the server's default driver.
            DriverRepositryRef reference = Assert.Single(Renderer.driverDictionary["generic"].DriverURIList);
            Assert.Equal(TestEnvironment.DriverUri, reference.DriverURI);
            Assert.Equal(1, reference.PACount);
        }

        [Fact]
        public void RegisterWithAPairedServerIsRefused()
        {
            TestEnvironment.Pair();
            // The count is taken before the call so the test can show that a refused second
            // registration adds no entry.
            int count = renderer.PairedServers.Count;
            Assert.Equal(Global.GlobalErrors.RENDERER_ALREADY_REGISTERED, Register(TestEnvironment.Server, TestEnvironment.AuthKey));
            Assert.Equal(count, renderer.PairedServers.Count);
        }

        [Theory]
        [InlineData(true, "wrong-key", Global.GlobalErrors.RENDERER_INVALID_AUTH_KEY)]
        [InlineData(false, TestEnvironment.AuthKey, 2)] // WebExceptionStatus.ConnectFailure
        public void RefusedRegistrationLeavesTheRendererUnpaired(bool standIn, string authKey, int expected)
        {
            TestEnvironment.Unpair();
            // Row one reaches the server with a wrong key and expects the auth-key error. Row two
            // targets a closed port and expects the connect failure. In both cases nothing may be
            // left paired.
            Assert.Equal(expected, Register(standIn ? TestEnvironment.Server : ClosedPortServer(), authKey));
            Assert.False(renderer.isServersRegistered());
        }

        [Fact]
        public void RegisterWithAnUntrustedServerFails()
        {
            TestEnvironment.Unpair();
            File.Delete(Global.DIR_LOC + Global.certDir + "127.0.0.1" + Global.RestConsts.CERTNAME);
            try
            {
                // WebExceptionStatus.TrustFailure or SecureChannelFailure
                Assert.Contains(Register(TestEnvironment.Server, TestEnvironment.AuthKey), new[] { 9, 10 });
                Assert.False(renderer.isServersRegistered());
            }
            finally
            {
                TestEnvironment.TrustStandIn();
            }
        }

        [Fact]
        public void RetryRegistrationTakesTheServersPrinterAgents()
        {
            PairedMobileServer server = TestEnvironment.Pair();
            // The printer agent is added on the server side only, after pairing, so the renderer
            // can learn of it only through retryRegistration.
            TestEnvironment.Admin("add-printer pa-retry 10.0.3.1 --driver generic");
            Assert.Equal(0, renderer.retryRegistration(TestEnvironment.Server));
            Assert.Equal("generic", server.PrinterAgentDictionary["pa-retry"].DriverKey);
            Assert.Equal("10.0.3.1", server.PrinterAgentDictionary["pa-retry"].IPAddress);
        }

        [Fact]
        public void UnRegisterMeUnpairsBothSidesAndReleasesTheDefaultDriver()
        {
            TestEnvironment.Unpair();
            Renderer.driverDictionary.Clear();
            PairedMobileServer server = TestEnvironment.Pair();
            // With false the server is told to drop the renderer. The reference to the default
            // driver taken at registration is released, so the generic entry disappears.
            Assert.Equal(0, renderer.UnRegisterMe(TestEnvironment.Server, false));
            Assert.False(IsPaired());
            Assert.Null(TestEnvironment.RendererAtStandIn(server.AssignedRendererId));
            Assert.False(Renderer.driverDictionary.ContainsKey("generic"));
        }

        [Fact]
        public void UnRegisterMeLocallyDoesNotTellTheServer()
        {
            PairedMobileServer server = TestEnvironment.Pair();
            // Only the local pairing is dropped; the server still holds the renderer record
            // afterwards.
            Assert.Equal(0, renderer.UnRegisterMeLocally(TestEnvironment.Server));
            Assert.False(IsPaired());
            Assert.NotNull(TestEnvironment.RendererAtStandIn(server.AssignedRendererId));
        }

        [Fact]
        public void AutoUnRegisterMeUnpairsEveryServerEvenAnUnreachableOne()
        {
            PairedMobileServer server = TestEnvironment.Pair();
            // Adds a second pairing whose address refuses connections. AutoUnRegisterMe must still
            // clear it and must still remove the reachable renderer at the server.
            renderer.PairedServers.Add(new PairedMobileServer { ServerDNS = ClosedPortServer(), AssignedRendererId = "renderer-gone" });
            renderer.AutoUnRegisterMe();
            Assert.False(renderer.isServersRegistered());
            Assert.Null(TestEnvironment.RendererAtStandIn(server.AssignedRendererId));
        }

        [Theory]
        [InlineData("unregister", Global.GlobalErrors.RENDERER_UNREGISTERATION_FAILED_INVALID_ADDRESS)]
        [InlineData("locally", Global.GlobalErrors.RENDERER_UNREGISTERATION_FAILED_INVALID_ADDRESS)]
        [InlineData("retry", Global.GlobalErrors.RENDERER_UNREGISTERATION_FAILED_INVALID_ADDRESS)]
        [InlineData("update", Global.GlobalErrors.RENDERER_UPDATE_FAILED_INVALID_ADDRESS)]
        [InlineData("status", Global.GlobalErrors.RENDERER_UPDATE_FAILED_INVALID_ADDRESS)]
        public void CallsForAnUnknownServerAreRefused(string call, int expected)
        {
            TestEnvironment.Pair();
            // This address was never paired, so each call must fail with an invalid-address code
            // and leave the real pairing untouched.
            string unknown = "127.0.0.2:9443";
            switch (call)
            {
                case "unregister": Assert.Equal(expected, renderer.UnRegisterMe(unknown, true)); break;
                case "locally": Assert.Equal(expected, renderer.UnRegisterMeLocally(unknown)); break;
                case "retry": Assert.Equal(expected, renderer.retryRegistration(unknown)); break;
                case "update": Assert.Equal(expected, renderer.Update(new ProxyRenderer(true), unknown, true)); break;
                default: Assert.Equal(expected, renderer.UpdateRendererStatus(unknown, RendererState.INACTIVE)); break;
            }
            Assert.True(IsPaired());
        }

        [Theory]
        [InlineData("unregister", Global.GlobalErrors.RENDERER_INVALID_RENDERER_ID_AT_SERVER, true)]
        [InlineData("forced", 0, false)]
        [InlineData("update", Global.GlobalErrors.RENDERER_INVALID_RENDERER_ID_AT_SERVER, true)]
        [InlineData("status", Global.GlobalErrors.RENDERER_STATE_CHANGE_FAILED_AT_SERVER, true)]
        public void CallsWithAnIdTheServerDoesNotKnow(string call, int expected, bool stillPaired)
        {
            // Gives the local pairing an id the server does not know, so the server rejects the
            // calls. The finally block unpairs because most rows leave the pairing behind.
            TestEnvironment.Pair().AssignedRendererId = "renderer-unknown";
            try
            {
                int rc;
                switch (call)
                {
                    case "unregister": rc = renderer.UnRegisterMe(TestEnvironment.Server, false); break;
                    // Forced unregistration returns 0 and drops the local pairing even though the
                    // server rejects the id.
                    case "forced": rc = renderer.UnRegisterMe(TestEnvironment.Server, true); break;
                    case "update": rc = renderer.Update(new ProxyRenderer(true), TestEnvironment.Server, true); break;
                    default: rc = renderer.UpdateRendererStatus(TestEnvironment.Server, RendererState.INACTIVE); break;
                }
                Assert.Equal(expected, rc);
                Assert.Equal(stillPaired, IsPaired());
            }
            finally
            {
                TestEnvironment.Unpair();
            }
        }

        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, Global.GlobalErrors.RENDERER_NO_MOBILE_SERVER_REGISTERED)]
        public void ListRegisteredMobileServers(bool paired, int expected)
        {
            if (paired)
                TestEnvironment.Pair();
            else
                TestEnvironment.Unpair();
            // Returns 0 when at least one server is paired, and the no-server error after Unpair.
            Assert.Equal(expected, renderer.listRegisteredMobileServers());
        }

        [Fact]
        public void UpdateTellsTheServerTheNewName()
        {
            PairedMobileServer server = TestEnvironment.Pair();
            // Update sends the whole renderer record with the new name, so the server must also
            // hold a formats entry afterwards.
            Assert.Equal(0, renderer.Update(new ProxyRenderer(true) { rendererName = "renamed-renderer" }, TestEnvironment.Server, true));
            Dictionary<string, object> atServer = TestEnvironment.RendererAtStandIn(server.AssignedRendererId);
            Assert.Equal("renamed-renderer", atServer["rendererName"]);
            Assert.NotNull(atServer["formats"]);
        }

        [Fact]
        public void UpdateRendererStatusTellsTheServerAndKeepsTheState()
        {
            PairedMobileServer server = TestEnvironment.Pair();
            Assert.Equal(0, renderer.UpdateRendererStatus(TestEnvironment.Server, RendererState.INACTIVE));
            Assert.Equal((int)RendererState.INACTIVE, TestEnvironment.RendererAtStandIn(server.AssignedRendererId)["rendererState"]);
            Assert.Equal(RendererState.INACTIVE, server.rendererState);
        }

        [Fact]
        public void NotifyApplianceTellsTheServerTheNewConnectionDetails()
        {
            PairedMobileServer server = TestEnvironment.Pair();
            // NotifyAppliance takes no server address. The paired server must receive secureServer
            // and port 8443 and keep the renderer's current name.
            Assert.Equal(0, renderer.NotifyAppliance(new ProxyRenderer(true) { secureServer = true, restServerPort = "8443" }));
            Dictionary<string, object> atServer = TestEnvironment.RendererAtStandIn(server.AssignedRendererId);
            Assert.Equal(true, atServer["secureServer"]);
            Assert.Equal("8443", atServer["restServerPort"]);
            Assert.Equal(renderer.rendererName, atServer["rendererName"]);
        }

        [Fact]
        public void SavedPairingsAndDriversAreReadBack()
        {
            TestEnvironment.Unpair();
            Renderer.driverDictionary.Clear();
            PairedMobileServer paired = TestEnvironment.Pair();
            // Adds a second reference to the generic driver beside the default-driver one, which
            // is why the count read back below is 2.
            renderer.EnablePrinters(new List<PrinterAgent> { new PrinterAgent { id = "pa-saved", IPAddress = "10.0.3.2", driverURI = TestEnvironment.DriverUri } }, TestEnvironment.Server);

            // Both collections are replaced with empty ones, so the asserts below can only pass on
            // what getRegisteredServersList and getInstalledDriversList read back from the saved
            // state.
            renderer.PairedServers = new List<PairedMobileServer>();
            Renderer.driverDictionary = new Dictionary<string, Driver>();
            Assert.True(renderer.getRegisteredServersList());
            Assert.True(renderer.getInstalledDriversList());

            PairedMobileServer read = null;
            Assert.True(renderer.GetPairedServerbyDNS(TestEnvironment.Server, ref read));
            Assert.Equal(paired.AssignedRendererId, read.AssignedRendererId);
            Assert.Equal("generic", read.defaultDriverKey);
            Assert.Equal("generic", read.PrinterAgentDictionary["pa-saved"].DriverKey);
            Assert.Equal("test-renderer", renderer.rendererName);
            Assert.Equal(2, Assert.Single(Renderer.driverDictionary["generic"].DriverURIList).PACount);
        }
    }
}
