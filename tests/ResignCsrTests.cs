/*
 * Runs the CSR re-sign work unit through host.Resign, which takes the tenant JSON and device id
 * that registration would have saved, plus a post-processing callback. Each test checks the unit's
 * result, which is false when the unit must be retried. It also checks whether and how
 * post-processing ran: with success after a real registration, with failure when no tenant is
 * saved, and not at all when the service refuses or the stored certificate has expired.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace Tests
{
    public class ResignCsrTests
    {
        [Fact]
        public void ResignsTheRegisteredDevice()
        {
            using (var host = new TestHost())
            {
                (bool registered, string deviceId, string tenantJson, _) = host.RegisterAndStore();
                Assert.True(registered);

                bool? succeeded = null, keyMatches = null;
                bool result = host.Resign(tenantJson, deviceId, (response, privateKey, ifSucceeded) =>
                {
                    succeeded = ifSucceeded;
                    // The re-signed certificate must belong to the private key handed to
                    // post-processing.
                    keyMatches = TestHost.KeyMatches(response.IdentityCert, privateKey);
                }).PerformProcessing();

                Assert.True(result);
                Assert.True(succeeded);
                Assert.True(keyMatches);
            }
        }

        [Fact]
        public void ARefusedResignIsRetriedWithoutPostProcessing()
        {
            using (var host = new TestHost())
            {
                bool called = false;
                // The service never registered this id and answers with a non-OK status. The unit
                // returns false so it is retried, and the callback is never called.
                Assert.False(host.Resign(TestHost.TenantJson, "tenant0001-NEVERREGISTERED", (r, k, s) => called = true).PerformProcessing());
                Assert.False(called);
            }
        }

        [Fact]
        public void WithoutASavedTenantPostProcessingIsToldItFailed()
        {
            using (var host = new TestHost())
            {
                bool? succeeded = null;
                // A null tenant makes DeviceInformation return no tenant. The unit still returns
                // true but tells post-processing the re-sign failed.
                Assert.True(host.Resign(null, "tenant0001-SVCTAG1", (r, privateKey, ifSucceeded) => succeeded = ifSucceeded).PerformProcessing());
                Assert.False(succeeded);
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(-3)]
        public void AFailedResignWithAnExpiredCertificateIsRetried(int expiresInDays)
        {
            using (var host = new TestHost())
            using (var key = new RSACryptoServiceProvider(2048))
            {
                var request = new CertificateRequest("CN=expired", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-10), DateTimeOffset.Now.AddDays(expiresInDays)))
                {
                    // The pair is the certificate's PEM bytes and a CSP blob that includes the
                    // private key, the form StoreCertificate expects.
                    var pair = Tuple.Create(Encoding.UTF8.GetBytes(certificate.ExportCertificatePem()), key.ExportCspBlob(true));
                    Assert.True(host.Store.StoreCertificate(host.Agent, host.Log, TestHost.CertName, pair));
                }
                bool called = false;
                // With an expired certificate stored and no device id, the unit returns false for
                // a retry, and post-processing is not called.
                Assert.False(host.Resign(TestHost.TenantJson, null, (r, k, s) => called = true).PerformProcessing());
                Assert.False(called);
            }
        }
    }
}
