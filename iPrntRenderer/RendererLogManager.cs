/*
 * Wraps log4net loggers behind IRendererLog, so callers pass a format string and arguments instead
 * of calling log4net directly. Configure puts the absolute log folder into the LogDir global
 * property before XmlConfigurator reads the configuration file, so that file can already use it.
 * ShutDownLogger gives buffered events up to five seconds to flush before log4net is shut down.
 */
using System;
using System.IO;
using log4net;
using log4net.Config;

namespace iPrntRenderer
{
    /// <summary>
    /// Hands out loggers over log4net. Configure reads the log4net configuration file from the conf folder;
    /// the folder of the log files is given to the configuration as the property LogDir.
    /// </summary>
    public class RendererLogManager
    {
        public static IRendererLog GetLogger(Type type)
        {
            return new RendererLog(LogManager.GetLogger(type));
        }

        public static void Configure(string confDir)
        {
            // The two parts are joined by plain string concatenation, so the separator between
            // them must end DIR_LOC or start logDir; GetFullPath then makes the result absolute
            // against the current directory.
            GlobalContext.Properties["LogDir"] = Path.GetFullPath(Global.DIR_LOC + Global.logDir);
            XmlConfigurator.Configure(new FileInfo(confDir + Global.DefaultConfigFileName));
        }

        public static void ShutDownLogger()
        {
            // Flush waits up to 5000 ms for appenders that buffer events; Shutdown then closes all
            // appenders.
            LogManager.Flush(5000);
            LogManager.Shutdown();
        }

        private class RendererLog : IRendererLog
        {
            private readonly ILog log;

            public RendererLog(ILog log)
            {
                this.log = log;
            }

            private static string Format(string format, object[] args)
            {
                // Without arguments the text is not run through String.Format, so a message
                // holding literal braces, such as "{x}", is logged unchanged instead of throwing
                // FormatException.
                return (args == null || args.Length == 0) ? format : String.Format(format, args);
            }

            public void Debug(string format, params object[] args)
            {
                // The level check comes first, so no formatting is done for a disabled level; the
                // other levels follow the same pattern.
                if (log.IsDebugEnabled) log.Debug(Format(format, args));
            }

            public void Info(string format, params object[] args)
            {
                if (log.IsInfoEnabled) log.Info(Format(format, args));
            }

            public void Warn(string format, params object[] args)
            {
                if (log.IsWarnEnabled) log.Warn(Format(format, args));
            }

            public void Error(string format, params object[] args)
            {
                if (log.IsErrorEnabled) log.Error(Format(format, args));
            }

            public void Fatal(string format, params object[] args)
            {
                if (log.IsFatalEnabled) log.Fatal(Format(format, args));
            }
        }
    }
}
