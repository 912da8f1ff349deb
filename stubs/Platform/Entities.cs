// Stand-in for the loyalty platform's Obvifen.MMS.Entities assemblies: the types the adapter
// reads and fills, with only the members it uses.
using System;
using System.Collections.ObjectModel;
using Obvifen.MMS.Entities;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.Participant;
using Obvifen.MMS.Entities.Performance;
using Obvifen.MMS.Entities.Performance.Interfaces;

namespace Obvifen.MMS.Entities
{
    public class TransactionInformation
    {
        public string transactionReferenceCode { get; set; }
    }

    public class AccountParm
    {
        public string parmName { get; set; }
        public string parmValue { get; set; }
    }
}

namespace Obvifen.MMS.Entities.Core
{
    public class ServiceStatus
    {
        public int StatusCode { get; set; }
        public string StatusMessage { get; set; }
        public Collection<string> DetailedMessage { get; set; }
        public string DisplayMessage { get; set; }
    }
}

namespace Obvifen.MMS.Entities.Performance.Interfaces
{
    public interface IEvent
    {
        Guid EventID { get; set; }
        Guid TransactionID { get; set; }
        MMSEvent ParentEvent { get; set; }
        int ServiceID { get; set; }
        string ClientName { get; set; }
        DateTime StartDateTime { get; set; }
        DateTime? EndDateTime { get; set; }
        Mode Mode { get; set; }
    }
}

namespace Obvifen.MMS.Entities.Performance
{
    public enum Mode { Request, Complete, Error }

    public class MMSEvent : IEvent
    {
        public Guid EventID { get; set; }
        public Guid TransactionID { get; set; }
        public MMSEvent ParentEvent { get; set; }
        public int ServiceID { get; set; }
        public string ClientName { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime? EndDateTime { get; set; }
        public Mode Mode { get; set; }
    }
}

namespace Obvifen.MMS.Entities.Participant
{
    public enum PhoneType { Day, Night, Mobile }

    public class Address
    {
        public string addressLine1 { get; set; }
        public string addressLine2 { get; set; }
        public string city { get; set; }
        public string stateProvince { get; set; }
        public string countryCode { get; set; }
        public string postalCode { get; set; }
    }

    public class ContactName
    {
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string middleInitial { get; set; }
    }

    public class ContactNumber
    {
        public string phoneNumber { get; set; }
        public PhoneType phoneType { get; set; }
    }

    public class ParticipantDemographics
    {
        public string emailAddress { get; set; }
        public ContactName contactName { get; set; }
        public Collection<Address> addresses { get; set; }
        public Collection<ContactNumber> contactNumbers { get; set; }
    }

    public class IndividualInformation
    {
        public ParticipantDemographics contactInformation { get; set; }
    }
}

namespace Obvifen.MMS.Entities.PointsBank
{
    public class ParticipantIdentity
    {
        public string accountIdentifier { get; set; }
        public string accountPassword { get; set; }
        public Collection<AccountParm> accountParms { get; set; }
    }

    public class ParticipantPointBalance
    {
        public string pointBalance { get; set; }
    }

    public class ParticipantConfigurations
    {
        public bool? allowRedemption { get; set; }
    }

    public class Participant
    {
        public ParticipantIdentity participantIdentity { get; set; }
        public ParticipantPointBalance pointBalance { get; set; }
        public ParticipantConfigurations participantConfigurations { get; set; }
        public IndividualInformation contactInformation { get; set; }
    }

    public class OrderInformation
    {
        public string currentOrderId { get; set; }
        public decimal? orderTotalAmount { get; set; }
    }

    public class ReturnOrderInformation
    {
        public string currentOrderId { get; set; }
        public string originalOrderId { get; set; }
    }

    public class RedemptionInformation
    {
        public long? pointAmount { get; set; }
        public decimal? supplementalCashAmount { get; set; }
        public string invoiceId { get; set; }
    }

    public class ReturnInformation : RedemptionInformation
    {
        public string originalTransactionId { get; set; }
    }

    public class RedemptionDetails
    {
        public OrderInformation orderInformation { get; set; }
        public RedemptionInformation redemptionInformation { get; set; }
    }

    public class CancelDetails
    {
        public ReturnOrderInformation cancelOrderInformation { get; set; }
        public ReturnInformation cancelInformation { get; set; }
    }

    public class ReturnDetails
    {
        public ReturnOrderInformation returnOrderInformation { get; set; }
        public ReturnInformation returnInformation { get; set; }
    }

    public class RedeemPointsSearchOptions
    {
        public ParticipantIdentity participantIdentity { get; set; }
        public RedemptionDetails redemptionDetails { get; set; }
    }

    public class CancelPointsSearchOptions
    {
        public ParticipantIdentity participantIdentity { get; set; }
        public CancelDetails cancelDetails { get; set; }
    }

    public class ReturnPointsSearchOptions
    {
        public ParticipantIdentity participantIdentity { get; set; }
        public ReturnDetails returnDetails { get; set; }
    }

    public class IssuePointsSearchOptions { }
    public class ReversePointsSearchOptions { }
    public class HoldPointsSearchOptions { }
    public class TransactionHistory { }
    public class ServiceStatusCheckSearchOptions { }

    public abstract class SearchResult
    {
        public ServiceStatus status { get; set; }
    }

    public class PointBalanceSearchResult : SearchResult
    {
        public Participant participant { get; set; }
    }

    public class AccountInfoSearchResult : SearchResult
    {
        public Participant participant { get; set; }
    }

    public class RedeemPointsSearchResult : SearchResult
    {
        public TransactionInformation transactionInformation { get; set; }
    }

    public class CancelPointsSearchResult : SearchResult
    {
        public TransactionInformation transactionInformation { get; set; }
    }

    public class ReturnPointsSearchResult : SearchResult
    {
        public TransactionInformation transactionInformation { get; set; }
    }

    public class DemographicsSearchResult : SearchResult { }
    public class IssuePointsSearchResult : SearchResult { }
    public class ReversePointsSearchResult : SearchResult { }
    public class HoldPointsSearchResult : SearchResult { }
    public class TransactionSearchResult : SearchResult { }
    public class ServiceStausSearchResult : SearchResult { }
}
