/*
 * Renews the device's identity certificate by sending a fresh CSR for the already-registered
 * device id to the registration service's resign path. Tenant credentials, saved registration
 * details and the current certificate all come from a plugin implementing
 * IProvideDeviceInformation, which is looked up through the agent on first use and then cached.
 * PerformProcessing runs ProcessResignCsr under a lock shared by every instance and then decides
 * what to do next. It returns false, so the work is retried, when the server sent a non-OK status
 * or when the attempt failed while the current certificate had expired; otherwise it calls the
 * optional post-processing delegate with the response, the private key and a success flag.
 */
using System;
using System.Net;
using System.Text;
using Torritix.Remediation.Agent.Common;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.Utilities;
using System.Threading;
using Torritix.Client.Framework.Interfaces;
using System.Net.Http;
using Torritix.Client.Framework.Helper;
using System.Security.Cryptography.X509Certificates;
using Torritix.Remediation.Agent.Common.Exceptions;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
using Torritix.Client.Framework.Security.Interfaces;
namespace Torritix.Remediation.Agent.Plugin.DeviceRegistration
{
    /// <summary>
    /// resign csr workunit help to sign again with the devicee or pfx files
    /// </summary>
    public sealed class ResignCsrWorkUnit : BaseWorkUnit, IWorkUnit
    {
        #region Member variables
        private readonly IAgent DcfAgent;

        private ICertificateSigningRequestProcessor CSRProcessor;
        private readonly IDeviceRegistrationRestAdapter RestAdapter;
        private readonly IDcfStore DcfStore;
        private readonly ICertificateSigningRequestFactory CSRFactory;
        /// <summary>
        /// Because the lock object is static, ProcessResignCsr runs one at a time across every
        /// instance in the process.
        /// </summary>
        private static readonly object SyncObject = new object();
        private readonly CancellationToken CancelProcessingToken;
        private readonly string IdentityCertName;

        private readonly PostProcessResignCsrDelegate PerformResignCsrPostProcessing;
        /// <summary>
        /// Stays null until SetupToRetrieveDeviceInformation finds the plugin; once found it is
        /// kept for all later runs.
        /// </summary>
        private IProvideDeviceInformation ProvideDeviceInformation;

        #endregion Member variables

        private string _deviceId;
        private RegistrationDetails _registrationDetails = null;
        /// <summary>
        /// Replaced only when a response comes back with OK status, so after a failed run it still
        /// holds the previous run's response or null.
        /// </summary>
        private RegisterDeviceResponse registerDeviceResponse;
        /// <summary>
        /// Created on the first CreateResignCsrRequest call and never reset, so retries and later
        /// runs of this instance all send the same CSR and key.
        /// </summary>
        private CsrAndPrivateKey keyPair;
        /// <summary>
        /// Set when this run's response is non-OK, so the failure is retried; reset at the start
        /// of each run.
        /// </summary>
        private bool ifResponseShouldRetry = false;

        /// <summary>
        /// Called after resign csr complete api call
        /// </summary>
        /// <param name="registerDeviceResponse">device registration details</param>
        /// <param name="privateKey">device private key</param>
        /// <param name="ifSucceeded">return a boolean flag which if the pfx file has updated successfully</param>
        public delegate void PostProcessResignCsrDelegate(RegisterDeviceResponse registerDeviceResponse, byte[] privateKey, bool ifSucceeded);

