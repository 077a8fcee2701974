/*
 * Checks PDF-to-PostScript conversion at three levels: the console -t command, Converter.convert
 * called directly with print options, and ConverterManager, which records its outcome on a
 * JobPart. Output files are judged by their %!PS header and by the page count from
 * TestEnvironment.PageCount. Failing inputs are checked against the resource message followed by a
 * numeric error code. The last two tests cover RendererFormats: its format lists are written to
 * and read back from the application config file, and two sets of formats are compared by value
 * after the applications that are not installed have been dropped.
 */
using System.IO;
using iPrntRenderer;
using iPrntRendResources.Properties;
using Xunit;

namespace iPrntRenderer.Tests
{
    public class ConversionTests
    {
        [Fact]
        public void CommandConvertsPdfToPostScript()
        {
            string source = TestEnvironment.MakePdf("command.pdf", 2);
            string dest = Path.Combine(TestEnvironment.WorkDir, "command.ps");
            string output;
            // -t takes a source and a destination. Success means exit 0, the success message, a
            // PostScript header, and both pages of the two-page PDF.
            Assert.Equal(0, TestEnvironment.Command(null, out output, "-t", source, dest));
            Assert.Contains(Resources.conversionsuccess, output);
            Assert.StartsWith("%!PS", File.ReadAllText(dest));
            Assert.Equal(2, TestEnvironment.PageCount(dest));
        }

        [Fact]
        public void ConversionPrintsOnlyTheRequestedPages()
        {
            string source = TestEnvironment.MakePdf("range.pdf", 4);
            string dest = Path.Combine(TestEnvironment.WorkDir, "range.ps");
            // Of the four pages, the range "2-3" keeps two. A return value of 0 from convert means
            // success.
            Assert.Equal(0, new Converter().convert(source, new PrintOptions { pageRange = "2-3" }, "", "ps", dest, null));
            Assert.Equal(2, TestEnvironment.PageCount(dest));
        }

        /// <summary>
        /// An existing file with an extension no application claims gives the conversion-failed
        /// message followed directly by 3000. A path that does not exist gives pathinvalid with no
        /// code. Both cases exit with 1 and leave no .ps file behind.
        /// </summary>
        [Theory]
        [InlineData("unclaimed.xyz", true, "conversionfailed", "3000")]
        [InlineData("missing.pdf", false, "pathinvalid", "")]
        public void CommandRefusesWhatItCannotConvert(string name, bool exists, string message, string code)
        {
            string source = Path.Combine(TestEnvironment.WorkDir, name);
            if (exists)
                File.WriteAllText(source, "no application claims this format");
            string output;
            Assert.Equal(1, TestEnvironment.Command(null, out output, "-t", source, source + ".ps"));
            // The message resource is looked up by name and the code is appended with no
            // separator, for example the conversionfailed text followed by "3000".
            Assert.Contains(Resources.ResourceManager.GetString(message) + code, output);
            Assert.False(File.Exists(source + ".ps"));
        }

        /// <summary>
        /// The converted file's name is the document name with .pdf dropped, so managed-True.pdf
        /// becomes managed-True, while managed-noextension gets .ps appended. Invalid content gives
        /// CONVERSION_FAILED with code 3002 and is given no converted name.
        /// </summary>
        [Theory]
        [InlineData("managed-True.pdf", true, JobState.CONVERTED, 0, "managed-True")]
        [InlineData("managed-False.pdf", false, JobState.CONVERSION_FAILED, 3002, null)]
        [InlineData("managed-noextension", true, JobState.CONVERTED, 0, "managed-noextension.ps")]
        public void ConverterManagerReportsTheResultIntoTheJob(string docName, bool validPdf, JobState expected, int errorCode, string converted)
        {
            TestEnvironment.Pair();
            // The document is placed in the jobs folder under Global.DIR_LOC, and the converted
            // file is expected in that same folder.
            string path = Global.DIR_LOC + "jobs\\" + docName;
            if (validPdf)
                File.Copy(TestEnvironment.MakePdf(docName, 1), path, true);
            else
                File.WriteAllText(path, "not a pdf");
            JobPart job = new JobPart { docName = docName, format = "pdf", printerId = "", sourceMobileServer = TestEnvironment.Server, printingOptions = new PrintOptions() };
            // The job starts in CREATED, the state the pipeline tests also hand to the converter.
            job.changeJobState(JobState.CREATED);

            ConverterManager.Instance.convert(job);

            Assert.Equal(expected, job.state);
            Assert.Equal(errorCode, job.errorCode);
            if (validPdf)
            {
                Assert.Equal(Global.DIR_LOC + "jobs\\" + converted, job.convertedJobURI);
                Assert.Equal(1, TestEnvironment.PageCount(job.convertedJobURI));
            }
        }

        [Fact]
        public void FormatsUpdateIsWrittenAndReadBack()
        {
            // Update rewrites the shipped config file. The finally block writes the original text
            // back and reloads ConfigProperties, so that later tests read the shipped formats both
            // from disk and from memory.
            string shipped = File.ReadAllText(Global.appConfigFile);
            try
            {
                // The current formats are read, inBuiltPDFRenderer is cleared and xps gets two
                // extensions. They are then populated and saved, and an Update result of 0 counts
                // as success.
                RendererFormats formats = new RendererFormats().GetDetails();
                formats.inBuiltPDFRenderer = null;
                formats.xps = "xps,oxps";
                formats.PopulateConfigurationDetails();
                Assert.Equal(0, formats.Update());

                Assert.Equal("xps,oxps", ConfigProperties.Instance.getPropertyValue("xps"));
                // A cleared format must disappear both from the in-memory properties and from the
                // written file, rather than being stored as an empty value.
                Assert.Null(ConfigProperties.Instance.getPropertyValue("inBuiltPDFRenderer"));
                string written = File.ReadAllText(Global.appConfigFile);
                Assert.Contains("xps=xps,oxps", written);
                Assert.DoesNotContain("inBuiltPDFRenderer", written);
                // The first line of the shipped file, up to its first newline, must survive the
                // rewrite.
                Assert.Contains(shipped.Substring(0, shipped.IndexOf('\n')), written);
                // A fresh read of the file must compare equal to the saved object, so what was
                // written can be read back.
                Assert.True(new RendererFormats().GetDetails().Equals(formats));
            }
            finally
            {
                File.WriteAllText(Global.appConfigFile, shipped);
                ConfigProperties.Instance.load(Global.appConfigFile);
            }
        }

        [Fact]
        public void FormatsCompareByValueAndDropApplicationsNotInstalled()
        {
            RendererFormats formats = new RendererFormats { Word = "doc", Excel = "xls", Powerpoint = "ppt", Adobe = "pdf", inBuiltPDFRenderer = "pdf", xps = "xps" };
            // Before the check, the entries for Word, Excel, PowerPoint and Adobe make the two
            // sets differ.
            Assert.False(formats.Equals(new RendererFormats { inBuiltPDFRenderer = "pdf", xps = "xps" }));

            formats.checkInstalledApplications();

            // After checkInstalledApplications, only inBuiltPDFRenderer and xps keep their lists.
            // The expected value gives Word as empty and leaves the other applications unset, and
            // the two must still compare equal. A different xps list breaks equality, and
            // comparing with a string gives false.
            Assert.True(formats.Equals(new RendererFormats { Word = "", inBuiltPDFRenderer = "pdf", xps = "xps" }));
            Assert.False(formats.Equals(new RendererFormats { inBuiltPDFRenderer = "pdf", xps = "oxps" }));
            Assert.False(formats.Equals("pdf"));
        }
    }
}
