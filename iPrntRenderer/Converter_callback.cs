namespace iPrntRenderer
{
    /// <summary>
    /// Called by the Converter with the result of a conversion: 0 or a converter error code, a
    /// description, and the path of the converted file.
    /// </summary>
    public delegate void Converter_callback(int errorCode, string errorDesc, string convertedPath);
}
