/*
 * Models an error response body: a success flag, a status code and a nested error with code,
 * message, developer details, request id and type. Each property carries matching System.Text.Json
 * and Newtonsoft names, so either serializer reads the same snake_case keys.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace LormeDor.Front.Broniboy.BroniboyClient.DTOs
{
	public class BadRequestDto
	{
		[JsonPropertyName("success")]
		[JsonProperty("success")]
		public bool Success { get; set; }

		[JsonPropertyName("status_code")]
		[JsonProperty("status_code")]
		public int StatusCode { get; set; }

		[JsonPropertyName("error")]
		[JsonProperty("error")]
		public Error Error { get; set; }
	}

	public class Error
	{
		[JsonPropertyName("code")]
		[JsonProperty("code")]
		public int Code { get; set; }

		[JsonPropertyName("message")]
		[JsonProperty("message")]
		public string Message { get; set; }

		[JsonPropertyName("dev_err")]
		[JsonProperty("dev_err")]
		public DevErr DevErr { get; set; }

		[JsonPropertyName("request_id")]
		[JsonProperty("request_id")]
		public string RequestId { get; set; }

		[JsonPropertyName("__type__")]
		[JsonProperty("__type__")]
		public string Type { get; set; }
	}

	public class DevErr
	{
		/// <summary>
		/// Null when the body has no non_field_errors key; otherwise one string per entry.
		/// </summary>
		[JsonPropertyName("non_field_errors")]
		[JsonProperty("non_field_errors")]
		public string[] NonFieldErrors { get; set; }
	}
}
