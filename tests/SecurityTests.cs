/*
 * Creates a small set of test certificates with the openssl command line, then checks the
 * renderer's firewall rule, certificate removal and client-certificate checks against them. The
 * static constructor makes two self-signed roots, "ca" and "otherca". It signs a server and a
 * client certificate with "ca", and a second client certificate with "otherca". The helpers put a
 * root either into Mono's per-user trust folder, for chain building, or into the LocalMachine Root
 * store. Tests that set ServerCertificate.Instance.serverCertificate reset it to null in finally,
 * because that singleton is shared by every test in the process.
 */
using System;
using System.IdentityModel.Tokens;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using iPrntRenderer;
using Xunit;

namespace iPrntRenderer.Tests
{
    /// <summary>
    /// The SSL side of the renderer: the network shell commands, the server certificate in the certificate stores,
    /// and the check of the certificates that clients present.
    /// </summary>
    public class SecurityTests
    {
        /// <summary>
        /// Reading TestEnvironment.WorkDir runs that class's static constructor first, so the
        /// working folders exist before any certificate is written here.
        /// </summary>
        private static readonly string Dir = Path.Combine(TestEnvironment.WorkDir, "certs");
        /// <summary>
        /// The "ca" root is not kept as an object; only its .pem and .key files are used, as the
        /// issuer and by TrustForChains.
        /// </summary>
        private static readonly X509Certificate2 OtherCa, Server, Client, OtherClient;

        static SecurityTests()
        {
            Directory.CreateDirectory(Dir);
            // Each root must be made before the certificates it signs, because signing reads the
            // issuer's .pem and .key files from Dir.
            MakeCertificate("ca", "Renderer Test CA", null);
            OtherCa = MakeCertificate("otherca", "Renderer Test CA 2", null);
            Server = MakeCertificate("server", "renderer", "ca");
            Client = MakeCertificate("client", "mobile-server", "ca");
            OtherClient = MakeCertificate("otherclient", "other-server", "otherca");
        }

        private static string OpenSsl(string arguments)
        {
            string output;
            // Run appends stderr to output, so a failing openssl call puts its error text into the
            // assertion message.
            Assert.True(TestEnvironment.Run("openssl", arguments, null, out output) == 0, output);
            return output;
        }

        // A certificate with the given common name, self-signed when issuer is null.
        private static X509Certificate2 MakeCertificate(string name, string commonName, string issuer)
        {
            // For name "server" the files are certs/server.key, server.csr, server.pem and
            // server.cer; -nodes leaves the private key unencrypted so no passphrase prompt blocks
            // the run.
            string file = Path.Combine(Dir, name), subject = " -subj \"/CN=" + commonName + "\" -keyout " + TestEnvironment.Quote(file + ".key");
            // A root is written in one step by req -x509; otherwise a request is made and then
            // signed with the issuer's key, and -CAcreateserial creates the serial file that
            // signing needs.
            if (issuer == null)
                OpenSsl("req -x509 -newkey rsa:2048 -nodes -days 30" + subject + " -out " + TestEnvironment.Quote(file + ".pem"));
            else
            {
                string issuerFile = Path.Combine(Dir, issuer);
                OpenSsl("req -newkey rsa:2048 -nodes" + subject + " -out " + TestEnvironment.Quote(file + ".csr"));
                OpenSsl("x509 -req -days 30 -in " + TestEnvironment.Quote(file + ".csr") + " -CA " + TestEnvironment.Quote(issuerFile + ".pem")
                    + " -CAkey " + TestEnvironment.Quote(issuerFile + ".key") + " -CAcreateserial -out " + TestEnvironment.Quote(file + ".pem"));
            }
            // The DER copy is loaded, so the returned object holds only the public certificate,
            // not the private key.
            OpenSsl("x509 -in " + TestEnvironment.Quote(file + ".pem") + " -outform DER -out " + TestEnvironment.Quote(file + ".cer"));
            return new X509Certificate2(file + ".cer");
        }

