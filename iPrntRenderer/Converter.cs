/*
 * Picks an application wrapper for a document by its format or file extension, has that wrapper
 * render the document to an output file, and reports the result code through a Converter_callback.
 * init reads comma-separated extension lists from ConfigProperties and creates a wrapper for each
 * key that is present. It stops at the first failure and stores an error code, which
 * checkInitResult returns. convert and checkConverterAppStatus both resolve the wrapper through
 * resolveAppType, which also records currentAppInUse. troubleShootConverter later uses that value
 * and the stored callback to fail the running job and to reset or kill its application. The app,
 * conversionState and converterRefCB fields hold the data of only one conversion at a time.
 */
using System;
using System.IO;
using System.Linq;

namespace iPrntRenderer
{
    /// <summary>
    /// Use this class to convert application doc to postscript file
    /// </summary>
    public class Converter 
    {  

        /// <summary>
        /// Wrapper instances are created on demand by init and kept across calls, so one running
        /// application serves many conversions. stop, the init error paths and
        /// troubleShootConverter set them to null, and a later init or troubleShootConverter
        /// creates new ones.
        /// </summary>
        MSExcel excel;
        MSWord word;
        MSPowerPoint powerPoint;
        /// <summary>
        /// Wrapper chosen for the call in progress. It is set from resolveAppType or generic, and
        /// convert and checkConverterAppStatus reset it to null before they return.
        /// </summary>
        Application app;
        /// <summary>
        /// Set only when resolveAppType matches a list. Falling back to generic leaves the previous
        /// value in place, so troubleShootConverter acts on the most recently matched application.
        /// </summary>
        private Global.AppType currentAppInUse;
        static IRendererLog log = RendererLogManager.GetLogger(typeof(Converter));
        /// <summary>
        /// Passed by ref into renderDoc so the wrapper can update it while rendering. convert
        /// resets it to NONE before each render, and getConvState returns it.
        /// </summary>
        Global.ConversionState conversionState;
        AdobeAcrobat adobeReader;
        PDFRenderApp oPDFRenderApp;
        GenericApp generic;
        xpsConverter xps;
        /// <summary>
        /// Each flag is set only when its section of init succeeds. isConverterValid validates only
        /// the configured apps, and in resolveAppType pdftoolConfigured takes precedence over
        /// adobeConfigured.
        /// </summary>
        bool excelConfigured = false;
        bool wordConfigured = false;
        bool pptConfigured = false;
        bool adobeConfigured = false;
        bool pdftoolConfigured = false;
        bool xpsConfigured = false;
        /// <summary>
        /// These lists come from splitting config values on commas, with no trimming.
        /// resolveAppType compares entries exactly against the lowercased format, so entries must
        /// be lowercase and contain no spaces to match. For example, "doc, docx" yields " docx",
        /// which never matches.
        /// </summary>
        string []wordDocExtensions;
        string []excelDocExtensions;
        string []powerpointDocExtensions;
        /// <summary>
        /// Shared by the "Adobe" and "inBuiltPDFRenderer" sections. When both keys exist, the
        /// built-in renderer's list is split later and replaces the Adobe list.
        /// </summary>
        string []pdfDocExtensions;
        string []xpsTypeExtensions;
        /// <summary>
        /// Comma-joined union of the configured lists, rebuilt by both init and
        /// getSupportedFileTypes.
        /// </summary>
        string allSupportedFileTypes = null;
        /// <summary>
        /// Callback of the conversion in progress. It is kept so troubleShootConverter can report a
        /// failure while renderDoc is blocked, and callbackLock guards every call made through it.
        /// </summary>
        Converter_callback converterRefCB = null;
        readonly object callbackLock = new object();
        /// <summary>
        /// 0 on success; otherwise the GlobalErrors code of the first init section that failed.
        /// </summary>
        int initResult = 0;

        /// <summary>
        /// Initialize the converter.
        /// </summary>
        public Converter()
        {
            // Failures that init catches in its sections do not escape the constructor; the caller
            // reads them through checkInitResult.
            init();
        }

