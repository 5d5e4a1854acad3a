/*
 * Decides whether to accept a server's TLS certificate, through a method shaped like
 * RemoteCertificateValidationCallback. A certificate whose hash is in the pinned thumbprint list
 * is accepted outright, even when there are policy errors. Otherwise any SslPolicyErrors value
 * rejects it. With no errors, the decision falls to the chain check.
 */
using System;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class RemoteCertificatePinning
    {
        private readonly string[] remoteCertThumbprint = new string[]{
            "7EF995F9F0E828143F64E3E24587ADBAFAFDE1F6"
        };

        public RemoteCertificatePinning()
        {
        }

        /// <summary>
        /// A null certificate or chain is rejected before any other check.
        /// </summary>
        public bool IsValid(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslpolicyerrors)
        {
            if (certificate == null ||
                chain == null) return false;

            if (IsValid(certificate))
            {
                return true;
            }

            Logger.LogInfo($"Telbelio pinned certificate not found: {certificate.GetCertHashString()}");

            if (sslpolicyerrors != SslPolicyErrors.None)
            {
                Logger.LogInfo($"Certifcate Policy Error: {sslpolicyerrors}");
                return false;
            }

            Logger.LogInfo("Root Certificate Chain Validation");

            return IsValid(chain);
        }

        public bool IsValid(X509Certificate certificate)
        {
            // GetCertHashString yields the SHA-1 hash as uppercase hex with no separators.
            // Contains compares it with each pinned entry by exact, case-sensitive string
            // equality.
            var certHash = certificate.GetCertHashString();
            Logger.LogInfo("Validate Certifcate Pinning");
            Logger.LogInfo("Replay Pinned Thumbprints: " + String.Join(", ", this.remoteCertThumbprint).Trim().TrimEnd(','));
            Logger.LogInfo("Certifcate Thumbprint: " + certHash);

            if (remoteCertThumbprint.Contains(certHash))
            {
                Logger.LogInfo("Telbelio Certifcate IsValid: " + certHash);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks the elements in chain order and returns Verify() of the first one whose subject
        /// name equals its issuer name. A chain with no such element throws instead of returning
        /// false.
        /// </summary>
        public bool IsValid(X509Chain chain)
        {
            Logger.LogInfo("Root Certificate Chain Validation");

            Logger.LogDebug("Build Root Certificate Chain");

            var elements = chain.ChainElements.GetEnumerator();
            while (elements.MoveNext())
            {
                var cert = elements.Current;
                Logger.LogDebug($"SubjectName: {cert.Certificate.SubjectName.Name} - IssuerName: {cert.Certificate.IssuerName.Name}");

                if (cert.Certificate.SubjectName.Name != cert.Certificate.IssuerName.Name)
                    continue;

                return cert.Certificate.Verify();
            }

            throw new Exception("Root CA certificate not found.");
        }
    }
}
