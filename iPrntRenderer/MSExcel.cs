/*
 * Drives one Excel automation instance to print or export spreadsheets. The constructor starts
 * Excel, and the instance stays alive across calls until shutdownApplication quits it and kills
 * any leftover process; the finalizer does the same if that has not happened. renderDoc applies
 * the print options to the renderer printer and parses the page range. It then opens the workbook
 * read-only, sets orientation and paper size on every worksheet, and prints to destinationFilePath
 * through that printer. Finally it waits on PrinterNotify and reports progress through the ref
 * conversionState. convertTopdf saves a temporary copy of a workbook and exports it as PDF.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;
using System.Reflection;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Drawing.Printing;
using System.Diagnostics;

namespace iPrntRenderer
{
    class MSExcel : Application
    {
        static IRendererLog log = RendererLogManager.GetLogger(typeof(MSExcel));
        /// <summary>
        /// Set by initializaApplication and cleared by shutdownApplication; any render or convert
        /// call after shutdown dereferences null.
        /// </summary>
        private Excel.Application excel;

        /// <summary>
        /// Passed for optional COM parameters so that Excel applies its own defaults.
        /// </summary>
        object oMissing = Missing.Value;

        public MSExcel()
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

        public void initializaApplication()
        {
            try
            {
                // Creates the COM object registered under this CLSID. The cast succeeds only if
                // that object implements Excel.Application, and any failure here propagates out of
                // the constructor.
                Type type = Type.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046"));
                excel = (Excel.Application)Activator.CreateInstance(type);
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
                // A COM failure while reading Version counts as an invalid version instead of
                // throwing.
                return ValidationUtil.checkVersion(this.excel.Version);
            }
            catch (Exception e)
            {
                MyException.DumpException(e);
                log.Error("Failed while getting the MS Excel version.");
                return false;
            }
        }

        public static bool isAppValid()
        {
            // Opens the key only to test that it exists and closes it at once. The later check
            // reads the local reference, which Close does not set to null.
            RegistryKey appPath = Registry.LocalMachine.OpenSubKey(Global.MSEXCEL_REGKEY);
            if (appPath != null)
                appPath.Close();

            return (appPath != null);
        }

        public void shutdownApplication()
        {
            try
            {
                // Quit throws if Excel has already exited or the COM link is broken; that is
                // logged and ignored so the process kill below still runs.
                excel.Quit();
            }
            catch 
            {
                log.Warn("Error while shutting down excel , may be already down.");
            }
            // Kills by process name as a backstop after Quit. Clearing the field afterwards stops
            // the finalizer from shutting down a second time.
            SystemUtil.KillProcess(Global.MSEXCEL_PROCESS_NAME);
            excel = null;
        }

        /// <summary>
        /// Returns 0 on success or a converter error code. Option failures are recorded but do not
        /// stop printing, open failures return early, and a COMException while printing yields the
        /// retry code.
        /// </summary>
        public int renderDoc(string docFileNameWithPath, PrintOptions po, string destinationFilePath, ref Global.ConversionState conversionState)
        {
            // Passed as PrintOutEx's PrintToFile argument, so output is written to
            // destinationFilePath instead of the printer port.
            bool background = true;
            // startPage and endPage both 0 means print all pages.
            int startPage = 0;
            int endPage = 0;
            int retStatus = 0;
            PrinterSettings printerSettings = new PrinterSettings();



            // A failure here only records CONVERTER_PRINTING_OPTIONS_ERROR, and rendering
            // continues.
            if (!printerSettings.ChangePrinterSetting(po.rendererPrinter, po))
            {
                retStatus = Global.GlobalErrors.CONVERTER_PRINTING_OPTIONS_ERROR;
                log.Error("renderDoc(): FAILED to change the printer settings.");
            }

            // Only ranges without a comma are parsed. For "1-3,5" both bounds stay 0 and the whole
            // workbook prints. "2-4" gives 2 and 4, "7" gives 7 and 7, and "all" leaves 0 and 0.
            if (po.pageRange.IndexOf(',') == -1)
            {
                try
                {
                    int index = po.pageRange.IndexOf('-');
                    if (index != -1)
                    {
                        startPage = Convert.ToInt32(po.pageRange.Substring(0, index));
                        endPage = Convert.ToInt32(po.pageRange.Substring(index + 1));
                    }
                    else if (!po.pageRange.Equals(Global.OptionsConsts.PAGERANGE_ALL))
                    {
                        startPage = Convert.ToInt32(po.pageRange);
                        endPage = startPage;
                    }
                }
                catch (Exception e)
                {
                    // A range that cannot be read, such as "x" or "3-", prints everything.
                    MyException.DumpException(e);
                    startPage = 0;
                    endPage = 0;
                    retStatus = Global.GlobalErrors.CONVERTER_PRINTING_OPTIONS_ERROR;
                }
            }
            Excel.Workbooks workbooks = this.excel.Workbooks;
            Excel.Workbook xlWorkbook = null;
            try
            {
                conversionState = Global.ConversionState.APP_STARTING;
                // Opens with UpdateLinks and ReadOnly true, IgnoreReadOnlyRecommended true, and
                // AddToMru false. The state is set first, so APP_STARTING is visible while Open
                // runs.
                xlWorkbook = workbooks.Open(docFileNameWithPath, true, true, oMissing,
                     oMissing, oMissing, true, oMissing, oMissing, oMissing, oMissing, oMissing, false, oMissing, oMissing);
                if (xlWorkbook == null)
                {
                    // This return leaves conversionState at APP_STARTING, because CONV_DONE is set
                    // only at the end.
                    return Global.GlobalErrors.CONVERTER_JOBFILE_OPEN_ERROR;
                }
            }
            catch (Exception e)
            {
                MyException.DumpException(e);
                retStatus = Global.GlobalErrors.CONVERTER_JOBFILE_OPEN_ERROR;
                if (xlWorkbook != null)
                    xlWorkbook.Close(SaveChanges: false);
                return retStatus;
            }


            // Applies Print Options in EXCEL.
            try
            {
                Excel.Sheets items = xlWorkbook.Worksheets;
                log.Debug("renderDoc(): Applying orientation setting in Excel file");
                Excel.XlPageOrientation xlOrientation;
                if (po.getOrientation() == Global.OptionsConsts.LANDSCAPE) {
                    xlOrientation = Excel.XlPageOrientation.xlLandscape;
                }
                else
                {
                    xlOrientation = Excel.XlPageOrientation.xlPortrait;
                }

                Excel.XlPaperSize paperSize;
                MediaType mediatype = po.mediaType;
                // NONE and any value without a case of its own print on Letter.
                switch (mediatype)
                {
                    case MediaType.A3:
                        paperSize = Excel.XlPaperSize.xlPaperA3;
                        break;
                    case MediaType.A4:
                        paperSize = Excel.XlPaperSize.xlPaperA4;
                        break;
                    case MediaType.A5:
                        paperSize = Excel.XlPaperSize.xlPaperA5;
                        break;
                    case MediaType.B4:
                        paperSize = Excel.XlPaperSize.xlPaperB4;
                        break;
                    case MediaType.B5:
                        paperSize = Excel.XlPaperSize.xlPaperB5;
                        break;
                    case MediaType.LEGAL:
                        paperSize = Excel.XlPaperSize.xlPaperLegal;
                        break;
                    case MediaType.TABLOID:
                        paperSize = Excel.XlPaperSize.xlPaperTabloid;
                        break;
                    case MediaType.NONE:
                        paperSize = Excel.XlPaperSize.xlPaperLetter;
                        break;
                    default:
                        paperSize = Excel.XlPaperSize.xlPaperLetter;
                        break;
                }

                // Worksheets excludes chart sheets, so their page setup is left as saved.
                foreach (Excel.Worksheet worksheet in items)
                {
                    worksheet.PageSetup.Orientation = xlOrientation;
                    worksheet.PageSetup.PaperSize = paperSize;
                }
            }
            catch (Exception e)
            {
                // Printing still goes ahead, with whatever page setup was applied before the
                // failure.
                MyException.DumpException(e);
                retStatus = Global.GlobalErrors.CONVERTER_PRINTING_OPTIONS_ERROR;
            }
            PrinterNotify notifier;
            log.Info("renderDoc(): Excel Active Printer = " + this.excel.ActivePrinter);
            // Created for the renderer printer before printing starts. NotifyJobEnd must return 0
            // afterwards for the job to count as rendered.
            notifier = new PrinterNotify(po.rendererPrinter);

            try
            {
                if ((startPage == 0) && (endPage == 0))
                {
                    log.Info("Printing All pages...");
                    conversionState = Global.ConversionState.CONVERTING;
                    // Arguments are From, To, Copies, Preview, ActivePrinter, PrintToFile, Collate
                    // and PrToFileName, so po.copies sets the copies and po.rendererPrinter the
                    // printer.
                    xlWorkbook.PrintOutEx(oMissing, oMissing, po.copies, oMissing, po.rendererPrinter, background, oMissing, destinationFilePath, oMissing);
                }
                else
                {
                    log.Info("Printing From: " + startPage.ToString() + ", To: " + endPage.ToString());
                    conversionState = Global.ConversionState.CONVERTING;
                    // From and To are printed page numbers, not sheet indexes.
                    xlWorkbook.PrintOutEx(startPage, endPage, po.copies, oMissing, po.rendererPrinter, background, oMissing, destinationFilePath, oMissing);
                }
                if (notifier.NotifyJobEnd() != 0)
                {
                    log.Error("renderDoc(): Failed to get proper notifications, hence cancelling the job");
                    retStatus = Global.GlobalErrors.CONVERTER_RENDERING_ERROR;
                }
                else
                {
                    // Setting 0 discards any option or page-range error recorded earlier, so a
                    // successful print reports success.
                    retStatus = 0;
                }
            }
            catch (COMException e)
            {
                // COM errors are treated as transient and returned as the retry code; any other
                // exception gives the final rendering error.
                log.Error("renderDoc(): COM exception, marking the job for retry later on.");
                MyException.DumpException(e);
                retStatus = Global.GlobalErrors.CONVERTER_RENDERING_ERROR_RETRY;
            }
            catch (Exception e)
            {
                MyException.DumpException(e);
                retStatus = Global.GlobalErrors.CONVERTER_RENDERING_ERROR;
            }
            // Runs after every print attempt, successful or failed, so the workbook is not left
            // open between jobs; an exception from Close itself propagates.
            xlWorkbook.Close(SaveChanges: false);
            conversionState = Global.ConversionState.CONV_DONE;
            return retStatus;
        }

        /* Convert the file received in the job to a format that can be directly printed by excel.*/
        public int convertTopdf(string inputFileNameWithPath, string destFileNameWithPath)
        {
            int retStatus = 0;
            string xlsmFileWithPath = null;
            object optionalParameter = Missing.Value;
            Excel.Workbook xlWorkbook = null;
            try
            {
                Excel.Workbooks xlWorkbooks = this.excel.Workbooks;
                xlWorkbook = xlWorkbooks.Open(inputFileNameWithPath, true, true, optionalParameter,
                    optionalParameter, optionalParameter, true, optionalParameter, optionalParameter, optionalParameter, optionalParameter, optionalParameter, false, optionalParameter, optionalParameter);
                // The name is a new GUID plus .xlsm when the workbook has a VBA project, or .xlsx
                // otherwise. GetTempPath ends in a separator, so the result is %TEMP%\<guid>.xlsx.
                xlsmFileWithPath = Path.GetTempPath() + Guid.NewGuid().ToString() + ".xls" + (xlWorkbook.HasVBProject ? "m" : "x");
                // After SaveAs the workbook object refers to the temporary copy, so the PDF below
                // is exported from that copy.
                xlWorkbook.SaveAs(xlsmFileWithPath, xlWorkbook.HasVBProject ? Excel.XlFileFormat.xlOpenXMLWorkbookMacroEnabled : Excel.XlFileFormat.xlOpenXMLWorkbook,
                   Type.Missing, Type.Missing, Type.Missing, false, Excel.XlSaveAsAccessMode.xlNoChange,
                   Type.Missing, false, Type.Missing, Type.Missing, Type.Missing);

                // Exports the whole workbook at standard quality, honouring print areas, without
                // opening the PDF afterwards.
                xlWorkbook.ExportAsFixedFormat(Excel.XlFixedFormatType.xlTypePDF, destFileNameWithPath,
                         Excel.XlFixedFormatQuality.xlQualityStandard, Type.Missing, false, Type.Missing, Type.Missing, false, Type.Missing);
                // Closes every workbook open in this Excel instance, not only the one opened here.
                xlWorkbooks.Close();
                File.Delete(xlsmFileWithPath);
            }
            catch (Exception e)
            {
                // Any failure in open, save or export is reported as CONVERTER_JOBFILE_OPEN_ERROR.
                MyException.DumpException(e);
                if (xlWorkbook != null)
                    xlWorkbook.Close(SaveChanges: false);
                retStatus = Global.GlobalErrors.CONVERTER_JOBFILE_OPEN_ERROR;
                return retStatus;
            }

            return retStatus;
        }

        #endregion

        /// <summary>
        /// Runs on the finalizer thread at an unpredictable time, and shuts down only if
        /// shutdownApplication has not already cleared the reference.
        /// </summary>
        ~MSExcel()
        {
            if (this.excel != null)
                shutdownApplication();
        }
    }
}
