/*
 * A user name and password, sent at registration as secure-printer credentials.
 */
using System;

namespace iPrntRenderer
{
    public class ProxyCredentials
    {
        public String userName { get; set; }
        public String password { get; set; }
    }
}
