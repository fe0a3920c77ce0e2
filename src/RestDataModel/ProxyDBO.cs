/*
 * SQLite row keyed by plugin identifier that persists a Proxy as JSON in ProxyJson, with
 * ProxyDetails converting to and from it.
 */
using System.Data.SqlTypes;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Torritix.Client.Framework.Common;
using Torritix.SupportAssist.Client.DomainModel;
using Newtonsoft.Json;
using SQLite;

namespace Torritix.Remediation.Agent.Plugin.DeviceRegistration.RestDataModel
{
    public class ProxyDBO
    {
        /// <summary>
        /// Gets or sets the PluginIdentifier
        /// </summary>
        [PrimaryKey]
        public string PluginIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the proxy details serialized as JSON
        /// </summary>
        public string ProxyJson { get; set; }

        /// <summary>
        /// Ignore keeps this property out of the table; it is stored only through ProxyJson.
        /// </summary>
        [Ignore]
        public Proxy ProxyDetails
        {
            get
            {
                if (string.IsNullOrEmpty(ProxyJson))
                    return null;

                // Each read deserializes a new object, so changes to it are not saved until it is
                // assigned back.
                return JsonConvert.DeserializeObject<Proxy>(ProxyJson);
            }
            set
            {
                // Assigning null stores the JSON text "null", which reads back as null.
                ProxyJson = JsonConvert.SerializeObject(value);
            }
        }
    }
}
