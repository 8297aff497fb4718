/*
 * Newtonsoft-only model of an error reply: a success flag and status code wrapping an Error object
 * that carries its own numeric code and message text.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.Broniboy.Api.DTOs
{
    public class ErrorMessageDto
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("status_code")]
        public int StatusCode { get; set; }
        [JsonProperty("error")]
        public Error Error { get; set; }
    }

    public class Error
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
