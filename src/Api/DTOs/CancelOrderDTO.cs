/*
 * Constant body for cancelling an order: both properties are get-only literals, so every instance
 * serializes to the same comment and reason under either serializer.
 */
namespace LormeDor.Front.Broniboy.Api.DTOs
{
    public class CancelOrderDTO
    {
        [Newtonsoft.Json.JsonProperty("comment")]
        [System.Text.Json.Serialization.JsonPropertyName("comment")]
        public string Comment { get => "Order was closed or cancelled in iiko!"; }
        [Newtonsoft.Json.JsonProperty("reason")]
        [System.Text.Json.Serialization.JsonPropertyName("reason")]
        public string Reason { get => "other"; }
    }
}
