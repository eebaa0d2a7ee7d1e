/*
 * Panic alert request body. The constructor sets only Id; Json.NET writes the private members
 * under their JsonProperty names because that attribute marks them.
 */
using Newtonsoft.Json;

namespace Bradenix.Models
{
	public class SendPanicButtonRequestModel
	{
		[JsonProperty("action")]
		public const string Action = "sendTemplate";

		[JsonProperty("id")]
		private long? Id { get; set; }

		[JsonProperty("button")]
		private string Button { get; set; }

		[JsonProperty("lat")]
		private double? Lat { get; set; }

		[JsonProperty("lon")]
		private double? Lon { get; set; }

		[JsonProperty("radius")]
		private double? Radius { get; set; }

		public SendPanicButtonRequestModel(long id)
		{
			Id = id;
		}
	}
}
