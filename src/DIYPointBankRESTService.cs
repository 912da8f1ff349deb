/*
 * Connects the host's points-bank interface to a REST point bank whose endpoint details live in
 * database rows. Each typed operation first reads the bank row named by the DIYPointBankName
 * application attribute, and then that bank's attribute rows. It then validates the options,
 * builds a request object and posts it as JSON through a per-call HttpClient. The reply or failure
 * is mapped into a ServiceStatus on the host's result type. The ImplementationDataObject overloads
 * unwrap MethodData and turn any exception into PROCESS_FAILURE. The marsEvent and providerEvent
 * fields carry per-call state from the entry method down to the logging and latency helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using MarsFramework;
using MarsFramework.Cryptography;
using MarsFramework.Entities;
using MarsFramework.Helpers;
using MarsFramework.Interfaces;
using Obvifen.MMS.Entities;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.Participant;
using Obvifen.MMS.Entities.Performance;
using Obvifen.MMS.Entities.Performance.Interfaces;
using Obvifen.MMS.Entities.PointsBank;
using System.Configuration;
using DIYPointBankREST.ProviderObjects;
using System.Net.Http;
using System.Text;
using System.Net.Http.Headers;
using DIYPointBankREST.Entity;
using DIYPointBankREST.DataAccess;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.Xml;
using System.Xml.XPath;
using Participant = Obvifen.MMS.Entities.PointsBank.Participant;

namespace DIYPointBankREST
{
    /// <summary>
    /// Deriving from MarshalByRefObject means callers in another application domain reach this
    /// object through a proxy rather than a copy. The serializable marking lets the type itself be
    /// serialized.
    /// </summary>
    [System.Serializable]
    public class DIYPointBankRESTService : MarshalByRefObject, IPointsBankImpl
    {
        #region Design Time generated
        /// <summary>
        /// The caller's event for the operation in progress. Each typed entry method assigns it
        /// before anything else, and later steps read it: validation logging, the wrappers'
        /// exception logging, and InitializeProviderEvent, which takes it as parent and copies its
        /// ClientName. Because this is instance state, the methods of one operation rely on no
        /// other call replacing it on the same instance in between. If an exception is raised
        /// before the assignment, the wrapper logs against whatever event an earlier call left
        /// here.
        /// </summary>
        private IEvent marsEvent;
        /// <summary>
        /// Event object used for the calls to the point bank
        /// </summary>
        private IEvent providerEvent = null;
        /// <summary>
        /// Only Dispose(bool) reads and sets this flag.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// One JavaScriptSerializer instance is shared by every Invoke method. It writes request
        /// bodies and reads both success and error bodies, matching JSON members to entity
        /// properties by name.
        /// </summary>
        private JavaScriptSerializer serializer = new JavaScriptSerializer();

        /// <summary>
        /// GetDIYPointBankDetailsByPointBankName assigns a new SqlStoredProcedureDataAccess here on
        /// every call. A value set from outside is therefore replaced before it is used.
        /// </summary>
        public IDataAccess<DIYPointBank>
            DIYPointBankAccessRepository
        { get; set; }

        /// <summary>
        /// GetDIYPointBankAttributesByPointBankID replaces this on every call, just as the bank
        /// repository above is replaced.
        /// </summary>
        public IDataAccess<DIYPointBankAttributes>
            DIYPointBankAttributesAccessRepository
        { get; set; }

        /// <summary>
        /// PointBalance - Returns the point balance for a plan participant or returns an error describing why points cannot be 
        /// established for the participant.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public PointBalanceSearchResult PointBalance(ImplementationDataObject data)
        {
            PointBalanceSearchResult pointBalanceResponse = null;
            try
            {
                // MethodData is cast with as, so an object of another type becomes null.
                // ValidatePointBalanceRequest then reports that null as PARTICIPANT_ERROR instead
                // of throwing. A null data argument throws here and lands in the handler below.
                pointBalanceResponse = PointBalance(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch(Exception exception)
            {
                // The assignment in the try block never completes when the call throws, so the
                // result is still null here and a fresh one receives the failure status.
                if (pointBalanceResponse == null)
                {
                    pointBalanceResponse = new PointBalanceSearchResult();
                }

                // PopulateStatus substitutes these three keys into the detail template of
                // PROCESS_FAILURE. ErrorCode carries the number GetStatusCodeFromErrorMessage
                // reads from the start of that same ErrorFields string, turned into text.
                Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                statusParameters.Add("ErrorDescription", "ProcessingError");

                pointBalanceResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                // The exception object is passed to the log at Critical severity, while the caller
                // only receives the generic PROCESS_FAILURE status. The cause is therefore found
                // in the log, not in the result.
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, exception, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
                return pointBalanceResponse;
            }
            

            return pointBalanceResponse;
        }

        /// <summary>
        /// AccountInfo - Returns information about a plan participant.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public AccountInfoSearchResult AccountInfo(ImplementationDataObject data)
        {
            AccountInfoSearchResult accountInfoResponse = null;
            try
            {
                // Same pattern as the balance wrapper. Any exception from the configuration
                // lookup, request building or result mapping becomes a PROCESS_FAILURE result
                // instead of reaching the host.
                accountInfoResponse = AccountInfo(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception exception)
            {
                if (accountInfoResponse == null)
                {
                    accountInfoResponse = new AccountInfoSearchResult();
                }

                Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                statusParameters.Add("ErrorDescription", "ProcessingError");

                // The status built here has both DetailedMessage and StatusMessage filled, because
                // populateDetailedMessage is true.
                accountInfoResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, exception, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
                return accountInfoResponse;
            }

            return accountInfoResponse;
        }

        /// <summary>
        /// Demographics - Returns participant demographic information from the point bank.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public DemographicsSearchResult Demographics(ImplementationDataObject data)
        {
            DemographicsSearchResult demographicsResponse = null;
            try
            {
                // The typed Demographics overload only builds a NOT_IMPLEMENTED status and logs
                // it. This handler is reached when data is null or when building that status or
                // its log entry throws.
                demographicsResponse = Demographics(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception exception)
            {
                if (demographicsResponse == null)
                {
                    demographicsResponse = new DemographicsSearchResult();
                }

                Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                statusParameters.Add("ErrorDescription", "ProcessingError");

                demographicsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, exception, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
                return demographicsResponse;
            }

            return demographicsResponse;
        }

        /// <summary>
        /// RedeemPoints - Removes points from a plan participant's account.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public RedeemPointsSearchResult RedeemPoints(ImplementationDataObject data)
        {
            RedeemPointsSearchResult redeemPointsResponse = null;
            try
            {
                // If MethodData is not RedeemPointsSearchOptions, searchOptions is null.
                // ValidateRedeemPointsRequest accepts null as SUCCESS, so the point bank is still
                // called with a request that carries only credentials and programId.
                redeemPointsResponse = RedeemPoints(data.MethodData as RedeemPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception exception)
            {
                if (redeemPointsResponse == null)
                {
                    redeemPointsResponse = new RedeemPointsSearchResult();
                }

                Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                statusParameters.Add("ErrorDescription", "ProcessingError");

                // Any exception thrown during redemption, including one raised after the point
                // bank has answered, is reported to the caller only as PROCESS_FAILURE.
                redeemPointsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, exception, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
                return redeemPointsResponse;
            }

            return redeemPointsResponse;
        }

        /// <summary>
        /// CancelPoints - Restores points back to a plan participant's account by cancelling a previous redemption request.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public CancelPointsSearchResult CancelPoints(ImplementationDataObject data)
        {
            CancelPointsSearchResult cancelPointsResponse = null;
            try
            {
                // Cancel options are sent to the same return endpoint and service ID as
                // ReturnPoints. The wrapper itself treats them like any other operation.
                cancelPointsResponse = CancelPoints(data.MethodData as CancelPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception exception)
            {
                if (cancelPointsResponse == null)
                {
                    cancelPointsResponse = new CancelPointsSearchResult();
                }

                Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                statusParameters.Add("ErrorDescription", "ProcessingError");

                // The failure status replaces whatever status the inner call might have produced,
                // because the inner result is never assigned when an exception is thrown.
                cancelPointsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, exception, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
                return cancelPointsResponse;
            }

            return cancelPointsResponse;
        }

        /// <summary>
        /// ReturnPoints - Restores points back to a plan participant's account by returning a previous redemption request.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public ReturnPointsSearchResult ReturnPoints(ImplementationDataObject data)
        {
            ReturnPointsSearchResult returnPointsResponse = null;
            try
            {
                // Wrong-typed MethodData becomes null, passes ValidateReturnPointsRequest, and
                // produces a request without account or order details.
                returnPointsResponse = ReturnPoints(data.MethodData as ReturnPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception exception)
            {
                if (returnPointsResponse == null)
                {
                    returnPointsResponse = new ReturnPointsSearchResult();
                }

                Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                statusParameters.Add("ErrorDescription", "ProcessingError");

                returnPointsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, exception, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
                return returnPointsResponse;
            }

            return returnPointsResponse;
        }

        /// <summary>
        /// IssuePoints - Adds points to a plan participant's account.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public IssuePointsSearchResult IssuePoints(ImplementationDataObject data)
        {
            IssuePointsSearchResult issuePointsResponse = null;
            try
            {
                // The typed IssuePoints overload returns NOT_IMPLEMENTED without contacting the
                // point bank. In the normal case the caller sees that status rather than
                // PROCESS_FAILURE.
                issuePointsResponse = IssuePoints(data.MethodData as IssuePointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception exception)
            {
                if (issuePointsResponse == null)
                {
                    issuePointsResponse = new IssuePointsSearchResult();
                }

                Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                statusParameters.Add("ErrorDescription", "ProcessingError");

                issuePointsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, exception, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
                return issuePointsResponse;
            }

            return issuePointsResponse;
        }

        /// <summary>
        /// ReversePoints - Restores points back to a plan participant's account by reversing a previous issuance request.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public ReversePointsSearchResult ReversePoints(ImplementationDataObject data)
        {
            ReversePointsSearchResult reversePointsResponse = null;
            try
            {
                // The typed ReversePoints overload answers with a NOT_IMPLEMENTED status and makes
                // no HTTP call.
                reversePointsResponse = ReversePoints(data.MethodData as ReversePointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception exception)
            {
                if (reversePointsResponse == null)
                {
                    reversePointsResponse = new ReversePointsSearchResult();
                }

                Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                statusParameters.Add("ErrorDescription", "ProcessingError");

                reversePointsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, exception, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
                return reversePointsResponse;
            }

            return reversePointsResponse;
        }

        /// <summary>
        /// HoldPoints - Place a hold on a plan participant's account.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public HoldPointsSearchResult HoldPoints(ImplementationDataObject data)
        {
            HoldPointsSearchResult holdPointsResponse = null;
            try
            {
                // The typed HoldPoints overload answers with a NOT_IMPLEMENTED status and makes no
                // HTTP call.
                holdPointsResponse = HoldPoints(data.MethodData as HoldPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception exception)
            {
                if (holdPointsResponse == null)
                {
                    holdPointsResponse = new HoldPointsSearchResult();
                }

                Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                statusParameters.Add("ErrorDescription", "ProcessingError");

                holdPointsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, exception, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
                return holdPointsResponse;
            }

            return holdPointsResponse;
        }

        /// <summary>
        /// TransactionHistory - Returns point transaction history for a plan participant.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public TransactionSearchResult TransactionHistory(ImplementationDataObject data)
        {
            TransactionSearchResult transactionHistoryResponse = null;
            try
            {
                // MethodData is cast to the TransactionHistory entity type, which shares its name
                // with this method. The typed overload answers with NOT_IMPLEMENTED.
                transactionHistoryResponse = TransactionHistory(data.MethodData as TransactionHistory, data.appData, data.iEvent);
            }
            catch (Exception exception)
            {
                if (transactionHistoryResponse == null)
                {
                    transactionHistoryResponse = new TransactionSearchResult();
                }

                Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                statusParameters.Add("ErrorDescription", "ProcessingError");

                transactionHistoryResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, exception, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
                return transactionHistoryResponse;
            }

            return transactionHistoryResponse;
        }

        /// <summary>
        /// ServiceStatusCheck - Checks whether or not the Service Oriented Architecture can communicate with the point bank.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public ServiceStausSearchResult ServiceStatusCheck(ImplementationDataObject data)
        {
            ServiceStausSearchResult serviceStatusCheckResponse = null;
            try
            {
                // The typed ServiceStatusCheck overload answers with NOT_IMPLEMENTED. It does not
                // probe the point bank, so this result says nothing about reachability.
                serviceStatusCheckResponse = ServiceStatusCheck(data.MethodData as ServiceStatusCheckSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception exception)
            {
                if (serviceStatusCheckResponse == null)
                {
                    serviceStatusCheckResponse = new ServiceStausSearchResult();
                }

                Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                statusParameters.Add("ErrorDescription", "ProcessingError");

                serviceStatusCheckResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, exception, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
                return serviceStatusCheckResponse;
            }

            return serviceStatusCheckResponse;
        }
        #endregion

        #region PointBalance
        /// <summary>
        /// Configuration problems return PROCESS_FAILURE before the participant is checked. For
        /// example, a request with a blank account identifier against an unknown bank name reports
        /// PROCESS_FAILURE, not PARTICIPANT_ERROR. Exceptions are rethrown unchanged for the
        /// wrapper to convert.
        /// </summary>
        public PointBalanceSearchResult PointBalance(ParticipantIdentity participantIdentity, ApplicationData appData, IEvent iEvent)
        {
            PointBalanceSearchResult pointBalanceResponse = null;
            PointBalanceRequest pointBankPointBalanceRequest = null;
            ServiceStatus validateRequestStatus = null;
            DIYPointBank dIYPointBank = null;
            List<DIYPointBankAttributes> dIYPointBankAttributes = null;

            try
            {
                // The event is stored first so that every later log entry, and the child event
                // created for the HTTP call, attaches to this caller's event.
                marsEvent = iEvent;

                // The bank name comes from the application data. It selects both the bank row and,
                // through that row's ID, the attribute set that drives the rest of the call.
                string dIYPointBankName = appData.GetAttributeValueByCd("DIYPointBankName");

                dIYPointBank = GetDIYPointBankDetailsByPointBankName(dIYPointBankName);

                // When no bank row has that name, the result carries PROCESS_FAILURE with the
                // three status parameters. The specific reason appears only in the log text.
                if (dIYPointBank == null)
                {
                    if (pointBalanceResponse == null)
                    {
                        pointBalanceResponse = new PointBalanceSearchResult();
                    }

                    Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                    statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                    statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                    statusParameters.Add("ErrorDescription", "ProcessingError");

                    pointBalanceResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                    EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, AppDomain.CurrentDomain.FriendlyName
                       , "DIYPointBank is null", Severity.Critical);
                    return pointBalanceResponse;
                }

                dIYPointBankAttributes = GetDIYPointBankAttributesByPointBankID(dIYPointBank.DIYPointBankId);

                // An empty attribute list is treated like a missing bank, because URIs, service
                // IDs and the timeout all come from these rows.
                if (dIYPointBankAttributes == null || dIYPointBankAttributes.Count <= 0)
                {
                    if (pointBalanceResponse == null)
                    {
                        pointBalanceResponse = new PointBalanceSearchResult();
                    }

                    Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                    statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                    statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                    statusParameters.Add("ErrorDescription", "ProcessingError");

                    pointBalanceResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                    EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, AppDomain.CurrentDomain.FriendlyName
                                                        , "DIYPointBankAttributes is null", Severity.Critical);
                    return pointBalanceResponse;
                }

                // The empty result gives the validation-failure branch an object to hold its
                // status. The success branch replaces it with the object from
                // ProcessPointBalanceResponse.
                pointBalanceResponse = InitializePointBalanceResponse();

                validateRequestStatus = ValidatePointBalanceRequest(participantIdentity);

                // The codes are compared as numbers: StatusCode from PopulateStatus against the
                // long parsed from the same SUCCESS string. Both come from the text before its
                // first pipe.
                if (validateRequestStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    pointBankPointBalanceRequest = BuildPointBalanceRequest(participantIdentity, appData, dIYPointBankAttributes);

                    pointBalanceResponse = ProcessPointBalanceResponse(pointBankPointBalanceRequest, appData, iEvent, dIYPointBank, dIYPointBankAttributes);
                }
                else
                {
                    pointBalanceResponse.status = validateRequestStatus;
                }
            }
            catch
            {
                throw;
            }

            return pointBalanceResponse;
        }

        /// <summary>
        /// Returns a new result with no fields set.
        /// </summary>
        private PointBalanceSearchResult InitializePointBalanceResponse()
        {
            PointBalanceSearchResult pointBalanceResponse = null;

            try
            {
                pointBalanceResponse = new PointBalanceSearchResult();
            }
            catch
            {
                throw;
            }

            return pointBalanceResponse;
        }

        /// <summary>
        /// Only the account identifier is required. A value of only spaces counts as absent.
        /// accountPassword is not checked and is passed on as given, even when null.
        /// </summary>
        private ServiceStatus ValidatePointBalanceRequest(ParticipantIdentity participantIdentity)
        {
            ServiceStatus validateRequestStatus = null;

            try
            {
                if (participantIdentity == null ||
                     string.IsNullOrWhiteSpace(participantIdentity.accountIdentifier))
                {
                    // An empty dictionary means the substitution loop in PopulateStatus runs zero
                    // times. Braces in the template therefore stay, since their removal happens
                    // only inside that loop.
                    validateRequestStatus = PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("PointBalance - Missing AccountIdentifier(s)", marsEvent, AppDomain.CurrentDomain.FriendlyName
                                                        , "Missing AccountIdentifier(s)", Severity.Critical);
                }
                else
                {
                    // Passing null skips substitution entirely, so the SUCCESS detail text is used
                    // exactly as written.
                    validateRequestStatus = PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
            }
            catch
            {
                throw;
            }

            return validateRequestStatus;
        }

        /// <summary>
        /// Maps the participant identity and configuration into the point bank's balance request.
        /// Credentials come from bank attributes, programId from the application data, and account
        /// number and password from the caller.
        /// </summary>
        private PointBalanceRequest BuildPointBalanceRequest(ParticipantIdentity participantIdentity, ApplicationData appData, List<DIYPointBankAttributes> dIYPointBankAttributes)
        {
            PointBalanceRequest pointBankPointBalanceRequest = null;

            try
            {
                pointBankPointBalanceRequest = new PointBalanceRequest();

                // Both attributes must be non-empty for credentials to be sent. With either one
                // absent, the authenticate property is left null.
                string userNameAttrValue = GetPointBankAttributeValueByCd("RequestBody_UserName", dIYPointBankAttributes);
                string passwordAttrValue = GetPointBankAttributeValueByCd("RequestBody_Password", dIYPointBankAttributes);
                //Point bank may need Authentication
                if (!string.IsNullOrEmpty(userNameAttrValue) && !string.IsNullOrEmpty(passwordAttrValue))
                {
                    pointBankPointBalanceRequest.authenticate = new Authenticate();
                    pointBankPointBalanceRequest.authenticate.userName = GetPointBankAttributeValueByCd("RequestBody_UserName", dIYPointBankAttributes);
                    // The stored password is Base64 text of AES ciphertext and is decoded, then
                    // decrypted, on each call. A value that is not valid Base64 throws
                    // FormatException, which the wrapper turns into PROCESS_FAILURE.
                    pointBankPointBalanceRequest.authenticate.password = AESEncryptionDecryption.DecryptStringFromBytes_Aes(Convert.FromBase64String(passwordAttrValue));
                }
               
                // programId is read per call from the application data attribute ProgramId, not
                // from the bank's attribute rows.
                pointBankPointBalanceRequest.programId = appData.GetAttributeValueByCd("ProgramId");

                // On this path validation has already required a non-null identity with an account
                // identifier.
                if (participantIdentity != null)
                {
                    pointBankPointBalanceRequest.accountNumber = participantIdentity.accountIdentifier;
                    pointBankPointBalanceRequest.accountPassword = participantIdentity.accountPassword;
                }
            }
            catch (Exception)
            {
                throw;
            }

            return pointBankPointBalanceRequest;
        }

        /// <summary>
        /// Has three outcomes. If the transport fails, the result copies serviceCallStatus (TIMEOUT
        /// or SUBSYTEM_EXCEPTION). If the point bank reports an error,
        /// GetMarsStatusFromPointBankResponse maps it. Otherwise the result is SUCCESS with the
        /// balance. If the status is SUCCESS but the response is null, the result's status stays
        /// null.
        /// </summary>
        private PointBalanceSearchResult ProcessPointBalanceResponse(PointBalanceRequest pointBankPointBalanceRequest, ApplicationData appData, IEvent iEvent, DIYPointBank dIYPointBank, List<DIYPointBankAttributes> dIYPointBankAttributes)
        {
            ServiceStatus serviceCallStatus = null;
            PointBalanceResponse pointBankPointBalanceResponse = null;
            PointBalanceSearchResult pointBalanceSearchResult = null;

            try
            {
                pointBankPointBalanceResponse = InvokePointBankForPointBalance(pointBankPointBalanceRequest, dIYPointBank, dIYPointBankAttributes, out serviceCallStatus);

                pointBalanceSearchResult = new PointBalanceSearchResult();

                // SUCCESS here means only that the HTTP exchange completed. An HTTP error status
                // still arrives as a response with error set and is handled just below.
                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (pointBankPointBalanceResponse != null)
                    {
                        if (pointBankPointBalanceResponse.error)
                        {
                            // For example, a body with errorCode 7 becomes PAYMENT_POINTS_ERROR
                            // with the bank's errorMessage as DisplayMessage. An HTTP failure
                            // without a body arrives with errorCode 0 and maps to UNKNOWN_ERROR.
                            pointBalanceSearchResult.status = GetMarsStatusFromPointBankResponse(pointBankPointBalanceResponse.errorCode, pointBankPointBalanceResponse.errorMessage);
                        }
                        else
                        {
                            //Populate PointBalanceSearchResult
                            if (pointBankPointBalanceResponse.account != null)
                            {
                                pointBalanceSearchResult.participant = new Participant();
                                pointBalanceSearchResult.participant.pointBalance = new ParticipantPointBalance();

                                // The balance is turned into text with ToString. When the bank
                                // sends no balance, the host field is null rather than "0".
                                pointBalanceSearchResult.participant.pointBalance.pointBalance = (pointBankPointBalanceResponse.account.pointBalance != null) ? pointBankPointBalanceResponse.account.pointBalance.ToString() : null;
                            }

                            // A successful reply without an account block still returns SUCCESS,
                            // just with no participant attached.
                            pointBalanceSearchResult.status = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                        }
                    }
                }
                else
                {
                    // On transport failure the result has no participant, only the status the
                    // invoke method built from the caught exception.
                    pointBalanceSearchResult.status = serviceCallStatus;
                }
            }
            catch
            {
                throw;
            }

            return pointBalanceSearchResult;
        }

        /// <summary>
        /// Performs one POST to the balance endpoint and records its latency on a child event.
        /// Exceptions raised during the exchange are caught and reported through serviceCallStatus
        /// instead of being thrown to the caller. The caller checks that status before looking at
        /// the returned response.
        /// </summary>
        private PointBalanceResponse InvokePointBankForPointBalance(PointBalanceRequest pointBankPointBalanceRequest, DIYPointBank dIYPointBank, List<DIYPointBankAttributes> dIYPointBankAttributes, out ServiceStatus serviceCallStatus)
        {
            PointBalanceResponse pointBankPointBalanceResponse = null;
            // Assigned up front because C# requires an out parameter to be set on every path. Each
            // path below overwrites it.
            serviceCallStatus = new ServiceStatus();
            HttpClient client = null;

            try
            {
                // Creates and records the child event, with a ServiceID taken from the
                // PointBalanceServiceId attribute. It must run before the log entry below, which
                // writes to providerEvent.
                InitializeProviderEvent(marsEvent, GetPointBankAttributeValueByCd("PointBalanceServiceId", dIYPointBankAttributes));
                // The request is logged as XML from SerializeObject, filtered by
                // MaskSensitiveInfo, not as the JSON actually sent. Any masking configuration
                // therefore has to describe the XML element layout.
                EventServiceHelper.MakeLogEntry("Sending PointBalanceRequest to PointBank", providerEvent, AppDomain.CurrentDomain.FriendlyName, MaskSensitiveInfo(SerializeObject(pointBankPointBalanceRequest)), Severity.Informational);

                // Provider_Latency_Start
                providerEvent.StartDateTime = DateTime.Now;

                // A new client is built per call and disposed in finally. Certificate lookup,
                // timeout and default headers are re-read from the attribute rows on every
                // request.
                client = BuildHttpClient(dIYPointBank, dIYPointBankAttributes);

                // The JSON uses the request's property names as they are, because
                // JavaScriptSerializer applies no renaming. Renaming a property changes the field
                // name the point bank receives.
                string jsonstrSend = serializer.Serialize(pointBankPointBalanceRequest);
                HttpContent content = new StringContent(jsonstrSend, Encoding.UTF8, "application/json");

                // A relative value is resolved against the BaseAddress set from PointBankAddress.
                // An absolute URI in the attribute is used as is.
                string requestUri = GetPointBankAttributeValueByCd("PointBalanceUri", dIYPointBankAttributes);

                // .Result blocks until the response arrives. A timeout cancels the task, and
                // .Result surfaces that as an AggregateException wrapping TaskCanceledException,
                // which the first handler below catches.
                HttpResponseMessage response = client.PostAsync(requestUri, content).Result;
                // The body is read whatever the status code, so error bodies can be mapped too. If
                // reading throws, the general handler reports SUBSYTEM_EXCEPTION.
                dynamic apiResult = response.Content.ReadAsAsync<object>().Result;

                if (response.IsSuccessStatusCode)
                {
                    // The body object is turned back into text and deserialized by name into
                    // PointBalanceResponse. An empty success body leaves apiResult null, and the
                    // dynamic ToString call on it throws, ending as SUBSYTEM_EXCEPTION.
                    pointBankPointBalanceResponse = serializer.Deserialize<PointBalanceResponse>(apiResult.ToString());
                }
                else
                {
                    if (apiResult != null)
                    {
                        // Error bodies are read with the shared Response shape and copied into a
                        // PointBalanceResponse flagged as an error. HTTP errors and in-body errors
                        // then follow the same path in ProcessPointBalanceResponse.
                        Response error = serializer.Deserialize<Response>(apiResult.ToString());
                        pointBankPointBalanceResponse = new PointBalanceResponse { errorMessage = error.errorMessage, errorCode = error.errorCode, error = true };
                    }
                    else
                    {
                        // With no body, the HTTP reason phrase becomes the message and errorCode
                        // is 0, which GetMarsStatusFromPointBankResponse sends to its default
                        // UNKNOWN_ERROR case.
                        pointBankPointBalanceResponse = new PointBalanceResponse { errorMessage = response.ReasonPhrase, errorCode = 0, error = true };
                    }
                }

                // Provider_Latency_End
                UpdateProviderEvent(Mode.Complete);

                // The response object is passed to the log as received. Only requests go through
                // MaskSensitiveInfo.
                EventServiceHelper.MakeLogEntry("Received PointBalanceResponse from PointBank", providerEvent, AppDomain.CurrentDomain.FriendlyName, pointBankPointBalanceResponse, Severity.Informational);


                // This line is also reached for HTTP error statuses. This SUCCESS describes the
                // exchange, not the point bank's verdict.
                serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
            }
            catch (AggregateException timeoutException) when (timeoutException.InnerException is System.Threading.Tasks.TaskCanceledException)
            {
                // The child event is closed with Mode.Error before the status is set, so the event
                // records when the failed attempt ended.
                UpdateProviderEvent(Mode.Error);
                // TIMEOUT is reported when the client timeout from the TimeOut attribute elapses
                // before the response arrives.
                serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, timeoutException, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            catch (System.Exception systemException)
            {
                // Every other failure lands here as SUBSYTEM_EXCEPTION. Examples are a non-numeric
                // TimeOut attribute, a malformed header attribute, connection or TLS errors
                // surfaced through .Result, and unreadable bodies.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, systemException, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            finally
            {
                // client is still null if BuildHttpClient threw, hence the guard.
                if (client != null)
                {
                    client.Dispose();
                }
            }

            return pointBankPointBalanceResponse;
        }
        #endregion

        #region AccountInfo
        /// <summary>
        /// Account lookup follows the same sequence as PointBalance: bank row, attribute rows,
        /// validation, request building, then the call and mapping. It differs only in the request
        /// and response types and in the attributes that name the endpoint.
        /// </summary>
        public AccountInfoSearchResult AccountInfo(ParticipantIdentity participantIdentity, ApplicationData appData, IEvent iEvent)
        {
            AccountInfoSearchResult accountInfoResponse = null;
            AccountInfoRequest pointBankAccountInfoRequest = null;
            ServiceStatus validateRequestStatus = null;
            DIYPointBank dIYPointBank = null;
            List<DIYPointBankAttributes> dIYPointBankAttributes = null;

            try
            {
                // The event is stored before the configuration lookups so that their failure logs
                // attach to this call.
                marsEvent = iEvent;

                string dIYPointBankName = appData.GetAttributeValueByCd("DIYPointBankName");

                // The lookup runs on every call. Nothing about the bank is cached between
                // requests.
                dIYPointBank = GetDIYPointBankDetailsByPointBankName(dIYPointBankName);

                // An unknown bank name ends the call with PROCESS_FAILURE. The participant is
                // never examined.
                if (dIYPointBank == null)
                {
                    if (accountInfoResponse == null)
                    {
                        accountInfoResponse = new AccountInfoSearchResult();
                    }

                    Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                    statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                    statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                    statusParameters.Add("ErrorDescription", "ProcessingError");

                    accountInfoResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                    EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, AppDomain.CurrentDomain.FriendlyName
                       , "DIYPointBank is null", Severity.Critical);
                    return accountInfoResponse;
                }

                dIYPointBankAttributes = GetDIYPointBankAttributesByPointBankID(dIYPointBank.DIYPointBankId);

                // The check treats both a null and an empty attribute list as a configuration
                // failure.
                if (dIYPointBankAttributes == null || dIYPointBankAttributes.Count <= 0)
                {
                    if (accountInfoResponse == null)
                    {
                        accountInfoResponse = new AccountInfoSearchResult();
                    }

                    Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                    statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                    statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                    statusParameters.Add("ErrorDescription", "ProcessingError");

                    accountInfoResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                    EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, AppDomain.CurrentDomain.FriendlyName
                                                        , "DIYPointBankAttributes is null", Severity.Critical);
                    return accountInfoResponse;
                }

                // Holds the validation-failure status. It is replaced by
                // ProcessAccountInfoResponse on the success branch.
                accountInfoResponse = InitializeAccountInfoResponse();

                validateRequestStatus = ValidateAccountInfoRequest(participantIdentity);

                // A blank or absent account identifier skips the HTTP call entirely.
                if (validateRequestStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    pointBankAccountInfoRequest = BuildAccountInfoRequest(participantIdentity, appData, dIYPointBankAttributes);

                    accountInfoResponse = ProcessAccountInfoResponse(pointBankAccountInfoRequest, appData, iEvent, dIYPointBank, dIYPointBankAttributes);
                }
                else
                {
                    accountInfoResponse.status = validateRequestStatus;
                }
            }
            catch
            {
                throw;
            }

            return accountInfoResponse;
        }

        /// <summary>
        /// Returns a new result with no fields set.
        /// </summary>
        private AccountInfoSearchResult InitializeAccountInfoResponse()
        {
            AccountInfoSearchResult accountInfoResponse = null;

            try
            {
                accountInfoResponse = new AccountInfoSearchResult();
            }
            catch
            {
                throw;
            }

            return accountInfoResponse;
        }

        /// <summary>
        /// The same rule as the balance check: only a non-blank accountIdentifier is required, and
        /// the log title names the account-info operation.
        /// </summary>
        private ServiceStatus ValidateAccountInfoRequest(ParticipantIdentity participantIdentity)
        {
            ServiceStatus validateRequestStatus = null;

            try
            {
                if (participantIdentity == null ||
                     string.IsNullOrWhiteSpace(participantIdentity.accountIdentifier))
                {
                    // Because the dictionary is empty, no placeholder is replaced and the
                    // PARTICIPANT_ERROR template keeps any braces it has.
                    validateRequestStatus = PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("Account Info - Missing AccountIdentifier(s)", marsEvent, AppDomain.CurrentDomain.FriendlyName
                                                        , "Missing AccountIdentifier(s)", Severity.Critical);
                }
                else
                {
                    validateRequestStatus = PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
            }
            catch
            {
                throw;
            }

            return validateRequestStatus;
        }

        /// <summary>
        /// Builds the account request the same way the balance request is built. The credential
        /// rule, the programId source and the account fields are identical.
        /// </summary>
        private AccountInfoRequest BuildAccountInfoRequest(ParticipantIdentity participantIdentity, ApplicationData appData, List<DIYPointBankAttributes> dIYPointBankAttributes)
        {
            AccountInfoRequest pointBankAccountInfoRequest = null;

            try
            {
                pointBankAccountInfoRequest = new AccountInfoRequest();

                string userNameAttrValue = GetPointBankAttributeValueByCd("RequestBody_UserName", dIYPointBankAttributes);
                string passwordAttrValue = GetPointBankAttributeValueByCd("RequestBody_Password", dIYPointBankAttributes);
                //Point bank may need Authentication
                if (!string.IsNullOrEmpty(userNameAttrValue) && !string.IsNullOrEmpty(passwordAttrValue))
                {
                    pointBankAccountInfoRequest.authenticate = new Authenticate();
                    pointBankAccountInfoRequest.authenticate.userName = GetPointBankAttributeValueByCd("RequestBody_UserName", dIYPointBankAttributes);
                    // Decryption failures here propagate to the wrapper, which reports
                    // PROCESS_FAILURE, because this runs before the invoke method's handlers.
                    pointBankAccountInfoRequest.authenticate.password = AESEncryptionDecryption.DecryptStringFromBytes_Aes(Convert.FromBase64String(passwordAttrValue));
                }

                // An absent ProgramId application attribute gives whatever GetAttributeValueByCd
                // returns for it. The value is sent without checking.
                pointBankAccountInfoRequest.programId = appData.GetAttributeValueByCd("ProgramId");

                if (participantIdentity != null)
                {
                    pointBankAccountInfoRequest.accountNumber = participantIdentity.accountIdentifier;
                    pointBankAccountInfoRequest.accountPassword = participantIdentity.accountPassword;
                }
            }
            catch
            {
                throw;
            }

            return pointBankAccountInfoRequest;
        }

        /// <summary>
        /// Maps a successful account reply into the host participant, covering balance, redemption
        /// permission, account number, segment parameters, name, email, one address and phone
        /// numbers. The result is created before the call, so a transport failure still returns an
        /// object carrying serviceCallStatus.
        /// </summary>
        private AccountInfoSearchResult ProcessAccountInfoResponse(AccountInfoRequest pointBankAccountInfoRequest, ApplicationData appData, IEvent iEvent, DIYPointBank dIYPointBank, List<DIYPointBankAttributes> dIYPointBankAttributes)
        {
            ServiceStatus serviceCallStatus = null;
            AccountInfoResponse pointBankAccountInfoResponse = null;
            AccountInfoSearchResult accountInfoSearchResult = new AccountInfoSearchResult();

            try
            {
                pointBankAccountInfoResponse = InvokePointBankForAccountInfo(pointBankAccountInfoRequest, dIYPointBank, dIYPointBankAttributes, out serviceCallStatus);


                // The branch is taken when the HTTP exchange finished, including HTTP error
                // replies. A bank error is recognized by the error flag below.
                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (pointBankAccountInfoResponse != null)
                    {
                        if (pointBankAccountInfoResponse.error)
                        {
                            // The bank's errorCode decides the host status. The bank's message
                            // goes to DisplayMessage unchanged.
                            accountInfoSearchResult.status = GetMarsStatusFromPointBankResponse(pointBankAccountInfoResponse.errorCode, pointBankAccountInfoResponse.errorMessage);
                        }
                        else
                        {
                            // populate account info
                            accountInfoSearchResult = new AccountInfoSearchResult();
                            // A participant is created even when the reply has neither account nor
                            // participant block. The caller then gets an empty participant with
                            // SUCCESS.
                            accountInfoSearchResult.participant = new Participant();

                            if (pointBankAccountInfoResponse.account != null)
                            {
                                //Populate Balance
                                accountInfoSearchResult.participant.pointBalance = new ParticipantPointBalance();
                                // The balance is converted to text, and null when the bank sends
                                // none, matching the balance operation.
                                accountInfoSearchResult.participant.pointBalance.pointBalance = (pointBankAccountInfoResponse.account.pointBalance != null) ? pointBankAccountInfoResponse.account.pointBalance.ToString() : null;

                                accountInfoSearchResult.participant.participantConfigurations = new ParticipantConfigurations();
                                // The bank's allowRedeem flag becomes allowRedemption in the host
                                // configuration.
                                accountInfoSearchResult.participant.participantConfigurations.allowRedemption = pointBankAccountInfoResponse.account.allowRedeem;
                                accountInfoSearchResult.participant.participantIdentity = new ParticipantIdentity();
                                // The account number is taken from the reply, not echoed from the
                                // request.
                                accountInfoSearchResult.participant.participantIdentity.accountIdentifier = pointBankAccountInfoResponse.account.accountNumber;

                                // The parameter collection starts empty whenever an account block
                                // is present. For example, segment "A" with an empty subSegment
                                // yields one parameter, ProductSegment = "A".
                                accountInfoSearchResult.participant.participantIdentity.accountParms = new System.Collections.ObjectModel.Collection<AccountParm>();
                                if (!string.IsNullOrEmpty(pointBankAccountInfoResponse.account.segment))
                                {
                                    AccountParm accountParmSegment = new AccountParm();
                                    accountParmSegment.parmName = "ProductSegment";
                                    accountParmSegment.parmValue = pointBankAccountInfoResponse.account.segment;
                                    accountInfoSearchResult.participant.participantIdentity.accountParms.Add(accountParmSegment);
                                }
                                if (!string.IsNullOrEmpty(pointBankAccountInfoResponse.account.subSegment))
                                {
                                    AccountParm accountParmSubSegment = new AccountParm();
                                    accountParmSubSegment.parmName = "ProductSubSegment";
                                    accountParmSubSegment.parmValue = pointBankAccountInfoResponse.account.subSegment;
                                    accountInfoSearchResult.participant.participantIdentity.accountParms.Add(accountParmSubSegment);
                                }
                            }

                            // Contact data is mapped only when the bank sends a participant block.
                            // Otherwise contactInformation stays null.
                            if (pointBankAccountInfoResponse.participant != null)
                            {
                                // Populate Contact Information
                                accountInfoSearchResult.participant.contactInformation = new IndividualInformation();
                                accountInfoSearchResult.participant.contactInformation.contactInformation = new ParticipantDemographics();

                                accountInfoSearchResult.participant.contactInformation.contactInformation.emailAddress = pointBankAccountInfoResponse.participant.emailAddress;
                                accountInfoSearchResult.participant.contactInformation.contactInformation.contactName = new ContactName();
                                accountInfoSearchResult.participant.contactInformation.contactInformation.contactName.firstName = pointBankAccountInfoResponse.participant.firstName;
                                accountInfoSearchResult.participant.contactInformation.contactInformation.contactName.lastName = pointBankAccountInfoResponse.participant.lastName;
                                accountInfoSearchResult.participant.contactInformation.contactInformation.contactName.middleInitial = pointBankAccountInfoResponse.participant.middleInitial;

                                //address
                                Address pointBankParticipantAddress = new Address();
                                // One address is always added from the participant block, even
                                // when every address field in the reply is null.
                                pointBankParticipantAddress.addressLine1 = pointBankAccountInfoResponse.participant.addressLine1;
                                pointBankParticipantAddress.addressLine2 = pointBankAccountInfoResponse.participant.addressLine2;
                                pointBankParticipantAddress.city = pointBankAccountInfoResponse.participant.city;
                                pointBankParticipantAddress.countryCode = pointBankAccountInfoResponse.participant.countryCode;
                                pointBankParticipantAddress.postalCode = pointBankAccountInfoResponse.participant.postalCode;
                                pointBankParticipantAddress.stateProvince = pointBankAccountInfoResponse.participant.stateProvince;

                                // Always a single-entry collection; the point bank reply carries
                                // only one set of address fields.
                                accountInfoSearchResult.participant.contactInformation.contactInformation.addresses = new System.Collections.ObjectModel.Collection<Obvifen.MMS.Entities.Participant.Address>();
                                accountInfoSearchResult.participant.contactInformation.contactInformation.addresses.Add(pointBankParticipantAddress);

                                //Contact numbers
                                accountInfoSearchResult.participant.contactInformation.contactInformation.contactNumbers = new System.Collections.ObjectModel.Collection<ContactNumber>();
                                // Each phone number is added only when non-empty, tagged Day,
                                // Night or Mobile. With all three blank, the collection is empty
                                // but not null.
                                if (!string.IsNullOrEmpty(pointBankAccountInfoResponse.participant.dayPhoneNumber))
                                {
                                    ContactNumber dayPhoneNumber = new ContactNumber();
                                    dayPhoneNumber.phoneNumber = pointBankAccountInfoResponse.participant.dayPhoneNumber;
                                    dayPhoneNumber.phoneType = PhoneType.Day;
                                    accountInfoSearchResult.participant.contactInformation.contactInformation.contactNumbers.Add(dayPhoneNumber);
                                }
                                if (!string.IsNullOrEmpty(pointBankAccountInfoResponse.participant.nightPhoneNumber))
                                {
                                    ContactNumber nightPhoneNumber = new ContactNumber();
                                    nightPhoneNumber.phoneNumber = pointBankAccountInfoResponse.participant.nightPhoneNumber;
                                    nightPhoneNumber.phoneType = PhoneType.Night;
                                    accountInfoSearchResult.participant.contactInformation.contactInformation.contactNumbers.Add(nightPhoneNumber);
                                }
                                if (!string.IsNullOrEmpty(pointBankAccountInfoResponse.participant.mobilePhoneNumber))
                                {
                                    ContactNumber mobilePhoneNumber = new ContactNumber();
                                    mobilePhoneNumber.phoneNumber = pointBankAccountInfoResponse.participant.mobilePhoneNumber;
                                    mobilePhoneNumber.phoneType = PhoneType.Mobile;
                                    accountInfoSearchResult.participant.contactInformation.contactInformation.contactNumbers.Add(mobilePhoneNumber);
                                }
                            }
                            // SUCCESS is set only after mapping; an exception during mapping
                            // propagates to the wrapper as PROCESS_FAILURE.
                            accountInfoSearchResult.status = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                        }
                    }
                }
                else
                {
                    // The status comes from the invoke method's handlers; no participant is
                    // attached.
                    accountInfoSearchResult.status = serviceCallStatus;
                }
            }
            catch
            {
                throw;
            }

            return accountInfoSearchResult;
        }

        /// <summary>
        /// Performs the same exchange as InvokePointBankForPointBalance, but uses the
        /// AccountInfoServiceId and AccountInfoUri attributes and the AccountInfo request and
        /// response types.
        /// </summary>
        private AccountInfoResponse InvokePointBankForAccountInfo(AccountInfoRequest pointBankAccountInfoRequest, DIYPointBank dIYPointBank, List<DIYPointBankAttributes> dIYPointBankAttributes, out ServiceStatus serviceCallStatus)
        {
            AccountInfoResponse pointBankAccountInfoResponse = null;
            serviceCallStatus = new ServiceStatus();
            HttpClient client = null;

            try
            {
                // A non-numeric or empty AccountInfoServiceId makes the Convert.ToInt32 in
                // InitializeEvent throw.
                InitializeProviderEvent(marsEvent, GetPointBankAttributeValueByCd("AccountInfoServiceId", dIYPointBankAttributes));
                EventServiceHelper.MakeLogEntry("Sending AccountInfoRequest to PointBank", providerEvent, AppDomain.CurrentDomain.FriendlyName, MaskSensitiveInfo(SerializeObject(pointBankAccountInfoRequest)), Severity.Informational);

                // Provider_Latency_Start
                providerEvent.StartDateTime = DateTime.Now;

                // The certificate, timeout and headers are the same for every operation on this
                // bank, since they come from shared attribute names.
                client = BuildHttpClient(dIYPointBank, dIYPointBankAttributes);

                string jsonstrSend = serializer.Serialize(pointBankAccountInfoRequest);
                HttpContent content = new StringContent(jsonstrSend, Encoding.UTF8, "application/json");


                string requestUri = GetPointBankAttributeValueByCd("AccountInfoUri", dIYPointBankAttributes);

                // A timeout here surfaces through .Result as an AggregateException and is matched
                // by the first handler.
                HttpResponseMessage response = client.PostAsync(requestUri, content).Result;
                dynamic apiResult = response.Content.ReadAsAsync<object>().Result;

                if (response.IsSuccessStatusCode)
                {
                    // The success body is mapped by property name. JSON members with no matching
                    // property are ignored by JavaScriptSerializer.
                    pointBankAccountInfoResponse = serializer.Deserialize<AccountInfoResponse>(apiResult.ToString());
                }
                else
                {
                    if (apiResult != null)
                    {
                        Response error = serializer.Deserialize<Response>(apiResult.ToString());
                        // The error body's code and message are kept so the bank's own reason
                        // reaches DisplayMessage.
                        pointBankAccountInfoResponse = new AccountInfoResponse { errorCode = error.errorCode, errorMessage = error.errorMessage, error = true };
                    }
                    else
                    {
                        // Without a body the reason phrase is used, with errorCode 0 leading to
                        // UNKNOWN_ERROR.
                        pointBankAccountInfoResponse = new AccountInfoResponse { errorCode = 0, errorMessage = response.ReasonPhrase, error = true };
                    }
                }

                // Provider_Latency_End
                UpdateProviderEvent(Mode.Complete);

                EventServiceHelper.MakeLogEntry("Received AccountInfoResponse from PointBank", providerEvent, AppDomain.CurrentDomain.FriendlyName, pointBankAccountInfoResponse, Severity.Informational);

                // This SUCCESS refers to the HTTP exchange only.
                serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
            }
            catch (AggregateException timeoutException) when (timeoutException.InnerException is System.Threading.Tasks.TaskCanceledException)
            {
                // The child event is closed as an error before the status is built.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, timeoutException, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            catch (System.Exception systemException)
            {
                // Failures other than timeouts, including setup of the client itself, become
                // SUBSYTEM_EXCEPTION.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, systemException, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            finally
            {
                // The client is disposed on every path that created it.
                if (client != null)
                {
                    client.Dispose();
                }
            }

            return pointBankAccountInfoResponse;
        }

        #endregion

        #region RedeemPoints
        /// <summary>
        /// Redemption follows the same configuration checks. Validation then only requires that a
        /// present currentOrderId parses as a long; the participant identity is not required on
        /// this path. A successful call returns the bank's transaction number.
        /// </summary>
        public RedeemPointsSearchResult RedeemPoints(RedeemPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            RedeemPointsSearchResult redeemPointsResponse = null;
            RedeemPointsRequest pointBankRedeemPointsRequest = null;
            ServiceStatus validateRequestStatus = null;
            DIYPointBank dIYPointBank = null;
            List<DIYPointBankAttributes> dIYPointBankAttributes = null;

            try
            {
                // The event is stored first; log entries and the provider event for this
                // redemption attach to it.
                marsEvent = iEvent;

                string dIYPointBankName = appData.GetAttributeValueByCd("DIYPointBankName");

                dIYPointBank = GetDIYPointBankDetailsByPointBankName(dIYPointBankName);

                // An unknown bank name stops the redemption before any request is built.
                if (dIYPointBank == null)
                {
                    if (redeemPointsResponse == null)
                    {
                        redeemPointsResponse = new RedeemPointsSearchResult();
                    }

                    Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                    statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                    statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                    statusParameters.Add("ErrorDescription", "ProcessingError");

                    redeemPointsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                    EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, AppDomain.CurrentDomain.FriendlyName
                       , "DIYPointBank is null", Severity.Critical);
                    return redeemPointsResponse;
                }

                dIYPointBankAttributes = GetDIYPointBankAttributesByPointBankID(dIYPointBank.DIYPointBankId);

                // Without attribute rows there is no RedeemPointsUri or RedeemPointsServiceId to
                // use, so the call ends with PROCESS_FAILURE.
                if (dIYPointBankAttributes == null || dIYPointBankAttributes.Count <= 0)
                {
                    if (redeemPointsResponse == null)
                    {
                        redeemPointsResponse = new RedeemPointsSearchResult();
                    }

                    Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                    statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                    statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                    statusParameters.Add("ErrorDescription", "ProcessingError");

                    redeemPointsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                    EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, AppDomain.CurrentDomain.FriendlyName
                                                        , "DIYPointBankAttributes is null", Severity.Critical);
                    return redeemPointsResponse;
                }

                // Holds a validation failure status; replaced on the success branch.
                redeemPointsResponse = InitializeRedeemPointsResponse();

                validateRequestStatus = ValidateRedeemPointsRequest(searchOptions);

                // Only an unparsable currentOrderId can fail this check.
                if (validateRequestStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    pointBankRedeemPointsRequest = BuildRedeemPointsRequest(searchOptions, appData, dIYPointBankAttributes);

                    redeemPointsResponse = ProcessRedeemPointsResponse(pointBankRedeemPointsRequest, appData, iEvent, dIYPointBank, dIYPointBankAttributes);
                }
                else
                {
                    redeemPointsResponse.status = validateRequestStatus;
                }
            }
            catch
            {
                throw;
            }

            return redeemPointsResponse;
        }

        private RedeemPointsSearchResult InitializeRedeemPointsResponse()
        {
            RedeemPointsSearchResult redeemPointsResponse = null;

            try
            {
                redeemPointsResponse = new RedeemPointsSearchResult();
            }
            catch
            {
                throw;
            }

            return redeemPointsResponse;
        }

        /// <summary>
        /// currentOrderId is checked only when the options, details and order information are all
        /// present and the ID is non-null. For example, "12345" passes. "12-345", an empty string,
        /// or a value beyond long range fails with INVALID_DATA_TYPE, so the later Convert.ToInt64
        /// cannot overflow.
        /// </summary>
        private ServiceStatus ValidateRedeemPointsRequest(RedeemPointsSearchOptions searchOptions)
        {
            ServiceStatus validateRequestStatus = null;

            try
            {
                long outLongValue;
                Dictionary<string, string> validationFail;

                if (searchOptions != null && searchOptions.redemptionDetails != null
                    && searchOptions.redemptionDetails.orderInformation != null)
                {
                    if (searchOptions.redemptionDetails.orderInformation.currentOrderId != null
                        && !long.TryParse(searchOptions.redemptionDetails.orderInformation.currentOrderId
                        , out outLongValue))
                    {
                        // RequiredFieldName is substituted into the INVALID_DATA_TYPE detail
                        // template, so the message names the rejected field.
                        validationFail = new Dictionary<string, string>();
                        validationFail.Add("RequiredFieldName", "currentOrderId");
                        validateRequestStatus = PopulateStatus(ErrorFields.INVALID_DATA_TYPE, validationFail, true);
                        EventServiceHelper.MakeLogEntry("RedeemPoints - currentOrderId", marsEvent, AppDomain.CurrentDomain.FriendlyName
                                                            , "Invalid data type for currentOrderId", Severity.Critical);
                        return validateRequestStatus;
                    }
                }
                
                // This is also reached when the options or order information are absent. In that
                // case the request is built with orderNumber left at its default.
                validateRequestStatus = PopulateStatus(ErrorFields.SUCCESS, null, true);
            }
            catch
            {
                throw;
            }

            return validateRequestStatus;
        }

        /// <summary>
        /// Maps redemption options into the point bank request. Absent amounts are sent as 0, not
        /// left out, and the order ID is converted to a number.
        /// </summary>
        private RedeemPointsRequest BuildRedeemPointsRequest(RedeemPointsSearchOptions searchOptions, ApplicationData appData, List<DIYPointBankAttributes> dIYPointBankAttributes)
        {
            RedeemPointsRequest pointBankRedeemPointsRequest = null;

            try
            {
                pointBankRedeemPointsRequest = new RedeemPointsRequest();

                string userNameAttrValue = GetPointBankAttributeValueByCd("RequestBody_UserName", dIYPointBankAttributes);
                string passwordAttrValue = GetPointBankAttributeValueByCd("RequestBody_Password", dIYPointBankAttributes);
                //Point bank may need Authentication
                if (!string.IsNullOrEmpty(userNameAttrValue) && !string.IsNullOrEmpty(passwordAttrValue))
                {
                    pointBankRedeemPointsRequest.authenticate = new Authenticate();
                    // The user name is read from the same first matching attribute that the check
                    // above used.
                    pointBankRedeemPointsRequest.authenticate.userName = GetPointBankAttributeValueByCd("RequestBody_UserName", dIYPointBankAttributes);
                    pointBankRedeemPointsRequest.authenticate.password = AESEncryptionDecryption.DecryptStringFromBytes_Aes(Convert.FromBase64String(passwordAttrValue));
                }
 
                // programId comes from the application data, as it does for every operation.
                pointBankRedeemPointsRequest.programId = appData.GetAttributeValueByCd("ProgramId");

                if (searchOptions != null)
                {
                    if(searchOptions.participantIdentity != null)
                    {
                        // Account number and password are copied as given; this path does not
                        // check them.
                        pointBankRedeemPointsRequest.accountNumber = searchOptions.participantIdentity.accountIdentifier;
                        pointBankRedeemPointsRequest.accountPassword = searchOptions.participantIdentity.accountPassword;
                    }

                    if (searchOptions.redemptionDetails != null)
                    {
                        if(searchOptions.redemptionDetails.orderInformation != null)
                        {
                            // currentOrderId has already passed validation. A null value converts
                            // to 0, because Convert.ToInt64 returns 0 for a null string.
                            pointBankRedeemPointsRequest.orderNumber = Convert.ToInt64(searchOptions.redemptionDetails.orderInformation.currentOrderId);
                            // The total is cast to long, so any fraction is dropped toward zero;
                            // 125.75 would become 125. An absent total is sent as 0.
                            pointBankRedeemPointsRequest.orderTotalAmount = (searchOptions.redemptionDetails.orderInformation.orderTotalAmount != null) 
                                ? (long)searchOptions.redemptionDetails.orderInformation.orderTotalAmount.Value : 0;
                        }

                        if(searchOptions.redemptionDetails.redemptionInformation != null)
                        {
                            // Absent supplemental cash and point amounts are sent as 0.
                            pointBankRedeemPointsRequest.supplementalCashAmount = (searchOptions.redemptionDetails.redemptionInformation.supplementalCashAmount != null) 
                                ? Convert.ToDecimal(searchOptions.redemptionDetails.redemptionInformation.supplementalCashAmount) : 0;
                            pointBankRedeemPointsRequest.pointRedemptionAmount = (searchOptions.redemptionDetails.redemptionInformation.pointAmount != null) 
                                ? Convert.ToInt64(searchOptions.redemptionDetails.redemptionInformation.pointAmount) : 0;
                            // The invoice ID is passed through unchanged and unvalidated.
                            pointBankRedeemPointsRequest.invoiceNumber = searchOptions.redemptionDetails.redemptionInformation.invoiceId;
                        }
                    }
                }
            }
            catch
            {
                throw;
            }

            return pointBankRedeemPointsRequest;
        }

        /// <summary>
        /// Maps the redemption outcome. On success only the bank's transaction number is returned,
        /// as the transaction reference code. Errors follow the same three-way split used for the
        /// other operations.
        /// </summary>
        private RedeemPointsSearchResult ProcessRedeemPointsResponse(RedeemPointsRequest pointBankRedeemPointsRequest, ApplicationData appData, IEvent iEvent, DIYPointBank dIYPointBank, List<DIYPointBankAttributes> dIYPointBankAttributes)
        {
            ServiceStatus serviceCallStatus = null;
            RedeemPointsResponse pointBankRedeemPointsResponse = null;
            RedeemPointsSearchResult redeemPointsSearchResult = null;

            try
            {
                redeemPointsSearchResult = new RedeemPointsSearchResult();
                // The result is created before the call so the transport-failure branch has an
                // object to carry its status.
                pointBankRedeemPointsResponse = InvokePointBankForRedeemPoints(pointBankRedeemPointsRequest, dIYPointBank, dIYPointBankAttributes, out serviceCallStatus);

                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (pointBankRedeemPointsResponse != null)
                    {
                        if (pointBankRedeemPointsResponse.error)
                        {
                            redeemPointsSearchResult.status = GetMarsStatusFromPointBankResponse(pointBankRedeemPointsResponse.errorCode, pointBankRedeemPointsResponse.errorMessage);
                        }
                        else
                        {
                            //Populate RedeemPointsSearchResult
                            redeemPointsSearchResult.transactionInformation = new TransactionInformation();
                            // The bank's transactionNumber becomes transactionReferenceCode
                            // without conversion.
                            redeemPointsSearchResult.transactionInformation.transactionReferenceCode = pointBankRedeemPointsResponse.transactionNumber;

                            redeemPointsSearchResult.status = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                        }
                    }
                }
                else
                {
                    redeemPointsSearchResult.status = serviceCallStatus;
                }
            }
            catch
            {
                throw;
            }

            return redeemPointsSearchResult;
        }

        /// <summary>
        /// Performs the redemption exchange, using the RedeemPointsServiceId and RedeemPointsUri
        /// attributes. Otherwise it follows the same sequence as the other invoke methods.
        /// </summary>
        private RedeemPointsResponse InvokePointBankForRedeemPoints(RedeemPointsRequest pointBankRedeemPointsRequest, DIYPointBank dIYPointBank, List<DIYPointBankAttributes> dIYPointBankAttributes, out ServiceStatus serviceCallStatus)
        {
            RedeemPointsResponse pointBankRedeemPointsResponse = null;
            serviceCallStatus = new ServiceStatus();
            HttpClient client = null;

            try
            {
                // The service ID attribute names the child event's ServiceID. It must be numeric
                // text.
                InitializeProviderEvent(marsEvent, GetPointBankAttributeValueByCd("RedeemPointsServiceId", dIYPointBankAttributes));
                // Credentials in the request appear in this log only as far as the SensitiveInfo
                // masking leaves them.
                EventServiceHelper.MakeLogEntry("Sending RedeemPointsRequest to PointBank", providerEvent, AppDomain.CurrentDomain.FriendlyName, MaskSensitiveInfo(SerializeObject(pointBankRedeemPointsRequest)), Severity.Informational);
                // Provider_Latency_Start
                providerEvent.StartDateTime = DateTime.Now;

                // A fresh client is built for each redemption and disposed in finally.
                client = BuildHttpClient(dIYPointBank, dIYPointBankAttributes);

                string jsonstrSend = serializer.Serialize(pointBankRedeemPointsRequest);
                HttpContent content = new StringContent(jsonstrSend, Encoding.UTF8, "application/json");

                string requestUri = GetPointBankAttributeValueByCd("RedeemPointsUri", dIYPointBankAttributes);

                // Blocks on the POST. A timeout arrives as an AggregateException and is handled by
                // the first handler.
                HttpResponseMessage response = client.PostAsync(requestUri, content).Result;
                dynamic apiResult = response.Content.ReadAsAsync<object>().Result;

                if (response.IsSuccessStatusCode)
                {
                    // An empty success body leaves apiResult null, and the ToString call on it
                    // throws, giving SUBSYTEM_EXCEPTION.
                    pointBankRedeemPointsResponse = serializer.Deserialize<RedeemPointsResponse>(apiResult.ToString());
                }
                else
                {
                    if (apiResult != null)
                    {
                        Response error = serializer.Deserialize<Response>(apiResult.ToString());
                        // HTTP errors become an error-flagged response carrying the body's code
                        // and message.
                        pointBankRedeemPointsResponse = new RedeemPointsResponse { errorMessage = error.errorMessage, errorCode = error.errorCode, error = true };
                    }
                    else
                    {
                        // Without a body, errorCode 0 maps to UNKNOWN_ERROR downstream.
                        pointBankRedeemPointsResponse = new RedeemPointsResponse { errorMessage = response.ReasonPhrase, errorCode = 0, error = true };
                    }
                }

                // Provider_Latency_End
                UpdateProviderEvent(Mode.Complete);

                EventServiceHelper.MakeLogEntry("Received RedeemPointsResponse from PointBank", providerEvent, AppDomain.CurrentDomain.FriendlyName, pointBankRedeemPointsResponse, Severity.Informational);

                // This SUCCESS reports that the exchange finished, not that points were redeemed.
                serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
            }
            catch (AggregateException timeoutException) when (timeoutException.InnerException is System.Threading.Tasks.TaskCanceledException)
            {
                // On timeout, the child event is closed with Mode.Error and the status is TIMEOUT.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, timeoutException, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            catch (System.Exception systemException)
            {
                // Any other exception becomes SUBSYTEM_EXCEPTION.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, systemException, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            finally
            {
                // The client is released whatever the outcome.
                if (client != null)
                {
                    client.Dispose();
                }
            }
            return pointBankRedeemPointsResponse;
        }
        #endregion

        #region CancelPoints
        /// <summary>
        /// Cancellation builds the same ReturnPointsRequest that ReturnPoints uses, from the
        /// cancel-specific option fields. It sends it to the return endpoint and maps the reply the
        /// same way.
        /// </summary>
        public CancelPointsSearchResult CancelPoints(CancelPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            CancelPointsSearchResult cancelPointsResponse = null;
            // The cancel request uses the return request type, so cancel and return send the same
            // JSON shape.
            ReturnPointsRequest pointBankCancelPointsRequest = null;
            ServiceStatus validateRequestStatus = null;
            DIYPointBank dIYPointBank = null;
            List<DIYPointBankAttributes> dIYPointBankAttributes = null;

            try
            {
                // The event is stored before any lookup so that every log entry for this
                // cancellation attaches to it.
                marsEvent = iEvent;

                string dIYPointBankName = appData.GetAttributeValueByCd("DIYPointBankName");

                // The same bank lookup runs as for every other operation.
                dIYPointBank = GetDIYPointBankDetailsByPointBankName(dIYPointBankName);

                // An unknown bank name ends the call with PROCESS_FAILURE.
                if (dIYPointBank == null)
                {
                    if (cancelPointsResponse == null)
                    {
                        cancelPointsResponse = new CancelPointsSearchResult();
                    }

                    Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                    statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                    statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                    statusParameters.Add("ErrorDescription", "ProcessingError");

                    cancelPointsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                    EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, AppDomain.CurrentDomain.FriendlyName
                       , "DIYPointBank is null", Severity.Critical);
                    return cancelPointsResponse;
                }

                dIYPointBankAttributes = GetDIYPointBankAttributesByPointBankID(dIYPointBank.DIYPointBankId);

                // An empty attribute list also ends the call, because the return URI and service
                // ID come from it.
                if (dIYPointBankAttributes == null || dIYPointBankAttributes.Count <= 0)
                {
                    if (cancelPointsResponse == null)
                    {
                        cancelPointsResponse = new CancelPointsSearchResult();
                    }

                    Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                    statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                    statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                    statusParameters.Add("ErrorDescription", "ProcessingError");

                    cancelPointsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                    EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, AppDomain.CurrentDomain.FriendlyName
                                                        , "DIYPointBankAttributes is null", Severity.Critical);
                    return cancelPointsResponse;
                }

                // Holds a validation failure status; replaced on the success branch.
                cancelPointsResponse = InitializeCancelPointsResponse();

                validateRequestStatus = ValidateCancelPointsRequest(searchOptions);

                // Either order ID failing to parse prevents the HTTP call.
                if (validateRequestStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    pointBankCancelPointsRequest = BuildCancelPointsRequest(searchOptions, appData, dIYPointBankAttributes);

                    cancelPointsResponse = ProcessCancelPointsResponse(pointBankCancelPointsRequest, appData, iEvent, dIYPointBank, dIYPointBankAttributes);
                }
                else
                {
                    cancelPointsResponse.status = validateRequestStatus;
                }
            }
            catch
            {
                throw;
            }

            return cancelPointsResponse;
        }

        private CancelPointsSearchResult InitializeCancelPointsResponse()
        {
            CancelPointsSearchResult cancelPointsResponse = null;

            try
            {
                cancelPointsResponse = new CancelPointsSearchResult();
            }
            catch
            {
                throw;
            }

            return cancelPointsResponse;
        }

        /// <summary>
        /// Checks currentOrderId first, then originalOrderId, and returns on the first failure. If
        /// both are invalid, only currentOrderId is reported. Null IDs and absent order information
        /// pass.
        /// </summary>
        private ServiceStatus ValidateCancelPointsRequest(CancelPointsSearchOptions searchOptions)
        {
            ServiceStatus validateRequestStatus = null;

            try
            {
                long outLongValue;
                Dictionary<string, string> validationFail;

                if (searchOptions != null && searchOptions.cancelDetails != null
                    && searchOptions.cancelDetails.cancelOrderInformation != null)
                {
                    // The ID is only checked when it is present; a null currentOrderId is later
                    // sent as 0.
                    if (searchOptions.cancelDetails.cancelOrderInformation.currentOrderId != null
                        && !long.TryParse(searchOptions.cancelDetails.cancelOrderInformation.currentOrderId
                        , out outLongValue))
                    {
                        validationFail = new Dictionary<string, string>();
                        validationFail.Add("RequiredFieldName", "currentOrderId");
                        validateRequestStatus = PopulateStatus(ErrorFields.INVALID_DATA_TYPE, validationFail, true);
                        EventServiceHelper.MakeLogEntry("CancelPoints - currentOrderId", marsEvent, AppDomain.CurrentDomain.FriendlyName
                                                            , "Invalid data type for currentOrderId", Severity.Critical);
                        return validateRequestStatus;
                    }

                    // Same rule for the original order ID; a value beyond long range fails here
                    // rather than overflowing later.
                    if (searchOptions.cancelDetails.cancelOrderInformation.originalOrderId != null
                        && !long.TryParse(searchOptions.cancelDetails.cancelOrderInformation.originalOrderId
                        , out outLongValue))
                    {
                        validationFail = new Dictionary<string, string>();
                        validationFail.Add("RequiredFieldName", "originalOrderId");
                        validateRequestStatus = PopulateStatus(ErrorFields.INVALID_DATA_TYPE, validationFail, true);
                        EventServiceHelper.MakeLogEntry("CancelPoints - originalOrderId", marsEvent, AppDomain.CurrentDomain.FriendlyName
                                                            , "Invalid data type for originalOrderId", Severity.Critical);
                        return validateRequestStatus;
                    }
                }

                // Validation does not check the original transaction ID or the amounts.
                validateRequestStatus = PopulateStatus(ErrorFields.SUCCESS, null, true);
            }
            catch
            {
                throw;
            }

            return validateRequestStatus;
        }

        /// <summary>
        /// Maps cancel options into a return request. Amounts come from cancelInformation, order
        /// numbers from cancelOrderInformation, and either block may be absent independently.
        /// </summary>
        private ReturnPointsRequest BuildCancelPointsRequest(CancelPointsSearchOptions searchOptions, ApplicationData appData, List<DIYPointBankAttributes> dIYPointBankAttributes)
        {
            ReturnPointsRequest pointBankCancelPointsRequest = null;

            try
            {
                pointBankCancelPointsRequest = new ReturnPointsRequest();

                string userNameAttrValue = GetPointBankAttributeValueByCd("RequestBody_UserName", dIYPointBankAttributes);
                string passwordAttrValue = GetPointBankAttributeValueByCd("RequestBody_Password", dIYPointBankAttributes);
                //Point bank may need Authentication
                if (!string.IsNullOrEmpty(userNameAttrValue) && !string.IsNullOrEmpty(passwordAttrValue))
                {
                    pointBankCancelPointsRequest.authenticate = new Authenticate();
                    pointBankCancelPointsRequest.authenticate.userName = GetPointBankAttributeValueByCd("RequestBody_UserName", dIYPointBankAttributes);
                    // The password attribute is decrypted the same way as for every other
                    // operation.
                    pointBankCancelPointsRequest.authenticate.password = AESEncryptionDecryption.DecryptStringFromBytes_Aes(Convert.FromBase64String(passwordAttrValue));
                }
                
                // The program ID is read per call from the application data.
                pointBankCancelPointsRequest.programId = appData.GetAttributeValueByCd("ProgramId");

                if (searchOptions != null)
                {
                    if (searchOptions.participantIdentity != null)
                    {
                        pointBankCancelPointsRequest.accountNumber = searchOptions.participantIdentity.accountIdentifier;
                        pointBankCancelPointsRequest.accountPassword = searchOptions.participantIdentity.accountPassword;
                    }

                    if (searchOptions.cancelDetails != null)
                    {
                        if(searchOptions.cancelDetails.cancelInformation != null)
                        {
                            // An absent supplemental cash amount is sent as 0.
                            pointBankCancelPointsRequest.supplementalCashAmount = (searchOptions.cancelDetails.cancelInformation.supplementalCashAmount != null) 
                                ? Convert.ToDecimal(searchOptions.cancelDetails.cancelInformation.supplementalCashAmount) : 0;
                            // The points to give back are placed in pointReturnAmount, which is
                            // the same field ReturnPoints uses. An absent amount is sent as 0.
                            pointBankCancelPointsRequest.pointReturnAmount = (searchOptions.cancelDetails.cancelInformation.pointAmount != null) 
                                ? Convert.ToInt64(searchOptions.cancelDetails.cancelInformation.pointAmount) : 0;
                            pointBankCancelPointsRequest.invoiceNumber = searchOptions.cancelDetails.cancelInformation.invoiceId;
                            // The original transaction ID is copied as text, without parsing or
                            // validation.
                            pointBankCancelPointsRequest.originalTransactionNumber = searchOptions.cancelDetails.cancelInformation.originalTransactionId;
                        }

                        if(searchOptions.cancelDetails.cancelOrderInformation != null)
                        {
                            // Both order numbers are converted here. Validation made sure any
                            // non-null value parses, and nulls become 0.
                            pointBankCancelPointsRequest.originalOrderNumber = Convert.ToInt64(searchOptions.cancelDetails.cancelOrderInformation.originalOrderId);
                            pointBankCancelPointsRequest.orderNumber = Convert.ToInt64(searchOptions.cancelDetails.cancelOrderInformation.currentOrderId);
                        }
                    }
                }
            }
            catch
            {
                throw;
            }

            return pointBankCancelPointsRequest;
        }

        /// <summary>
        /// Maps the cancellation outcome the same way as redemption. Success returns the
        /// transaction number; errors take the three-way status split.
        /// </summary>
        private CancelPointsSearchResult ProcessCancelPointsResponse(ReturnPointsRequest pointBankCancelPointsRequest, ApplicationData appData, IEvent iEvent, DIYPointBank dIYPointBank, List<DIYPointBankAttributes> dIYPointBankAttributes)
        {
            ServiceStatus serviceCallStatus = null;
            ReturnPointsResponse pointBankCancelPointsResponse = null;
            CancelPointsSearchResult cancelPointsSearchResult = null;

            try
            {
                cancelPointsSearchResult = new CancelPointsSearchResult();
                // The call uses the return endpoint. The point bank cannot tell this request from
                // a return except by its content.
                pointBankCancelPointsResponse = InvokePointBankForCancelPoints(pointBankCancelPointsRequest, dIYPointBank, dIYPointBankAttributes, out serviceCallStatus);

                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (pointBankCancelPointsResponse != null)
                    {
                        if (pointBankCancelPointsResponse.error)
                        {
                            cancelPointsSearchResult.status = GetMarsStatusFromPointBankResponse(pointBankCancelPointsResponse.errorCode, pointBankCancelPointsResponse.errorMessage);
                        }
                        else
                        {
                            //Populate CancelPointsSearchResult
                            cancelPointsSearchResult.transactionInformation = new TransactionInformation();
                            // The transaction number from the return response becomes the
                            // reference code.
                            cancelPointsSearchResult.transactionInformation.transactionReferenceCode = pointBankCancelPointsResponse.transactionNumber;
                            
                            cancelPointsSearchResult.status = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                        }
                    }
                }
                else
                {
                    cancelPointsSearchResult.status = serviceCallStatus;
                }
            }
            catch
            {
                throw;
            }

            return cancelPointsSearchResult;
        }

        /// <summary>
        /// Sends a cancellation through the ReturnPointsServiceId and ReturnPointsUri attributes.
        /// For the point bank, and in the logs, a cancel looks exactly like a return.
        /// </summary>
        private ReturnPointsResponse InvokePointBankForCancelPoints(ReturnPointsRequest pointBankCancelPointsRequest, DIYPointBank dIYPointBank, List<DIYPointBankAttributes> dIYPointBankAttributes, out ServiceStatus serviceCallStatus)
        {
            ReturnPointsResponse pointBankCancelPointsResponse = null;
            serviceCallStatus = new ServiceStatus();
            HttpClient client = null;

            try
            {
                // The child event carries the return service ID, so provider latency for cancels
                // is recorded under that ID.
                InitializeProviderEvent(marsEvent, GetPointBankAttributeValueByCd("ReturnPointsServiceId", dIYPointBankAttributes));
                EventServiceHelper.MakeLogEntry("Sending ReturnPointsRequest to PointBank", providerEvent, AppDomain.CurrentDomain.FriendlyName, MaskSensitiveInfo(SerializeObject(pointBankCancelPointsRequest)), Severity.Informational);

                // Provider_Latency_Start
                providerEvent.StartDateTime = DateTime.Now;

                client = BuildHttpClient(dIYPointBank, dIYPointBankAttributes);

                string jsonstrSend = serializer.Serialize(pointBankCancelPointsRequest);
                HttpContent content = new StringContent(jsonstrSend, Encoding.UTF8, "application/json");

                // The same URI attribute is used as for ReturnPoints.
                string requestUri = GetPointBankAttributeValueByCd("ReturnPointsUri", dIYPointBankAttributes);

                HttpResponseMessage response = client.PostAsync(requestUri, content).Result;
                dynamic apiResult = response.Content.ReadAsAsync<object>().Result;

                if (response.IsSuccessStatusCode)
                {
                    // A success body is read into ReturnPointsResponse by property name.
                    pointBankCancelPointsResponse = serializer.Deserialize<ReturnPointsResponse>(apiResult.ToString());
                }
                else
                {
                    if (apiResult != null)
                    {
                        Response error = serializer.Deserialize<Response>(apiResult.ToString());
                        // The error body's code and message are copied and the response is marked
                        // as an error.
                        pointBankCancelPointsResponse = new ReturnPointsResponse { errorMessage = error.errorMessage, errorCode = error.errorCode, error = true };
                    }
                    else
                    {
                        // Without a body, the reason phrase is used and errorCode is 0.
                        pointBankCancelPointsResponse = new ReturnPointsResponse { errorMessage = response.ReasonPhrase, errorCode = 0, error = true };
                    }
                }

                // Provider_Latency_End
                UpdateProviderEvent(Mode.Complete);
                
                EventServiceHelper.MakeLogEntry("Received ReturnPointsResponse from PointBank", providerEvent, AppDomain.CurrentDomain.FriendlyName, pointBankCancelPointsResponse, Severity.Informational);

                // This SUCCESS reports that the exchange finished; any bank error still travels in
                // the response.
                serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
            }
            catch (AggregateException timeoutException) when (timeoutException.InnerException is System.Threading.Tasks.TaskCanceledException)
            {
                // A timeout produces TIMEOUT after the event is closed as an error.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, timeoutException, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            catch (System.Exception systemException)
            {
                // Other failures produce SUBSYTEM_EXCEPTION.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, systemException, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            finally
            {
                // The client is disposed if it was created.
                if (client != null)
                {
                    client.Dispose();
                }
            }

            return pointBankCancelPointsResponse;
        }
        #endregion

        #region ReturnPoints
        /// <summary>
        /// Return processing follows the same order as cancellation: configuration, validation of
        /// both order IDs, building the request, the call, and mapping. It reads the returnDetails
        /// fields.
        /// </summary>
        public ReturnPointsSearchResult ReturnPoints(ReturnPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            ReturnPointsSearchResult returnPointsResponse = null;
            ReturnPointsRequest pointBankReturnPointsRequest = null;
            ServiceStatus validateRequestStatus = null;
            DIYPointBank dIYPointBank = null;
            List<DIYPointBankAttributes> dIYPointBankAttributes = null;

            try
            {
                // The event is stored first so later logging attaches to this call.
                marsEvent = iEvent;

                string dIYPointBankName = appData.GetAttributeValueByCd("DIYPointBankName");

                // Lookup by the DIYPointBankName application attribute, repeated on every call.
                dIYPointBank = GetDIYPointBankDetailsByPointBankName(dIYPointBankName);

                // An unknown bank name ends the call with PROCESS_FAILURE.
                if (dIYPointBank == null)
                {
                    if (returnPointsResponse == null)
                    {
                        returnPointsResponse = new ReturnPointsSearchResult();
                    }

                    Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                    statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                    statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                    statusParameters.Add("ErrorDescription", "ProcessingError");

                    returnPointsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                    EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, AppDomain.CurrentDomain.FriendlyName
                       , "DIYPointBank is null", Severity.Critical);
                    return returnPointsResponse;
                }

                dIYPointBankAttributes = GetDIYPointBankAttributesByPointBankID(dIYPointBank.DIYPointBankId);

                // A null or empty attribute list is treated as a configuration failure.
                if (dIYPointBankAttributes == null || dIYPointBankAttributes.Count <= 0)
                {
                    if (returnPointsResponse == null)
                    {
                        returnPointsResponse = new ReturnPointsSearchResult();
                    }

                    Dictionary<string, string> statusParameters = new Dictionary<string, string>();
                    statusParameters.Add("ExternalServiceCallName", "DIYPointBankREST");
                    statusParameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                    statusParameters.Add("ErrorDescription", "ProcessingError");

                    returnPointsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, statusParameters, true);
                    EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, AppDomain.CurrentDomain.FriendlyName
                                                        , "DIYPointBankAttributes is null", Severity.Critical);
                    return returnPointsResponse;
                }

                // Holds a validation failure status; replaced on the success branch.
                returnPointsResponse = InitializeReturnPointsResponse();

                validateRequestStatus = ValidateReturnPointsRequest(searchOptions);

                // The HTTP call is made only when both order IDs are absent or parse as long.
                if (validateRequestStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    pointBankReturnPointsRequest = BuildReturnPointsRequest(searchOptions, appData, dIYPointBankAttributes);

                    returnPointsResponse = ProcessReturnPointsResponse(pointBankReturnPointsRequest, appData, iEvent, dIYPointBank, dIYPointBankAttributes);
                }
                else
                {
                    returnPointsResponse.status = validateRequestStatus;
                }
            }
            catch
            {
                throw;
            }

            return returnPointsResponse;
        }

        private ReturnPointsSearchResult InitializeReturnPointsResponse()
        {
            ReturnPointsSearchResult returnPointsResponse = null;

            try
            {
                returnPointsResponse = new ReturnPointsSearchResult();
            }
            catch
            {
                throw;
            }

            return returnPointsResponse;
        }

        /// <summary>
        /// Validates the return's order IDs in the same order and with the same rules as the cancel
        /// validation, reading returnOrderInformation instead.
        /// </summary>
        private ServiceStatus ValidateReturnPointsRequest(ReturnPointsSearchOptions searchOptions)
        {
            ServiceStatus validateRequestStatus = null;

            try
            {
                long outLongValue;
                Dictionary<string, string> validationFail;

                if (searchOptions != null && searchOptions.returnDetails != null
                    && searchOptions.returnDetails.returnOrderInformation != null)
                {
                    // "00123" passes and is later sent as 123; "12a" fails with INVALID_DATA_TYPE
                    // naming currentOrderId.
                    if (searchOptions.returnDetails.returnOrderInformation.currentOrderId != null
                        && !long.TryParse(searchOptions.returnDetails.returnOrderInformation.currentOrderId
                        , out outLongValue))
                    {
                        validationFail = new Dictionary<string, string>();
                        validationFail.Add("RequiredFieldName", "currentOrderId");
                        validateRequestStatus = PopulateStatus(ErrorFields.INVALID_DATA_TYPE, validationFail, true);
                        EventServiceHelper.MakeLogEntry("ReturnPoints - currentOrderId", marsEvent, AppDomain.CurrentDomain.FriendlyName
                                                            , "Invalid data type for currentOrderId", Severity.Critical);
                        return validateRequestStatus;
                    }

                    // Reached only when currentOrderId passed, so at most one field is reported
                    // per call.
                    if (searchOptions.returnDetails.returnOrderInformation.originalOrderId != null
                        && !long.TryParse(searchOptions.returnDetails.returnOrderInformation.originalOrderId
                        , out outLongValue))
                    {
                        validationFail = new Dictionary<string, string>();
                        validationFail.Add("RequiredFieldName", "originalOrderId");
                        validateRequestStatus = PopulateStatus(ErrorFields.INVALID_DATA_TYPE, validationFail, true);
                        EventServiceHelper.MakeLogEntry("ReturnPoints - originalOrderId", marsEvent, AppDomain.CurrentDomain.FriendlyName
                                                            , "Invalid data type for originalOrderId", Severity.Critical);
                        return validateRequestStatus;
                    }
                }

                validateRequestStatus = PopulateStatus(ErrorFields.SUCCESS, null, true);
            }
            catch
            {
                throw;
            }

            return validateRequestStatus;
        }

        /// <summary>
        /// Maps return options into the point bank return request. Each detail block is optional
        /// and is copied only when present.
        /// </summary>
        private ReturnPointsRequest BuildReturnPointsRequest(ReturnPointsSearchOptions searchOptions, ApplicationData appData, List<DIYPointBankAttributes> dIYPointBankAttributes)
        {
            ReturnPointsRequest pointBankReturnPointsRequest = null;

            try
            {
                pointBankReturnPointsRequest = new ReturnPointsRequest();

                string userNameAttrValue = GetPointBankAttributeValueByCd("RequestBody_UserName", dIYPointBankAttributes);
                string passwordAttrValue = GetPointBankAttributeValueByCd("RequestBody_Password", dIYPointBankAttributes);
                //Point bank may need Authentication
                if (!string.IsNullOrEmpty(userNameAttrValue) && !string.IsNullOrEmpty(passwordAttrValue))
                {
                    pointBankReturnPointsRequest.authenticate = new Authenticate();
                    pointBankReturnPointsRequest.authenticate.userName = GetPointBankAttributeValueByCd("RequestBody_UserName", dIYPointBankAttributes);
                    // The header-independent body credentials are decrypted here, separately from
                    // any RequestHeader values.
                    pointBankReturnPointsRequest.authenticate.password = AESEncryptionDecryption.DecryptStringFromBytes_Aes(Convert.FromBase64String(passwordAttrValue));
                }

                // The program ID is taken per call from the application data.
                pointBankReturnPointsRequest.programId = appData.GetAttributeValueByCd("ProgramId");

                if (searchOptions != null)
                {
                    if (searchOptions.participantIdentity != null)
                    {
                        pointBankReturnPointsRequest.accountNumber = searchOptions.participantIdentity.accountIdentifier;
                        pointBankReturnPointsRequest.accountPassword = searchOptions.participantIdentity.accountPassword;
                    }

                    if (searchOptions.returnDetails != null)
                    {
                        if (searchOptions.returnDetails.returnInformation != null)
                        {
                            // An absent supplemental cash amount is sent as 0.
                            pointBankReturnPointsRequest.supplementalCashAmount = (searchOptions.returnDetails.returnInformation.supplementalCashAmount != null)
                                ? Convert.ToDecimal(searchOptions.returnDetails.returnInformation.supplementalCashAmount) : 0;
                            // An absent point amount is sent as 0.
                            pointBankReturnPointsRequest.pointReturnAmount = (searchOptions.returnDetails.returnInformation.pointAmount != null)
                                ? Convert.ToInt64(searchOptions.returnDetails.returnInformation.pointAmount) : 0;
                            pointBankReturnPointsRequest.invoiceNumber = searchOptions.returnDetails.returnInformation.invoiceId;
                            // The original transaction ID is passed through as text.
                            pointBankReturnPointsRequest.originalTransactionNumber = searchOptions.returnDetails.returnInformation.originalTransactionId;
                        }

                        if (searchOptions.returnDetails.returnOrderInformation != null)
                        {
                            // Validated IDs convert without error, and null IDs become 0.
                            pointBankReturnPointsRequest.originalOrderNumber = Convert.ToInt64(searchOptions.returnDetails.returnOrderInformation.originalOrderId);
                            pointBankReturnPointsRequest.orderNumber = Convert.ToInt64(searchOptions.returnDetails.returnOrderInformation.currentOrderId);
                        }
                    }
                }
            }
            catch
            {
                throw;
            }

            return pointBankReturnPointsRequest;
        }

        /// <summary>
        /// Maps the return outcome the same way as redemption and cancellation.
        /// </summary>
        private ReturnPointsSearchResult ProcessReturnPointsResponse(ReturnPointsRequest pointBankReturnPointsRequest, ApplicationData appData, IEvent iEvent, DIYPointBank dIYPointBank, List<DIYPointBankAttributes> dIYPointBankAttributes)
        {
            ServiceStatus serviceCallStatus = null;
            ReturnPointsResponse pointBankReturnPointsResponse = null;
            ReturnPointsSearchResult returnPointsSearchResult = null;

            try
            {
                returnPointsSearchResult = new ReturnPointsSearchResult();

                // The call's status decides whether the response is read at all.
                pointBankReturnPointsResponse = InvokePointBankForReturnPoints(pointBankReturnPointsRequest, dIYPointBank, dIYPointBankAttributes, out serviceCallStatus);

                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (pointBankReturnPointsResponse != null)
                    {
                        if (pointBankReturnPointsResponse.error)
                        {
                            returnPointsSearchResult.status = GetMarsStatusFromPointBankResponse(pointBankReturnPointsResponse.errorCode, pointBankReturnPointsResponse.errorMessage);
                        }
                        else
                        {
                            //Populate ReturnPointsSearchResult
                            returnPointsSearchResult.transactionInformation = new TransactionInformation();
                            // The bank's transaction number becomes the reference code.
                            returnPointsSearchResult.transactionInformation.transactionReferenceCode = pointBankReturnPointsResponse.transactionNumber;

                            returnPointsSearchResult.status = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                        }
                    }
                }
                else
                {
                    returnPointsSearchResult.status = serviceCallStatus;
                }
            }
            catch
            {
                throw;
            }

            return returnPointsSearchResult;
        }

        /// <summary>
        /// Performs the return exchange through the ReturnPointsServiceId and ReturnPointsUri
        /// attributes. This is the same endpoint the cancel path uses.
        /// </summary>
        private ReturnPointsResponse InvokePointBankForReturnPoints(ReturnPointsRequest pointBankReturnPointsRequest, DIYPointBank dIYPointBank, List<DIYPointBankAttributes> dIYPointBankAttributes, out ServiceStatus serviceCallStatus)
        {
            ReturnPointsResponse pointBankReturnPointsResponse = null;
            serviceCallStatus = new ServiceStatus();
            HttpClient client = null;

            try
            {
                // The child event is created and recorded before the request is logged.
                InitializeProviderEvent(marsEvent, GetPointBankAttributeValueByCd("ReturnPointsServiceId", dIYPointBankAttributes));
                EventServiceHelper.MakeLogEntry("Sending ReturnPointsRequest to PointBank", providerEvent, AppDomain.CurrentDomain.FriendlyName, MaskSensitiveInfo(SerializeObject(pointBankReturnPointsRequest)), Severity.Informational);
                // Provider_Latency_Start
                providerEvent.StartDateTime = DateTime.Now;

                // A fresh client is built for each return.
                client = BuildHttpClient(dIYPointBank, dIYPointBankAttributes);

                string jsonstrSend = serializer.Serialize(pointBankReturnPointsRequest);
                HttpContent content = new StringContent(jsonstrSend, Encoding.UTF8, "application/json");

                string requestUri = GetPointBankAttributeValueByCd("ReturnPointsUri", dIYPointBankAttributes);

                // Blocks until a response arrives or the configured timeout cancels the request.
                HttpResponseMessage response = client.PostAsync(requestUri, content).Result;
                dynamic apiResult = response.Content.ReadAsAsync<object>().Result;

                if (response.IsSuccessStatusCode)
                {
                    // The success body is mapped by property name.
                    pointBankReturnPointsResponse = serializer.Deserialize<ReturnPointsResponse>(apiResult.ToString());
                }
                else
                {
                    if (apiResult != null)
                    {
                        Response error = serializer.Deserialize<Response>(apiResult.ToString());
                        // An error body becomes an error-flagged response with the bank's code and
                        // message.
                        pointBankReturnPointsResponse = new ReturnPointsResponse { errorMessage = error.errorMessage, errorCode = error.errorCode, error = true };
                    }
                    else
                    {
                        // Without a body, errorCode 0 later maps to UNKNOWN_ERROR.
                        pointBankReturnPointsResponse = new ReturnPointsResponse { errorMessage = response.ReasonPhrase, errorCode = 0, error = true };
                    }
                }

                // Provider_Latency_End
                UpdateProviderEvent(Mode.Complete);

                EventServiceHelper.MakeLogEntry("Received ReturnPointsResponse from PointBank", providerEvent, AppDomain.CurrentDomain.FriendlyName, pointBankReturnPointsResponse, Severity.Informational);

                // This SUCCESS describes the exchange, not whether the points were returned.
                serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
            }
            catch (AggregateException timeoutException) when (timeoutException.InnerException is System.Threading.Tasks.TaskCanceledException)
            {
                // The timeout path closes the event as an error and reports TIMEOUT.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, timeoutException, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            catch (System.Exception systemException)
            {
                // All other exceptions report SUBSYTEM_EXCEPTION.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, systemException, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            finally
            {
                // The client is disposed whatever the outcome.
                if (client != null)
                {
                    client.Dispose();
                }
            }
            return pointBankReturnPointsResponse;
        }
        #endregion

        #region Unimplemented Methods
        /// <summary>
        /// Demographics Method
        /// not implemented
        /// </summary>
        public DemographicsSearchResult Demographics(Obvifen.MMS.Entities.PointsBank.ParticipantIdentity searchOptions, ApplicationData appData, IEvent iEvent)
        {
            DemographicsSearchResult demographicsResponse = null;
            try
            {
                // The caller's event is still stored, so the log entry below and any wrapper error
                // log use this call's event.
                marsEvent = iEvent;
                demographicsResponse = new DemographicsSearchResult();
                // With null parameters the NOT_IMPLEMENTED detail template is used as written.
                demographicsResponse.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                // The whole result object, including its status, is logged at Informational
                // severity.
                EventServiceHelper.MakeLogEntry("DemographicsResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, demographicsResponse, Severity.Informational);
            }
            catch
            {
                throw;
            }
            return demographicsResponse;
        }

        /// <summary>
        /// IssuePoints Method
        /// not implemented
        /// </summary>
        public IssuePointsSearchResult IssuePoints(IssuePointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            IssuePointsSearchResult issuePointsResponse = null;
            try
            {
                // The event is stored before the status is built, as in the implemented
                // operations.
                marsEvent = iEvent;
                issuePointsResponse = new IssuePointsSearchResult();
                issuePointsResponse.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                // No HTTP call and no bank lookup happen on this path, so the DIYPointBankName
                // attribute is not read.
                EventServiceHelper.MakeLogEntry("IssuePointsResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, issuePointsResponse, Severity.Informational);
            }
            catch
            {
                throw;
            }
            return issuePointsResponse;
        }

        /// <summary>
        /// ReversePoints Method
        /// not implemented
        /// </summary>
        public ReversePointsSearchResult ReversePoints(ReversePointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            ReversePointsSearchResult reversePointsResponse = null;
            try
            {
                // The event is stored so the log entry below attaches to this call.
                marsEvent = iEvent;
                reversePointsResponse = new ReversePointsSearchResult();
                reversePointsResponse.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("ReversePointsResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, reversePointsResponse, Severity.Informational);
            }
            catch
            {
                throw;
            }
            return reversePointsResponse;
        }

        /// <summary>
        /// HoldPoints Method
        /// not implemented
        /// </summary>
        public HoldPointsSearchResult HoldPoints(HoldPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            HoldPointsSearchResult holdPointsResponse = null;
            try
            {
                // No configuration is read and no point bank call is made here.
                marsEvent = iEvent;
                holdPointsResponse = new HoldPointsSearchResult();
                holdPointsResponse.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("HoldPointsResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, holdPointsResponse, Severity.Informational);
            }
            catch
            {
                throw;
            }
            return holdPointsResponse;
        }

        /// <summary>
        /// TransactionHistory Method
        /// not implemented
        /// </summary>
        public TransactionSearchResult TransactionHistory(TransactionHistory searchOptions, ApplicationData appData, IEvent iEvent)
        {
            TransactionSearchResult transactionHistoryResponse = null;
            try
            {
                // The event is stored first; the result carries only the NOT_IMPLEMENTED status.
                marsEvent = iEvent;
                transactionHistoryResponse = new TransactionSearchResult();
                transactionHistoryResponse.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("TransactionHistoryResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, transactionHistoryResponse, Severity.Informational);
            }
            catch
            {
                throw;
            }
            return transactionHistoryResponse;
        }

        /// <summary>
        /// ServiceStatusCheck Method
        /// not implemented
        /// </summary>
        public ServiceStausSearchResult ServiceStatusCheck(ServiceStatusCheckSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            ServiceStausSearchResult serviceStatusCheckResponse = null;
            try
            {
                // The event is stored first; the point bank is not contacted.
                marsEvent = iEvent;
                serviceStatusCheckResponse = new ServiceStausSearchResult();
                serviceStatusCheckResponse.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                // The status is logged at Informational, not Critical, severity.
                EventServiceHelper.MakeLogEntry("ServiceStatusCheckResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, serviceStatusCheckResponse, Severity.Informational);
            }
            catch
            {
                throw;
            }
            return serviceStatusCheckResponse;
        }
        #endregion

        #region Backup data
        /// <summary>
        /// Looks up the bank row by name through a stored-procedure data access object, passing the
        /// name under the key PointBankName. If several rows come back the first is used. If none
        /// do, null is returned, which every caller turns into PROCESS_FAILURE.
        /// </summary>
        private DIYPointBank GetDIYPointBankDetailsByPointBankName(string pointBankName)
        {
            List<DIYPointBank> dIYPointBankList = null;
            DIYPointBank dIYPointBank = null;
            var dIYPointBankParm = new Dictionary<string, object>();

            try
            {
                dIYPointBankParm["PointBankName"] = pointBankName;
                // A CommerceFulfillment connection-string entry that is not configured makes this
                // line throw, which the wrapper reports as PROCESS_FAILURE.
                var connectionString = ConfigurationManager.ConnectionStrings["CommerceFulfillment"].ConnectionString;

                DIYPointBankAccessRepository = new SqlStoredProcedureDataAccess<DIYPointBank>();
                // ToList materializes the rows once so that Count and indexing below work on a
                // fixed list.
                dIYPointBankList = DIYPointBankAccessRepository.List(dIYPointBankParm).ToList();

                if (dIYPointBankList.Count != 0)
                {
                    dIYPointBank = dIYPointBankList[0];
                }

                return dIYPointBank;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Loads every attribute row for the bank ID under the key DIYPointBankId. The rows are
        /// returned in the order the data access yields them, and an empty list is returned as is.
        /// </summary>
        private List<DIYPointBankAttributes> GetDIYPointBankAttributesByPointBankID(int pointBankID)
        {
            List<DIYPointBankAttributes> dIYPointBankAttributeList = null;
            var dIYPointBankParm = new Dictionary<string, object>();

            try
            {
                dIYPointBankParm["DIYPointBankId"] = pointBankID;
                var connectionString = ConfigurationManager.ConnectionStrings["CommerceFulfillment"].ConnectionString;

                DIYPointBankAttributesAccessRepository = new SqlStoredProcedureDataAccess<DIYPointBankAttributes>();
                // Row order matters when an attribute name repeats, because the single-value
                // lookup takes the first match.
                dIYPointBankAttributeList = DIYPointBankAttributesAccessRepository.List(dIYPointBankParm).ToList();

                return dIYPointBankAttributeList;
            }
            catch
            {
                throw;
            }

        }

        /// <summary>
        /// Builds a ServiceStatus from an ErrorFields string of the form code|detail
        /// template|status message. The code becomes StatusCode, or 0 if it is not an integer, and
        /// the third part becomes StatusMessage. The detail is added only when
        /// populateDetailedMessage is true. The string needs at least three parts, since splits[2]
        /// is read every time.
        /// </summary>
        private ServiceStatus PopulateStatus(string errorMessage, Dictionary<string, string> parameters, bool populateDetailedMessage)
        {
            int statusCode;
            string statusMessage;
            ServiceStatus serviceStatus = null;

            try
            {
                serviceStatus = new ServiceStatus();
                // DetailedMessage is created even when it will stay empty, so callers never see it
                // null.
                serviceStatus.DetailedMessage = new System.Collections.ObjectModel.Collection<string>();

                string[] splits = errorMessage.Split('|');

                if (splits.Length > 0)
                {
                    // For example, a leading part of "404" gives 404, and a leading part of "abc"
                    // gives 0.
                    serviceStatus.StatusCode = (Int32.TryParse(splits[0], out statusCode)) ? statusCode : 0;
                    if (populateDetailedMessage)
                    {
                        // The detail template is the second pipe-separated part.
                        statusMessage = splits[1];

                        if (parameters != null)
                        {
                            foreach (var parameter in parameters)
                            {
                                // Keys are replaced as bare text, then braces are removed. For
                                // example, "Call {ExternalServiceCallName} failed" with
                                // ExternalServiceCallName=DIYPointBankREST becomes "Call
                                // DIYPointBankREST failed". A key inside another word is replaced
                                // too, and braces go only when at least one parameter exists.
                                statusMessage = statusMessage.Replace(parameter.Key, parameter.Value);
                                statusMessage = statusMessage.Replace("{", "");
                                statusMessage = statusMessage.Replace("}", "");
                            }
                        }

                        serviceStatus.DetailedMessage.Add(statusMessage);
                    }
                    // The status message is the third part, taken whether or not details were
                    // requested.
                    serviceStatus.StatusMessage = splits[2];
                }
            }
            catch
            {
                throw;
            }
            return serviceStatus;
        }

        /// <summary>
        /// Maps the point bank's numeric errorCode onto a host ErrorFields status, and always keeps
        /// the bank's own text as DisplayMessage. Several codes share a status: 1 and 2 give
        /// PARTICIPANT_ERROR, and 3 and 7 give PAYMENT_POINTS_ERROR. Any unlisted code, including
        /// the 0 used for HTTP errors without a body, takes the default case.
        /// </summary>
        private ServiceStatus GetMarsStatusFromPointBankResponse(int errorCode, string publicMessage)
        {
            ServiceStatus serviceStatus = null;

            try
            {
                switch (errorCode)
                {
                    case 1: // Point Bank - ParticipantFieldMissingError; SERVICE SEL - ParticipantError
                        serviceStatus = PopulateStatus(ErrorFields.PARTICIPANT_ERROR, null, true);
                        serviceStatus.DisplayMessage = publicMessage;
                        break;
                    case 2: // Point Bank - ParticipantAddressError; SERVICE SEL - ParticipantError
                        serviceStatus = PopulateStatus(ErrorFields.PARTICIPANT_ERROR, null, true);
                        serviceStatus.DisplayMessage = publicMessage;
                        break;
                    case 3: // Point Bank - PointValueFormatError/NegativePointValueError; SERVICE SEL - PaymentPointsError
                        serviceStatus = PopulateStatus(ErrorFields.PAYMENT_POINTS_ERROR, null, true);
                        serviceStatus.DisplayMessage = publicMessage;
                        break;
                    case 4: // Point Bank - RedeemPointsFieldMissingError; SERVICE SEL - OrderRequired
                        serviceStatus = PopulateStatus(ErrorFields.ORDER_REQUIRED, null, true);
                        serviceStatus.DisplayMessage = publicMessage;
                        break;
                    case 5: // Point Bank - FailoverAddressText; SERVICE SEL - Failover
                        serviceStatus = PopulateStatus(ErrorFields.FAILOVER_SUCCESS, null, true);
                        serviceStatus.DisplayMessage = publicMessage;
                        break;
                    case 6: // Point Bank - SelfFunded; SERVICE SEL - PaymentError
                        serviceStatus = PopulateStatus(ErrorFields.PAYMENT_ERROR, null, true);
                        serviceStatus.DisplayMessage = publicMessage;
                        break;
                    case 7: // Point Bank - NotEnoughPoints; SERVICE SEL - PaymentPointsError
                        serviceStatus = PopulateStatus(ErrorFields.PAYMENT_POINTS_ERROR, null, true);
                        serviceStatus.DisplayMessage = publicMessage;
                        break;
                    case 99: // Point Bank - SystemError; SERVICE SEL - SubsystemException
                        serviceStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, null, true);
                        serviceStatus.DisplayMessage = publicMessage;
                        break;
                    default:// not yet defined -- UnknownError
                        // The default case leaves DetailedMessage empty, while StatusCode and
                        // StatusMessage still come from UNKNOWN_ERROR.
                        serviceStatus = PopulateStatus(ErrorFields.UNKNOWN_ERROR, null, false);
                        serviceStatus.DisplayMessage = publicMessage;
                        break;
                }
            }
            catch
            {
                throw;
            }

            return serviceStatus;
        }

        /// <summary>
        /// Reads the integer before the first pipe of an ErrorFields string as a long, for
        /// comparison with ServiceStatus.StatusCode. For example, "17|x|y" gives 17. Blank input or
        /// a non-numeric prefix gives 0.
        /// </summary>
        private long GetStatusCodeFromErrorMessage(string errorMessage)
        {
            long statusCode = 0;

            try
            {
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    string[] splits = errorMessage.Split('|');
                    if (splits.Length > 0)
                    {
                        // TryParse leaves statusCode at 0 when it fails, so no exception is thrown
                        // for bad text.
                        long.TryParse(splits[0], out statusCode);
                    }
                }
            }
            catch
            {
                throw;
            }

            return statusCode;
        }

        /// <summary>
        /// Creates the child event for one outbound call and stores it in providerEvent. It records
        /// the event once in Request mode through EventServiceHelper.CreateEvent.
        /// UpdateProviderEvent later records the same event again with an end time and its final
        /// mode.
        /// </summary>
        private void InitializeProviderEvent(IEvent parentEvent, string serviceId)
        {
            try
            {
                //Latency_Provider_Start
                providerEvent = InitializeEvent(serviceId, marsEvent.ClientName, parentEvent);
                // InitializeEvent always creates an MMSEvent, so this cast returns the same
                // object.
                var eventToMessage = providerEvent as MMSEvent;
                EventServiceHelper.CreateEvent(eventToMessage);

            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Builds a child event linked to the parent. It gets a new EventID, the parent's
        /// TransactionID, and the given ServiceID and ClientName, and starts in Request mode.
        /// </summary>
        private IEvent InitializeEvent(string serviceId, string clientName, IEvent parentEvent)
        {
            IEvent iEvent = null;

            try
            {
                iEvent = new MMSEvent();
                // A parent that is not an MMSEvent gives a null ParentEvent, but TransactionID is
                // still copied so the child shares the caller's transaction.
                iEvent.ParentEvent = parentEvent as MMSEvent;
                // A fresh GUID per outbound call keeps each provider event distinct within the
                // transaction.
                iEvent.EventID = Guid.NewGuid();
                iEvent.TransactionID = parentEvent.TransactionID;
                // An empty or non-numeric service ID attribute makes Convert.ToInt32 throw
                // FormatException here.
                iEvent.ServiceID = Convert.ToInt32(serviceId);
                iEvent.ClientName = clientName;
                // This start time is overwritten by the invoke method just before the client is
                // built, so latency excludes event creation and request logging.
                iEvent.StartDateTime = DateTime.Now;
                iEvent.Mode = Mode.Request;
            }
            catch
            {
                throw;
            }

            return iEvent;
        }

        private void UpdateProviderEvent(Mode mode)
        {
            try
            {
                // The gap between this time and the StartDateTime set in the invoke method is the
                // recorded provider latency.
                providerEvent.EndDateTime = DateTime.Now;
                providerEvent.Mode = mode;
                var eventToMessage = providerEvent as MMSEvent;
                // The event is recorded a second time, now with its end time and its Complete or
                // Error mode.
                EventServiceHelper.CreateEvent(eventToMessage);
            }
            catch
            {
                throw;
            }
        }

        // Gets the first value
        private string GetPointBankAttributeValueByCd(string attrCd, List<DIYPointBankAttributes> dIYPointBankAttributes)
        {
            // Returns string.Empty rather than null when no row matches. Callers can therefore
            // test with IsNullOrEmpty, while Convert.ToInt32 of an absent numeric attribute throws
            // FormatException.
            string attrValue = string.Empty;

            try
            {
                foreach (DIYPointBankAttributes attr in dIYPointBankAttributes)
                {
                    // Names are compared with ==, an ordinal, case-sensitive match, so "timeout"
                    // would not find "TimeOut".
                    if (attr.AttributeName == attrCd)
                    {
                        attrValue = attr.Value;
                        break;
                    }
                }
            }
            catch
            {
                throw;
            }

            return attrValue;
        }

        // Gets all values
        private void GetPointBankAttributeValueByCd(string attrCd, List<DIYPointBankAttributes> dIYPointBankAttributes, out string[] attrValues)
        {
            try
            {
                List<string> attrValueList = new List<string>();
                // Collects every matching value in row order. The array is empty, never null, when
                // nothing matches; BuildHttpClient reads several RequestHeader rows this way.
                foreach (DIYPointBankAttributes attr in dIYPointBankAttributes)
                {
                    if (attr.AttributeName == attrCd)
                    {
                        attrValueList.Add(attr.Value);
                    }
                }

                attrValues = attrValueList.ToArray();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Creates the client from the bank row and its attributes, adding an optional client
        /// certificate, the timeout, optional default headers and the base address. The caller owns
        /// the client and disposes it.
        /// </summary>
        private HttpClient BuildHttpClient(DIYPointBank dIYPointBank, List<DIYPointBankAttributes> dIYPointBankAttributes)
        {
            HttpClient client = null;
            string url = "";
            try
            {
                // Only banks flagged CertificateRequired get a handler with a client certificate.
                // All others use a default HttpClient.
                if (dIYPointBank.CertificateRequired)
                {
                    X509Store store;

                    // Only the exact text CurrentUser selects the current user's store. Any other
                    // value, or no setting at all, selects LocalMachine.
                    if (ConfigurationManager.AppSettings["X509StoreLocation"] == "CurrentUser")
                    {
                        store = new X509Store(StoreLocation.CurrentUser); //CurrentUser
                    }
                    else
                    {
                        store = new X509Store(StoreLocation.LocalMachine); //LocalMachine
                    }

                    store.Open(OpenFlags.ReadOnly);
                    X509Certificate2 validCert = null;
                    // validOnly true leaves out certificates that fail validation. Subject-name
                    // search matches text contained in the subject, so when several match, the
                    // first is used.
                    var certCollection = store.Certificates.Find(X509FindType.FindBySubjectName, GetPointBankAttributeValueByCd("Cert_SubjectName", dIYPointBankAttributes), true);
                    // The found certificates stay usable after the store is closed.
                    store.Close();

                    if (certCollection.Count > 0)
                    {
                        validCert = certCollection[0];
                    }

                    // WebRequestHandler presents the found certificate during the TLS handshake
                    // for every request this client sends.
                    var handler = new WebRequestHandler
                    {
                        ClientCertificates = { validCert }
                    };

                    client = new HttpClient(handler);
                }
                else
                {
                    client = new HttpClient();
                }

                // TimeOut is in milliseconds, so "30000" gives 30 seconds. An absent attribute is
                // an empty string, which Convert.ToInt32 rejects with FormatException.
                client.Timeout = TimeSpan.FromMilliseconds(Convert.ToInt32(GetPointBankAttributeValueByCd("TimeOut", dIYPointBankAttributes)));

                // Accepts true or false in any letter case. An absent or unparsable value counts
                // as false, so headers are added only on an explicit true.
                bool hasRequestHeaders = bool.TryParse(GetPointBankAttributeValueByCd("HasRequestHeaders", dIYPointBankAttributes), out hasRequestHeaders) ? hasRequestHeaders : false;
                if (hasRequestHeaders)
                {
                    String[] requestHeaderNameValuePairs;

                    // Every RequestHeader row is read, so several headers can be configured under
                    // the same attribute name.
                    GetPointBankAttributeValueByCd("RequestHeader", dIYPointBankAttributes, out requestHeaderNameValuePairs);
                    if (requestHeaderNameValuePairs != null && requestHeaderNameValuePairs.Count() > 0)
                    {
                        int pipeDelimeterIndex;

                        foreach (string requestHeaderNameValuePair in requestHeaderNameValuePairs)
                        {
                            pipeDelimeterIndex = requestHeaderNameValuePair.IndexOf('|');
                            // Each value has the form name|Base64 ciphertext and is split at the
                            // first pipe. "X-Key|<Base64 text>" adds a header named X-Key whose
                            // value is the decrypted text. A value with no pipe makes Substring
                            // throw.
                            client.DefaultRequestHeaders.Add(requestHeaderNameValuePair.Substring(0, pipeDelimeterIndex),
                                                                AESEncryptionDecryption.DecryptStringFromBytes_Aes(Convert.FromBase64String(requestHeaderNameValuePair.Substring(pipeDelimeterIndex + 1))));
                        }
                    }
                }
                
                // The bank row's address becomes the base for the relative request URIs read from
                // the attributes.
                url = dIYPointBank.PointBankAddress;

                // An address that is not an absolute URI makes the Uri constructor throw, and the
                // invoke method then reports SUBSYTEM_EXCEPTION.
                client.BaseAddress = new Uri(url);
            }
            catch
            {
                throw;
            }

            return client;
        }

        /// <summary>
        /// Blanks configured XML elements in a serialized request before it is logged. The
        /// SensitiveInfo app setting lists entries of the form namespace|xpath|depth|action,
        /// separated by semicolons. Text that does not parse as XML is returned unchanged.
        /// Exceptions during masking are swallowed, and whatever maskedMessage holds at that point
        /// is returned.
        /// </summary>
        private string MaskSensitiveInfo(string message)
        {
            var sensitiveInfo = string.Empty;
            string[] entries = null, entryParts = null;
            string nameSpace = string.Empty, xpath = string.Empty, strDepth = string.Empty, action = string.Empty;
            int depth = 0;
            string maskedMessage = string.Empty;
            XElement rootNode;
            try
            {
                if (!string.IsNullOrWhiteSpace(message))
                {
                    try
                    {
                        // Parsing first decides whether masking applies at all. Non-XML text, such
                        // as JSON, leaves by the inner catch unchanged.
                        rootNode = XElement.Parse(message);
                    }
                    catch
                    {
                        return message;
                    }

                    // The reader is created only to supply a name table for the namespace manager;
                    // it never reads the message.
                    XmlReader reader = XmlReader.Create(new System.IO.StringReader(message));

                    if (ConfigurationManager.AppSettings["SensitiveInfo"] != null)
                        sensitiveInfo = ConfigurationManager.AppSettings["SensitiveInfo"];

                    if (!string.IsNullOrWhiteSpace(sensitiveInfo) && reader != null)
                    {
                        XmlNameTable nameTable = reader.NameTable;
                        XmlNamespaceManager nameSpaceManager = new XmlNamespaceManager(nameTable);

                        // Entries are separated by semicolons. An empty entry, for example after a
                        // trailing semicolon, has fewer than four parts and is skipped.
                        entries = sensitiveInfo.Split(';');

                        if (entries != null && entries.Length > 0)
                        {
                            foreach (string entry in entries)
                            {
                                entryParts = entry.Split('|');
                                // Entries with fewer than four pipe-separated parts are ignored,
                                // as are entries whose depth is not an integer.
                                if (entryParts != null && entryParts.Length > 3)
                                {
                                    nameSpace = entryParts[0];
                                    xpath = entryParts[1];
                                    strDepth = entryParts[2];
                                    action = entryParts[3];
                                    if (int.TryParse(strDepth, out depth))
                                    {
                                        IEnumerable<XElement> matchedNodes;
                                        if (!string.IsNullOrEmpty(nameSpace))
                                        {
                                            // The prefix a is rebound on each entry that has a
                                            // namespace, so every entry uses its own namespace.
                                            nameSpaceManager.AddNamespace("a", nameSpace);
                                            // a: is inserted after every slash. For example,
                                            // namespace urn:n with xpath authenticate/password
                                            // becomes //a:authenticate/a:password, which searches
                                            // the whole tree.
                                            xpath = xpath.Replace("/", "/a:");

                                            matchedNodes = rootNode.XPathSelectElements("//a:" + xpath, nameSpaceManager);
                                        }
                                        else
                                        {
                                            // Without a namespace the xpath is evaluated as
                                            // written, relative to the root element.
                                            matchedNodes = rootNode.XPathSelectElements(xpath, nameSpaceManager);
                                        }

                                        if (matchedNodes != null)
                                        { 
                                            // Depth counts the element and its ancestors, so the
                                            // root is 1 and a grandchild of the root is 3. Only
                                            // matches at exactly that depth are changed.
                                            var nodesAtDepth = matchedNodes.Where(xe => xe.AncestorsAndSelf().Count().Equals(depth));
                                            foreach (var node in nodesAtDepth)
                                            {
                                                // CLEAR is the only action that changes anything.
                                                // Entries with any other action select nodes but
                                                // leave them as they are.
                                                if (node != null && action == "CLEAR")
                                                {
                                                    Clear(node);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // The result is the modified tree written back out, so whitespace and
                        // formatting can differ from the input.
                        maskedMessage = rootNode.ToString();
                    }
                }
            }
            catch
            {
                //do nothing
            }
            return maskedMessage;
        }

        private void Clear(XElement node)
        {
            if (node != null)
            {
                // Setting Value replaces all of the element's content, child elements included,
                // with empty text. The element's attributes are kept.
                node.Value = string.Empty;
            }
        }

        /// <summary>
        /// Produces the XML text used only for logging requests. XmlSerializer works over the
        /// object's runtime type, and the result has the XML declaration removed. A null object
        /// gives an empty string.
        /// </summary>
        private static string SerializeObject(object objToSerialize)
        {
            System.Xml.Serialization.XmlSerializer serializer = null;
            System.IO.StringWriter writer = null;
            System.Xml.Serialization.XmlSerializerNamespaces ns = null;
            string messagePayloadDetailsString = string.Empty;
            try
            {
                if (objToSerialize != null)
                {
                    serializer = new System.Xml.Serialization.XmlSerializer(objToSerialize.GetType());
                    ns = new System.Xml.Serialization.XmlSerializerNamespaces();
                    // Mapping the empty prefix to the empty namespace keeps XmlSerializer from
                    // adding its default xsi and xsd namespace declarations to the root element.
                    ns.Add("", "");
                    writer = new System.IO.StringWriter();
                    serializer.Serialize(writer, objToSerialize, ns);

                    //Removed the xml declaration
                    messagePayloadDetailsString = writer.ToString();
                    // The declaration ends at the first "?>"; the newline after it is CRLF on
                    // Windows and LF under Mono, so it is trimmed whatever its length.
                    messagePayloadDetailsString = messagePayloadDetailsString.Substring(messagePayloadDetailsString.IndexOf("?>") + 2).TrimStart();

                }
            }
            catch
            {
                throw;
            }
            return messagePayloadDetailsString;
        }

        ~DIYPointBankRESTService()
        {
            // Runs only when the object is collected without Dispose having been called, since
            // Dispose suppresses finalization.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Finalization is no longer needed once Dispose(true) has run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The instance holds nothing that needs releasing here. The method only marks it disposed,
        /// and a second call finds the flag set and does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposeManagedResources)
        {
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }
        #endregion
    }
}
