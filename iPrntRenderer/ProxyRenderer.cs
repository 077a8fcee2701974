/*
 * XML-serializable state of a proxy renderer, which extends BaseRenderer with identity, server and
 * status data. The constructor used decides whether the state starts as PRE_CREATION and whether
 * supported formats are fetched from the converter manager.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Management;

namespace iPrntRenderer 
{
    [XmlRoot("ProxyRenderer")]
    public class ProxyRenderer : BaseRenderer
    {
        public String rendererID { get; set; }
        public String authKey { get; set; }
        /// <summary>
        /// State of renderer
        /// </summary>
        public RendererState rendererState { get; set; }

        public   String serverDns { get; set; }

        public String serverVersion { get; set; }

        //'0' - "success"
        //'2010' - "invalid user password"
        //'2011' - "user not exist"
        //'2012' - "server uninitialized"
        //'2013' - "server crypto error"
        public int errorCode { get; set; }

        public  String errorDesc { get; set; }

        public bool activeStatus { get; set; }

        public String lastHeartBeat { get; set; }

        public String ipAddress { get; set; }

        public String hostName { get; set; }
        public   string defaultDriver;
        public   List<PrinterAgent> paList;
        public ProxyCredentials securePrinterUserCredentials { get; set; }
        public  RendererFormats formats { get; set; }

        /// <summary>
        /// Passing true only sets the state to PRE_CREATION. Passing false leaves rendererState at
        /// its default and records UNCONSTRUCTUED_RENDERER in errorCode. Neither path fills
        /// supportedFormats.
        /// </summary>
        public ProxyRenderer(bool initialize)
        {
          if(initialize)
            this.rendererState = RendererState.PRE_CREATION;
          else
          {
            this.errorCode = Global.GlobalErrors.UNCONSTRUCTUED_RENDERER;
          }
        }
        /// <summary>
        /// XmlSerializer calls this parameterless constructor, so each deserialized instance also
        /// queries the ConverterManager singleton for supported formats before the XML values are
        /// applied.
        /// </summary>
        public ProxyRenderer()
        {
            this.rendererState = RendererState.PRE_CREATION;
            ConverterManager converterObj = ConverterManager.Instance;
            this.supportedFormats = converterObj.getSupportedFormats();
        }
    }
}
