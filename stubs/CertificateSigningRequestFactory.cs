// Stand-in for the agent's CSR factory: builds and signs a PKCS#10 request with .NET's
// CertificateRequest and gives it as PEM.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Torritix.Client.Framework.Security.Interfaces;

namespace Stubs
{
    public sealed class CertificateSigningRequestFactory : ICertificateSigningRequestFactory
    {
        /// <summary>
        /// The subject is CN=Title and, when there is one, O=Organization; the request is signed
        /// with SHA-256 and PKCS#1 padding.
        /// </summary>
        public ICertificateSigningRequest CreateCsr(CertProperties certProperties, RSACryptoServiceProvider key, SigningAlgorithmType signingAlgorithm, bool isWindowsCertPair)
        {
            var subject = new X500DistinguishedNameBuilder();
            subject.AddCommonName(certProperties.Title);
            if (!string.IsNullOrEmpty(certProperties.Organization))
            {
                subject.AddOrganizationName(certProperties.Organization);
            }
            var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return new CertificateSigningRequest { PublicPem = request.CreateSigningRequestPem() };
        }

        private sealed class CertificateSigningRequest : ICertificateSigningRequest
        {
            public string PublicPem { get; set; }
        }
    }
}
