/*
 * Registers the device with the cloud service in a single blocking run: it verifies the tenant
 * with the installation key, builds a device id from the tenant UId and the service tag, generates
 * a key pair and CSR, and posts them to get an identity certificate. PerformProcessing drives this
 * chain synchronously and writes the registered flag "True" to the registry on success. It then
 * hands the device id, the raw tenant JSON, the key pair and the server response to an optional
 * post-processing delegate. Those four values live in fields filled during RegisterDeviceAsync, so
 * the delegate sees them only after a successful registration in the same run. Soft failures
 * return false, cancellations on the work unit's own token are rethrown unchanged, and other
 * exceptions become AbortWorkUnitException.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.Remediation.Agent.Common;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.Utilities;
using Torritix.Remediation.Agent.Common.Exceptions;
using Torritix.Client.Framework.Helper;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
using System.Security.Cryptography.X509Certificates;
namespace Torritix.Remediation.Agent.Plugin.DeviceRegistration
{
    public sealed class DeviceRegistrationWorkUnit : BaseWorkUnit, IWorkUnit
    {
        #region Member variables
        private readonly IAgent DcfAgent;
        private readonly IDeviceRegistrationRestAdapter RestAdapter;
        private readonly IRegistryUtility RegUtility;
        private readonly IDcfStore DcfStore;
        private readonly ICertificateSigningRequestFactory CSRFactory;
        /// <summary>
        /// Built in the constructor from the agent, store, identity cert name and factory; it
        /// produces a new key pair and CSR on every registration attempt.
        /// </summary>
        private ICertificateSigningRequestProcessor CSRProcessor;
        private readonly object _syncObj = new object();
        private readonly CancellationToken CancelProcessingToken;

        private readonly string ProductRegistryKeyPath;
        private readonly string DeviceRegisteredFlagRegistryKeyName;

        /// <summary>
        /// Stays empty until RegisterDeviceAsync joins the tenant UId and the service tag; it is
        /// then used both in the request body and in the post-processing call.
        /// </summary>
        private string _deviceId;
        private readonly string IdentityCertName;
        private readonly string InstallationKey;
        private readonly string ProductVersion;
        private readonly IJSONSchemaValidator _deviceResponseValidator;
        private readonly PostProcessDeviceRegistrationDelegate PerformDeviceRegistrationPostProcessing;
        /// <summary>
        /// Set only by RegisterDeviceAsync and read by the post-processing delegate, so its value
        /// always belongs to the latest attempt.
        /// </summary>
        private RegisterDeviceResponse registerDeviceResponse;
        private CsrAndPrivateKey CsrAndPrivateKey;
        /// <summary>
        /// Raw JSON body of the tenant verification response, kept alongside the deserialized
        /// Tenant so the delegate receives the full server text.
        /// </summary>
        private string _tenantInfoContent;
        #endregion Member variables
        /// <summary>
        /// The delegate's return value decides completion: if it returns false, PerformProcessing
        /// returns false even though the registry flag has already been written as "True".
        /// </summary>
        public delegate bool PostProcessDeviceRegistrationDelegate(string deviceId,string tenantInfoContent, CsrAndPrivateKey csrAndPrivateKey, RegisterDeviceResponse registerDeviceResponse);
        #region Constructor
        /// <summary>
        /// Every dependency and string must be non-null, and the strings non-empty, or construction
        /// throws; processingDelegate alone may be null, in which case post-processing is skipped.
        /// </summary>
        public DeviceRegistrationWorkUnit(IAgent agent,
                                          ILog log,
                                          IDeviceRegistrationRestAdapter restAdapter,
                                          IRegistryUtility regUtility,
                                          IDcfStore dcfStore,
                                          ICertificateSigningRequestFactory csrFactory,
                                          CancellationToken cancelProcessingToken,
                                          PostProcessDeviceRegistrationDelegate processingDelegate,
                                          string productRegistryKeyPath,
                                          string deviceRegisteredFlagRegistryKeyName,
                                          string identityCertName,
                                          string installationKey,
                                          string productVersion) : base("DeviceRegistrationWorkUnit", log)
        {
            ValidationUtils.ThrowIfArgumentNull(agent, "agent");
            ValidationUtils.ThrowIfArgumentNull(restAdapter, "restAdapter");
            ValidationUtils.ThrowIfArgumentNull(regUtility, "regUtility");
            ValidationUtils.ThrowIfArgumentNull(dcfStore, "dcfStore");
            ValidationUtils.ThrowIfArgumentNull(csrFactory, "csrFactory");
            ValidationUtils.ThrowIfNullOrEmptyString(productRegistryKeyPath, "productRegistryKeyPath");
            ValidationUtils.ThrowIfNullOrEmptyString(deviceRegisteredFlagRegistryKeyName, "deviceRegisteredFlagRegistryKeyName");
            ValidationUtils.ThrowIfNullOrEmptyString(identityCertName, "identityCertName");
            ValidationUtils.ThrowIfNullOrEmptyString(installationKey, "installationKey");
            ValidationUtils.ThrowIfNullOrEmptyString(productVersion, "productVersion");

            DcfAgent = agent;
            RestAdapter = restAdapter;
            RegUtility = regUtility;
            DcfStore = dcfStore;
            CSRFactory = csrFactory;
            CancelProcessingToken = cancelProcessingToken;
            PerformDeviceRegistrationPostProcessing = processingDelegate;

            ProductRegistryKeyPath = productRegistryKeyPath;
            DeviceRegisteredFlagRegistryKeyName = deviceRegisteredFlagRegistryKeyName;

            IdentityCertName = identityCertName;
            InstallationKey = installationKey;
            ProductVersion = productVersion;
            _deviceId = string.Empty;
            _tenantInfoContent = string.Empty;
            CSRProcessor = new CertificateSigningRequestProcessor(DcfAgent, DcfStore, IdentityCertName, CSRFactory, log);
            _deviceResponseValidator = new JSONSchemaValidator();
        }
        #endregion  Constructor

        /// <summary>
        /// Performs device registration and saving the device registration flag in registry after device registration succeeds
        /// </summary>
        /// <returns>bool flag to indicate if device registration and post processing has completed</returns>
        public bool PerformProcessing()
        {
            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Begin");
            bool ifAllDone = false;
            // Starts true so that, with no delegate set, a successful registration alone completes
            // the work unit; it also stays true when the delegate throws, because the catch below
            // never changes it.
            bool postProcessingSucceeded = true;
            try
            {
                // GetAwaiter().GetResult() blocks on the async chain and rethrows the original
                // exception rather than an AggregateException, which is what lets the cancellation
                // filter below match OperationCanceledException directly.
                if (RegisterDeviceAsync().GetAwaiter().GetResult())
                {
                    // The flag is written before post-processing runs, so it remains "True"
                    // whatever the delegate later does.
                    RegUtility.SaveDeviceRegisteredInRegistry(DeviceRegisteredFlagRegistryKeyName, "True", ProductRegistryKeyPath);
                    Log.Info($"[{InstanceName}] {nameof(PerformProcessing)} - Saved Device Registration status in Registry");

                    // Perform post-processing if it's specified
                    if (PerformDeviceRegistrationPostProcessing != null)
                    {
                        try
                        {
                            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Calling into post-processing...");
                            postProcessingSucceeded = PerformDeviceRegistrationPostProcessing.Invoke(_deviceId,_tenantInfoContent, CsrAndPrivateKey, registerDeviceResponse);
                            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Post-processing succeeded...");
                        }
                        catch (Exception ex)
                        {
                            // Don't retry if post-processing continues to fail
                            Log.Error($"[{InstanceName}] {nameof(PerformProcessing)} - {ex.Message}");
                            Log.Trace(ex.ToString());
                        }
                    }
                    // Complete only when either DR/post-proces is successful
                    if (postProcessingSucceeded)
                    {
                        ifAllDone = true;
                    }
                }
                else
                {
                    Log.Error($"[{InstanceName}] {nameof(PerformProcessing)} - Device registration failed");
                }
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == CancelProcessingToken)
            {
                Log.Error($"[{InstanceName}] {nameof(PerformProcessing)}: Cancelling...");
                throw;
            }
            catch (Exception ex)
            {
                Log.Error($"[{InstanceName}] {nameof(PerformProcessing)} - An exception occurred while saving device registration status in registry: {ex.Message}");
                Log.Trace(ex.ToString());
                // Any other exception is wrapped here, including the AbortWorkUnitException
                // already thrown by the inner methods, so such failures arrive wrapped once per
                // level.
                throw new AbortWorkUnitException("Unexpected exception", ex);
            }
            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - End");
            return ifAllDone;
        }

        /// <summary>
        /// Retrieves the data for device registration and passes it on to the REST call to server
        /// </summary>
        /// <returns>bool flag to indicate if device registration is now complete</returns>
        private async Task<bool> RegisterDeviceAsync()
        {
            try
            {
                // A blank service tag ends the attempt with false before any network call is made.
                string serviceTag = DcfStore.GetServiceTag(DcfAgent, Log);
                if (string.IsNullOrWhiteSpace(serviceTag))
                {
                    Log.Error($"[{InstanceName}] {nameof(RegisterDeviceAsync)} - service tag is unavailable and cannot proceed further");
                    return false;
                }

                // Verify tenant and get tenant information
                Tenant tenant = await VerifyTenantAsync();
                // Both ApiKey and UId are required: UId forms the device id, and UId together with
                // ApiKey forms the authorization header.
                if (tenant == null || string.IsNullOrWhiteSpace(tenant.ApiKey) || string.IsNullOrWhiteSpace(tenant.UId))
                {
                    Log.Error($"[{InstanceName}] {nameof(RegisterDeviceAsync)} - tenant data is unavailable and cannot proceed further");
                    return false;
                }
                // Create the device id
                _deviceId = tenant.UId + "-" + serviceTag;
                Log.Trace($"[{InstanceName}] {nameof(RegisterDeviceAsync)} - device Id created is {_deviceId}");

                // prepare the CSR/keys and the request for device registration
                CsrAndPrivateKey = CSRProcessor.GenerateKeyPairAndCreateCsr();
                if (CsrAndPrivateKey == null)
                {
                    Log.Error($"[{InstanceName}] {nameof(RegisterDeviceAsync)} - CSR/key generation failed and cannot proceed further");
                    return false;
                }

                // Start device registration and get server response back
                registerDeviceResponse = await RegisterDeviceWithServerAsync(tenant, serviceTag, CsrAndPrivateKey.PublicKeyPEM);
                if (registerDeviceResponse == null)
                {
                    Log.Error($"[{InstanceName}] {nameof(RegisterDeviceAsync)} - No device registration response received from server and cannot proceed further");
                    return false;
                }
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == CancelProcessingToken)
            {
                Log.Trace($"[{InstanceName}] {nameof(RegisterDeviceAsync)}: Canceling registration request...");
                throw;
            }
            catch (Exception ex)
            {
                Log.Error($"[{InstanceName}] {nameof(RegisterDeviceAsync)} - {ex.Message}");
                Log.Trace(ex.ToString());
                throw new AbortWorkUnitException("Unexpected exception", ex);
            }
            // Reached only when every step produced a value, so true means the server returned a
            // non-blank identity certificate.
            return true;
        }
        /// <summary>
        /// Registers the device with cloud by calling into the restadapter and processes the received response
        /// </summary>
        /// <param name="tenant">tenant data received from cloud</param>
        /// <param name="serviceTag">service tag of the device</param>
        /// <param name="csr">the CSR generated locally</param>
        /// <returns>RegisterDeviceResponse containing the encoded cert/cloud Server info</returns>
        private async Task<RegisterDeviceResponse> RegisterDeviceWithServerAsync(Tenant tenant, string serviceTag, string csr)
        {
            try
            {
                // The operating system name and version discovered here are sent as device
                // properties, alongside the service tag and the product version.
                WmiOpSysInfo SysInfo = WmiOpSysInfo.Discover();

                RegisterDeviceRequest registerRequestData = new RegisterDeviceRequest()
                {
                    Csr = csr,
                    DeviceId = _deviceId,
                    DeviceProperties = new DeviceProperties()
                    {
                        OperatingSystem = SysInfo.Name,
                        OperatingSystemVersion = SysInfo.Version,
                        ServiceTag = serviceTag,
                        ProductVersion = ProductVersion
                    }
                };

                // Builds the "UId:ApiKey" pair encoded as ISO-8859-1 and then Base64; for example,
                // "u1:k1" becomes "dTE6azE=".
                string authHeader = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(tenant.UId + ":" + tenant.ApiKey));

                // Checking the token before the call means a run that is already cancelled sends
                // no request.
                CancelProcessingToken.ThrowIfCancellationRequested();
                var response = await RestAdapter.RegistrationServiceApiAsync(authHeader, registerRequestData, CancelProcessingToken, Common.Resources.RegisterDevicePath);
                // Any status other than 200, including other 2xx codes, is treated as a failed
                // registration and returns null.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    Log.Error($"[{InstanceName}] {nameof(RegisterDeviceWithServerAsync)} - server requested failed: {response.StatusCode}");
                    return null;
                }
                // For device registration schema validation
                if (!string.IsNullOrWhiteSpace(response.Content))
                {
                    ValidateResponse(response.Content);
                    Log.Info($"[{InstanceName}] {nameof(RegisterDeviceWithServerAsync)} - Device Registration response schema is valid.");
                }

                RegisterDeviceResponse registerDeviceResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<RegisterDeviceResponse>(response.Content);

                // The null-conditional operator covers a body that deserializes to null, as well
                // as a response that carries no certificate.
                if (string.IsNullOrWhiteSpace(registerDeviceResponse?.IdentityCert))
                {
                    Log.Error($"[{InstanceName}] {nameof(RegisterDeviceWithServerAsync)} - server returned invalid identity certificate");
                    return null;
                }
                Log.Info($"[{InstanceName}] {nameof(RegisterDeviceWithServerAsync)} - device registered successfully with server and received identity cert");
                return registerDeviceResponse;
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == CancelProcessingToken)
            {
                Log.Info($"[{InstanceName}] {nameof(RegisterDeviceWithServerAsync)}: Canceling...");
                throw;
            }
            catch (Exception ex)
            {
                Log.Error($"[{InstanceName}] {nameof(RegisterDeviceWithServerAsync)} - {ex.Message}");
                Log.Trace(ex.ToString());
                throw new AbortWorkUnitException("Unexpected exception", ex);
            }
        }
        /// <summary>
        /// Makes a rest call to cloud and gets tenant information
        /// </summary>
        /// <returns>Tenant</returns>
        private async Task<Tenant> VerifyTenantAsync()
        {
            try
            {
                CancelProcessingToken.ThrowIfCancellationRequested();
                // The installation key given to the constructor is the only credential used here;
                // the tenant's own keys come back in the response body.
                var response = await RestAdapter.VerifyTenantApiAsync(InstallationKey, CancelProcessingToken);
                // A non-OK status returns null, which RegisterDeviceAsync then reports as missing
                // tenant data.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    Log.Error($"[{InstanceName}] {nameof(VerifyTenantAsync)}: Unable to verify tenant for installation key due to response status code : {response.StatusCode}");
                    return null;
                }
                // The raw body is stored before deserializing, so it is kept for the delegate even
                // if its contents map only partly onto Tenant.
                _tenantInfoContent = response.Content;
                return Newtonsoft.Json.JsonConvert.DeserializeObject<Tenant>(_tenantInfoContent);
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == CancelProcessingToken)
            {
                Log.Trace($"[{InstanceName}] {nameof(VerifyTenantAsync)}: Canceling...");
                throw;
            }
            catch (Exception ex)
            {
                Log.Error($"[{InstanceName}] {nameof(VerifyTenantAsync)}: {ex.Message}");
                Log.Trace(ex.ToString());
                throw new AbortWorkUnitException("Unexpected exception", ex);
            }

        }

        /// <summary>
        /// Loads the schema named "DeviceRegistrationResponse" and checks the response body against
        /// it; a mismatch writes the registered flag as "False" and throws.
        /// </summary>
        private void ValidateResponse(string response)
        {
            try
            {
                NJsonSchema.JsonSchema schema;
                _deviceResponseValidator.ReadJsonSchema("DeviceRegistrationResponse", null, out schema);
                if (!_deviceResponseValidator.ValidateSchema(response, schema))
                {
                    // we changed the schema false to registration falied
                    RegUtility.SaveDeviceRegisteredInRegistry(DeviceRegisteredFlagRegistryKeyName, "False", ProductRegistryKeyPath);
                    Log.Error("Invalid Device Registration Response schema");
                    throw new Exception("Invalid Device Registration Response schema");
                }
            }
            catch (Exception ex)
            {
                Log.Error("ValidateDeviceResponseSchema Error: " + ex.Message);
                Log.Trace(ex.ToString());
                // A bare throw keeps the original stack trace; every exception, including a
                // failure to read the schema, reaches the caller after being logged.
                throw;
            }
        }
    }
}
