namespace iPrntRenderer
{
    /// <summary>
    /// The renderer's logger. Each message is a format string with its arguments, as for String.Format.
    /// </summary>
    public interface IRendererLog
    {
        void Debug(string format, params object[] args);
        void Info(string format, params object[] args);
        void Warn(string format, params object[] args);
        void Error(string format, params object[] args);
        void Fatal(string format, params object[] args);
    }
}
