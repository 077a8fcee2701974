namespace iPrntRenderer
{
    /// <summary>
    /// An application the Converter hands a document to. renderDoc renders the document with the
    /// print options into destinationFilePath, reports its progress through conversionState and
    /// returns 0 or a converter error code (Global.GlobalErrors, 3000-3999).
    /// </summary>
    public interface Application
    {
        int renderDoc(string docFileNameWithPath, PrintOptions po, string destinationFilePath, ref Global.ConversionState conversionState);
    }
}