        #region Constructor
        /// <summary>
        /// All dependencies and identityCertName are required; processingDelegate may be null.
        /// </summary>
        public ResignCsrWorkUnit(IAgent agent,
                                          ILog log,
                                          IDeviceRegistrationRestAdapter restAdapter,
                                          ICertificateSigningRequestFactory csrFactory,
                                          IDcfStore dcfStore,
                                          CancellationToken cancelProcessingToken,
                                          PostProcessResignCsrDelegate processingDelegate,
                                          string identityCertName) : base("ResignCsrWorkUnit", log)
        {
            ValidationUtils.ThrowIfArgumentNull(agent, "agent");
            ValidationUtils.ThrowIfArgumentNull(restAdapter, "restAdapter");
            ValidationUtils.ThrowIfArgumentNull(csrFactory, "csrFactory");
            ValidationUtils.ThrowIfArgumentNull(dcfStore, "dcfStore");
            ValidationUtils.ThrowIfNullOrEmptyString(identityCertName, "identityCertName");

            DcfAgent = agent;
            RestAdapter = restAdapter;
            CSRFactory = csrFactory;
            DcfStore = dcfStore;
            CancelProcessingToken = cancelProcessingToken;
            PerformResignCsrPostProcessing = processingDelegate;
            IdentityCertName = identityCertName;
            _deviceId = string.Empty;
            _registrationDetails = null;

            CSRProcessor = new CertificateSigningRequestProcessor(DcfAgent, DcfStore, IdentityCertName, CSRFactory, log);
        }
        #endregion  Constructor

        /// <summary>
        /// Performs resign csr
        /// </summary>
        /// <returns>bool flag to indicate if device registration and post processing has completed</returns>
        public bool PerformProcessing()
        {
            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Begin");

            bool ifResignSucceeded = false;
            // Reset at the start of every run so a bad status from an earlier run cannot force a
            // retry now.
            ifResponseShouldRetry = false;

            try
            {
                SetupToRetrieveDeviceInformation();
                bool ifResignCsrSucceeded = ProcessResignCsr();

                // The certificate is inspected only after a failure; an expired certificate turns
                // any failure into a retry.
                if(!ifResignCsrSucceeded && IfCertificateExpired())
                {
                    Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Certificate is expired and failed to resign csr, we will retry...");
                    return ifResignSucceeded;
                }
                // Only ProcessResignCsrResponse sets this flag, and only on a non-OK status; a
                // null response, a failed authentication or missing registration details leave it
                // false.
                if (ifResponseShouldRetry && !ifResignCsrSucceeded)
                {
                    Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Recieved bad status code from server, will retry...");
                    return ifResignSucceeded;
                }
                // Perform post-processing if it's specified
                if (PerformResignCsrPostProcessing != null)
                {
                    Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Calling into post-processing...");
                    // keyPair is still null if authentication failed before a key pair was made,
                    // and then no private key is handed on; registerDeviceResponse can also be
                    // stale or null when ifResignCsrSucceeded is false.
                    PerformResignCsrPostProcessing(registerDeviceResponse, keyPair?.PrivateKeyBytes, ifResignCsrSucceeded);  // save the certificate files
                    Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Post-processing succeeded...");
                    // Set whenever the delegate ran, whatever ifResignCsrSucceeded was; with no
                    // delegate configured the method returns false even after a successful resign.
                    ifResignSucceeded = true;
                }
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == CancelProcessingToken)
            {
                Log.Error($"[{InstanceName}] {nameof(PerformProcessing)} Cancelling ...");
                throw;
            }
            catch (Exception ex)
            {
                Log.Error($"[{InstanceName}] {nameof(PerformProcessing)} - An exception occurred while resign csr and saving new device registration details: {ex.Message}");
                Log.Trace(ex.ToString());
                throw new AbortWorkUnitException("Unexpected exception", ex);
            }
            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - End");
            return ifResignSucceeded;
        }

        private void SetupToRetrieveDeviceInformation()
        {
            try
            {
                // If the lookup throws, the catch below logs it and leaves the field null, so the
                // next run tries the lookup again.
                if (ProvideDeviceInformation == null)
                {
                    ProvideDeviceInformation = (IProvideDeviceInformation) DcfAgent.FindPluginByType(typeof(IProvideDeviceInformation));
                }
            }
            catch (Exception ex)
            {
                Log.Error("SetupToRetrieveDeviceInformation: " + ex.Message);
                Log.Trace(ex.ToString());
            }
        }

