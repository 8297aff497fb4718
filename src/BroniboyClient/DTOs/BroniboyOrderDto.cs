/*
 * Order payload with one pickup, a payment type string and a list of drop-offs, named in
 * snake_case for both System.Text.Json and Newtonsoft.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace LormeDor.Front.Broniboy.BroniboyClient.DTOs
{
	public class BroniboyOrderDto
	{
		[JsonPropertyName("pickup")]
		[JsonProperty("pickup")]
		public Pickup Pickup { get; set; }
	
		[JsonPropertyName("payment_type")]
		[JsonProperty("payment_type")]
		public string PaymentType { get; set; }
	
		[JsonPropertyName("drop_off")]
		[JsonProperty("drop_off")]
		public List<DropOff> DropOff { get; set; }
	}
}
