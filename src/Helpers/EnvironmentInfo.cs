using System.Net;
using System.Net.NetworkInformation;

namespace Torritix.Remediation.Agent.Plugin.DeviceRegistration.Helpers
{
    /// <summary>
    /// Host and domain name of this machine as the runtime reports them; both go into the CSR's
    /// properties.
    /// </summary>
    internal static class EnvironmentInfo
    {
        public static string HostName => Dns.GetHostName();

        public static string DomainName => IPGlobalProperties.GetIPGlobalProperties().DomainName;
    }
}
