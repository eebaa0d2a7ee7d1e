/*
 * Backend reply envelope; IsOk needs Status 1 and both error fields null, and stays out of
 * serialized output.
 */
using Newtonsoft.Json;

namespace Bradenix.Models
{
	public class ResponseModel
	{
		[JsonProperty("status")]
		public int Status { get; set; }

		[JsonProperty("error_code")]
		public string ErrorCode { get; set; }

		[JsonProperty("error")]
		public string Error { get; set; }

		[JsonIgnore]
		public bool IsOk => Status == 1 && ErrorCode == null && Error == null;
	}
}
