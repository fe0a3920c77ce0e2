// Does the agent's part and no more: starts the registration service stand-in on 127.0.0.1, builds
// the stand-ins, registers the device, storing the identity certificate, then re-signs its CSR and
// stores the new certificate.
// Usage: dotnet run --project example -- <installation key> [service tag] [state folder]
using System;
using System.IO;
using System.Threading;
using Stubs;
using Torritix.Remediation.Agent.Common;
using Torritix.Remediation.Agent.Common.Exceptions;
using Torritix.Remediation.Agent.Plugin.DeviceRegistration;

// These names go to the work units and are used again below to read back the flag and the
// certificate, so the reads find what the units wrote.
const string RegistryKeyPath = "DeviceRegistration";
const string RegisteredFlagName = "DeviceRegistered";
const string IdentityCertName = "RemediationIdentityCert";

// Only the installation key is required. Without it the program exits with 2, which keeps a usage
// error apart from the failure code 1.
if (args.Length < 1)
{
    Console.WriteLine("Usage: dotnet run --project example -- <installation key> [service tag] [state folder]");
    return 2;
}
string serviceTag = args.Length > 1 ? args[1] : "SVCTAG1";
// The default folder sits under the temp path and outlives the run. Files from an earlier run stay
// until a unit writes over them, so a failed run can still print an older flag or certificate.
string stateFolder = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "device-registration-example");

// The service is listening once it is constructed. The using declaration closes its listener when
// the program returns, on each exit path below.
using var service = new RegistrationService(Path.Combine(AppContext.BaseDirectory, "tenants.json"));
var log = new ConsoleLog();
var agent = new Agent();
var store = new DcfStore(Path.Combine(stateFolder, "store"), serviceTag);
var registry = new RegistryUtility(Path.Combine(stateFolder, "registry"));
var csrFactory = new CertificateSigningRequestFactory();
var restAdapter = new DeviceRegistrationRestAdapter(service.BaseUrl);
// One processor stores the identity certificate for both units. It stores it under
// IdentityCertName, in the same store that PrintCertificate and DeviceInformation read.
var csrProcessor = new CertificateSigningRequestProcessor(agent, store, IdentityCertName, csrFactory, log);

// Only the registration callback sets these. They stay null if registration never reaches
// post-processing, and they feed the DeviceInformation plug-in below.
string deviceId = null, tenantInfoContent = null;
var registration = new DeviceRegistrationWorkUnit(agent, log, restAdapter, registry, store, csrFactory, CancellationToken.None,
    (id, tenantJson, csrAndPrivateKey, response) =>
    {
        deviceId = id;
        tenantInfoContent = tenantJson;
        // The private key bytes are the ones generated with the CSR, so the stored certificate
        // gets its matching key. The callback's return is the post-processing result that
        // registration sees.
        return csrProcessor.StoreIdentityCert(response.IdentityCert, csrAndPrivateKey.PrivateKeyBytes);
    },
    RegistryKeyPath, RegisteredFlagName, IdentityCertName, args[0], "1.0.0");
bool registered = Run(registration);
Console.WriteLine($"Registration result: {registered}");
Console.WriteLine($"Device id: {deviceId}");
// The flag is read back from the registry folder. It prints as empty when the unit never wrote it.
Console.WriteLine($"Registered flag: {registry.GetValue(RegisteredFlagName, RegistryKeyPath)}");
PrintCertificate();
if (!registered)
{
    return 1;
}

// The re-sign unit's constructor takes neither the tenant JSON nor the device id. They reach it
// only through this plug-in, which the agent finds by type.
agent.Plugins.Add(new DeviceInformation(tenantInfoContent, deviceId, store, IdentityCertName));
var resign = new ResignCsrWorkUnit(agent, log, restAdapter, csrFactory, store, CancellationToken.None,
    (response, privateKey, ifSucceeded) =>
    {
        // A failed re-sign keeps the certificate already stored. Only success replaces it under
        // the same name.
        if (ifSucceeded)
        {
            csrProcessor.StoreIdentityCert(response.IdentityCert, privateKey);
        }
    },
    IdentityCertName);
bool resigned = Run(resign);
Console.WriteLine($"Re-sign result: {resigned}");
PrintCertificate();
return resigned ? 0 : 1;

// The agent ends a unit that aborts; here that is a false result.
static bool Run(IWorkUnit workUnit)
{
    try
    {
        // A false result means the agent would run the unit again. This example runs it once.
        return workUnit.PerformProcessing();
    }
    catch (AbortWorkUnitException ex)
    {
        // Only the inner exception's message is shown. The ?. keeps a missing inner exception from
        // throwing here.
        Console.WriteLine($"Work unit aborted: {ex.InnerException?.Message}");
        return false;
    }
}

void PrintCertificate()
{
    // GetCertificate gives null when nothing is stored, and the using declaration has nothing to
    // dispose in that case, so the none branch still prints.
    using var certificate = store.GetCertificate(IdentityCertName);
    Console.WriteLine(certificate == null ? "Stored certificate: none" : $"Stored certificate: {certificate.Subject}, thumbprint {certificate.Thumbprint}");
}
