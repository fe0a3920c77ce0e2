using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.Exceptions;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
using Xunit;

namespace Tests
{
    public class DeviceRegistrationTests
    {
        [Fact]
        public void RegistersTheDeviceAndHandsOnItsIdentity()
        {
            using (var host = new TestHost())
            {
                // The callback sets these only after the service has issued a certificate, so null
                // values here mean post-processing never ran.
                string deviceId = null, tenantJson = null;
                bool keyMatches = false;
                bool result = host.Registration((id, tenant, csrAndPrivateKey, response) =>
                {
                    deviceId = id;
                    tenantJson = tenant;
                    // This proves the key pair handed to post-processing is the one the CSR was
                    // built from. The issued certificate's public key must match those private key
                    // bytes.
                    keyMatches = TestHost.KeyMatches(response.IdentityCert, csrAndPrivateKey.PrivateKeyBytes);
                    return true;
                }).PerformProcessing();

                Assert.True(result);
                Assert.Equal("True", host.Flag);
                // The expected id carries the host's service tag SVCTAG1 after a hyphen. The
                // tenant JSON handed on is checked to be the verified tenant by its API key.
                Assert.Equal("tenant0001-SVCTAG1", deviceId);
                Assert.Equal("api-key-0001", JsonConvert.DeserializeObject<Tenant>(tenantJson).ApiKey);
                Assert.True(keyMatches);
            }
        }

        [Fact]
        public void StoresTheIdentityCertificateWithItsKeyAndRefusesAnotherKey()
        {
            using (var host = new TestHost())
            {
                (bool registered, _, _, string identityCert) = host.RegisterAndStore();
                Assert.True(registered);

                using (X509Certificate2 stored = host.Store.GetCertificate(TestHost.CertName))
                {
                    // A private key on the stored certificate shows the store joined the key bytes
                    // to the issued certificate.
                    Assert.True(stored.HasPrivateKey);
                    Assert.Equal(X509Certificate2.CreateFromPem(identityCert).Thumbprint, stored.Thumbprint);
                }
                // A newly generated key does not belong to the issued certificate, so storing the
                // pair must fail with false rather than throw.
                Assert.False(host.Processor.StoreIdentityCert(identityCert, host.Processor.GenerateKeyPairAndCreateCsr().PrivateKeyBytes));
            }
        }

        [Fact]
        public void FailsWithoutATenantOrAServiceTag()
        {
            using (var host = new TestHost())
            using (var untagged = new TestHost(" "))
            {
                // The service does not know this installation key, so verification fails. The unit
                // returns false without ever writing the flag, which is why the flag reads null.
                Assert.False(host.Registration((a, b, c, d) => true, "UNKNOWN-KEY").PerformProcessing());
                Assert.Null(host.Flag);
                // The host was built with a service tag of a single space, and registration still
                // fails, so a blank tag counts as missing.
                Assert.False(untagged.Registration((a, b, c, d) => true).PerformProcessing());
            }
        }

        [Fact]
        public void AReplyOutsideTheSchemaAbortsAndMarksTheDeviceUnregistered()
        {
            using (var host = new TestHost())
            {
                // This reply is OK but has no IdentityCert field, only Certificate. The unit must
                // abort and write the flag as False.
                var adapter = new ReplyingAdapter(host.Adapter, "{\"Certificate\":\"PEM\"}");
                Assert.Throws<AbortWorkUnitException>(() => host.Registration((a, b, c, d) => true, adapter: adapter).PerformProcessing());
                Assert.Equal("False", host.Flag);
            }
        }

        [Fact]
        public void FailedPostProcessingFailsTheUnitButKeepsTheFlag()
        {
            using (var host = new TestHost())
            {
                // Post-processing returning false fails the unit. The flag already reads True, so
                // it is written before the post-processing result counts.
                Assert.False(host.Registration((a, b, c, d) => false).PerformProcessing());
                Assert.Equal("True", host.Flag);
            }
        }

        [Fact]
        public void CancellationIsPassedOn()
        {
            using (var host = new TestHost())
            using (var cancellation = new CancellationTokenSource())
            {
                // The token is cancelled before the run. The unit must surface the cancellation as
                // an OperationCanceledException or a subclass, not as false or an abort.
                cancellation.Cancel();
                Assert.ThrowsAny<OperationCanceledException>(() => host.Registration((a, b, c, d) => true, token: cancellation.Token).PerformProcessing());
            }
        }

        /// <summary>
        /// Verifies tenants through the service stand-in but answers registration with a fixed reply,
        /// which the stand-in service would never give.
        /// </summary>
        private sealed class ReplyingAdapter : IDeviceRegistrationRestAdapter
        {
            private readonly IDeviceRegistrationRestAdapter _inner;
            private readonly string _reply;

            public ReplyingAdapter(IDeviceRegistrationRestAdapter inner, string reply)
            {
                _inner = inner;
                _reply = reply;
            }

            public Task<IRestResponse> VerifyTenantApiAsync(string installationKey, CancellationToken cancellationToken) =>
                _inner.VerifyTenantApiAsync(installationKey, cancellationToken);

            /// <summary>
            /// The path, the auth header, the body and the token are all ignored. Every call gets
            /// status 200 with the fixed content.
            /// </summary>
            public Task<IRestResponse> RegistrationServiceApiAsync(string authHeader, object request, CancellationToken cancellationToken, string path) =>
                Task.FromResult<IRestResponse>(new RestResponse { StatusCode = HttpStatusCode.OK, Content = _reply });
        }
    }
}
