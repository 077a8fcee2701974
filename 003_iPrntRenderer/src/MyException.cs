using System;
using System.Text;
using System.Resources;

namespace iPrntRenderer
{
    public class MyException : System.Exception
    {
        static ResourceManager resources = new ResourceManager(typeof(iPrntRendResources.Properties.Resources));
        public MyException(string message)
            : base(message)
        {
        }

        public MyException()
            : base(resources.GetString("customOpFailed"))
        {
        }

        public MyException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public class ConfigurationException : MyException
        {
            public ConfigurationException(String s) : base(s) { }
            public ConfigurationException(Exception e) : this("Configuration failed: " + e.Message) { }
            public ConfigurationException(String s, Exception e) : base(s, e) { }
        }

        public static void DumpException(Exception e)
        {
            for (Exception x = e; x != null; x = x.InnerException)
            {
                RendererLogManager.GetLogger(typeof(MyException)).Debug(x.GetType() + ": " + x.Message + x.StackTrace, new String[] { });
            }
        }

        public static Exception GetInnerException(Exception e)
        {
            for (; e.InnerException != null; e = e.InnerException) ;
            return e;
        }

    }
}