        // Makes the named self-signed certificate a trusted root of this user for chain checks (Mono's store of
        // trusted roots in OpenSSL's hashed layout); gives the file to delete.
        private static string TrustForChains(string name)
        {
            string pem = Path.Combine(Dir, name + ".pem");
            string trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
            Directory.CreateDirectory(trust);
            // openssl prints the subject-name hash, and the file is named "<hash>.0" as the hashed
            // layout expects; an existing file of that name is overwritten.
            string file = Path.Combine(trust, OpenSsl("x509 -hash -noout -in " + TestEnvironment.Quote(pem)).Trim() + ".0");
            File.Copy(pem, file, true);
            return file;
        }

        /// <summary>
        /// Matching is by thumbprint, so only this exact certificate counts, not another one with a
        /// similar subject name.
        /// </summary>
        private static bool InRootStore(X509Certificate2 certificate)
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                return store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count > 0;
            }
            finally
            {
                store.Close();
            }
        }

        private static void SetRootStore(bool add, params X509Certificate2[] certificates)
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            foreach (X509Certificate2 certificate in certificates)
            {
                if (add)
                    store.Add(certificate);
                else
                    store.Remove(certificate);
            }
            store.Close();
        }

        /// <summary>
        /// With netsh exiting 0 the rule is reported as added; when every call starting with
        /// "advfirewall" exits 1, it is reported as not added.
        /// </summary>
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void FirewallRuleIsReportedAsNetshEndsIt(bool netshFails, bool expected)
        {
            bool added = false;
            string[] calls = TestEnvironment.WithNetsh(() => added = RestServerUtil.AddPortToWindowsFirewall("8080"), netshFails ? new[] { "advfirewall" } : new string[0]);
            Assert.Equal(expected, added);
            // The recorded line is the script's "$*", so arguments are joined by spaces and any
            // quoting of the rule name is gone; exactly one netsh call is expected.
            Assert.Equal("advfirewall firewall add rule name=iPrint Renderer firewall rule Port 8080 dir=in action=allow protocol=TCP localport=8080", Assert.Single(calls));
        }

        [Fact]
        public void RemoveLeavesTrustedRootsThatDidNotIssueTheServerCertificate()
        {
            ServerCertificate server = ServerCertificate.Instance;
            // The extra root must still be in LocalMachine Root after Remove; it was never the
            // server certificate's issuer.
            SetRootStore(true, OtherCa);
            try
            {
                // The other root's name contains the issuer's name, but it did not issue the server certificate.
                server.serverCertificate = Server;
                bool removed = false;
                // Any netsh that Remove starts is the recording script, which exits 0.
                TestEnvironment.WithNetsh(() => removed = server.Remove());
                Assert.True(removed);
                Assert.True(InRootStore(OtherCa));
            }
            finally
            {
                server.serverCertificate = null;
                SetRootStore(false, OtherCa);
            }
        }

        [Fact]
        public void ClientCertificateMustBeIssuedByTheIssuerOfTheServerCertificate()
        {
            // Both roots are trusted, so both clients' chains build; a rejection can then come
            // only from the issuer check.
            string[] trusted = { TrustForChains("ca"), TrustForChains("otherca") };
            ServerCertificate.Instance.serverCertificate = Server;
            try
            {
                MyX509CertificateValidator validator = new MyX509CertificateValidator();
                validator.Validate(Client);
                // Proves OtherClient's chain is valid on its own, so the exception below is not
                // caused by an untrusted root.
                Assert.True(OtherClient.Verify());
                Assert.Throws<SecurityTokenValidationException>(() => validator.Validate(OtherClient));
            }
            finally
            {
                ServerCertificate.Instance.serverCertificate = null;
                foreach (string file in trusted)
                    File.Delete(file);
            }
        }
    }
}
