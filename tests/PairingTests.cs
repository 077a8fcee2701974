using System.Collections.Generic;
using iPrntRenderer;
using Xunit;

namespace iPrntRenderer.Tests
{
    public class PairingTests
    {
        [Fact]
        public void RegisterPairsBothSides()
        {
            TestEnvironment.Unpair();
            PairedMobileServer server = TestEnvironment.Pair();
            Assert.NotNull(TestEnvironment.RendererAtStandIn(server.AssignedRendererId));
            Assert.Equal("generic", server.defaultDriverKey);
        }
    }
}