        private bool checkBusyErrorCode(string exceptionMessage)
        {
            // Matches the names of the two COM busy/rejected errors inside the exception text.
            // isConverterValid uses this to tell an application that is temporarily occupied from
            // one that has failed.
            if (exceptionMessage.Contains("RPC_E_SERVERCALL_RETRYLATER") || exceptionMessage.Contains("RPC_E_CALL_REJECTED")) 
            {
                log.Debug("Application is busy");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Initializes apps.
        /// </summary>
        public void init()
        {
            // Resets every flag, the union and the result first, so a repeated init starts clean
            // while existing wrapper instances are reused. Sections run in a fixed order, and each
            // early return leaves all later sections unconfigured.
            bool versionsChecked = false;
            ConfigProperties config = ConfigProperties.Instance;

            initResult = 0;
            allSupportedFileTypes = null;
            excelConfigured = false;
            wordConfigured = false;
            pptConfigured = false;
            adobeConfigured = false;
            pdftoolConfigured = false;
            xpsConfigured = false;
            // Dropping the callback here means troubleShootConverter cannot invoke a callback
            // stored before re-initialisation.
            converterRefCB = null;

            // Prepare word files extensions list
            string wordprop = config.getPropertyValue("Word");

            // A missing key skips the application entirely. A present value serves both as that
            // application's extension list and as a piece of allSupportedFileTypes.
            if (wordprop != null)
            {
                try
                {
                    if(word == null)
                        word = new MSWord();
                    
                    // Word's version check comes first. Once one Office wrapper passes,
                    // versionsChecked lets the Excel and PowerPoint sections skip their own
                    // checks.
                    if (!word.ValidVersion()) 
                    {
                        // An unsupported version returns at once, leaving initResult nonzero and
                        // every later section unconfigured.
                        initResult = Global.GlobalErrors.APP_OFFICE_UNSUPPORTED_VERSION;
                        log.Debug("Office Version Not supported");
                        return;
                    }
                    else 
                    {
                        versionsChecked = true;
                        wordDocExtensions = wordprop.Split(',');
                        allSupportedFileTypes = wordprop;
                        wordConfigured = true;
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    // Access failures get their own code. The partly set-up wrapper is shut down
                    // and set to null so that a later init creates a fresh one.
                    MyException.DumpException(e);
                    initResult = Global.GlobalErrors.USER_ACCOUNT_ACCESS_FAILED;
                    if (word != null)
                    {
                        word.shutdownApplication();
                        word = null;
                    }
                    return;
                }
                catch (Exception e)
                {
                    MyException.DumpException(e);
                    initResult = Global.GlobalErrors.APP_OFFICE_WORD_NOT_INSTALLED;
                    if (word != null)
                    {
                        word.shutdownApplication();
                        word = null;
                    }
                    return;
                }
            }

            // Prepare excel files extensions list
            string excelprop = config.getPropertyValue("Excel");
            if (excelprop != null)
            {
                try
                {
                    if (excel == null)
                        excel = new MSExcel();
                    
                    // ValidVersion is skipped when Word already passed. For example, with both the
                    // Word and Excel keys set, only Word's version is queried.
                    if (!versionsChecked && !excel.ValidVersion()) 
                    {
                        initResult = Global.GlobalErrors.APP_OFFICE_UNSUPPORTED_VERSION;
                        log.Debug("Office Version Not supported");
                        return;
                    }
                    else 
                    {
                        versionsChecked = true;
                        excelDocExtensions = excelprop.Split(',');
                        // Appends to the union. With Word "doc,docx" and Excel "xls", the result
                        // is "doc,docx,xls".
                        if (allSupportedFileTypes != null)
                            allSupportedFileTypes = allSupportedFileTypes + "," + excelprop;
                        else
                            allSupportedFileTypes = excelprop;

                        excelConfigured = true;
                    }
                    
                }
                catch (UnauthorizedAccessException e)
                {
                    MyException.DumpException(e);
                    initResult = Global.GlobalErrors.USER_ACCOUNT_ACCESS_FAILED;
                    if (excel != null)
                    {
                        excel.shutdownApplication();
                        excel = null;
                    }
                    return;
                }
                catch (Exception e)
                {
                    MyException.DumpException(e);
                    initResult = Global.GlobalErrors.APP_OFFICE_EXCEL_NOT_INSTALLED;
                    if (excel != null)
                    {
                        excel.shutdownApplication();
                        excel = null;
                    }
                    return;
                }
            }

            string powerPointprop = config.getPropertyValue("Powerpoint");
            if (powerPointprop != null)
            {
                try
                {
                    if (powerPoint == null)
                        powerPoint = new MSPowerPoint();
                    
                    // Skips the version query when Word or Excel already passed it.
                    if (!versionsChecked && !powerPoint.ValidVersion()) 
                    {
                        initResult = Global.GlobalErrors.APP_OFFICE_UNSUPPORTED_VERSION;
                        log.Debug("Office Version Not supported");
                        return;
                    }
                    else 
                    {
                        powerpointDocExtensions = powerPointprop.Split(',');

                        // Create All supported extensions
                        if (allSupportedFileTypes != null)
                            allSupportedFileTypes = allSupportedFileTypes + "," + powerPointprop;
                        else
                            allSupportedFileTypes = powerPointprop;

                        pptConfigured = true;
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    MyException.DumpException(e);
                    initResult = Global.GlobalErrors.USER_ACCOUNT_ACCESS_FAILED;
                    if (powerPoint != null)
                    {
                        powerPoint.shutdownApplication();
                        powerPoint = null;
                    }
                    return;
                }
                catch (Exception e)
                {
                    MyException.DumpException(e);
                    initResult = Global.GlobalErrors.APP_OFFICE_PPT_NOT_INSTALLED;
                    if (powerPoint != null)
                    {
                        powerPoint.shutdownApplication();
                        powerPoint = null;
                    }
                    return;
                }
            }

            // Prepare adobe files extensions list
            string adobeprop = config.getPropertyValue("Adobe");

            if (adobeprop != null) 
            {
                try
                {
                    // The static check runs before any wrapper is created. If it fails, the
                    // section is skipped without an error: adobeConfigured stays false and
                    // initResult is unchanged.
                    if (AdobeAcrobat.isAppValid()) 
                    {
                        if (adobeReader == null)
                            adobeReader = new AdobeAcrobat();

                        pdfDocExtensions = adobeprop.Split(',');

                        if (allSupportedFileTypes != null)
                            allSupportedFileTypes = allSupportedFileTypes + "," + adobeprop;
                        else
                            allSupportedFileTypes = adobeprop;

                        adobeConfigured = true;
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    MyException.DumpException(e);
                    initResult = Global.GlobalErrors.USER_ACCOUNT_ACCESS_FAILED;
                    if (adobeReader != null)
                    {
                        adobeReader.shutdownApplication();
                        adobeReader = null;
                    }
                    return;
                }
                catch (Exception e)
                {
                    MyException.DumpException(e);
                    initResult = Global.GlobalErrors.APP_ACROBAT_NOT_INSTALLED;
                    if (adobeReader != null)
                    {
                        adobeReader.shutdownApplication();
                        adobeReader = null;
                    }
                    return;
                }
            }

            // Prepare pdftool files extensions list
            string pdftoolprop = config.getPropertyValue("inBuiltPDFRenderer");

            if(pdftoolprop != null)
            {
                try
                {
                    if (oPDFRenderApp == null)
                        oPDFRenderApp = new PDFRenderApp();

                    // Overwrites the Adobe list if that section also ran. Both flags then stay
                    // true, and resolveAppType prefers this renderer.
                    pdfDocExtensions = pdftoolprop.Split(',');

                    // Both PDF lists are appended, so an extension the two share appears twice in
                    // the union.
                    if (allSupportedFileTypes != null)
                        allSupportedFileTypes = allSupportedFileTypes + "," + pdftoolprop;
                    else
                        allSupportedFileTypes = pdftoolprop;

                    pdftoolConfigured = true;
                }
                catch (UnauthorizedAccessException e)
                {
                    MyException.DumpException(e);
                    initResult = Global.GlobalErrors.USER_ACCOUNT_ACCESS_FAILED;
                    return;
                }
                catch (Exception e)
                {
                    MyException.DumpException(e);
                    initResult = Global.GlobalErrors.APP_PDFTOOL_NOT_INSTALLED;
                    return;
                }
            }

            // Prepare xps type extension
            string xpsprop = config.getPropertyValue("xps");
            if (xpsprop != null)
            {
                try
                {
                    if (xps == null)
                        xps = new xpsConverter();

                    xpsTypeExtensions = xpsprop.Split(',');

                    if (allSupportedFileTypes != null)
                        allSupportedFileTypes = allSupportedFileTypes + "," + xpsprop;
                    else
                        allSupportedFileTypes = xpsprop;

                    xpsConfigured = true;
                }
                catch (UnauthorizedAccessException e)
                {
                    MyException.DumpException(e);
                    initResult = Global.GlobalErrors.USER_ACCOUNT_ACCESS_FAILED;
                    if (xps != null)
                    {
                        xps.shutdownApplication();
                        xps = null;
                    }
                    return;
                }
                catch (Exception e)
                {
                    MyException.DumpException(e);
                    initResult = Global.GlobalErrors.APP_OFFICE_XPS_NOT_INSTALLED;
                    if (xps != null)
                    {
                        xps.shutdownApplication();
                        xps = null;
                    }
                    return;
                }
            }

            // generic has no config key. It is resolveAppType's fallback for any unmatched format,
            // and it is created only after every earlier section has succeeded.
            try
            {
                // Prepare Generic files extensions list
                if (generic == null)
                    generic = new GenericApp();
            }
            catch (UnauthorizedAccessException e)
            {
                MyException.DumpException(e);
                initResult = Global.GlobalErrors.USER_ACCOUNT_ACCESS_FAILED;
                return;
            }
            catch (Exception e)
            {
                MyException.DumpException(e);
                initResult = Global.GlobalErrors.APP_GENERIC_ERROR;
                return;
            }
        }

        /// <summary>
        /// Returns 0 when each configured wrapper exists and passes its static validity check.
        /// Otherwise it returns the code of the first failure, checked in this order: excel, word,
        /// powerPoint, adobeReader, the built-in PDF renderer, xps.
        /// </summary>
        public int isConverterValid()
        {
            try 
            {
                // Let's check converter validity by calling method on each App.
                if (excelConfigured) 
                {
                    // A null instance alongside a set flag means something such as stop cleared
                    // the wrapper after init, so the application is reported as not installed
                    // until init runs again.
                    if (excel == null) 
                    {
                        log.Error("MS excel instance is null, MS Excel might not be installed or has stopped working, Restart windows rendering service.");
                        return Global.GlobalErrors.APP_OFFICE_EXCEL_NOT_INSTALLED;
                    }
                    else if (!MSExcel.isAppValid()) 
                    {

                        log.Error("Installed MS excel version is older or unsupported");
                        return Global.GlobalErrors.APP_OFFICE_UNSUPPORTED_VERSION;
                    }
                }

                if (wordConfigured) 
                {
                    if (word == null) 
                    {
                        log.Error("MS word instance is null, MS word might not be installed or has stopped working, Restart windows rendering service.");
                        return Global.GlobalErrors.APP_OFFICE_WORD_NOT_INSTALLED;
                    }
                    else if (!MSWord.isAppValid()) 
                    {
                        log.Error("Installed MS word version is older or unsupported");
                        return Global.GlobalErrors.APP_OFFICE_UNSUPPORTED_VERSION;
                    }
                }

                if (pptConfigured) 
                {
                    if (powerPoint == null) 
                    {
                        log.Error("MS powerPoint instance is null, MS powerPoint might not be installed or has stopped working, Restart windows rendering service.");
                        return Global.GlobalErrors.APP_OFFICE_PPT_NOT_INSTALLED;
                    }
                    else if (!MSPowerPoint.isAppValid()) 
                    {
                        log.Error("Installed MS powerpoint version is older or unsupported");
                        return Global.GlobalErrors.APP_OFFICE_UNSUPPORTED_VERSION;
                    }
                }

                if (adobeConfigured) 
                {

                    log.Debug("MS apps are good, checking acrobat.");
                    if (adobeReader == null) 
                    {
                        log.Error("Adobe Acrobat instance is null,Adobe Acrobat might not be installed or has stopped working, Restart windows rendering service.");
                        return Global.GlobalErrors.APP_ACROBAT_NOT_INSTALLED;
                    }
                    else if (!AdobeAcrobat.isAppValid()) 
                    {
                        log.Error("Adobe acrobat is not uninstalled or installed version is unsupported..");
                        return Global.GlobalErrors.APP_ACROBAT_NOT_INSTALLED;
                    }
                }

                if (pdftoolConfigured) 
                {
                    log.Debug("Checking inbuilt pdf renderer (PDFRenderApp).");
                    // The built-in renderer gets no instance check; only its static check runs.
                    if (!PDFRenderApp.isAppValid()) 
                    {
                        log.Error("Inbuild PDF renderer may not be configured correctly.");
                        return Global.GlobalErrors.APP_PDFTOOL_NOT_INSTALLED;
                    }
                }


                if (xpsConfigured) 
                {
                    // XPS is checked only for the presence of its wrapper.
                    if (xps == null) 
                    {
                        log.Error("MS XPS instance is null, MS XPS might not be installed or has stopped working, Restart windows rendering service.");
                        return Global.GlobalErrors.APP_OFFICE_XPS_NOT_INSTALLED;
                    }
                }

                log.Debug("Converters are valid.");
                return 0;  // means converter is perfectly OK
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                log.Warn("Got COM exception while validating apps");
                // A busy or rejected call means the application is alive but occupied, so the
                // caller gets APP_BUSY rather than a failure code.
                if (checkBusyErrorCode(e.Message))
                {
                   log.Info("Applications looks to be busy at this point, but not a major problem. Lets continue");
                   return Global.GlobalErrors.APP_BUSY;
                }
                else
                {
                    MyException.DumpException(e);
                    return Global.GlobalErrors.APP_GENERIC_ERROR;
                }
            }
            catch (Exception e)
            {
                log.Error("Got exception while validating apps");
                MyException.DumpException(e);
                return Global.GlobalErrors.APP_GENERIC_ERROR;
            }
        }

        /// <summary>
        /// Resolves the application the same way convert does. For the three Office wrappers, it
        /// restarts an instance whose ValidVersion probe fails before any conversion is attempted.
        /// It returns false only when an exception is raised, including from a probe or a restart,
        /// and it updates currentAppInUse as a side effect.
        /// </summary>
        public bool checkConverterAppStatus(string fileName, string inFormat)
        {
            // Needed for word and powerpoint. Since we use printer framework of these applications, if printer might be uninstalled or framework might be corrupt then application hang.

            try
            {
                //Find which application can handle this extension
                if (inFormat == null | (String.Compare(inFormat, "") == 0))
                {
                    // Reached when the format is null or empty. Substring(1) drops the dot, so
                    // "a.DOCX" gives "DOCX", which resolveAppType then lowercases.
                    string extension = Path.GetExtension(fileName);
                    if (!String.IsNullOrEmpty(extension))
                    {
                        string extensionWithoutDot = extension.Substring(1);
                        log.Warn("convert(): format is null and file extension is " + extensionWithoutDot);
                        app = resolveAppType(extensionWithoutDot);
                    }
                    else
                    {
                        // Neither a format nor a file extension names an application.
                        app = generic;
                    }
                }
                else
                {
                    log.Info("convert(): format is  " + inFormat);
                    app = resolveAppType(inFormat);
                }

                // Compares exact runtime types, so only the three Office wrappers are probed. The
                // fields are used directly because resolveAppType returned those same instances.
                if (app.GetType() == typeof(MSPowerPoint))
                {
                    if (!powerPoint.ValidVersion())
                    {
                        log.Error("Failed to get PowerPoint version,Restarting Power Point instance");
                        // Restarts the existing wrapper object in place rather than replacing it,
                        // so the field and any references to it stay valid.
                        powerPoint.shutdownApplication();
                        powerPoint.initializaApplication();
                    }
                }
                else if (app.GetType() == typeof(MSWord))
                {
                    if (!word.ValidVersion())
                    {
                        log.Error("Word instance is null or corrupt, lets recreate MSWord");
                        word.shutdownApplication();
                        word.initializaApplication();
                    }
                }
                else if (app.GetType() == typeof(MSExcel))
                {
                    if (!excel.ValidVersion())
                    {
                        log.Error("Excel instance is null or corrupt, lets recreate MSExcel");
                        excel.shutdownApplication();
                        excel.initializaApplication();
                    }
                }
                else
                {
                    log.Info("convert(): Non word or PPT No need to check app version");
                }

                // Clearing app stops this probe from leaving a selection behind for the next call.
                app = null;
                return true;
            }
            catch (Exception e)
            {
                log.Error("convert(): Error while validating app");
                MyException.DumpException(e);
                app = null;
                return false;
            }
        }

        /// <summary>
        /// This method converts a file to postscript format.
        /// </summary>
        /// <param name="fileNameWithPath">Fully qualified path of the source file. For ex: string fileNameWithPath = @"D:\test\Test1.doc"</param>
        /// <param name="printOpt">Printing options</param>
        /// <param name="inFormat"> Format of source file. For ex: If source file is "D:\test\Test1.doc" than input format will be string inFormat = "doc"</param>
        /// <param name="outFormat"> Format expected in destination file. In most of the cases it is must be set to "ps".</param>
        /// <param name="convDelege"> Callback called when conversion is complete with the conversion result,
        /// an error description and the destination file path (source path without extension).
        /// </param>
        /// <returns> Returns the conversion result </returns>
        ///
        public int convert(string fileNameWithPath, PrintOptions printOpt, string inFormat, string outFormat, Converter_callback convDelege)
        {
            int convResult = 0;
            // Stored before rendering so that troubleShootConverter can fail this job through the
            // same callback while renderDoc is blocked.
            converterRefCB = convDelege;

            //Find which application can handle this extension
            if (inFormat == null | (String.Compare(inFormat, "") == 0))
            {
                string extension = Path.GetExtension(fileNameWithPath);
                if (!String.IsNullOrEmpty(extension))
                {
                    string extensionWithoutDot = extension.Substring(1);
                    log.Warn("convert(): format is null and file extension is " + extensionWithoutDot);
                    app = resolveAppType(extensionWithoutDot);
                }
                else
                {
                    // Neither a format nor a file extension names an application.
                    app = generic;
                }
            }
            else
            {
                log.Info("convert(): format is  " + inFormat);
                app = resolveAppType(inFormat);
            }

            int extensionStart = fileNameWithPath.LastIndexOf('.');
            // Strips the source extension, so "D:\test\Test1.doc" becomes "D:\test\Test1". A path
            // with no dot gets outFormat appended instead, so "D:\jobs\report" with "ps" becomes
            // "D:\jobs\report.ps".
            string outFilePath = extensionStart == -1 ? fileNameWithPath + "." + outFormat : fileNameWithPath.Substring(0, extensionStart);

            if (app != null)
            {
                try
                {
                    // Reset so that getConvState reflects only this job; renderDoc updates the
                    // value by reference as it proceeds.
                    conversionState = Global.ConversionState.NONE;
                    convResult = app.renderDoc(fileNameWithPath, printOpt, outFilePath, ref conversionState);
                }
                catch (Exception e)
                {
                    // A thrown render becomes CONVERTER_GENERIC_ERROR, so the callback below still
                    // runs and reports the failure.
                    MyException.DumpException(e);
                    convResult = Global.GlobalErrors.CONVERTER_GENERIC_ERROR;
                }

            }

            log.Info("convert(): Conversion result = " + convResult.ToString());

            if (convResult == Global.GlobalErrors.CONVERTER_RENDERING_ERROR_RETRY)
            {
                // Lets restart application.
                log.Info("convert(): Got retry error, lets see if we need to restart");

                // Only the three Office wrappers are shut down on a retry result; any other
                // wrapper keeps running.
                if (app.GetType() == typeof(MSPowerPoint))
                {
                    log.Info("convert(): Shutdown Powepoint so that it gets restarted next time");
                    powerPoint.shutdownApplication();
                }
                if (app.GetType() == typeof(MSWord))
                {
                    log.Info("convert(): Shutdown MSWord so that it gets restarted next time");
                    word.shutdownApplication();
                }
                if (app.GetType() == typeof(MSExcel))
                {
                    log.Info("convert(): Shutdown MSExcel so that it gets restarted next time");
                    excel.shutdownApplication();
                }
                else
                {
                    log.Info("convert(): No need to Restart app");
                }
            }
            else
            {
                log.Info("convert(): Not a retry error, No need to restart");
            }

            // This lock pairs with troubleShootConverter, which invokes converterRefCB and then
            // clears it. If troubleShootConverter already reported a retry for this job, the field
            // is null here and no second report is sent.
            lock (callbackLock)
            {
                if (converterRefCB != null)
                {
                    converterRefCB(convResult, "", outFilePath);
                }
            }
            app = null;
            return convResult;
        }

        /// <summary>
        /// Converts a file and writes the result to the given destination file.
        /// The callback is called with the conversion result when conversion is complete.
        /// </summary>
        /// <returns> Returns the conversion result </returns>
        public int convert(string fileNameWithPath, PrintOptions printOpt, string inFormat, string outFormat, string destFileNameWithPath, Converter_callback convDelege)
        {
            int convResult = 0;
            // Unlike the other overload, the final report below calls convDelege directly without
            // callbackLock, and retry results do not shut any application down.
            converterRefCB = convDelege;
            //Find which application can handle this extension
            if (inFormat == null | (String.Compare(inFormat, "") == 0))
            {
                string extension = Path.GetExtension(fileNameWithPath);
                if (!String.IsNullOrEmpty(extension))
                {
                    string extensionWithoutDot = extension.Substring(1);
                    log.Warn("convert(): format is null and file extension is " + extensionWithoutDot);
                    app = resolveAppType(extensionWithoutDot);
                }
                else
                {
                    // Neither a format nor a file extension names an application.
                    app = generic;
                }
            }
            else
            {
                log.Info("convert(): format is  " + inFormat);
                app = resolveAppType(inFormat);
            }

            if (app != null)
            {
                try
                {
                    conversionState = Global.ConversionState.NONE;
                    // Output goes to the caller's exact destination path; no extension is derived
                    // or stripped.
                    convResult = app.renderDoc(fileNameWithPath, printOpt, destFileNameWithPath, ref conversionState);
                }
                catch (Exception e)
                {
                    MyException.DumpException(e);
                    convResult = Global.GlobalErrors.CONVERTER_GENERIC_ERROR;
                }
            }

            app = null;
            log.Info("convert(): Conversion result = " + convResult.ToString());
            //Set doc completed
            if (convDelege != null)
            {
                convDelege(convResult, "", destFileNameWithPath);
            }
            return convResult;
        }

        /// <summary>
        /// Internal function.
        /// Finds which Converter will need to be used.
        /// </summary>
        /// <param name="format"></param>
        /// <returns></returns>
        private Application resolveAppType(string format)
        {
            // Only the input is lowercased, so "PDF" becomes "pdf" and matches a "pdf" entry.
            // Lists are searched in the order Word, Excel, PowerPoint, PDF, XPS, so an extension
            // listed twice goes to the earlier application.
            format = format.ToLower();

            if (wordDocExtensions != null)
            {
                for (int i = 0; i < wordDocExtensions.Length; i++)
                {
                    if (String.Compare(wordDocExtensions[i], format) == 0)
                    {
                        // Every match records its type so that troubleShootConverter knows which
                        // application to reset.
                        currentAppInUse = Global.AppType.MSWORD;
                        return word;
                    }
                }
            }

            if (excelDocExtensions != null)
            {
                for (int i = 0; i < excelDocExtensions.Length; i++)
                {
                    if (String.Compare(excelDocExtensions[i], format) == 0)
                    {
                        currentAppInUse = Global.AppType.MSEXCEL;
                        return excel;
                    }
                }
            }

            if (powerpointDocExtensions != null)
            {
                for (int i = 0; i < powerpointDocExtensions.Length; i++)
                {
                    if (String.Compare(powerpointDocExtensions[i], format) == 0)
                    {
                        currentAppInUse = Global.AppType.MSPPT;
                        return powerPoint;
                    }
                }
            }

            if (null != pdfDocExtensions)
            {
                for (int i = 0; i < pdfDocExtensions.Length; ++i)
                {
                    // If file extension matches with what we support then only convert 
                    if (0 == String.Compare(pdfDocExtensions[i], format))
                    {
                        // When both PDF renderers are configured, the built-in one wins. If
                        // neither flag is set, a matching entry falls through to the XPS list and
                        // then to generic.
                        if (pdftoolConfigured)
                        {
                            currentAppInUse = Global.AppType.PDFTOOL;
                            return oPDFRenderApp;
                        }
                        else if (adobeConfigured)
                        {
                            currentAppInUse = Global.AppType.ACROBAT;
                            return adobeReader;
                        }
                    }
                }
            }

            if (xpsTypeExtensions != null)
            {
                for (int i = 0; i < xpsTypeExtensions.Length; i++)
                {
                    if (String.Compare(xpsTypeExtensions[i], format) == 0)
                    {
                        currentAppInUse = Global.AppType.MSXPS;
                        return xps; 
                    }
                }
            }
            // Unmatched formats go to generic without touching currentAppInUse.
            return generic;
        }


        /// <summary>
        /// Returns file types support by conversion service
        /// </summary>
        /// <param></param>
        /// <returns></returns>
        public string getSupportedFileTypes()
        {
            // Rebuilds the union from config alone, regardless of which applications init actually
            // configured. When "Adobe" is present, the "inBuiltPDFRenderer" list is left out,
            // whereas init appends both.
            ConfigProperties config = ConfigProperties.Instance;
            allSupportedFileTypes = null;

            string prop = config.getPropertyValue("Word");

            if (prop != null)
                allSupportedFileTypes = prop;

            prop = config.getPropertyValue("Excel");

            if (prop != null)
            {
                if (allSupportedFileTypes != null)
                    allSupportedFileTypes = allSupportedFileTypes + "," + prop;
                else
                    allSupportedFileTypes = prop;
            }

            prop = config.getPropertyValue("Powerpoint");

            if (prop != null)
            {
                // Create All supported extensions
                if (allSupportedFileTypes != null)
                    allSupportedFileTypes = allSupportedFileTypes + "," + prop;
                else
                    allSupportedFileTypes = prop;
            }

            prop = config.getPropertyValue("Adobe");

            if (prop != null)
            {
                if (allSupportedFileTypes != null)
                    allSupportedFileTypes = allSupportedFileTypes + "," + prop;
                else
                    allSupportedFileTypes = prop;
            }
            else
            {
                prop = config.getPropertyValue("inBuiltPDFRenderer");
                if (prop != null)
                {
                    if (allSupportedFileTypes != null)
                        allSupportedFileTypes = allSupportedFileTypes + "," + prop;
                    else
                        allSupportedFileTypes = prop;
                }
            }

            prop = config.getPropertyValue("xps");
            if (prop != null)
            {
                if (allSupportedFileTypes != null)
                    allSupportedFileTypes = allSupportedFileTypes + "," + prop;
                else
                    allSupportedFileTypes = prop;
            }
            return allSupportedFileTypes;
        }

        /// <summary>
        /// Internal function. Getss current conversion status.
        /// </summary>
        /// <returns></returns>
        public Global.ConversionState getConvState()
        {
            // Holds NONE from the reset in convert until renderDoc writes a new state.
            return conversionState;
        }


        /// <summary>
        /// Close the applications running by Converter
        /// </summary>
        /// <param></param>
        /// <returns></returns>
        public void stop()
        {
            // Only the three Office wrappers are shut down and set to null; adobeReader,
            // oPDFRenderApp, xps and generic are left as they are. The configured flags stay set,
            // so isConverterValid then reports those Office applications as not installed until
            // init runs again.
            if (excel != null)
            {
                excel.shutdownApplication();
                excel = null;
            }

            if (powerPoint != null)
            {
                powerPoint.shutdownApplication();
                powerPoint = null;
            }

            if (word != null)
            {
                word.shutdownApplication();
                word = null;
            }
        }

        public int checkInitResult()
        {
            // Returns the initResult of the most recent init; 0 means every section present in
            // config succeeded.
            return initResult;
        }
        /// <summary>
        /// Fails the current job with CONVERTER_RENDERING_ERROR_RETRY through the stored callback,
        /// then resets the application named by currentAppInUse. Returns false for XPS or on an
        /// exception, and true otherwise, including when nothing needed resetting.
        /// </summary>
        public bool troubleShootConverter() 
        {
            log.Debug("troubleShootConverter : lets troubleshoot converter");
            try
            {
                log.Debug("troubleShootConverter : Setting the job status to Failed");
                lock (callbackLock)
                {
                    if(converterRefCB != null)
                    {
                        // The null path and the cleared callback, both under the lock, make the
                        // first convert overload skip its own report for this job. In
                        // JobConverterThreadHelper, this retry code requeues the job while retries
                        // remain.
                        converterRefCB(Global.GlobalErrors.CONVERTER_RENDERING_ERROR_RETRY, "", null);
                        converterRefCB = null;
                    }   
                }   
                log.Info("troubleShootConverter : Current app in use is :" + currentAppInUse.ToString());
                if (currentAppInUse == Global.AppType.ACROBAT)
                {
                    // Ends the process by name rather than through adobeReader, which stays set.
                    SystemUtil.KillProcess(Global.ACROBAT_PROCESS_NAME);
                    log.Debug("troubleShootConverter : Current app in use is Acrobat");
                }
                else if (currentAppInUse == Global.AppType.MSWORD)
                {

                    log.Debug("troubleShootConverter : Current app in use is MSWORD");

                    // Shutdown errors are only logged so that a fresh wrapper is still built. If
                    // the constructor then throws, the outer catch returns false, and the field
                    // may be left null.
                    try
                    {
                        if (word != null)
                        {
                            word.shutdownApplication();
                            word = null;
                        }
                    }
                    catch (Exception e)
                    {
                        MyException.DumpException(e);
                    }

                    word = new MSWord();
                }
                else if (currentAppInUse == Global.AppType.MSEXCEL)
                {
                    log.Debug("troubleShootConverter : Current app in use is MSEXCEL");

                    try
                    {
                        if (excel != null)
                        {
                            excel.shutdownApplication();
                            excel = null;
                        }
                    }
                    catch (Exception e)
                    {
                        MyException.DumpException(e);
                    }

                    excel = new MSExcel();
                }
                else if (currentAppInUse == Global.AppType.MSPPT)
                {
                    log.Debug("troubleShootConverter : Current app in use is powerpnt");

                    try
                    {
                        if (powerPoint != null)
                        {
                            powerPoint.shutdownApplication();
                            powerPoint = null;
                        }
                    }
                    catch (Exception e)
                    {
                        MyException.DumpException(e);
                    }

                    powerPoint = new MSPowerPoint();
                }
                else if (currentAppInUse == Global.AppType.MSXPS)
                {
                    // XPS has no recovery step, so false tells the caller that nothing was reset.
                    return false;
                }
                else if (currentAppInUse == default(Global.AppType))
                {
                    // Nothing to troubleshoot
                    log.Warn("troubleShootConverter : Current app in use is None, nothing to troubleshoot");
                }
                return true;
            }
            catch (Exception e)
            {
                MyException.DumpException(e);
                return false;
            }
        }


    }
}
