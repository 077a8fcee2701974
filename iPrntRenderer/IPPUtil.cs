using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace iPrntRenderer
{
    /// <summary>
    /// Sets up the renderer's HTTPS client and fetches printer drivers from the mobile print servers.
    /// A server is trusted by its certificate: one the machine already trusts, or the copy saved as
    /// Certificates\HOST_cert.cer (Global.RestConsts.CERTNAME).
    /// </summary>
    public class IPPUtil
    {
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(IPPUtil));
        private static string certificateFolder = Global.DIR_LOC + Global.certDir;

        /// <summary>
        /// Prepares the HTTPS client; certFolder is the folder of the saved server certificates, empty for the default one.
        /// </summary>
        public static void IPrintInstallInitialize(string certFolder)
        {
            if (!String.IsNullOrEmpty(certFolder))
                certificateFolder = certFolder;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
        }

        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None)
                return true;
            HttpWebRequest request = sender as HttpWebRequest;
            if (request == null || certificate == null)
                return false;
            string savedCertificate = certificateFolder + request.RequestUri.Host + Global.RestConsts.CERTNAME;
            try
            {
                if (File.Exists(savedCertificate) && new X509Certificate(savedCertificate).GetRawCertData().SequenceEqual(certificate.GetRawCertData()))
                    return true;
            }
            catch (Exception e)
            {
                MyException.DumpException(e);
            }
            log.Error("ValidateServerCertificate: the certificate of " + request.RequestUri.Host + " is not trusted: " + errors);
            return false;
        }

        public static void GetDriverInformation(string driverURI, ref MSR_DRIVER driver)
        {
            IPrintInstallInitialize("");
            byte[] response;
            int rc = Rest.Request(Global.RestConsts.REST_GET, driverURI, null, null, out response);
            if (rc != Global.GlobalErrors.SUCCESS_OK)
                throw new MyException.ConfigurationException("GetDriverInformation: failed to get the driver information from " + driverURI + " : " + rc);
            driver = Rest.FromJson<MSR_DRIVER>(response);
            log.Info("GetDriverInformation: " + driver.driverName + " version " + driver.driverVersion + " of " + driver.driverTimestamp);
        }

        /// <summary>
        /// Downloads the driver package and unpacks it into the drivers folder; driverPath is the folder holding its .inf files.
        /// </summary>
        public static void DownloadDriver(string driverURI, string driverName, ref string driverPath)
        {
            IPrintInstallInitialize("");
            byte[] package;
            int rc = Rest.Request(Global.RestConsts.REST_GET, driverURI + "/package", null, null, out package);
            if (rc != Global.GlobalErrors.SUCCESS_OK)
                throw new MyException.ConfigurationException("DownloadDriver: failed to download the driver " + driverName + " : " + rc);

            string packageFile = Global.DIR_LOC + Global.driversDir + driverName + ".zip";
            string folder = Global.DIR_LOC + Global.driversDir + driverName + "\\";
            File.WriteAllBytes(packageFile, package);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            ZipFile.ExtractToDirectory(packageFile, folder);
            File.Delete(packageFile);
            driverPath = folder;
            log.Info("DownloadDriver: driver " + driverName + " unpacked in " + folder);
        }
    }
}
