/*
 * Holds the operating system name, architecture, service pack and version as strings, each null
 * until set.
 */
namespace iPrntRenderer
{
    public class Platform
    {
        public string osName { get; set; }

        public string osArch { get; set; }

        public string osServicePack { get; set; }

        public string osVersion { get; set; }

        public Platform()
        {

        }
    }

}
