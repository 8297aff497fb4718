/*
 * Describes the pickup side of an order: a place string, a block with coordinates and an address
 * line, and two optional time strings. Addresses adds flat, floor, entrance, entrance access code
 * and a delivery comment, all as strings. Both serializers map every property to the same
 * snake_case key.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace LormeDor.Front.Broniboy.BroniboyClient.DTOs
{
	public class Pickup
	{
		[JsonPropertyName("place")]
		[JsonProperty("place")]
		public string Place { get; set; }
	
		[JsonPropertyName("address")]
		[JsonProperty("address")]
		public Addresses Address { get; set; }
	
		/// <summary>
		/// Like EstimatedTime below, System.Text.Json leaves this out when writing if it is null,
		/// the default for string; the Newtonsoft attributes carry no such condition.
		/// </summary>
		[JsonPropertyName("time")]
		[JsonProperty("time")]
		[System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
		public string Time { get; set; }
	
		[JsonPropertyName("estimated_time")]
		[JsonProperty("estimated_time")]
		[System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
		public string EstimatedTime { get; set; }
	}

	public class Addresses
	{
		/// <summary>
		/// Nullable, so an unknown coordinate can stay null instead of becoming 0.
		/// </summary>
		[JsonPropertyName("longitude")]
		[JsonProperty("longitude")]
		public double? Longitude { get; set; }

		[JsonPropertyName("latitude")]
		[JsonProperty("latitude")]
		public double? Latitude { get; set; }

		[JsonPropertyName("address")]
		[JsonProperty("address")]
		public string Address { get; set; }

		[JsonPropertyName("flat")]
		[JsonProperty("flat")]
		public string Flat { get; set; }

		[JsonPropertyName("floor")]
		[JsonProperty("floor")]
		public string Floor { get; set; }

		[JsonPropertyName("delivery_comment")]
		[JsonProperty("delivery_comment")]
		public string DeliveryComment { get; set; }

		[JsonPropertyName("entrance")]
		[JsonProperty("entrance")]
		public string Entrance { get; set; }

		[JsonPropertyName("access_code_entrance")]
		[JsonProperty("access_code_entrance")]
		public string AccessCodeEntrance { get; set; }
	}
}
