/*
 * Pairs a numeric error code with its text description.
 */
using System;

namespace iPrntRenderer
{
    public class Status
    {
        public int errorCode { get; set; }
        public String errorDesc { get; set; }
    }
}
