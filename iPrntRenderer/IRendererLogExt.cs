/*
 * Extension method that writes a message to the console and then forwards it to the logger method
 * for its level. The console write comes first and is unconditional, so a level outside the four
 * handled cases is printed but never logged.
 */
using System;

namespace iPrntRenderer
{
    public static class IRendererLogExt
    {
        public static void LogConsole(this IRendererLog loggger, LogLevel level , string message)
        {
            Console.WriteLine(message);
            switch (level)
            {
                case LogLevel.LOG_ERROR:
                    loggger.Error(message);
                    break;
                case LogLevel.LOG_WARN:
                    loggger.Warn(message);
                    break;
                case LogLevel.LOG_INFO:
                    loggger.Info(message);
                    break;
                case LogLevel.LOG_DEBUG:
                    loggger.Debug(message);
                    break;
                default:
                    break;
            }
        }

    }
}
