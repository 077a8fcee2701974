/*
 * WCF REST contracts for managing the renderer. The metadata contract holds discovery, the
 * management contract inherits it, and the SSL contract inherits that without adding operations,
 * so one set of operations can be bound to a plain endpoint and a secure one. Each UriTemplate
 * maps path segments and query strings to parameters of the same name. Because of the Bare body
 * style, the one parameter not in the URI is the whole JSON request body.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace iPrntRenderer
{
    /// <summary>
    /// Operations served on the plain metadata endpoint, before the secure channel is known.
    /// </summary>
    [ServiceContract]
    public interface IIPrintRendServerMetaData
    {
        /// <summary>
        /// The returned string is serialized as JSON.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "discover", ResponseFormat = WebMessageFormat.Json)]
        string Discover();

        /// <summary>
        /// The serverDns query value names the server to describe.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "details?serverDns={serverDns}", ResponseFormat = WebMessageFormat.Json)]
        ProxyRenderer GetDetails(string serverDns);
    }

    /// <summary>
    /// The renderer's REST management interface (JSON bodies).
    /// </summary>
    [ServiceContract]
    public interface IIPrintRendServer : IIPrintRendServerMetaData
    {
        /// <summary>
        /// The JSON body is deserialized into the ProxyRenderer.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "register", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Status Register(ProxyRenderer proxyRenderer);

        /// <summary>
        /// This uses the same path as Register and is told apart only by the DELETE verb; the
        /// server is named in the query string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "register?serverDns={serverDns}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Status UnRegister(string serverDns);

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "renderer", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Status ModifyRenderer(ProxyRenderer proxyRenderer);

        /// <summary>
        /// The {state} path segment reaches the method as a string, and the renderer details come
        /// in the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "status/{state}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Status ChangeRendererStatus(string state, ProxyRenderer proxyRenderer);

        /// <summary>
        /// The service account arrives in the JSON body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "service", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Status ConfigureService(ProxyCredentials credentials);

        /// <summary>
        /// A void operation sends no response body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "service/restart", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void RestartService();

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "printers", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void EnablePrinter(ProxyPrinterList oProxyPrinterList);

        /// <summary>
        /// The printer name is taken from the last path segment.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "printers/{printerName}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void DeletePrinter(string printerName);

        /// <summary>
        /// This has the same path shape as DeletePrinter but uses PUT; the old name comes from the
        /// path and the new details from the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "printers/{oldPrinterName}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void RenamePrinter(string oldPrinterName, ProxyPrinterList oProxyPrinterList);
    }

    /// <summary>
    /// The same operations, served over SSL.
    /// </summary>
    [ServiceContract]
    public interface IIPrintRendServerSSL : IIPrintRendServer
    {
    }
}
