using System;

namespace iPrntRenderer
{
    /// <summary>
    /// What the renderer tells about itself, shared by the Renderer and the ProxyRenderer sent over REST.
    /// secureServer stays null until the service has been configured.
    /// </summary>
    public class BaseRenderer
    {
        public String supportedFormats { get; set; }
        public Platform platform { get; set; }
        public bool serviceConfigured { get; set; }
        public String rendererName { get; set; }
        public String restServerPort { get; set; }
        public bool? secureServer { get; set; }
    }
}
