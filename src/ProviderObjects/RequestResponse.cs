/*
 * Defines the JSON payloads exchanged with a points provider: each request type extends Request
 * and so carries the same credentials and account fields, and each response type extends Response,
 * so any reply can be checked for error, errorCode and errorMessage before its payload is read. A
 * return points back to an earlier redemption through its transaction and order numbers.
 */
using Newtonsoft.Json;

namespace DIYPointBankREST.ProviderObjects
{
	/// <summary>
	/// Newtonsoft leaves fields missing from the JSON at their defaults, so a reply without error
	/// reads as false and without errorCode as 0.
	/// </summary>
	public class Response
	{
		[JsonProperty("error")]
		public bool error { get; set; }
		[JsonProperty("errorCode")]
		public int errorCode { get; set; }
		[JsonProperty("errorMessage")]
		public string errorMessage { get; set; }
	}

	/// <summary>
	/// The balance and redeem flag are nullable, so an absent value stays null rather than turning
	/// into 0 or false.
	/// </summary>
	public class Account
	{
		[JsonProperty("accountNumber")]
		public string accountNumber { get; set; }
		[JsonProperty("pointBalance")]
		public long? pointBalance { get; set; }
		[JsonProperty("allowRedeem")]
		public bool? allowRedeem { get; set; }
		[JsonProperty("segment")]
		public string segment { get; set; }
		[JsonProperty("subSegment")]
		public string subSegment { get; set; }

	}

	/// <summary>
	/// Adds no fields; the type alone tells which call is meant, and it serializes to the same JSON
	/// as Request.
	/// </summary>
	public class AccountInfoRequest : Request
	{
		
	}

	public class AccountInfoResponse : Response
	{
		[JsonProperty("account")]
		public Account account { get; set; }
		[JsonProperty("participant")]
		public Participant participant { get; set; }
	}

	public class Authenticate
	{
		[JsonProperty("userName")]
		public string userName { get; set; }
		[JsonProperty("password")]
		public string password { get; set; }
	}


	public class Participant
	{
		[JsonProperty("firstName")]
		public string firstName { get; set; }
		[JsonProperty("lastName")]
		public string lastName { get; set; }
		[JsonProperty("middleInitial")]
		public string middleInitial { get; set; }
		[JsonProperty("emailAddress")]
		public string emailAddress { get; set; }
		[JsonProperty("dayPhoneNumber")]
		public string dayPhoneNumber { get; set; }
		[JsonProperty("nightPhoneNumber")]
		public string nightPhoneNumber { get; set; }
		[JsonProperty("mobilePhoneNumber")]
		public string mobilePhoneNumber { get; set; }
		[JsonProperty("addressLine1")]
		public string addressLine1 { get; set; }
		[JsonProperty("addressLine2")]
		public string addressLine2 { get; set; }
		[JsonProperty("city")]
		public string city { get; set; }
		[JsonProperty("stateProvince")]
		public string stateProvince { get; set; }
		[JsonProperty("countryCode")]
		public string countryCode { get; set; }
		[JsonProperty("postalCode")]
		public string postalCode { get; set; }
	}

	public class PointBalanceRequest : Request
	{
		
	}

	/// <summary>
	/// accountNumber appears both at the top level and inside account; they are separate JSON
	/// properties and nothing here keeps them equal.
	/// </summary>
	public class PointBalanceResponse : Response
	{
		[JsonProperty("accountNumber")]
		public string accountNumber { get; set; }
		[JsonProperty("account")]
		public Account account { get; set; }
	}

	/// <summary>
	/// Points are whole numbers (long) while supplementalCashAmount is decimal, so cash keeps its
	/// fraction; null fields are written as JSON null under default serializer settings.
	/// </summary>
	public class RedeemPointsRequest : Request
	{
		[JsonProperty("orderTotalAmount")]
		public long? orderTotalAmount { get; set; }
		[JsonProperty("pointRedemptionAmount")]
		public long? pointRedemptionAmount { get; set; }
		[JsonProperty("supplementalCashAmount")]
		public decimal? supplementalCashAmount { get; set; }
		[JsonProperty("invoiceNumber")]
		public string invoiceNumber { get; set; }
		[JsonProperty("orderNumber")]
		public long? orderNumber { get; set; }
	}

	public class RedeemPointsResponse : Response
	{
		[JsonProperty("transactionNumber")]
		public string transactionNumber { get; set; }
	}

	/// <summary>
	/// originalTransactionNumber is a string, like the transactionNumber in RedeemPointsResponse,
	/// so that value can be passed back unchanged.
	/// </summary>
	public class ReturnPointsRequest : Request
	{
		[JsonProperty("originalOrderNumber")]
		public long? originalOrderNumber { get; set; }
		[JsonProperty("originalTransactionNumber")]
		public string originalTransactionNumber { get; set; }
		[JsonProperty("pointReturnAmount")]
		public long? pointReturnAmount { get; set; }
		[JsonProperty("supplementalCashAmount")]
		public decimal? supplementalCashAmount { get; set; }
		[JsonProperty("invoiceNumber")]
		public string invoiceNumber { get; set; }
		[JsonProperty("orderNumber")]
		public long? orderNumber { get; set; }

		public ReturnPointsRequest()
		{
		}
	}

	public class ReturnPointsResponse : Response
	{
		[JsonProperty("transactionNumber")]
		public string transactionNumber { get; set; }
	}
}
