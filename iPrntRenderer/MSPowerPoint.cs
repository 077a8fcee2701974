/*
 * Drives one PowerPoint automation instance to print or export presentations. It follows the same
 * lifecycle as MSExcel: created in the constructor, then quit and killed by process name in
 * shutdownApplication or the finalizer. renderDoc opens the presentation and points it at the
 * Windows default printer. It applies colour, copies and the slide range, prints to
 * destinationFilePath, waits on PrinterNotify, and reports progress through the ref
 * conversionState. convertTopdf opens a file and saves it straight to PDF.
 */
using System;
using System.Drawing.Printing;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Microsoft.Win32;
using ppt = Microsoft.Office.Interop.PowerPoint;

namespace iPrntRenderer
{
    class MSPowerPoint : Application
    {
        static IRendererLog log = RendererLogManager.GetLogger(typeof(MSPowerPoint));
        /// <summary>
        /// Cleared by shutdownApplication, so calls made after shutdown dereference null.
        /// </summary>
        private ppt.Application powerPoint;
        object oMissing = Missing.Value;

        public MSPowerPoint()
        {
            try
            {
                initializaApplication();
            }
            catch (Exception e)
            {
                throw e;
            }

        }

        #region public methods

        /* initialize application*/
        public void initializaApplication()
        {
            try
            {
                // Creates the COM object registered under this CLSID; a creation or cast failure
                // propagates out of the constructor.
                Type type = Type.GetTypeFromCLSID(new Guid("91493441-5A91-11CF-8700-00AA0060263B"));
                powerPoint = (ppt.Application)Activator.CreateInstance(type);
            }
            catch (Exception e)
            {
                throw e;
            }

        }

        public bool ValidVersion()
        {
            try
            {
                // A COM failure while reading Version is reported as an invalid version.
                return ValidationUtil.checkVersion(this.powerPoint.Version);
            }
            catch (Exception e)
            {
                MyException.DumpException(e);
                log.Error("Failed while getting the MS Powerpoint version.");
                return false;
            }
        }

        public static bool isAppValid()
        {
            // Only tests that the key exists; it is closed at once.
            RegistryKey appPath = Registry.LocalMachine.OpenSubKey(Global.MSPOWERPOINT_REGKEY);
            if (appPath != null)
                appPath.Close();

            return (appPath != null);
        }

        public void shutdownApplication()
        {
            try
            {
                // A failed Quit is logged and ignored so the process kill below still runs.
                powerPoint.Quit();
            }
            catch (Exception)
            {
                log.Warn("Error while shutting down power point, may be already down.");
            }
            SystemUtil.KillProcess(Global.MSPOWERPOINT_PROCESS_NAME);
            powerPoint = null;
        }

