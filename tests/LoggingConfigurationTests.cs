/*
 * Checks the configuration reader and the logger against real files: a temporary key=value file,
 * the shipped configuration, and a log line read back after ShutDownLogger flushes it. Tests that
 * change the shared ConfigProperties or logger restore them in finally, so later tests see the
 * shipped setup.
 */
using System;
using System.IO;
using iPrntRenderer;
using Xunit;

namespace iPrntRenderer.Tests
{
    public class LoggingConfigurationTests
    {
        public LoggingConfigurationTests()
        {
            // Construction stops here if TestEnvironment has no work directory, before
            // Path.Combine would throw on a null path.
            Assert.NotNull(TestEnvironment.WorkDir);
        }

        [Fact]
        public void ConfigurationReadsKeyValueLinesAndGivesNullForAbsentKeys()
        {
            string file = Path.Combine(TestEnvironment.WorkDir, "test.conf");
            // The lines cover a '#' comment, spaces around '=', a blank line, a comma inside a
            // value and a line with no '='. Only the two well-formed keys must read back, and they
            // must come back trimmed.
            File.WriteAllLines(file, new[] { "# Word=doc", "inBuiltPDFRenderer = pdf", "", "xps=xps,oxps", "not a setting" });
            ConfigProperties config = ConfigProperties.Instance;
            try
            {
                config.load(file);
                Assert.Equal("pdf", config.getPropertyValue("inBuiltPDFRenderer"));
                Assert.Equal("xps,oxps", config.getPropertyValue("xps"));
                Assert.Null(config.getPropertyValue("Word"));
                Assert.Null(config.getPropertyValue("not a setting"));
            }
            finally
            {
                config.load(Global.appConfigFile);
            }
        }

        [Fact]
        public void ShippedConfigurationListsOnlyWhatRunsHere()
        {
            Assert.Equal("pdf", ConfigProperties.Instance.getPropertyValue("inBuiltPDFRenderer"));
            foreach (string office in new[] { "Word", "Excel", "Powerpoint" })
                Assert.Null(ConfigProperties.Instance.getPropertyValue(office));
        }

        [Fact]
        public void LoggerWritesIntoTheLogFolderAndShutDownFlushesIt()
        {
            string message = "logging test " + Guid.NewGuid();
            RendererLogManager.GetLogger(typeof(LoggingConfigurationTests)).Info("{0} {1}", message, 42);
            RendererLogManager.ShutDownLogger();
            try
            {
                string log = File.ReadAllText(Global.DIR_LOC + Global.logDir + "renderer.log");
                Assert.Contains(message + " 42", log);
            }
            finally
            {
                RendererLogManager.Configure(Global.DIR_LOC + Global.confDir);
            }
        }
    }
}
