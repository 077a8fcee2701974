/*
 * Exercises how Renderer tracks printer agents and the drivers they use. It covers EnablePrinters,
 * DisablePrinter and RenamePrinters against a paired server, the reference counts in
 * Renderer.driverDictionary, and the acknowledgements the server records. It also covers IPPUtil's
 * driver lookup and download, Driver.Process's printer-log row and
 * PrinterAgent.checkAssociatationChange. Each test clears the shared dictionary before counting,
 * so a count reflects only the agents enabled in that test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using iPrntRenderer;
using Xunit;

namespace iPrntRenderer.Tests
{
    /// <summary>
    /// The printer agents a server assigns and the drivers behind them. Printers cannot be installed here
    /// (no printui), so the drivers are the ones Renderer records when their installation failed.
    /// </summary>
    public class PrinterDriverTests
    {
        private static readonly Renderer renderer = Renderer.Instance;

        /// <summary>
        /// A fresh pairing whose printer agents are the only users of the drivers.
        /// </summary>
        private static PairedMobileServer PairWithoutDrivers()
        {
            // Unpair then Pair gives a new pairing. Clearing driverDictionary after Pair drops the
            // default-driver reference that pairing adds, so only agents enabled later are
            // counted.
            TestEnvironment.Unpair();
            PairedMobileServer server = TestEnvironment.Pair();
            Renderer.driverDictionary.Clear();
            return server;
        }

        private static void Enable(params string[] ids)
        {
            List<PrinterAgent> printers = new List<PrinterAgent>();
            foreach (string id in ids)
                printers.Add(new PrinterAgent { id = id, IPAddress = "10.0.4." + printers.Count, driverURI = TestEnvironment.DriverUri });
            renderer.EnablePrinters(printers, TestEnvironment.Server);
        }

        private static int GenericReferences()
        {
            // Requires a single URI entry under generic and returns how many agents reference it.
            return Assert.Single(Renderer.driverDictionary["generic"].DriverURIList).PACount;
        }

        private static Dictionary<string, object> LastAck()
        {
            // Reads the server's current state; the last entry of printerAcks is the most recent
            // acknowledgement.
            IList acks = (IList)TestEnvironment.StandInStateNow()["printerAcks"];
            return (Dictionary<string, object>)acks[acks.Count - 1];
        }

        private static List<string> AckedIds(Dictionary<string, object> ack)
        {
            List<string> ids = new List<string>();
            foreach (Dictionary<string, object> printer in (IList)ack["printerAgentList"])
                ids.Add((string)printer["id"]);
            return ids;
        }

        [Fact]
        public void EnablePrintersOnOneDriverReferenceItOnceEachAndAreAcknowledged()
        {
            PairedMobileServer server = PairWithoutDrivers();
            Enable("pa-1", "pa-2");
            // Enabling pa-1 a second time must not add a reference, so the count stays 2. The
            // repeat is still acknowledged, with only pa-1 in its list.
            Enable("pa-1");
            Assert.Equal(2, GenericReferences());
            Assert.Equal("generic", server.PrinterAgentDictionary["pa-2"].DriverKey);
            Dictionary<string, object> ack = LastAck();
            Assert.Equal("enable_ack", ack["op"]);
            Assert.Equal(server.AssignedRendererId, ack["rendererId"]);
            Assert.Equal(new List<string> { "pa-1" }, AckedIds(ack));
        }

        [Fact]
        public void DisablePrinterKeepsTheDriverUntilTheLastOneGoes()
        {
            PairedMobileServer server = PairWithoutDrivers();
            Enable("pa-1", "pa-2");
            renderer.DisablePrinter("pa-1", TestEnvironment.Server);
            // With one of two agents gone, one reference remains and the driver stays. Removing
            // pa-2 then takes the count to zero and removes the entry.
            Assert.Equal(1, GenericReferences());
            Assert.False(server.PrinterAgentDictionary.ContainsKey("pa-1"));
            Assert.Equal("disable_ack", LastAck()["op"]);
            Assert.Equal(new List<string> { "pa-1" }, AckedIds(LastAck()));

            renderer.DisablePrinter("pa-2", TestEnvironment.Server);
            Assert.False(Renderer.driverDictionary.ContainsKey("generic"));
        }

        [Fact]
        public void RenamePrintersKeepsPrinterAndDriverUnderTheNewId()
        {
            PairedMobileServer server = PairWithoutDrivers();
            Enable("pa-old");
            // The replacement agent carries only the new id. The asserts expect the old address
            // and driver to carry over, with no extra driver reference.
            renderer.RenamePrinters("pa-old", new PrinterAgent { id = "pa-new" }, TestEnvironment.Server);
            Assert.False(server.PrinterAgentDictionary.ContainsKey("pa-old"));
            Assert.Equal("generic", server.PrinterAgentDictionary["pa-new"].DriverKey);
            Assert.Equal("10.0.4.0", server.PrinterAgentDictionary["pa-new"].IPAddress);
            Assert.Equal(1, GenericReferences());
        }

        [Fact]
        public void GetDriverInformationDescribesTheServersDriver()
        {
            Dictionary<string, object> settings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(TestEnvironment.StandInSettings));
            Dictionary<string, object> generic = (Dictionary<string, object>)((Dictionary<string, object>)settings["drivers"])["generic"];
            MSR_DRIVER driver = default(MSR_DRIVER);
            // The name, version and timestamp must match the generic entry in the server's
            // settings file read above.
            IPPUtil.GetDriverInformation(TestEnvironment.DriverUri, ref driver);
            Assert.Equal("generic", driver.driverName);
            Assert.Equal(generic["version"], driver.driverVersion);
            Assert.Equal(generic["timestamp"], driver.driverTimestamp);
            Assert.Equal(TestEnvironment.DriverUri, driver.driverUriOnRMS);
        }

        [Fact]
        public void DownloadDriverUnpacksThePackage()
        {
            string path = null;
            IPPUtil.DownloadDriver(TestEnvironment.DriverUri, "generic", ref path);
            Assert.True(File.Exists(Path.Combine(path, "generic.inf")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AnUnknownDriverIsAConfigurationError(bool download)
        {
            // The server has no entry for this driver name, so both lookup and download must raise
            // ConfigurationException.
            string uri = "https://" + TestEnvironment.Server + "/iprint/drivers/unknown";
            MSR_DRIVER driver = default(MSR_DRIVER);
            string path = null;
            if (download)
                Assert.Throws<MyException.ConfigurationException>(() => IPPUtil.DownloadDriver(uri, "unknown", ref path));
            else
                Assert.Throws<MyException.ConfigurationException>(() => IPPUtil.GetDriverInformation(uri, ref driver));
        }

        [Theory]
        [InlineData(true, "generic,yes,")]
        [InlineData(false, "generic,no,")]
        public void ProcessWritesThePrinterLogRow(bool installed, string row)
        {
            Renderer.driverDictionary.Clear();
            if (installed)
                Renderer.driverDictionary.Add("generic", new Driver { DriverName = "generic", driverKey = "generic" });
            // The log's length before the call, so the assert reads only the text this call
            // appends.
            int start = File.Exists(Global.printerlogsFileName) ? File.ReadAllText(Global.printerlogsFileName).Length : 0;
            if (installed)
                Assert.Equal("generic", new Driver().Process(TestEnvironment.DriverUri, false, "10.0.5.1"));
            else
                Assert.Throws<MyException.ConfigurationException>(() => new Driver().Process(TestEnvironment.DriverUri, false, "10.0.5.1"));
            // The appended text starts with a newline and then the driver name. It continues with
            // yes when driverDictionary already held the driver and no when it did not.
            Assert.StartsWith(Environment.NewLine + row, File.ReadAllText(Global.printerlogsFileName).Substring(start));
        }

        [Theory]
        [InlineData("", null)]
        [InlineData("https://127.0.0.1:1/iprint/drivers/old", "old")]
        public void CheckAssociatationChangeTakesTheServersNewDriver(string oldUri, string oldKey)
        {
            PairedMobileServer server = PairWithoutDrivers();
            Enable("pa-base");
            TestEnvironment.Admin("add-printer pa-assoc 10.0.6.1 --driver generic");
            if (oldKey != null)
            {
                Driver old = new Driver { DriverName = oldKey, driverKey = oldKey };
                // Row two plants a driver named old with one reference from the old URI. The
                // change must release that reference, so the old entry disappears.
                old.AddRefer(oldUri);
                Renderer.driverDictionary[oldKey] = old;
            }
            PrinterAgent printer = new PrinterAgent { id = "pa-assoc", IPAddress = "10.0.6.1", driverURI = oldUri, DriverKey = oldKey };
            // Returns the server's current driver URI for pa-assoc. The agent moves to generic,
            // which then has 2 references: pa-base's and this one.
            Assert.Equal(TestEnvironment.DriverUri, printer.checkAssociatationChange(server));
            Assert.Equal("generic", printer.DriverKey);
            Assert.Equal(2, GenericReferences());
            Assert.False(Renderer.driverDictionary.ContainsKey("old"));
        }
    }
}
