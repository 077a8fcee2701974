using System.Xml.Serialization;

namespace iPrntRenderer
{
    [XmlRoot("ProxyJob")]
    public class ProxyJob : JobPart
    {
        //NOTE: THIS REALLY IS JOB FOR EVERY PRINTER
        public string rendererId { get; set; }

        public ProxyJob()
        {
        }
    }
}
