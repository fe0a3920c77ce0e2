// Stand-in for the agent's REST adapter: RestSharp 106 on the registration service's base URL,
// JSON bodies, and the tenant's credentials as "Authorization: Basic".
using System.Threading;
using System.Threading.Tasks;
using RestSharp;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;

namespace Stubs
{
    public sealed class DeviceRegistrationRestAdapter : IDeviceRegistrationRestAdapter
    {
        private readonly RestClient _client;

        public DeviceRegistrationRestAdapter(string baseUrl)
        {
            _client = new RestClient(baseUrl);
        }

        public Task<IRestResponse> VerifyTenantApiAsync(string installationKey, CancellationToken cancellationToken)
        {
            var request = new RestRequest(RegistrationService.VerifyTenantPath, Method.POST).AddJsonBody(new { InstallationKey = installationKey });
            return _client.ExecuteAsync(request, cancellationToken);
        }

        public Task<IRestResponse> RegistrationServiceApiAsync(string authHeader, object request, CancellationToken cancellationToken, string path)
        {
            var restRequest = new RestRequest(path, Method.POST).AddHeader("Authorization", "Basic " + authHeader).AddJsonBody(request);
            return _client.ExecuteAsync(restRequest, cancellationToken);
        }
    }
}
