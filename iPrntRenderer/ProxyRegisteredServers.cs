/*
 * Data contract that carries a renderer's name, port, security settings and list of paired mobile
 * servers for serialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace iPrntRenderer
{
    [DataContract(Name = "ProxyRegisteredServers")]
    public class ProxyRegisteredServers
    {
        [DataMember]
        public String rendererName;

        [DataMember]
        public String rendererPort;

        /// <summary>
        /// Left out of the serialized output when null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public String serverCertificateSubject;

        [DataMember]
        public String secureServer;

        /// <summary>
        /// The DataMember attribute is on this private field, not on the property below, so the
        /// list is serialized through the field.
        /// </summary>
        [DataMember]
        private List<PairedMobileServer> _regServers;
        public List<PairedMobileServer> regServers
        {
            get { return _regServers; }
            set { _regServers = value; }
        }

    }
}
