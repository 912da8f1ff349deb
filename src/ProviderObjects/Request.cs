/*
 * Base request serialized with Newtonsoft under camelCase JSON names, carrying credentials,
 * account number, password and program id that every derived request inherits.
 */
using Newtonsoft.Json;

namespace DIYPointBankREST.ProviderObjects
{
	public class Request
	{
		[JsonProperty("authenticate")]
		public Authenticate authenticate { get; set; }
		[JsonProperty("accountNumber")]
		public string accountNumber { get; set; }
		[JsonProperty("accountPassword")]
		public string accountPassword { get; set; }
		[JsonProperty("programId")]
		public string programId { get; set; }
	}
}
