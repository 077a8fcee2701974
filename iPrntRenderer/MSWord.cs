/*
 * Drives a Word automation instance through COM to print documents to a file and to save them as
 * PDF. The constructor creates the COM object, and every other instance method works through the
 * word field. shutdownApplication quits Word, calls KillProcess with the Word process name and
 * clears the field, and the finalizer calls it only while the field is still set. renderDoc
 * applies print options, opens the file, sets paper size and orientation, prints to
 * destinationFilePath and reports progress through the ref conversionState. convertTopdf opens a
 * file and saves it again in PDF format. Both return 0 on success or a Global.GlobalErrors code.
 */
using Microsoft.Win32;
using Microsoft.Office.Interop.Word;
using System;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace iPrntRenderer
{
    class MSWord : Application
    {
        /// <summary>
        /// Shared by all instances, so log output does not show which instance wrote it.
        /// </summary>
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(MSWord));
        private Microsoft.Office.Interop.Word.Application word;

        /// <summary>
        /// Passed by ref for each optional COM parameter left unset, so Word uses its default; it
        /// must be a variable because ref arguments cannot be values.
        /// </summary>
        object oMissing = System.Reflection.Missing.Value;

        /// <summary>
        /// Construction fails with the exception from initializaApplication if the COM object
        /// cannot be created or cast, so a constructed instance always has a non-null word.
        /// </summary>
        public MSWord()
        {
            try
            {
                initializaApplication();
            }
            catch (Exception e)
            {
                throw (e);
            }
        }

        public void initializaApplication()
        {
            try
            {
                // Creates the COM object registered under this class ID and casts it to the Word
                // Application interface; a failed creation or cast throws out to the caller.
                word = (Microsoft.Office.Interop.Word.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("000209FF-0000-0000-C000-000000000046")));
            }
            catch (Exception e)
            {
                throw (e);
            }
        }

        public bool ValidVersion()
        {
            try
            {
                // Any exception while reading Version or checking it counts as an invalid version
                // and returns false.
                return ValidationUtil.checkVersion(word.Version);
            }
            catch (Exception e)
            {
                MyException.DumpException(e);
                log.Error("Failed while getting the MS Word version.");
                return false;
            }
        }

        /// <summary>
        /// Static, so it can be checked before creating an instance. It only tests whether the
        /// registry key exists under HKEY_LOCAL_MACHINE, closing the key at once if it does.
        /// </summary>
        public static bool isAppValid()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(Global.MSWORD_REGKEY);
            if (key != null)
                key.Close();
            
            return key != null;
        }

        public void shutdownApplication()
        {
            try
            {
                // Quit may throw if Word has already exited. That is logged as a warning only, and
                // the process kill below runs either way.
                word.Quit(ref oMissing, ref oMissing, ref oMissing);
            }
            catch (Exception e)
            {
                log.Warn("Error while shutting down word, may be already down.");
            }

            SystemUtil.KillProcess(Global.MSWORD_PROCESS_NAME);
            // Clearing the field keeps the finalizer from shutting down a second time.
            word = null;
        }

        /// <summary>
        /// Returns 0, or the last error code assigned. Problems with printer settings or page size
        /// set an error but let printing go on, and a later failure overwrites that code.
        /// conversionState moves from APP_STARTING to CONVERTING to CONV_DONE. The early return
        /// when the open fails skips CONV_DONE, so the state stays APP_STARTING.
        /// </summary>
        public int renderDoc(string docFileNameWithPath, PrintOptions po, string destinationFilePath,ref Global.ConversionState conversionState)
        {
            bool doPrint = true;
            PrinterSettings ps = new PrinterSettings();
            object fileName = docFileNameWithPath;
            int retVal = 0;

            Microsoft.Office.Interop.Word.Document aDoc = null;

            // Define some variables that are needed when calling the Open
            // method.
            bool ConfirmConversions = false;
            bool ReadOnly = true;
            bool AddToRecentFiles = false;
            // These named values are passed to Open and PrintOut by position. Check the Word
            // parameter order before changing either one.
            bool PasswordDocument = true;
            bool PasswordTemplate = true;
            bool Revert = false;
            bool WritePasswordDocument = false;
            bool WritePasswordTemplate = true;

            try
            {
                // A failed printer change is recorded, but the document is still opened and
                // printed.
                if (!ps.ChangePrinterSetting(word.ActivePrinter, po))
                {
                    retVal = Global.GlobalErrors.CONVERTER_PRINTING_OPTIONS_ERROR;
                    log.Error("renderDoc(): FAILED to change the printer settings.");
                }

                conversionState = Global.ConversionState.APP_STARTING;

                // The extension test only checks the exact-case forms .rtf and .RTF. A match
                // forces the RTF open format; otherwise the format is Missing and Word picks the
                // converter.
                if (docFileNameWithPath.EndsWith(".rtf") || docFileNameWithPath.EndsWith(".RTF"))
                {
                    aDoc = word.Documents.Open(ref fileName, ConfirmConversions, WritePasswordTemplate, ref oMissing, ref oMissing,
                    ref oMissing, Revert, ref oMissing, ref oMissing, WdOpenFormat.wdOpenFormatRTF,
                    ref oMissing, AddToRecentFiles, ref oMissing, ref oMissing, PasswordTemplate,
                        ref oMissing);
                }
                else
                {
                    aDoc = word.Documents.Open(ref fileName, ConfirmConversions, WritePasswordTemplate, ref oMissing, ref oMissing,
                    ref oMissing, Revert, ref oMissing, ref oMissing, ref oMissing,
                    ref oMissing, AddToRecentFiles, ref oMissing, ref oMissing, PasswordTemplate,
                        ref oMissing);
                }

                if (aDoc == null)
                {
                    log.Error("renderDoc(): Failure to open the file.");
                    return Global.GlobalErrors.CONVERTER_JOBFILE_OPEN_ERROR;
                }

                try
                {
                    // NONE, LETTER and any unlisted media type all fall back to Letter paper.
                    switch (po.mediaType)
                    {
                        case MediaType.A3:
                            aDoc.PageSetup.PaperSize = WdPaperSize.wdPaperA3;
                            break;
                        case MediaType.A4:
                            aDoc.PageSetup.PaperSize = WdPaperSize.wdPaperA4;
                            break;
                        case MediaType.A5:
                            aDoc.PageSetup.PaperSize = WdPaperSize.wdPaperA5;
                            break;
                        case MediaType.B4:
                            aDoc.PageSetup.PaperSize = WdPaperSize.wdPaperB4;
                            break;
                        case MediaType.B5:
                            aDoc.PageSetup.PaperSize = WdPaperSize.wdPaperB5;
                            break;
                        case MediaType.LEGAL:
                            aDoc.PageSetup.PaperSize = WdPaperSize.wdPaperLegal;
                            break;
                        case MediaType.TABLOID:
                            aDoc.PageSetup.PaperSize = WdPaperSize.wdPaperTabloid;
                            break;
                        case MediaType.NONE:
                        case MediaType.LETTER:
                        default:
                            aDoc.PageSetup.PaperSize = WdPaperSize.wdPaperLetter;
                            break;

                    }
                }
                catch (Exception e)
                {
                    // A page size failure keeps this error code unless a later step overwrites it;
                    // printing still goes ahead.
                    retVal = Global.GlobalErrors.CONVERTER_PRINTING_OPTIONS_ERROR;
                    MyException.DumpException(e);
                    log.Error("renderDoc(): FAILED to change the page size.Ignoring");
                }

                try
                {
                    // The two checks are separate, so an orientation value that is neither
                    // landscape nor portrait leaves the document's own orientation unchanged.
                    if (po.getOrientation() == (int)DrawingOrientation.Landscape)
                    {
                        log.Info("renderDoc: Converting the document to landscape mode.");
                        aDoc.PageSetup.Orientation = WdOrientation.wdOrientLandscape;
                    }

                    if (po.getOrientation() == (int)DrawingOrientation.Portrait)
                    {
                        log.Info("renderDoc: Converting the document to portrait mode.");
                        aDoc.PageSetup.Orientation = WdOrientation.wdOrientPortrait;
                    }
                }
                catch (Exception e)
                {
                    MyException.DumpException(e);
                    log.Error("renderDoc(): FAILED to change the page orientation.Ignoring");
                }

                aDoc.Activate();

                // Created before PrintOut on the printer Word is using, so NotifyJobEnd below can
                // report on the job this call submits.
                PrinterNotify pn = new PrinterNotify(word.ActivePrinter);

                if (po.pageRange.Equals(Global.OptionsConsts.PAGERANGE_ALL))
                {
                    log.Info("renderDoc(): printing all pages");
                    conversionState = Global.ConversionState.CONVERTING;
                    // Passed by position: Background is false, so Word does not print in the
                    // background. PrintToFile is doPrint, which is true, so output goes to
                    // destinationFilePath with po.copies copies.
                    aDoc.PrintOut(Revert, WritePasswordDocument, WdPrintOutRange.wdPrintAllDocument,
                            destinationFilePath, ref oMissing, ref oMissing, ref oMissing,
                            po.copies, ref oMissing, ref oMissing, doPrint, ref oMissing, ref oMissing,
                                ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing);
                }
                else
                {
                    log.Info("renderDoc(): printing page range = " + po.pageRange);
                    conversionState = Global.ConversionState.CONVERTING;
                    // Same as above, but limited to the pages in po.pageRange, which Word parses
                    // as a page-range string such as 1-3,5.
                    aDoc.PrintOut(Revert, WritePasswordDocument, WdPrintOutRange.wdPrintRangeOfPages,
                    destinationFilePath, ref oMissing, ref oMissing, ref oMissing, po.copies,
                    po.pageRange, WdPrintOutPages.wdPrintAllPages, doPrint, ref oMissing,
                        ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing);
                }

                // A non-zero result from the notifier downgrades a completed print to a retryable
                // error.
                if (pn.NotifyJobEnd() != 0)
                {
                    log.Error("renderDoc(): Failed to get proper notifications, marking the job for retry later on.");
                    retVal = Global.GlobalErrors.CONVERTER_RENDERING_ERROR_RETRY;
                }
            }
            catch (InvalidCastException e)
            {
                log.Error("renderDoc(): InvalidCastException COM exception, marking the job for retry later on.");
                MyException.DumpException(e);
                retVal = Global.GlobalErrors.CONVERTER_RENDERING_ERROR_RETRY;
            }
            catch (COMException e)
            {
                log.Error("renderDoc(): COM exception, marking the job for retry later on.");
                MyException.DumpException(e);
                retVal = Global.GlobalErrors.CONVERTER_RENDERING_ERROR_RETRY;
            }
            catch (Exception e)
            {
                MyException.DumpException(e);
                retVal = Global.GlobalErrors.CONVERTER_RENDERING_ERROR;
            }

            // Close the file
            if (aDoc != null)
            {
                // The document is closed without saving, so page setup changes never reach the
                // source file. Close sits outside the try, so an exception from it propagates to
                // the caller.
                object saveChanges = WdSaveOptions.wdDoNotSaveChanges;
                aDoc.Close(ref saveChanges, ref oMissing, ref oMissing);
            }

            conversionState = Global.ConversionState.CONV_DONE;
            return retVal;
        }

        /// <summary>
        /// Every open option is left at Word's default. Any failure, including one during SaveAs,
        /// is reported as CONVERTER_JOBFILE_OPEN_ERROR.
        /// </summary>
        public int convertTopdf(string inFileNameWithPath, string outFileNameWithPath)
        {
            int retVal = 0;
            Microsoft.Office.Interop.Word._Document aDoc = null;

            try
            {
                object fileName = inFileNameWithPath;
                aDoc = word.Documents.Open(ref fileName, ref oMissing, ref oMissing, ref oMissing,
                    ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing,
                    ref oMissing, ref oMissing, ref oMissing);
                aDoc.Activate();

                fileName = outFileNameWithPath;
                // Saving in PDF format writes the output file; the closed source document is left
                // unsaved and unchanged.
                object format = WdSaveFormat.wdFormatPDF;
                aDoc.SaveAs(ref fileName, ref format, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing,
                      ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing,
                    ref oMissing, ref oMissing, ref oMissing, ref oMissing);

                object saveChanges = WdSaveOptions.wdDoNotSaveChanges;
                aDoc.Close(ref saveChanges, ref oMissing, ref oMissing);
            }
            catch (Exception e)
            {
                MyException.DumpException(e);
                retVal = Global.GlobalErrors.CONVERTER_JOBFILE_OPEN_ERROR;
                // Closes only if Open succeeded, so a failed open leaves nothing to close.
                if (aDoc != null)
                {
                    object saveChanges = WdSaveOptions.wdDoNotSaveChanges;
                    aDoc.Close(ref saveChanges, ref oMissing, ref oMissing);
                }
                return retVal;
            }

            return retVal;
        }


        /// <summary>
        /// Runs on the finalizer thread only if shutdownApplication has not already cleared word.
        /// </summary>
        ~MSWord()
        {
            if (word != null)
                shutdownApplication();
        }
    }
}
