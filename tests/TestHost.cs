/*
 * Builds the registration and resign work units under test from one shared set of collaborators,
 * whose on-disk state lives under a fresh temporary folder. The constructor wires the store, the
 * registry, a REST adapter aimed at the service's base URL and the CSR processor. Registration and
 * Resign hand these same objects to new work units, so a certificate stored by registering is in
 * the store a later resign reads. Dispose stops the service and deletes the folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Stubs;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
using Torritix.Remediation.Agent.Plugin.DeviceRegistration;

namespace Tests
{
    /// <summary>
    /// The host's part, as the example does it: the service stand-in and the stand-ins the plug-in
    /// is handed, with their state in a temporary folder.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        public const string InstallationKey = "INSTALL-KEY-0001";
        public const string TenantJson = "{\"UId\":\"tenant0001\",\"ApiKey\":\"api-key-0001\"}";
        public const string KeyPath = "DeviceRegistration";
        public const string FlagName = "DeviceRegistered";
        public const string CertName = "IdentityCert";

        /// <summary>
        /// A new GUID in "N" form (32 hex digits, no hyphens) gives each host its own folder, so
        /// the store and registry files of one test never reach another.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public TestHost(string serviceTag = "SVCTAG1")
        {
            // serviceTag goes only to the store, and callers can pass their own tag in place of
            // the default.
            Store = new DcfStore(Path.Combine(_folder, "store"), serviceTag);
            Registry = new RegistryUtility(Path.Combine(_folder, "registry"));
            Adapter = new DeviceRegistrationRestAdapter(Service.BaseUrl);
            // Property initializers run before the constructor body, so Agent, CsrFactory and Log
            // already exist when the processor is built.
            Processor = new CertificateSigningRequestProcessor(Agent, Store, CertName, CsrFactory, Log);
        }

        /// <summary>
        /// The service reads tenants.json from the test output directory.
        /// </summary>
        public RegistrationService Service { get; } = new RegistrationService(Path.Combine(AppContext.BaseDirectory, "tenants.json"));
        public ConsoleLog Log { get; } = new ConsoleLog();
        public Agent Agent { get; } = new Agent();
        public CertificateSigningRequestFactory CsrFactory { get; } = new CertificateSigningRequestFactory();
        public DcfStore Store { get; }
        public RegistryUtility Registry { get; }
        public DeviceRegistrationRestAdapter Adapter { get; }
        public CertificateSigningRequestProcessor Processor { get; }

        /// <summary>
        /// Reads the registration flag from the same registry folder that work units built here
        /// write to.
        /// </summary>
        public string Flag => Registry.GetValue(FlagName, KeyPath);

        public DeviceRegistrationWorkUnit Registration(DeviceRegistrationWorkUnit.PostProcessDeviceRegistrationDelegate postProcessing,
            string installationKey = InstallationKey, IDeviceRegistrationRestAdapter adapter = null, CancellationToken token = default)
        {
            // A null adapter falls back to the shared one, so a test can swap in another adapter
            // while keeping everything else. The token defaults to one that is never cancelled.
            return new DeviceRegistrationWorkUnit(Agent, Log, adapter ?? Adapter, Registry, Store, CsrFactory, token, postProcessing,
                KeyPath, FlagName, CertName, installationKey, "1.0.0");
        }

        /// <summary>
        /// Registers the device with the example's post-processing, which stores the identity
        /// certificate with the key pair's private key; gives the result and what post-processing
        /// was handed.
        /// </summary>
        public (bool Result, string DeviceId, string TenantJson, string IdentityCert) RegisterAndStore()
        {
            string deviceId = null, tenantJson = null, identityCert = null;
            // The lambda fills the captured locals only when post-processing runs, so they stay
            // null if registration stops before it.
            bool result = Registration((id, tenant, csrAndPrivateKey, response) =>
            {
                deviceId = id;
                tenantJson = tenant;
                identityCert = response.IdentityCert;
                // The private key bytes come from the CSR pair this registration generated, so the
                // stored certificate is paired with its own key.
                return Processor.StoreIdentityCert(response.IdentityCert, csrAndPrivateKey.PrivateKeyBytes);
            }).PerformProcessing();
            return (result, deviceId, tenantJson, identityCert);
        }

        public ResignCsrWorkUnit Resign(string tenantJson, string deviceId, ResignCsrWorkUnit.PostProcessResignCsrDelegate postProcessing)
        {
            // Agent is shared, so each call adds one more DeviceInformation to its plug-ins.
            Agent.Plugins.Add(new DeviceInformation(tenantJson, deviceId, Store, CertName));
            return new ResignCsrWorkUnit(Agent, Log, Adapter, CsrFactory, Store, CancellationToken.None, postProcessing, CertName);
        }

        public static bool KeyMatches(string certificatePem, byte[] privateKeyBlob)
        {
            using (var certificate = X509Certificate2.CreateFromPem(certificatePem))
            using (var key = new RSACryptoServiceProvider())
            {
                // The blob must be in the CryptoAPI format that ImportCspBlob accepts, or the
                // import throws.
                key.ImportCspBlob(privateKeyBlob);
                // ExportParameters(false) exports only public parts, and equal RSA moduli mean the
                // blob holds the private half of the certificate's key.
                return certificate.GetRSAPublicKey().ExportParameters(false).Modulus.AsSpan().SequenceEqual(key.ExportParameters(false).Modulus);
            }
        }

        public void Dispose()
        {
            Service.Dispose();
            // The recursive delete removes the store and registry folders along with everything
            // beneath them.
            Directory.Delete(_folder, true);
        }
    }
}