        //Rendering Complete Document
        public int renderDoc(string docFileNameWithPath, PrintOptions po, string destinationFilePath, ref Global.ConversionState conversionState)
        {
            PrinterSettings printerSettings = new PrinterSettings();
            int retStatus = 0;
            ppt.Presentation presentation = null;

            // Slides are numbered from 1. endPage is filled in from the range or from the slide
            // count.
            int startPage = 1;
            int endPage = 0;

            try
            {
                log.Info("renderDoc(): Powerpoint Printer = " + powerPoint.ActivePrinter);
                // A new PrinterSettings names the Windows default printer. This method prints
                // there and never reads po.rendererPrinter, so output goes to whichever printer is
                // the default at this moment.
                System.Drawing.Printing.PrinterSettings settings = new System.Drawing.Printing.PrinterSettings();
                log.Info("renderDoc(): Default Printer = " + settings.PrinterName);

                try
                {
                    conversionState = Global.ConversionState.APP_STARTING;
                    // Opens not read-only, as an untitled copy, and without a window.
                    presentation = powerPoint.Presentations.Open(docFileNameWithPath, MsoTriState.msoFalse, MsoTriState.msoTrue, MsoTriState.msoFalse);
                    if (presentation == null)
                    {
                        return Global.GlobalErrors.CONVERTER_JOBFILE_OPEN_ERROR;
                    }
                    log.Info("presentation active printer bofore assignment = " + presentation.PrintOptions.ActivePrinter);
                }
                catch (Exception e)
                {
                    MyException.DumpException(e);
                    retStatus = Global.GlobalErrors.CONVERTER_JOBFILE_OPEN_ERROR;
                    if (presentation != null)
                        presentation.Close();
                    return retStatus;
                }
                // Points the presentation at the default printer captured above, then applies po
                // to that same printer name.
                presentation.PrintOptions.ActivePrinter = settings.PrinterName;
                log.Info("presentation active printer After assignment = " + presentation.PrintOptions.ActivePrinter);
                // A failure here is recorded and printing continues.
                if (!printerSettings.ChangePrinterSetting(presentation.PrintOptions.ActivePrinter, po))
                {
                    retStatus = Global.GlobalErrors.CONVERTER_PRINTING_OPTIONS_ERROR;
                    log.Error("renderDoc(): FAILED to change the printer settings.");
                }
                if (po.color)
                {
                    presentation.PrintOptions.PrintColorType = ppt.PpPrintColorType.ppPrintColor;
                }
                else
                {
                    presentation.PrintOptions.PrintColorType = ppt.PpPrintColorType.ppPrintBlackAndWhite;
                }
                // Copies and collation are set on PrintOptions, and the copy count is passed again
                // to PrintOut below.
                presentation.PrintOptions.Collate = MsoTriState.msoTrue;
                presentation.PrintOptions.NumberOfCopies = po.copies;
                var colorMode = presentation.PrintOptions.PrintColorType;
                log.Info("PpPrintColorType: " + colorMode.ToString());
                
                PrinterNotify Notifier;

                // A comma list prints all slides, from 1 to Slides.Count, and "all" does the same.
                // "2-4" gives slides 2 to 4, and "5" gives slide 5 only.
                if (po.pageRange.IndexOf(',') != -1)
                {
                    endPage = presentation.Slides.Count;
                }
                else
                {
                    try
                    {
                        int index = po.pageRange.IndexOf('-');

                        if (index != -1)
                        {
                            startPage = Convert.ToInt32(po.pageRange.Substring(0, index));
                            endPage = Convert.ToInt32(po.pageRange.Substring(index + 1));
                        }
                        else if (po.pageRange.Equals(Global.OptionsConsts.PAGERANGE_ALL))
                        {
                            endPage = presentation.Slides.Count;
                        }
                        else
                        {
                            startPage = Convert.ToInt32(po.pageRange);
                            endPage = startPage;
                        }
                    }
                    catch (Exception e)
                    {
                        // A range that cannot be read, such as "x" or "3-", prints all slides.
                        MyException.DumpException(e);
                        startPage = 1;
                        endPage = presentation.Slides.Count;
                        retStatus = Global.GlobalErrors.CONVERTER_PRINTING_OPTIONS_ERROR;
                    }
                }
                log.Info("renderDoc(): PageRange = " + startPage.ToString() + "-" + endPage.ToString());

                // Watches the default printer, the same one the presentation prints to.
                Notifier = new PrinterNotify(settings.PrinterName);
                conversionState = Global.ConversionState.CONV_STARTED;


                try
                {
                    // Passing destinationFilePath as PrintToFile writes the output to that file.
                    presentation.PrintOut(startPage, endPage, destinationFilePath, po.copies, MsoTriState.msoFalse);
                }
                catch (Exception e)
                {
                    // This catch also takes COM exceptions, so a failure in PrintOut is final
                    // rather than retried, and conversionState stays CONV_STARTED.
                    MyException.DumpException(e);
                    retStatus = Global.GlobalErrors.CONVERTER_RENDERING_ERROR;
                    presentation.Close();
                    return retStatus;
                }

                conversionState = Global.ConversionState.CONVERTING;
                // A failed notification is returned as the retry code. A success leaves any
                // earlier options error in retStatus.
                if (Notifier.NotifyJobEnd() != 0)
                {
                    log.Error("renderDoc(): Failed to get proper notifications, marking the job for retry later on.");
                    retStatus = Global.GlobalErrors.CONVERTER_RENDERING_ERROR_RETRY;
                }
                presentation.Close();
            }
            catch (COMException e)
            {
                // Catches COM errors from steps outside the inner try blocks, such as setting
                // print options, and closes the presentation; other exception types propagate to
                // the caller.
                log.Error("renderDoc(): COM exception, marking the job for retry later on.");
                MyException.DumpException(e);
                retStatus = Global.GlobalErrors.CONVERTER_RENDERING_ERROR_RETRY;
                if (presentation != null)
                    presentation.Close();
            }
            conversionState = Global.ConversionState.CONV_DONE;
            return retStatus;
        }

        /* Convert the file received in the job to a format that can be directly printed by powerpoint.*/
        public int convertTopdf(string fileNameWithPath, string destFileNameWithPath)
        {
            int retStatus = 0;
            ppt.Presentation presentation = null;
            try
            {
               // The next line works on ActivePresentation, so it relies on the file just opened
               // being the active one.
               presentation = powerPoint.Presentations.Open(fileNameWithPath, MsoTriState.msoFalse, MsoTriState.msoTrue, MsoTriState.msoFalse);
                // Saves as PDF with embedded TrueType fonts.
                powerPoint.ActivePresentation.SaveAs(destFileNameWithPath, ppt.PpSaveAsFileType.ppSaveAsPDF, MsoTriState.msoCTrue);
                powerPoint.ActivePresentation.Close();
            }
            catch (Exception e)
            {
                MyException.DumpException(e);
                // Any failure in open, save or close is reported as CONVERTER_JOBFILE_OPEN_ERROR,
                // and a presentation that was opened is closed.
                retStatus = Global.GlobalErrors.CONVERTER_JOBFILE_OPEN_ERROR;
                if (presentation != null)
                    presentation.Close();
                return retStatus;
            }
            return retStatus;
        }

        #endregion

        /// <summary>
        /// Runs on the finalizer thread, and shuts down only if the reference has not already been
        /// cleared.
        /// </summary>
        ~MSPowerPoint()
        {
            if (this.powerPoint != null)
                shutdownApplication();
        }
    }
}
