/*
 * Talks to one server over HTTP, with the server name fixed at construction. Call is the main
 * path: it serializes the request object to JSON, sends it through Request, deserializes the
 * answer and then takes the errorCode out of the answer types it knows. A job is fetched in two
 * steps, metadata first and then the file bytes, which are saved to the jobs folder. The converted
 * file goes back as a raw octet stream. The renderer id travels either as a rendererId query
 * parameter or as rendererID inside a ProxyRenderer body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;

namespace iPrntRenderer
{
    /// <summary>
    /// REST client of a mobile print server, reached at Global.RestConsts.HTTP + server + path with JSON bodies.
    /// The int results are 0, an error code the server answered, an HTTP status code, or for a request that did not
    /// get an answer the number of its WebExceptionStatus.
    /// </summary>
    public class Rest
    {
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(Rest));
        private readonly string server;

        public Rest(string server)
        {
            this.server = server;
            IPPUtil.IPrintInstallInitialize("");
        }

        internal static byte[] ToJson(object value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The serializer is built for the runtime type, so a subclass is written with its
                // own data members; Call passes only non-null values here.
                new DataContractJsonSerializer(value.GetType()).WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        internal static T FromJson<T>(byte[] json)
        {
            using (MemoryStream stream = new MemoryStream(json))
            {
                // Invalid JSON makes ReadObject throw; Call catches this and turns it into
                // GENERIC_ERROR.
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        /// <summary>
        /// Sends one request to url and gives the answer's body.
        /// </summary>
        internal static int Request(string method, string url, byte[] body, string contentType, out byte[] response)
        {
            response = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                // Timeout is in milliseconds and applies to both GetRequestStream and GetResponse.
                request.Timeout = Global.TimeConsts.WEBCLIENT_TIMEOUT;
                request.Accept = "application/json";
                // GET requests pass a null body, so no content type or length is set for them.
                if (body != null)
                {
                    request.ContentType = contentType;
                    request.ContentLength = body.Length;
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(body, 0, body.Length);
                    }
                }
                // GetResponse throws WebException for 4xx and 5xx answers, so those end in the
                // first catch below instead of returning a body.
                using (HttpWebResponse answer = (HttpWebResponse)request.GetResponse())
                using (Stream answerStream = answer.GetResponseStream())
                using (MemoryStream content = new MemoryStream())
                {
                    answerStream.CopyTo(content);
                    response = content.ToArray();
                }
                return Global.GlobalErrors.SUCCESS_OK;
            }
            catch (WebException e)
            {
                HttpWebResponse answer = e.Response as HttpWebResponse;
                // If the server answered, its HTTP status is returned, for example 404. If no
                // answer came, the WebExceptionStatus number is returned instead, for example 1
                // for NameResolutionFailure or 14 for Timeout.
                int code = answer != null ? (int)answer.StatusCode : (int)e.Status;
                log.Error("Rest: " + method + " " + url + " failed with " + code + " : " + e.Message);
                return code;
            }
            catch (Exception e)
            {
                log.Error("Rest: " + method + " " + url + " failed : " + e.Message);
                MyException.DumpException(e);
                return Global.GlobalErrors.GENERIC_ERROR;
            }
        }

        /// <summary>
        /// Sends value as JSON to path and reads the answer into result; gives the request's code, else the answer's errorCode.
        /// </summary>
        private int Call<T>(string method, string path, object value, ref T result) where T : class
        {
            byte[] response;
            int rc = Request(method, Global.RestConsts.HTTP + server + path, value == null ? null : ToJson(value), "application/json", out response);
            // On a transport or HTTP failure the method returns before parsing, so result keeps
            // whatever the caller passed in, usually null.
            if (rc != Global.GlobalErrors.SUCCESS_OK)
                return rc;
            try
            {
                result = FromJson<T>(response);
            }
            catch (Exception e)
            {
                log.Error("Rest: the answer of " + server + path + " is not valid JSON.");
                MyException.DumpException(e);
                return Global.GlobalErrors.GENERIC_ERROR;
            }
            // A well-formed answer can still count as a failure: a Status with errorCode 5 from an
            // HTTP 200 reply makes Call return 5.
            return ErrorCodeOf(result);
        }

        private static int ErrorCodeOf(object answer)
        {
            // The first matching type decides; any other answer type counts as success once it has
            // parsed.
            if (answer is Status) return ((Status)answer).errorCode;
            if (answer is ProxyRenderer) return ((ProxyRenderer)answer).errorCode;
            if (answer is ProxyJob) return ((ProxyJob)answer).errorCode;
            if (answer is ProxyPrinterList) return ((ProxyPrinterList)answer).errorCode;
            return Global.GlobalErrors.SUCCESS_OK;
        }

        private static string RendererQuery(string path, string rendererId)
        {
            // "/jobs" with id "a b" becomes "/jobs?rendererId=a%20b", while "/x?y=1" becomes
            // "/x?y=1&rendererId=a%20b"; a null id gives an empty value.
            return path + (path.Contains("?") ? "&" : "?") + "rendererId=" + Uri.EscapeDataString(rendererId ?? "");
        }

        private static ProxyRenderer RendererRequest(string rendererId)
        {
            ProxyRenderer request = new ProxyRenderer(true);
            request.rendererID = rendererId;
            return request;
        }

        public int Register(ProxyRenderer renderer, ref ProxyRenderer response)
        {
            // On success response is replaced by the server's ProxyRenderer, and its errorCode is
            // the result.
            return Call(Global.RestConsts.REST_POST, Global.RestConsts.REGISTER, renderer, ref response);
        }

        public int UnRegister(PairedMobileServer pairedServer)
        {
            Status status = null;
            // The parsed Status is discarded; only its code is returned.
            return Call(Global.RestConsts.REST_DELETE, Global.RestConsts.UNREGISTER, RendererRequest(pairedServer.AssignedRendererId), ref status);
        }

        public int UpdateRenderer(ProxyRenderer renderer)
        {
            Status status = null;
            return Call(Global.RestConsts.REST_PUT, Global.RestConsts.UPDATE_RENDERER, renderer, ref status);
        }

        public bool SendHeartbeat(PairedMobileServer pairedServer, ref ProxyRenderer response)
        {
            ProxyRenderer request = RendererRequest(pairedServer.AssignedRendererId);
            // Every failure code, whether transport, HTTP or the answer's errorCode, becomes false
            // here.
            request.activeStatus = true;
            return Call(Global.RestConsts.REST_PUT, Global.RestConsts.PULSE, request, ref response) == Global.GlobalErrors.SUCCESS_OK;
        }

        /// <summary>
        /// Takes the next job of the server and saves its file as Global.DIR_LOC + Global.jobsDir + docName.
        /// </summary>
        public bool GetNextJob(PairedMobileServer pairedServer, ref JobPart job)
        {
            ProxyJob proxyJob = null;
            int rc = Call(Global.RestConsts.REST_GET, RendererQuery(Global.RestConsts.JOBURI, pairedServer.AssignedRendererId), null, ref proxyJob);
            if (rc != Global.GlobalErrors.SUCCESS_OK)
            {
                log.Debug("GetNextJob: no job from " + server + " : " + rc);
                return false;
            }

            byte[] jobFile;
            // The file is fetched through Request rather than Call, so its bytes are kept raw and
            // not parsed as JSON.
            rc = Request(Global.RestConsts.REST_GET, Global.RestConsts.HTTP + server + RendererQuery(Global.RestConsts.JOBFILES + proxyJob.jobId, pairedServer.AssignedRendererId), null, null, out jobFile);
            if (rc != Global.GlobalErrors.SUCCESS_OK)
                return false;

            // WriteAllBytes replaces an existing file with the same docName, and job is filled
            // only after the write, so a false return leaves job unchanged.
            File.WriteAllBytes(Global.DIR_LOC + Global.jobsDir + proxyJob.docName, jobFile);
            job.setJobFromProxyJob(proxyJob);
            job.sourceMobileServer = pairedServer.ServerDNS;
            return true;
        }

        public int SubmitConvertedJob(JobPart job, string rendererId)
        {
            // The converted file is checked before any network call, so a missing file never
            // reaches the server.
            if (String.IsNullOrEmpty(job.convertedJobURI) || !File.Exists(job.convertedJobURI))
                return Global.GlobalErrors.FILE_NOT_FOUND_ERROR;

            byte[] response;
            int rc = Request(Global.RestConsts.REST_POST, Global.RestConsts.HTTP + server + RendererQuery(Global.RestConsts.JOBUPLOAD + job.jobId, rendererId),
                File.ReadAllBytes(job.convertedJobURI), "application/octet-stream", out response);
            // The upload's JSON answer is read as a Status, and its errorCode becomes the result.
            return rc != Global.GlobalErrors.SUCCESS_OK ? rc : FromJson<Status>(response).errorCode;
        }

        public int SubmitJobStatus(JobPart job, string rendererId)
        {
            ProxyJob jobStatus = new ProxyJob();
            jobStatus.jobId = job.jobId;
            jobStatus.state = job.state;
            jobStatus.errorCode = job.errorCode;
            jobStatus.errorDesc = job.errorDesc;
            jobStatus.rendererId = rendererId;
            Status status = null;
            // The path is JOBSTATUS, then the job id, then JOBSTATE, followed by the rendererId
            // query; the id is also sent in the body.
            return Call(Global.RestConsts.REST_PUT, RendererQuery(Global.RestConsts.JOBSTATUS + job.jobId + Global.RestConsts.JOBSTATE, rendererId), jobStatus, ref status);
        }

        /// <summary>
        /// The printer agents the server assigned to the renderer, null when they could not be had.
        /// </summary>
        public ProxyPrinterList GetPrinterAgents(PairedMobileServer pairedServer)
        {
            ProxyPrinterList printers = null;
            // Any non-success code, including an errorCode inside the list, gives null, so callers
            // cannot tell the causes apart.
            if (Call(Global.RestConsts.REST_GET, RendererQuery(Global.RestConsts.PRINTER_AGENTS, pairedServer.AssignedRendererId), null, ref printers) != Global.GlobalErrors.SUCCESS_OK)
                return null;
            return printers;
        }

        public int AcknowledgePrinters(PairedMobileServer pairedServer, List<PrinterAgent> printers, bool enabled)
        {
            ProxyPrinterList printerList = new ProxyPrinterList();
            printerList.printerAgentList = printers;
            Status status = null;
            // The flag chooses between the enable and disable acknowledgement paths; the same list
            // body is sent to either.
            string path = enabled ? Global.RestConsts.PRINTER_ENABLE_ACK : Global.RestConsts.PRINTER_DISABLE_ACK;
            return Call(Global.RestConsts.REST_PUT, RendererQuery(path, pairedServer.AssignedRendererId), printerList, ref status);
        }
    }
}
