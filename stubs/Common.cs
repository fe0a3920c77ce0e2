// Stand-in for the agent's common library (Torritix.Remediation.Agent.Common) and the domain model
// that ProxyDBO names, neither of which is part of this repository: only the types and members that
// the plug-in uses.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using NJsonSchema;
using RestSharp;
using Torritix.Client.Framework.Interfaces;
using Torritix.Remediation.Agent.Common.DataModels;

namespace Torritix.Remediation.Agent.Common
{
    /// <summary>
    /// A unit of work that the agent runs, again while PerformProcessing returns false.
    /// </summary>
    public interface IWorkUnit
    {
        bool PerformProcessing();
    }

    public abstract class BaseWorkUnit
    {
        protected BaseWorkUnit(string instanceName, ILog log)
        {
            InstanceName = instanceName;
            Log = log;
        }

        public string InstanceName { get; }

        protected ILog Log { get; }
    }

    /// <summary>
    /// Request paths of the registration service, relative to its base URL.
    /// </summary>
    public static class Resources
    {
        public const string RegisterDevicePath = "api/devices/register";
        public const string ResignCsrPath = "api/devices/resigncsr";
    }
}

namespace Torritix.Remediation.Agent.Common.Exceptions
{
    public class AbortWorkUnitException : Exception
    {
        public AbortWorkUnitException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

namespace Torritix.Remediation.Agent.Common.DataModels
{
    public class Tenant
    {
        public string UId { get; set; }
        public string ApiKey { get; set; }
    }

    public class DeviceProperties
    {
        public string OperatingSystem { get; set; }
        public string OperatingSystemVersion { get; set; }
        public string ServiceTag { get; set; }
        public string ProductVersion { get; set; }
    }

    public class RegisterDeviceRequest
    {
        public string Csr { get; set; }
        public string DeviceId { get; set; }
        public DeviceProperties DeviceProperties { get; set; }
    }

    public class RegisterDeviceResponse
    {
        public string IdentityCert { get; set; }
    }

    public class ResignCsrRequest
    {
        public string Csr { get; set; }
        public string DeviceId { get; set; }
    }

    public class RegistrationDetails
    {
        public string DeviceId { get; set; }
    }
}

namespace Torritix.Remediation.Agent.Common.Interfaces
{
    public class CsrAndPrivateKey
    {
        public CsrAndPrivateKey(string publicKeyPem, byte[] privateKeyBytes)
        {
            PublicKeyPEM = publicKeyPem;
            PrivateKeyBytes = privateKeyBytes;
        }

        public string PublicKeyPEM { get; }
        public byte[] PrivateKeyBytes { get; }
    }

    public interface ICertificateSigningRequestProcessor
    {
        CsrAndPrivateKey GenerateKeyPairAndCreateCsr();
        bool StoreIdentityCert(string identityCert, byte[] privateKey);
    }

    public interface IRegistryUtility
    {
        void SaveDeviceRegisteredInRegistry(string keyName, string value, string keyPath);
    }

    public interface IProvideDeviceInformation
    {
        Tenant RetrieveTenantInformation();
        RegistrationDetails RetrieveRegistrationInformation();
        X509Certificate2 RetrieveDeviceCertificate();
    }

    public interface IJSONSchemaValidator
    {
        void ReadJsonSchema(string schemaName, string schemaFolder, out JsonSchema schema);
        bool ValidateSchema(string json, JsonSchema schema);
    }
}

namespace Torritix.Remediation.Agent.Common.Utilities
{
    using Torritix.Remediation.Agent.Common.Interfaces;

    public class JSONSchemaValidator : IJSONSchemaValidator
    {
        /// <summary>
        /// Reads the schema "schemaName.json" from schemaFolder, or from Schemas/ beside the
        /// running program when no folder is given.
        /// </summary>
        public void ReadJsonSchema(string schemaName, string schemaFolder, out JsonSchema schema)
        {
            string folder = schemaFolder ?? Path.Combine(AppContext.BaseDirectory, "Schemas");
            schema = JsonSchema.FromFileAsync(Path.Combine(folder, schemaName + ".json")).GetAwaiter().GetResult();
        }

        public bool ValidateSchema(string json, JsonSchema schema)
        {
            return schema.Validate(json).Count == 0;
        }
    }
}

namespace Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces
{
    public interface IDeviceRegistrationRestAdapter
    {
        Task<IRestResponse> VerifyTenantApiAsync(string installationKey, CancellationToken cancellationToken);
        Task<IRestResponse> RegistrationServiceApiAsync(string authHeader, object request, CancellationToken cancellationToken, string path);
    }
}

namespace Torritix.SupportAssist.Client.DomainModel
{
    /// <summary>
    /// The proxy settings; ProxyDBO only (de)serializes it, so it has no members here.
    /// </summary>
    public class Proxy
    {
    }
}
