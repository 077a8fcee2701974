/*
 * Defines the program's exception type, which can take its default message from a resource, and a
 * helper that finds the innermost exception in a chain.
 */
using System;
using System.Text;
using System.Resources;

namespace iPrntRenderer
{
    public partial class MyException : System.Exception
    {
        static ResourceManager resources = new ResourceManager(typeof(iPrntRendResources.Properties.Resources));
        public MyException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Takes its message from the resource string customOpFailed.
        /// </summary>
        public MyException()
            : base(resources.GetString("customOpFailed"))
        {
        }

        public MyException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public static Exception GetInnerException(Exception e)
        {
            // Follows InnerException until the last link and returns it; an exception with no
            // inner exception is returned itself.
            for (; e.InnerException != null; e = e.InnerException) ;
            return e;
        }

    }
}
