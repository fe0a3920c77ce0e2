/*
 * SQLite row keyed by plugin identifier that stores a plugin's registration details as one string
 * column.
 */
using System.Data.SqlTypes;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Torritix.Client.Framework.Common;
using Newtonsoft.Json;
using SQLite;

namespace Torritix.Remediation.Agent.Plugin.DeviceRegistration.RestDataModel
{
    public class DeviceRegistrationDetailsDBO
    {
        [PrimaryKey]
        public string PluginIdentifier { get; set; }

        public string RegistrationDetails { get; set; }
    }
}
