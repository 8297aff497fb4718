/*
 * JSON models for courier orders with pickup and drop-off points: request-side shapes, the reply
 * to order creation, the order listing, a small geocoding result and the courier state enum. Each
 * property carries a System.Text.Json name and a Newtonsoft name with the same snake_case key, so
 * either serializer reads and writes identical field names. The types hold no logic and nest by
 * reference, for example OrdersResponse to Data to DropOffAllOrders to ItemAllOrders to
 * Item1AllOrders. The same JSON objects are modelled several times with different numeric and
 * nullability choices, so the chosen type decides which payload values can be read.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace LormeDor.Front.Broniboy.BroniboyClient.DTOs
{
    /// <summary>
    /// Drop-off point used as an element of RequestOrderCreateDto.DropOff; amounts are decimal, so
    /// a value such as 149.90 keeps exact cents.
    /// </summary>
    public class DropOff
    {
        [JsonPropertyName("external_order_id")] [JsonProperty("external_order_id")] public string ExternalOrderId { get; set; }
        [JsonPropertyName("client_phone")] [JsonProperty("client_phone")] public string ClientPhone { get; set; }
        [JsonPropertyName("address")] [JsonProperty("address")] public Address1 Address { get; set; }
        /// <summary>
        /// Fully qualified because both imported namespaces define a JsonIgnore attribute. Only
        /// System.Text.Json honours the condition: it leaves a null list out, while Newtonsoft
        /// still writes "delivery_interval": null. Entries are plain strings here, whereas
        /// DropOffRequest uses DateTime.
        /// </summary>
        [JsonPropertyName("delivery_interval")] [JsonProperty("delivery_interval")] [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public List<string> DeliveryInterval { get; set; }
        [JsonPropertyName("contents")] [JsonProperty("contents")] public string Contents { get; set; }
        [JsonPropertyName("items")] [JsonProperty("items")] public List<Items> Items { get; set; }
        [JsonPropertyName("buyout_amount")] [JsonProperty("buyout_amount")] public decimal BuyoutAmount { get; set; }
        [JsonPropertyName("taking_amount")] [JsonProperty("taking_amount")] public decimal TakingAmount { get; set; }
    }

    /// <summary>
    /// Address shared by DropOff and DropOffRequest; coordinates are nullable, so an address given
    /// only as text reads with Longitude and Latitude null, and flat, floor, entrance and access
    /// code are free text.
    /// </summary>
    public class Address1
    {
        [JsonPropertyName("longitude")] [JsonProperty("longitude")] public double? Longitude { get; set; }
        [JsonPropertyName("latitude")] [JsonProperty("latitude")] public double? Latitude { get; set; }
        [JsonPropertyName("address")] [JsonProperty("address")] public string Address { get; set; }
        [JsonPropertyName("flat")] [JsonProperty("flat")] public string Flat { get; set; }
        [JsonPropertyName("floor")] [JsonProperty("floor")] public string Floor { get; set; }
        [JsonPropertyName("delivery_comment")] [JsonProperty("delivery_comment")] public string DeliveryComment { get; set; }
        [JsonPropertyName("entrance")] [JsonProperty("entrance")] public string Entrance { get; set; }
        [JsonPropertyName("access_code_entrance")] [JsonProperty("access_code_entrance")] public string AccessCodeEntrance { get; set; }

    }

    /// <summary>
    /// Order line pairing an Item1 with a quantity, used by both DropOff and DropOffRequest.
    /// </summary>
    public class Items
    {
        [JsonPropertyName("item")] [JsonProperty("item")] public Item1 Item { get; set; }
        /// <summary>
        /// Nullable decimal: a missing quantity reads as null, and fractional values such as 1.5
        /// are kept exactly.
        /// </summary>
        [JsonPropertyName("quantity")] [JsonProperty("quantity")] public decimal? Quantity { get; set; }
    }

    /// <summary>
    /// Line item reference with the external id kept as text and the price as decimal.
    /// </summary>
    public class Item1
    {
        [JsonPropertyName("external_id")] [JsonProperty("external_id")] public string ExternalId { get; set; }
        [JsonPropertyName("name")] [JsonProperty("name")] public string Name { get; set; }
        [JsonPropertyName("price")] [JsonProperty("price")] public decimal Price { get; set; }
    }

}

namespace LormeDor.Front.Broniboy.BroniboyClient.DTOs
{
    /// <summary>
    /// Reads only status and the path results[].geometry.location; any other fields in the JSON are
    /// skipped by both serializers when reading.
    /// </summary>
    public class GoogleMapsRequestDto
    {
        [JsonPropertyName("results")] [JsonProperty("results")] public List<Result> Results { get; set; }
        [JsonPropertyName("status")] [JsonProperty("status")] public string Status { get; set; }
    }

    public class Result
    {
        [JsonPropertyName("geometry")] [JsonProperty("geometry")] public Geometry Geometry { get; set; }
    }

    public class Geometry
    {
        [JsonPropertyName("location")] [JsonProperty("location")] public Location Location { get; set; }
    }

    public class Location
    {
        /// <summary>
        /// float keeps about seven significant digits, so for coordinates in the tens only about
        /// five decimal places survive.
        /// </summary>
        [JsonPropertyName("lat")] [JsonProperty("lat")] public float Lat { get; set; }

        [JsonPropertyName("lng")] [JsonProperty("lng")] public float Lng { get; set; }
    }
}

namespace LormeDor.Front.Broniboy.BroniboyClient.DTOs
{
    /// <summary>
    /// Reply to order creation: Success and StatusCode sit beside Data, which reuses
    /// RequestOrderCreateDto as the shape of the created order.
    /// </summary>
    public class ResponceOrderCreateDto
    {
        [JsonPropertyName("success")] [JsonProperty("success")] public bool Success { get; set; }
        [JsonPropertyName("status_code")] [JsonProperty("status_code")] public int StatusCode { get; set; }
        [JsonPropertyName("data")] [JsonProperty("data")] public RequestOrderCreateDto Data { get; set; }
    }

    public class RequestOrderCreateDto
    {
        /// <summary>
        /// float here, while the listing model Data reads the same price keys as decimal.
        /// </summary>
        [JsonPropertyName("price")] [JsonProperty("price")] public float Price { get; set; }
        [JsonPropertyName("final_price")] [JsonProperty("final_price")] public float FinalPrice { get; set; }
        [JsonPropertyName("payment_type")] [JsonProperty("payment_type")] public string PaymentType { get; set; }
        [JsonPropertyName("pickup")] [JsonProperty("pickup")] public Pickup Pickup { get; set; }
        [JsonPropertyName("drop_off")] [JsonProperty("drop_off")] public List<DropOff> DropOff { get; set; }
        [JsonPropertyName("id")] [JsonProperty("id")] public string Id { get; set; }
        [JsonPropertyName("state")] [JsonProperty("state")] public string State { get; set; }
        /// <summary>
        /// Raw text here, unlike Data.CourierState, so any state string the server sends is
        /// accepted as is.
        /// </summary>
        [JsonPropertyName("courier_state")] [JsonProperty("courier_state")] public string CourierState { get; set; }
        [JsonPropertyName("number")] [JsonProperty("number")] public int Number { get; set; }
        /// <summary>
        /// Courier positions use LocationGoogle, whose keys are longitude and latitude rather than
        /// the lat and lng of Location.
        /// </summary>
        [JsonPropertyName("couriers")] [JsonProperty("couriers")] public Courier[] Couriers { get; set; }
    }
}

namespace LormeDor.Front.Broniboy.BroniboyClient.DTOs
{
    public class PickupRequest
    {
        [JsonPropertyName("address")] [JsonProperty("address")] public Addresses Address { get; set; }
        /// <summary>
        /// Non-nullable, so an unset Time is written as DateTime's default value instead of being
        /// omitted.
        /// </summary>
        [JsonPropertyName("time")] [JsonProperty("time")] public DateTime Time { get; set; }
    }

    /// <summary>
    /// Request-side address with numeric flat, floor, entrance and access code; unset numbers and
    /// coordinates are written as 0 rather than left out.
    /// </summary>
    public class AddressRequest
    {
        [JsonPropertyName("longitude")] [JsonProperty("longitude")] public float Longitude { get; set; }
        [JsonPropertyName("latitude")] [JsonProperty("latitude")] public float Latitude { get; set; }
        [JsonPropertyName("address")] [JsonProperty("address")] public string Address { get; set; }
        [JsonPropertyName("flat")] [JsonProperty("flat")] public int Flat { get; set; }
        [JsonPropertyName("floor")] [JsonProperty("floor")] public int Floor { get; set; }
        [JsonPropertyName("delivery_comment")] [JsonProperty("delivery_comment")] public string DeliveryComment { get; set; }
        [JsonPropertyName("entrance")] [JsonProperty("entrance")] public int Entrance { get; set; }
        [JsonPropertyName("access_code_entrance")] [JsonProperty("access_code_entrance")] public int AccessCodeEntrance { get; set; }
    }



    /// <summary>
    /// Request-side drop-off: unlike DropOff it types the interval as DateTime and the amounts as
    /// int, while still reusing Address1 and Items instead of Address1Request and ItemRequest.
    /// </summary>
    public class DropOffRequest
    {
        [JsonPropertyName("external_order_id")] [JsonProperty("external_order_id")] public string ExternalOrderId { get; set; }

        [JsonPropertyName("client_phone")] [JsonProperty("client_phone")] public string ClientPhone { get; set; }

        [JsonPropertyName("address")] [JsonProperty("address")] public Address1 Address { get; set; }

        /// <summary>
        /// No ignore attribute here, unlike DropOff.DeliveryInterval, so a null list is not dropped
        /// by that attribute.
        /// </summary>
        [JsonPropertyName("delivery_interval")] [JsonProperty("delivery_interval")] public List<DateTime> DeliveryInterval { get; set; }

        [JsonPropertyName("contents")] [JsonProperty("contents")] public string Contents { get; set; }

        [JsonPropertyName("items")] [JsonProperty("items")] public List<Items> Items { get; set; }

        /// <summary>
        /// int amounts take whole units only; a JSON value such as 99.5 fails to read into these
        /// properties.
        /// </summary>
        [JsonPropertyName("buyout_amount")] [JsonProperty("buyout_amount")] public int BuyoutAmount { get; set; }

        [JsonPropertyName("taking_amount")] [JsonProperty("taking_amount")] public int TakingAmount { get; set; }
    }

   
    /// <summary>
    /// Same keys and types as AddressRequest, kept as a separate class.
    /// </summary>
    public class Address1Request
    {
        [JsonPropertyName("longitude")] [JsonProperty("longitude")] public float Longitude { get; set; }
        [JsonPropertyName("latitude")] [JsonProperty("latitude")] public float Latitude { get; set; }
        [JsonPropertyName("address")] [JsonProperty("address")] public string Address { get; set; }
        [JsonPropertyName("flat")] [JsonProperty("flat")] public int Flat { get; set; }
        [JsonPropertyName("floor")] [JsonProperty("floor")] public int Floor { get; set; }
        [JsonPropertyName("delivery_comment")] [JsonProperty("delivery_comment")] public string DeliveryComment { get; set; }
        [JsonPropertyName("entrance")] [JsonProperty("entrance")] public int Entrance { get; set; }
        [JsonPropertyName("access_code_entrance")] [JsonProperty("access_code_entrance")] public int AccessCodeEntrance { get; set; }
    }

    /// <summary>
    /// Item is typed as Item1, with a string id and decimal price, rather than Item1Request; only
    /// Quantity is an int.
    /// </summary>
    public class ItemRequest
    {
        [JsonPropertyName("item")] [JsonProperty("item")] public Item1 Item { get; set; }
        [JsonPropertyName("quantity")] [JsonProperty("quantity")] public int Quantity { get; set; }
    }
    
    /// <summary>
    /// All-integer variant of Item1, so a non-numeric id or a fractional price cannot be read into
    /// it.
    /// </summary>
    public class Item1Request
    {
        [JsonPropertyName("external_id")] [JsonProperty("external_id")] public int ExternalId { get; set; }
        [JsonPropertyName("name")] [JsonProperty("name")] public string Name { get; set; }
        [JsonPropertyName("price")] [JsonProperty("price")] public int Price { get; set; }
    }

    /// <summary>
    /// Courier entry of ResponceOrderCreateDto, holding a name and a float position.
    /// </summary>
    public class Courier
    {
        [JsonPropertyName("name")] [JsonProperty("name")] public string Name { get; set; }

        [JsonPropertyName("location")] [JsonProperty("location")] public LocationGoogle Location { get; set; }
    }

    public class LocationGoogle
    {
        [JsonPropertyName("longitude")] [JsonProperty("longitude")] public float Longitude { get; set; }
        [JsonPropertyName("latitude")] [JsonProperty("latitude")] public float Latitude { get; set; }
    }

    /// <summary>
    /// Reply of the order listing: Data holds the returned orders and Meta carries the server's
    /// continuation value.
    /// </summary>
    public class OrdersResponse
    {
        [JsonPropertyName("success")] [JsonProperty("success")] public bool Success { get; set; }
        [JsonPropertyName("status_code")] [JsonProperty("status_code")] public int StatusCode { get; set; }
        [JsonPropertyName("data")] [JsonProperty("data")] public List<Data> Data { get; set; }
        [JsonPropertyName("meta")] [JsonProperty("meta")] public Meta Meta { get; set; }
    }

    public class Meta
    {
        /// <summary>
        /// Read as an opaque string; this model does not interpret it.
        /// </summary>
        [JsonPropertyName("next")] [JsonProperty("next")] public string Next { get; set; }
    }

    /// <summary>
    /// One listed order: mirrors RequestOrderCreateDto key for key but uses decimal prices, the
    /// AllOrders nested types and the CourierState enum.
    /// </summary>
    public class Data
    {
        [JsonPropertyName("price")] [JsonProperty("price")] public decimal Price { get; set; }

        [JsonPropertyName("final_price")] [JsonProperty("final_price")] public decimal FinalPrice { get; set; }

        [JsonPropertyName("payment_type")] [JsonProperty("payment_type")] public string PaymentType { get; set; }

        [JsonPropertyName("pickup")] [JsonProperty("pickup")] public PickupAllOrders Pickup { get; set; }

        [JsonPropertyName("drop_off")] [JsonProperty("drop_off")] public List<DropOffAllOrders> DropOff { get; set; }

        [JsonPropertyName("id")] [JsonProperty("id")] public string Id { get; set; }

        [JsonPropertyName("state")] [JsonProperty("state")] public string State { get; set; }

        /// <summary>
        /// Under Newtonsoft the JSON text "courier-arrived" becomes CourierState.CourierArrived; a
        /// state string not declared in the enum makes reading the whole listing throw.
        /// </summary>
        [JsonPropertyName("courier_state")] [JsonProperty("courier_state")] public CourierState CourierState { get; set; }

        [JsonPropertyName("number")] [JsonProperty("number")] public int Number { get; set; }

        [JsonPropertyName("couriers")] [JsonProperty("couriers")] public List<CourierAllOrders> Couriers { get; set; }
    }

    public class PickupAllOrders
    {
        [JsonPropertyName("address")] [JsonProperty("address")] public AddressAllOrders Address { get; set; }
        /// <summary>
        /// Nullable, so a missing or null time reads as null rather than DateTime's default.
        /// </summary>
        [JsonPropertyName("time")] [JsonProperty("time")] public DateTime? Time { get; set; }
    }

    /// <summary>
    /// Read-side pickup address: coordinates are nullable doubles and the remaining fields are
    /// strings, so partly filled addresses still deserialize.
    /// </summary>
    public class AddressAllOrders
    {
        [JsonPropertyName("longitude")] [JsonProperty("longitude")] public double? Longitude { get; set; }
        [JsonPropertyName("latitude")] [JsonProperty("latitude")] public double? Latitude { get; set; }
        [JsonPropertyName("address")] [JsonProperty("address")] public string Address { get; set; }
        [JsonPropertyName("flat")] [JsonProperty("flat")] public string Flat { get; set; }
        [JsonPropertyName("floor")] [JsonProperty("floor")] public string Floor { get; set; }
        [JsonPropertyName("delivery_comment")] [JsonProperty("delivery_comment")] public string DeliveryComment { get; set; }
        [JsonPropertyName("entrance")] [JsonProperty("entrance")] public string Entrance { get; set; }
        [JsonPropertyName("access_code_entrance")] [JsonProperty("access_code_entrance")] public string AccessCodeEntrance { get; set; }
    }

    public class DropOffAllOrders
    {
        [JsonPropertyName("external_order_id")] [JsonProperty("external_order_id")] public string ExternalOrderId { get; set; }

        [JsonPropertyName("client_phone")] [JsonProperty("client_phone")] public string ClientPhone { get; set; }

        [JsonPropertyName("address")] [JsonProperty("address")] public Address1AllOrders Address { get; set; }

        /// <summary>
        /// Each entry must be a date-time string the serializer can parse, or reading the listing
        /// fails.
        /// </summary>
        [JsonPropertyName("delivery_interval")] [JsonProperty("delivery_interval")] public DateTime[] DeliveryInterval { get; set; }

        [JsonPropertyName("contents")] [JsonProperty("contents")] public string Contents { get; set; }

        [JsonPropertyName("items")] [JsonProperty("items")] public ItemAllOrders[] Items { get; set; }

        [JsonPropertyName("buyout_amount")] [JsonProperty("buyout_amount")] public decimal BuyoutAmount { get; set; }

        [JsonPropertyName("taking_amount")] [JsonProperty("taking_amount")] public decimal TakingAmount { get; set; }
    }

    /// <summary>
    /// Same shape as AddressAllOrders, used for drop-off addresses in the listing.
    /// </summary>
    public class Address1AllOrders
    {
        [JsonPropertyName("longitude")] [JsonProperty("longitude")] public double? Longitude { get; set; }
        [JsonPropertyName("latitude")] [JsonProperty("latitude")] public double? Latitude { get; set; }
        [JsonPropertyName("address")] [JsonProperty("address")] public string Address { get; set; }
        [JsonPropertyName("flat")] [JsonProperty("flat")] public string Flat { get; set; }
        [JsonPropertyName("floor")] [JsonProperty("floor")] public string Floor { get; set; }
        [JsonPropertyName("delivery_comment")] [JsonProperty("delivery_comment")] public string DeliveryComment { get; set; }
        [JsonPropertyName("entrance")] [JsonProperty("entrance")] public string Entrance { get; set; }
        [JsonPropertyName("access_code_entrance")] [JsonProperty("access_code_entrance")] public string AccessCodeEntrance { get; set; }
    }

    public class ItemAllOrders
    {
        [JsonPropertyName("item")] [JsonProperty("item")] public Item1AllOrders Item { get; set; }

        /// <summary>
        /// Non-nullable decimal, so a null quantity here fails to read, unlike the decimal?
        /// quantity in Items.
        /// </summary>
        [JsonPropertyName("quantity")] [JsonProperty("quantity")] public decimal Quantity { get; set; }
    }

    public class Item1AllOrders
    {
        [JsonPropertyName("external_id")] [JsonProperty("external_id")] public string ExternalId { get; set; }

        [JsonPropertyName("name")] [JsonProperty("name")] public string Name { get; set; }

        [JsonPropertyName("price")] [JsonProperty("price")] public decimal Price { get; set; }
    }

    /// <summary>
    /// Listing courier; its nullable double coordinates let a courier without a position read with
    /// null values.
    /// </summary>
    public class CourierAllOrders
    {
        [JsonPropertyName("name")] [JsonProperty("name")] public string Name { get; set; }

        [JsonPropertyName("location")] [JsonProperty("location")] public LocationAllOrders Location { get; set; }
    }

    public class LocationAllOrders
    {
        [JsonPropertyName("longitude")] [JsonProperty("longitude")] public double? Longitude { get; set; }
        [JsonPropertyName("latitude")] [JsonProperty("latitude")] public double? Latitude { get; set; }
    }
}

namespace LormeDor.Front.Broniboy
{
    /// <summary>
    /// StringEnumConverter reads and writes the EnumMember values, so "courier-accepted" maps to
    /// CourierAccepted; the converter is attached for Newtonsoft only, and nothing on the type
    /// gives System.Text.Json a string mapping. The enum lives in the parent namespace, which the
    /// DTO namespace resolves without a using.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public enum CourierState
    {
        [EnumMember(Value = "courier-not-assigned")] [JsonProperty("courier-not-assigned")]CourierNotAssigned,
        [EnumMember(Value = "courier-assigned")] [JsonProperty("courier-assigned")]CourierAssigned,
        [EnumMember(Value = "courier-accepted")] [JsonProperty("courier-accepted")]CourierAccepted,
        [EnumMember(Value = "courier-arrived")] [JsonProperty("courier-arrived")]CourierArrived,
    }
}
