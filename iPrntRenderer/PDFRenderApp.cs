/*
 * Converts PDF documents to PostScript with the built-in PdfToolkit converter, which is created
 * once per instance. renderDoc maps the print options, runs the conversion and reports progress
 * through the ref conversionState. It returns 0 on success or CONVERTER_RENDERING_ERROR after
 * logging.
 */
using System;
using System.Text;

// inbuilt pdf toolkit
using PdfToolkit;

namespace iPrntRenderer
{
    public class PDFRenderApp : Application
    {
        private readonly PdfToPsConverter _pdfToPsConverter;
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(PDFRenderApp));
        public PDFRenderApp()
        {
            try
            {
                _pdfToPsConverter = PdfToPsConverter.Create();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            initializaApplication();                        
        }

        public void initializaApplication()
        {
        }

        /// <summary>
        /// Always returns true; nothing external is checked.
        /// </summary>
        public static bool isAppValid()
        {
            return true;
        }

        public int renderDoc(string docFileNameWithPath, PrintOptions po, string destinationFilePath, ref Global.ConversionState conversionState)
        {
            int rc = 0;
            try
            {
                // The state moves from APP_STARTING to CONV_STARTED to CONV_DONE. CONV_DONE is set
                // on failure too, so callers must check the return code.
                conversionState = Global.ConversionState.APP_STARTING;
                log.Info("PDFRenderApp::renderDoc(): The inbuilt PDF Renderer:renderDoc(): Using internal pdf rendering tool for rendering PDF.", new String[] { });
                PdfPrintOptions pPrintOptions = po.ToPdfPrintOptions();

                conversionState = Global.ConversionState.CONV_STARTED;
                log.Info("PDFRenderApp::renderDoc(): Converting PDF file: " + docFileNameWithPath, new string[] { });
                _pdfToPsConverter.Convert(docFileNameWithPath, destinationFilePath, pPrintOptions);

                log.Info("PDFRenderApp::renderDoc(): The inbuilt PDF Renderer:renderDoc(): PDF document rendered successfully", new String[] { });
                log.Info("PDFRenderApp::renderDoc(): Converted File: " + destinationFilePath, new String[] { });
                rc = 0;
            }
            catch (Exception ex)
            {
                log.Error("PDFRenderApp::renderDoc(): The inbuilt PDF Renderer:renderDoc(): Failed to render pdf file", new string[] { });
                MyException.DumpException(ex);
                rc = Global.GlobalErrors.CONVERTER_RENDERING_ERROR;
            }

            conversionState = Global.ConversionState.CONV_DONE;
            return rc;
        }
    }



}
