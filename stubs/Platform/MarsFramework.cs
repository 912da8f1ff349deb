// Stand-in for the loyalty platform's MarsFramework assemblies: only the members the adapter
// calls, so that it builds and runs outside the platform.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using MarsFramework.Entities;
using MarsFramework.Helpers;
using Newtonsoft.Json;
using Obvifen.MMS.Entities;
using Obvifen.MMS.Entities.PointsBank;
using Obvifen.MMS.Entities.Performance;
using Obvifen.MMS.Entities.Performance.Interfaces;

namespace MarsFramework
{
    /// <summary>
    /// Platform statuses as "code|detail|message"; the detail may hold {placeholders}.
    /// </summary>
    public static class ErrorFields
    {
        public const string SUCCESS = "1|The request was processed.|Success";
        public const string PROCESS_FAILURE = "2|{ExternalServiceCallName} failed with error {ErrorCode}: {ErrorDescription}|Process Failure";
        public const string PARTICIPANT_ERROR = "3|The participant could not be identified.|Participant Error";
        public const string INVALID_DATA_TYPE = "4|{RequiredFieldName} has an invalid data type.|Invalid Data Type";
        public const string NOT_IMPLEMENTED = "5|The point bank does not offer this operation.|Not Implemented";
        public const string TIMEOUT = "6|The point bank did not answer in time.|Timeout";
        public const string SUBSYTEM_EXCEPTION = "7|The point bank could not be reached or failed.|Subsystem Exception";
        public const string PAYMENT_POINTS_ERROR = "8|The point amount cannot be used.|Payment Points Error";
        public const string ORDER_REQUIRED = "9|Order details are required.|Order Required";
        public const string FAILOVER_SUCCESS = "10|The request was served by the failover address.|Failover Success";
        public const string PAYMENT_ERROR = "11|The account cannot pay with points.|Payment Error";
        public const string UNKNOWN_ERROR = "12|The point bank answered with an unknown error.|Unknown Error";
    }
}

namespace MarsFramework.Entities
{
    public class ApplicationData
    {
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();

        /// <summary>Null when the application has no attribute of that code.</summary>
        public string GetAttributeValueByCd(string attributeCd)
        {
            string value;
            return Attributes.TryGetValue(attributeCd, out value) ? value : null;
        }
    }

    /// <summary>What the platform hands to every operation of a point bank adapter.</summary>
    public class ImplementationDataObject
    {
        public object MethodData { get; set; }
        public ApplicationData appData { get; set; }
        public IEvent iEvent { get; set; }
    }
}

namespace MarsFramework.Interfaces
{
    public interface IPointsBankImpl : IDisposable
    {
        PointBalanceSearchResult PointBalance(ImplementationDataObject data);
        AccountInfoSearchResult AccountInfo(ImplementationDataObject data);
        DemographicsSearchResult Demographics(ImplementationDataObject data);
        RedeemPointsSearchResult RedeemPoints(ImplementationDataObject data);
        CancelPointsSearchResult CancelPoints(ImplementationDataObject data);
        ReturnPointsSearchResult ReturnPoints(ImplementationDataObject data);
        IssuePointsSearchResult IssuePoints(ImplementationDataObject data);
        ReversePointsSearchResult ReversePoints(ImplementationDataObject data);
        HoldPointsSearchResult HoldPoints(ImplementationDataObject data);
        TransactionSearchResult TransactionHistory(ImplementationDataObject data);
        ServiceStausSearchResult ServiceStatusCheck(ImplementationDataObject data);
    }
}

namespace MarsFramework.Cryptography
{
    public static class AESEncryptionDecryption
    {
        /// <summary>AES (CBC, PKCS7) with the Base64 key and IV of appSettings AESKey and AESIV.</summary>
        public static string DecryptStringFromBytes_Aes(byte[] cipherText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(ConfigurationManager.AppSettings["AESKey"]);
                aes.IV = Convert.FromBase64String(ConfigurationManager.AppSettings["AESIV"]);
                using (var decryptor = aes.CreateDecryptor())
                using (var reader = new StreamReader(new CryptoStream(new MemoryStream(cipherText), decryptor, CryptoStreamMode.Read)))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}

namespace MarsFramework.Helpers
{
    public enum Severity { Informational, Warning, Critical }

    /// <summary>Writes each log entry and event as one line to standard error.</summary>
    public static class EventServiceHelper
    {
        public static void MakeLogEntry(string title, IEvent iEvent, string source, object message, Severity severity)
        {
            string text = message as string ?? JsonConvert.SerializeObject(message);
            Write(severity + " " + title, iEvent, source + ": " + string.Concat(text.Split('\r', '\n').Select(line => line.Trim())));
        }

        public static void MakeLogEntry(string title, IEvent iEvent, Exception exception, string source, Severity severity)
        {
            Write(severity + " " + title, iEvent, source + ": " + exception.GetType().Name + ": " + exception.GetBaseException().Message);
        }

        public static void CreateEvent(MMSEvent mmsEvent)
        {
            string latency = mmsEvent.EndDateTime.HasValue ? " latency " + (mmsEvent.EndDateTime.Value - mmsEvent.StartDateTime).TotalMilliseconds + " ms" : "";
            Write("Event " + mmsEvent.Mode, mmsEvent, "service " + mmsEvent.ServiceID + " client " + mmsEvent.ClientName + latency);
        }

        private static void Write(string title, IEvent iEvent, string text)
        {
            Console.Error.WriteLine("{0:O} [{1}/{2}] {3} - {4}", DateTime.Now, iEvent == null ? (Guid?)null : iEvent.TransactionID, iEvent == null ? (Guid?)null : iEvent.EventID, title, text);
        }
    }
}
