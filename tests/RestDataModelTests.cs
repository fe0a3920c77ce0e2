/*
 * Checks the SQLite mapping of the three plug-in row types in an in-memory database. A second
 * InsertOrReplace with the same PluginIdentifier replaces the first row. The proxy is kept only
 * through its JSON, never as a column of its own.
 */
using SQLite;
using Torritix.Remediation.Agent.Plugin.DeviceRegistration.RestDataModel;
using Torritix.SupportAssist.Client.DomainModel;
using Xunit;

namespace Tests
{
    public class RestDataModelTests
    {
        [Fact]
        public void RowsAreKeptByPluginIdentifierAndTheProxyOnlyAsJson()
        {
            using (var db = new SQLiteConnection(":memory:"))
            {
                db.CreateTable<DeviceRegistrationTenantDBO>();
                db.CreateTable<DeviceRegistrationDetailsDBO>();
                db.CreateTable<ProxyDBO>();

                db.InsertOrReplace(new DeviceRegistrationTenantDBO { PluginIdentifier = "plugin", TenantInfoContent = "first" });
                // Get looks rows up by primary key, so reading "second" back shows that
                // PluginIdentifier is the key and that this insert replaced the earlier row.
                db.InsertOrReplace(new DeviceRegistrationTenantDBO { PluginIdentifier = "plugin", TenantInfoContent = "second" });
                db.InsertOrReplace(new DeviceRegistrationDetailsDBO { PluginIdentifier = "plugin", RegistrationDetails = "details" });
                db.InsertOrReplace(new ProxyDBO { PluginIdentifier = "plugin", ProxyDetails = new Proxy() });

                Assert.Equal("second", db.Get<DeviceRegistrationTenantDBO>("plugin").TenantInfoContent);
                Assert.Equal("details", db.Get<DeviceRegistrationDetailsDBO>("plugin").RegistrationDetails);
                Assert.NotNull(db.Get<ProxyDBO>("plugin").ProxyDetails);
                // GetTableInfo lists the real columns, so ProxyDetails must be left out of the
                // schema while still being readable after a round trip.
                Assert.DoesNotContain(db.GetTableInfo(nameof(ProxyDBO)), column => column.Name == nameof(ProxyDBO.ProxyDetails));
                Assert.Null(new ProxyDBO { ProxyJson = "" }.ProxyDetails);
            }
        }
    }
}
