// Stand-in for the agent's device-information plug-in: the saved tenant (the tenant JSON that
// registration handed to post-processing), the registration details (the device id) and the device
// certificate (the one the store holds under the identity cert name).
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.Interfaces;

namespace Stubs
{
    public sealed class DeviceInformation : IProvideDeviceInformation
    {
        private readonly string _tenantInfoContent;
        private readonly string _deviceId;
        private readonly DcfStore _store;
        private readonly string _identityCertName;

        public DeviceInformation(string tenantInfoContent, string deviceId, DcfStore store, string identityCertName)
        {
            _tenantInfoContent = tenantInfoContent;
            _deviceId = deviceId;
            _store = store;
            _identityCertName = identityCertName;
        }

        public Tenant RetrieveTenantInformation() => string.IsNullOrEmpty(_tenantInfoContent) ? null : JsonConvert.DeserializeObject<Tenant>(_tenantInfoContent);

        public RegistrationDetails RetrieveRegistrationInformation() => string.IsNullOrEmpty(_deviceId) ? null : new RegistrationDetails { DeviceId = _deviceId };

        public X509Certificate2 RetrieveDeviceCertificate() => _store.GetCertificate(_identityCertName);
    }
}
