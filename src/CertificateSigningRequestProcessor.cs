/*
 * Generates a 2048-bit RSA key pair and a certificate signing request for the agent's identity
 * certificate, and stores an issued certificate together with a private key.
 * GenerateKeyPairAndCreateCsr returns the CSR's PEM text and the exported private key blob.
 * StoreIdentityCert encodes a certificate string and passes it, paired with a key, to the store
 * under the identity certificate name. Both methods log exceptions and signal failure through the
 * return value (null or false) instead of throwing.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Helper;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Plugin.DeviceRegistration.Helpers;

namespace Torritix.Remediation.Agent.Plugin.DeviceRegistration
{
    public class CertificateSigningRequestProcessor : ICertificateSigningRequestProcessor
    {
        /// <summary>
        /// Serves as the CSR's friendly name and title, and as the name the certificate is stored
        /// under.
        /// </summary>
        private readonly string IdentityCertName;

        protected readonly ILog Log;
        private readonly IDcfStore DcfStore;
        private readonly IAgent DcfAgent;
        private readonly ICertificateSigningRequestFactory CSRFactory;

        public CertificateSigningRequestProcessor(IAgent dcfAgent, IDcfStore dcfStore, string identityCertName, ICertificateSigningRequestFactory csrFactory, ILog log)
        {
            DcfAgent = dcfAgent;
            DcfStore = dcfStore;
            IdentityCertName = identityCertName;
            CSRFactory = csrFactory;
            Log = log;
        }

        public CsrAndPrivateKey GenerateKeyPairAndCreateCsr()
        {
            try
            {
                byte[] privateKeyBlob = null;
                var certProperties = new CertProperties()
                {
                    FriendlyName = IdentityCertName,
                    Title = IdentityCertName,
                    Organization = EnvironmentInfo.DomainName,
                    KeySizeBits = 2048, // as per DD, the default RSA key length is 2048,
                    Description = $"Remediation Identity Certificate for {EnvironmentInfo.HostName}",
                };

                ICertificateSigningRequest csr;
                using (var rsaCsp = new RSACryptoServiceProvider(certProperties.KeySizeBits))
                {
                    // The blob includes the private parameters and is exported before the provider
                    // is disposed, so it is the copy of the key that the caller receives.
                    privateKeyBlob = rsaCsp.ExportCspBlob(includePrivateParameters: true);
                    var signingAlgorithm = SigningAlgorithmType.Sha256WithRsa;
                    csr = CSRFactory.CreateCsr(certProperties, rsaCsp, signingAlgorithm, isWindowsCertPair: true);
                    // With persistence off, the key container is not kept in the CSP once the
                    // provider is disposed at the end of the using block.
                    rsaCsp.PersistKeyInCsp = false;
                }

                var csrPem = csr.PublicPem;

                Log.Trace("GenerateKeyPairAndCreateCsr - created CSR");

                return new CsrAndPrivateKey(csrPem, privateKeyBlob);
            }
            catch (Exception ex)
            {
                Log.Error($"GenerateKeyPairAndCreateCsr - {ex.Message}");
                Log.Trace(ex.ToString());
                // Any failure while creating the key or CSR yields null, so callers must check for
                // it.
                return null;
            }
        }

        public bool StoreIdentityCert(string identityCert, byte[] privateKey)
        {
            Log.Trace("StoreIdentityCert - begin");
            try
            {
                var certBytes = Encoding.UTF8.GetBytes(identityCert);
                // The store receives the certificate bytes first and the private key second.
                var items = new Tuple<byte[], byte[]>(certBytes, privateKey);
                if (!DcfStore.StoreCertificate(DcfAgent, Log, IdentityCertName, items))
                {
                    Log.Error("StoreIdentityCert - issue storing identity cert.");
                    return false;
                }

                Log.Info("StoreIdentityCert - stored identity cert successfully");

                // Zeroes the encoded certificate copy once storing has succeeded.
                Array.Clear(certBytes, 0, certBytes.Length);

                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"StoreIdentityCert - {ex.Message}");
                Log.Trace(ex.ToString());
                return false;
            }
        }
    }
}
