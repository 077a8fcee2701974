namespace iPrntRenderer
{
    /// <summary>
    /// The application the Converter falls back to for a format no configured application claims.
    /// It renders nothing and fails the job.
    /// </summary>
    public class GenericApp : Application
    {
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(GenericApp));

        public int renderDoc(string docFileNameWithPath, PrintOptions po, string destinationFilePath, ref Global.ConversionState conversionState)
        {
            log.Error("renderDoc(): no configured application renders {0}, the format is not supported.", docFileNameWithPath);
            conversionState = Global.ConversionState.CONV_DONE;
            return Global.GlobalErrors.CONVERTER_GENERIC_ERROR;
        }
    }
}
