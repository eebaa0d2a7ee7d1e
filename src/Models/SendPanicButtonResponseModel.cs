/*
 * Panic reply; Id starts at -1 and stays so when the reply has no id.
 */
using Newtonsoft.Json;

namespace Bradenix.Models
{
	public class SendPanicButtonResponseModel
	{
		[JsonProperty("id")]
		public int Id { get; set; } = -1;
	}
}
