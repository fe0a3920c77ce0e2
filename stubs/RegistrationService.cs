// Stand-in for the cloud registration service, HTTP on 127.0.0.1 on a free port. Tenants come by
// installation key from tenants.json; devices are registered and re-signed with the tenant's Basic
// credentials, and each CSR is signed by the service's own CA. What it refuses gets a non-OK status.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torritix.Remediation.Agent.Common;
using Torritix.Remediation.Agent.Common.DataModels;

namespace Stubs
{
    public sealed class RegistrationService : IDisposable
    {
        public const string VerifyTenantPath = "api/tenants/verify";

        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Tenant> _tenantsByInstallationKey;
        /// <summary>
        /// Registered device id to the UId of its tenant; requests are answered one at a time.
        /// </summary>
        private readonly Dictionary<string, string> _devices = new Dictionary<string, string>();
        private readonly X509Certificate2 _ca;

        public RegistrationService(string tenantsFile)
        {
            _tenantsByInstallationKey = JsonConvert.DeserializeObject<Dictionary<string, Tenant>>(File.ReadAllText(tenantsFile));
            var caRequest = new CertificateRequest("CN=Registration Service CA", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            _ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public string BaseUrl { get; }

        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // the listener was closed
                }
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                (HttpStatusCode status, object reply) = Answer(context.Request.Url.AbsolutePath.Trim('/'), context.Request.Headers["Authorization"], body);
                byte[] bytes = Encoding.UTF8.GetBytes(reply == null ? "" : JsonConvert.SerializeObject(reply));
                context.Response.StatusCode = (int)status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private (HttpStatusCode, object) Answer(string path, string authorization, string body)
        {
            try
            {
                if (path == VerifyTenantPath)
                {
                    string installationKey = (string)JObject.Parse(body)["InstallationKey"] ?? "";
                    return _tenantsByInstallationKey.TryGetValue(installationKey, out Tenant found) ? (HttpStatusCode.OK, found) : (HttpStatusCode.NotFound, null);
                }
                if (path != Resources.RegisterDevicePath && path != Resources.ResignCsrPath)
                {
                    return (HttpStatusCode.NotFound, null);
                }
                Tenant tenant = Authenticate(authorization);
                if (tenant == null)
                {
                    return (HttpStatusCode.Unauthorized, null);
                }
                // Both requests carry the CSR and the device id.
                var request = JsonConvert.DeserializeObject<ResignCsrRequest>(body);
                if (request?.Csr == null || request.DeviceId == null)
                {
                    return (HttpStatusCode.BadRequest, null);
                }
                if (path == Resources.ResignCsrPath && (!_devices.TryGetValue(request.DeviceId, out string owner) || owner != tenant.UId))
                {
                    return (HttpStatusCode.NotFound, null);
                }
                string identityCert = Sign(request.Csr);
                _devices[request.DeviceId] = tenant.UId;
                return (HttpStatusCode.OK, new RegisterDeviceResponse { IdentityCert = identityCert });
            }
            catch (Exception)
            {
                // A body, credentials or CSR that can't be read.
                return (HttpStatusCode.BadRequest, null);
            }
        }

        /// <summary>
        /// The tenant whose "UId:ApiKey" the Basic credentials carry, or null.
        /// </summary>
        private Tenant Authenticate(string authorization)
        {
            const string scheme = "Basic ";
            if (authorization == null || !authorization.StartsWith(scheme))
            {
                return null;
            }
            string credentials = Encoding.Latin1.GetString(Convert.FromBase64String(authorization.Substring(scheme.Length)));
            return _tenantsByInstallationKey.Values.FirstOrDefault(t => credentials == t.UId + ":" + t.ApiKey);
        }

        /// <summary>
        /// Checks the CSR's signature and issues a certificate for its subject and key, signed by
        /// the service's CA and valid for a year.
        /// </summary>
        private string Sign(string csrPem)
        {
            var request = CertificateRequest.LoadSigningRequestPem(csrPem, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.Default, RSASignaturePadding.Pkcs1);
            byte[] serial = RandomNumberGenerator.GetBytes(16);
            serial[0] &= 0x7F;
            using (X509Certificate2 certificate = request.Create(_ca, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(1), serial))
            {
                return certificate.ExportCertificatePem();
            }
        }
    }
}
