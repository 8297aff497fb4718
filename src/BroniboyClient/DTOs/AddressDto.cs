/*
 * Holds a city, street and house as plain strings, with no serializer attributes.
 */
namespace LormeDor.Front.Broniboy.BroniboyClient.DTOs
{
	public class AddressDto
	{
		public string City { get; set; }
		public string Street { get; set; }
		public string House { get; set; }
	}
}
