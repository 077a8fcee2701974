using System;
using System.Runtime.Serialization;


namespace iPrntRenderer
{
    public partial class MyException
    {
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(MyException));
        /// <summary>

        /// This function dumps the exception details to the logger
        /// </summary>

        /// <param name="ex">Exception to be dumped</param>

        public static void DumpException(Exception ex)
        {
            // Dump the outer Exception first
            log.Error("DumpException: --------- Outer Exception Data ---------");
            WriteExceptionInfo(ex);


            // Start dumping any inner exceptions
            ex = ex.InnerException;
            while (ex != null)
            {
                log.Error("DumpException: --------- Inner Exception Data ---------");
                WriteExceptionInfo(ex);
                ex = ex.InnerException;
            }
        }


        /// <summary>
        /// This function dumps the instance details to the logger
        /// </summary>
        /// <param name="ex">Exception whose details it should dump</param>
        public static void WriteExceptionInfo(Exception ex)
        {
            if (ex.Message != null)
                log.Error("WriteExceptionInfo: Message: {0}", ex.Message);

            if (ex.GetType().FullName != null)
                log.Error("WriteExceptionInfo: Exception Type: {0}", ex.GetType().FullName);

            if (ex.Source != null)
                log.Error("WriteExceptionInfo: Source: {0}", ex.Source);

            if (ex.StackTrace != null)
                log.Error("WriteExceptionInfo: StrackTrace: {0}", ex.StackTrace);

            if (ex.TargetSite != null)
                log.Error("WriteExceptionInfo: TargetSite: {0}", ex.TargetSite);
        }

        [Serializable]
        public class ConfigurationException : Exception, ISerializable
        {
            /// <summary>
            /// Basic Constructor
            /// </summary>
            public ConfigurationException()
            {
            }

            /// <summary>
            /// Construtor that takes a string message
            /// </summary>
            /// <param name="message">String detailing the reason for the exception</param>
            public ConfigurationException(string message)
                : base(message)
            {
            }

            /// <summary>
            /// Construtor that takes a string format message and an array of objects
            /// </summary>
            /// <param name="format">Format string detailing the reason for the exception</param>
            /// <param name="args">Arguments to use when formatting the message</param>
            public ConfigurationException(string format, params object[] args)
                : base(string.Format(format, args))
            { }

            /// <summary>
            /// Construtor that takes a string message and the logged inner exception
            /// </summary>
            /// <param name="message">String detailing the reason for the exception</param>
            /// <param name="innerException">Reference to the exception that caused this exception</param>
            public ConfigurationException(string message, Exception innerException)
                : base(message, innerException)
            {
            }

            /// <summary>
            /// Construtor that takes a string format message, an array of objects and the logged inner exception
            /// </summary>
            /// <param name="format">Format string detailing the reason for the exception</param>
            /// <param name="innerException">Reference to the exception that caused this exception</param>
            /// <param name="args">Arguments to use when formatting the message</param>
            public ConfigurationException(string format, Exception innerException, params object[] args)
                : base(string.Format(format, args), innerException)
            { }

            /// <summary>
            /// Protected constructor that takes a SerializationInfo and StreamingContext
            /// </summary>
            /// <param name="info">Serialization details</param>
            /// <param name="context">Streaming context</param>
            protected ConfigurationException(SerializationInfo info, StreamingContext context)
                : base(info, context)
            {
            }
        }


        /// <summary>
        /// Exception that is thrown when a Printer Configuration exception
        /// </summary>
        [Serializable]
        public class PrinterConfigurationException : Exception, ISerializable
        {
            /// <summary>
            /// Basic Constructor
            /// </summary>
            public PrinterConfigurationException()
            {
            }

            /// <summary>
            /// Construtor that takes a string message
            /// </summary>
            /// <param name="message">String detailing the reason for the exception</param>
            public PrinterConfigurationException(string message) : base(message)
            {
            }

            /// <summary>
            /// Construtor that takes a string format message and an array of objects
            /// </summary>
            /// <param name="format">Format string detailing the reason for the exception</param>
            /// <param name="args">Arguments to use when formatting the message</param>
            public PrinterConfigurationException(string format, params object[] args)
                : base(string.Format(format, args))
            { }

            /// <summary>
            /// Construtor that takes a string message and the logged inner exception
            /// </summary>
            /// <param name="message">String detailing the reason for the exception</param>
            /// <param name="innerException">Reference to the exception that caused this exception</param>
            public PrinterConfigurationException(string message, Exception innerException)
                : base(message, innerException)
            { }

            /// <summary>
            /// Construtor that takes a string format message, an array of objects and the logged inner exception
            /// </summary>
            /// <param name="format">Format string detailing the reason for the exception</param>
            /// <param name="innerException">Reference to the exception that caused this exception</param>
            /// <param name="args">Arguments to use when formatting the message</param>
            public PrinterConfigurationException(string format, Exception innerException, params object[] args)
                : base(string.Format(format, args), innerException)
            { }

            /// <summary>
            /// Protected constructor that takes a SerializationInfo and StreamingContext
            /// </summary>
            /// <param name="info">Serialization details</param>
            /// <param name="context">Streaming context</param>
            protected PrinterConfigurationException(SerializationInfo info, StreamingContext context)
                : base(info, context)
            {
            }
        }
    }
}