        private bool ProcessResignCsr()
        {
            bool isSuccess = false;

            // Any return inside this block releases the lock as it leaves.
            lock (SyncObject)
            {
                try
                {
                    // Authentication here only builds the header from locally stored tenant data;
                    // no server call is made at this step.
                    if (AuthenticateResignCsr(out string authHeader))
                    {
                        // Retrieve registration data
                        _registrationDetails = ProvideDeviceInformation.RetrieveRegistrationInformation();
                        // Without a saved device id there is nothing to resign, so the run ends
                        // with false.
                        if (_registrationDetails == null || string.IsNullOrEmpty(_registrationDetails.DeviceId))
                        {
                            Log.Error($"[{InstanceName}] {nameof(ProcessResignCsr)} Unable to retrive saved registration details {_registrationDetails}");
                            return false;
                        }
                        _deviceId = _registrationDetails.DeviceId;

                        // Prepare request to resign csr
                        (ResignCsrRequest request, byte[] privateKey) = CreateResignCsrRequest();
                        // A missing request or an empty private key ends the run with false before
                        // anything is sent to the server.
                        if (request == null || privateKey == null || privateKey.Length < 1)
                        {
                            Log.Error($"[{InstanceName}] {nameof(ProcessResignCsr)} - request and/or private key is empty and cannot proceed further");
                            return false;
                        }
                        Log.Debug($"[{InstanceName}] {nameof(ProcessResignCsr)} - Successfully generated Resign CSR request");

                        // Make the resign csr request
                        CancelProcessingToken.ThrowIfCancellationRequested();
                        // Blocks synchronously while holding the lock; GetAwaiter().GetResult()
                        // rethrows the original exception, so a cancellation still reaches the
                        // filter below.
                        var response = RestAdapter.RegistrationServiceApiAsync(authHeader, request, CancelProcessingToken, Common.Resources.ResignCsrPath).GetAwaiter().GetResult();

                        // Process resign csr response
                        isSuccess = ProcessResignCsrResponse(response);
                        if (isSuccess)
                        {
                            registerDeviceResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<RegisterDeviceResponse>(response.Content);
                            if (registerDeviceResponse.IdentityCert != null && registerDeviceResponse.IdentityCert.Length > 0)
                            {
                                Log.Info($"[{InstanceName}] {nameof(ProcessResignCsrResponse)} - Successfully resigned certificate with server and received identity cert");
                            }
                            else
                            {
                                Log.Info($"[{InstanceName}] {nameof(ProcessResignCsrResponse)} - unable to resign csr with server");
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // A failed authentication returns false without setting the retry flag, so
                        // PerformProcessing may still call post-processing with ifSucceeded false.
                        Log.Info($"[{InstanceName}] {nameof(ProcessResignCsrResponse)} - Could not authenticate for resign csr");
                    }
                }
                catch (OperationCanceledException ex) when (ex.CancellationToken == CancelProcessingToken)
                {
                    Log.Error($"[{InstanceName}] {nameof(ProcessResignCsrResponse)} Cancelling ...");
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Error($"[{InstanceName}] {nameof(ProcessResignCsrResponse)} - {ex.Message}");
                    throw new AbortWorkUnitException("Unexpected exception", ex);
                }
                return isSuccess;
            }
        }

        private bool AuthenticateResignCsr(out string authHeader)
        {
            bool isAuthenticated = false;
            authHeader = "";

            // Retrieve tenant information
            Tenant tenantInformation = ProvideDeviceInformation.RetrieveTenantInformation();

            // Only UId is checked; a null ApiKey becomes an empty string in the concatenation
            // below.
            if (tenantInformation == null || string.IsNullOrEmpty(tenantInformation.UId))
            {
                Log.Trace($"[{InstanceName}] {nameof(AuthenticateResignCsr)}: unable to retrieve tenant information.");
                return isAuthenticated;
            }

            // Same scheme as registration: "UId:ApiKey" encoded as ISO-8859-1, then Base64; for
            // example, "u1:k1" becomes "dTE6azE=".
            authHeader = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(tenantInformation.UId + ":" + tenantInformation.ApiKey));

            // Since UId is non-empty here, the encoded string is never empty, so this check passes
            // whenever the tenant data has a UId.
            if (!string.IsNullOrWhiteSpace(authHeader))
            {
                isAuthenticated = true;
            }

            return isAuthenticated;
        }

        private (ResignCsrRequest, byte[]) CreateResignCsrRequest()
        {
            // The key pair is generated only when none exists yet; later calls reuse the cached
            // pair.
            if (keyPair == null)
            {
                keyPair = CSRProcessor.GenerateKeyPairAndCreateCsr();
            }

            // A blank PEM string stops request creation and returns (null, null), which the caller
            // treats as failure.
            if (string.IsNullOrWhiteSpace(keyPair.PublicKeyPEM))
            {
                Log.Trace($"[{InstanceName}] {nameof(CreateResignCsrRequest)} - Csr is not set, unable to create resign csr request");
                return (null, null);
            }

            // _deviceId is set from the saved registration details just before this call.
            if (string.IsNullOrWhiteSpace(_deviceId))
            {
                Log.Trace($"[{InstanceName}] {nameof(CreateResignCsrRequest)} - Device id is not set, unable to create resign csr request");
                return (null, null);
            }
            // Create the request data
            ResignCsrRequest resignCsrRequest = new ResignCsrRequest()
            {
                Csr = keyPair.PublicKeyPEM,
                DeviceId = _deviceId
            };

            // The private key bytes are returned with the request so the caller can check them
            // before sending anything.
            return (resignCsrRequest, keyPair.PrivateKeyBytes);
        }

        /// <summary>
        /// Process resignCsr response and store the information.
        /// </summary>
        /// <param name="response">rest response</param>
        private bool ProcessResignCsrResponse(RestSharp.IRestResponse response)
        {
            // A null response returns false without setting the retry flag.
            if (response == null)
            {
                Log.Info($"[{InstanceName}] {nameof(ProcessResignCsrResponse)} Unable to verify server response.");
                return false;
            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Log.Error($"[{InstanceName}] {nameof(ProcessResignCsrResponse)} - server requested failed: {response.StatusCode}");
                Log.Debug($"[{InstanceName}] {nameof(ProcessResignCsrResponse)} Retrieved status code {response.StatusCode}, will retry...");
                // This flag is what makes PerformProcessing return false and skip post-processing.
                ifResponseShouldRetry = true;
                return false;
            }
            return true;
        }
        private bool IfCertificateExpired()
        {
            // If the certificate cannot be retrieved the method returns false, so a failure is
            // then not treated as an expiry.
            X509Certificate2 computerCertificate = ProvideDeviceInformation.RetrieveDeviceCertificate();
            if (computerCertificate == null)
            {
                Log.Error($"[{InstanceName}] {nameof(PerformProcessing)} Could not retrieve computer certificate.");
                return false;
            }

            // NotAfter is given in local time, which is the same basis as DateTime.Now below.
            DateTime expDateTime = computerCertificate.NotAfter;
            DateTime currDateTime = DateTime.Now;

            // Time of day is ignored, so a certificate that expires later today already counts as
            // expired.
            if (currDateTime.Day == expDateTime.Day && currDateTime.Month == expDateTime.Month && currDateTime.Year == expDateTime.Year)
            {
                Log.Info($"[{InstanceName}] {nameof(PerformProcessing)} Certificate expires today.");
                Log.Info($"[{InstanceName}] {nameof(PerformProcessing)} Certificate is no longer valid on {computerCertificate.NotAfter}, current time is {DateTime.Now}");
                return true;
            }
            else if (DateTime.Compare(currDateTime.Date, expDateTime.Date) > 0)
            {
                Log.Info($"[{InstanceName}] {nameof(PerformProcessing)} Certificate is expired.");
                Log.Info($"[{InstanceName}] {nameof(PerformProcessing)} Certificate is no longer valid on {computerCertificate.NotAfter}, current time is {DateTime.Now}");
                return true;
            }
            return false;
        }

    }
}
