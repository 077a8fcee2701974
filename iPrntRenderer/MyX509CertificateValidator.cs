/*
 * Checks client certificates on the HTTPS endpoint. A certificate is accepted only when its chain
 * verifies and its issuer name matches the issuer of the renderer's own server certificate.
 * Construction throws when no server certificate is loaded, which stops the secure host from being
 * built.
 */
using System;
using System.IdentityModel.Tokens;
using System.IdentityModel.Selectors;
using System.Security.Cryptography.X509Certificates;

namespace iPrntRenderer
{
    public class MyX509CertificateValidator : X509CertificateValidator
    {
        /// <summary>
        /// Holds the certificate reference read when the validator is created.
        /// </summary>
        private X509Certificate2 certificate = ServerCertificate.Instance.serverCertificate;
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(MyX509CertificateValidator));

        public MyX509CertificateValidator()
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("allowedIssuerName");
            }

            log.Info("MyX509CertificateValidator: Certificate Validator intialized sucessfully.", new String[] { });
        }

        public override void Validate(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            // check that the certificate chain is valid and that it was issued by the issuer of the
            // configured server certificate.
            if (!certificate.Verify() || certificate.IssuerName.Name != this.certificate.IssuerName.Name)
            {
                log.Error("MyX509CertificateValidator: Client Certificate mismatch.", new String[] { });
                throw new SecurityTokenValidationException("Certificate was not issued by a trusted issuer");
            }

            log.Info("MyX509CertificateValidator: Client Certificate Validated sucessfully.", new String[] { });
        }

    }
}
