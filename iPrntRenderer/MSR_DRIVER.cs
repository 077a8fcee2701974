using System;

namespace iPrntRenderer
{
    /// <summary>
    /// A driver as the mobile print server describes it.
    /// </summary>
    public struct MSR_DRIVER
    {
        public String driverName;
        public String driverTimestamp;
        public String driverUriOnRMS;
        public String driverVersion;
    }
}
