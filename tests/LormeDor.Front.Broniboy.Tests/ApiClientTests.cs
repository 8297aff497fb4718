using System;
using System.Collections.Generic;
using System.Linq;
using LormeDor.Front.Broniboy.BroniboyClient.DTOs;
using Xunit;

namespace LormeDor.Front.Broniboy.Tests
{
    /// <summary>ApiClient's public calls, which every job rests on, against the courier service stand-in.</summary>
    public class ApiClientTests : PluginTest
    {
        /// <summary>
        /// Each call makes a new external order id from a fresh Guid, so orders built here never
        /// collide at the service. The phone can be passed blank to get the required-field refusal.
        /// </summary>
        private static BroniboyOrderDto Order(string phone = "+79001234567") => new BroniboyOrderDto
        {
            PaymentType = "b2b_account",
            Pickup = new Pickup { Address = new Addresses { Latitude = 53.2, Longitude = 50.1, Address = "Primernaya д.1" } },
            DropOff = new List<DropOff>
            {
                new DropOff
                {
                    ExternalOrderId = Guid.NewGuid().ToString(),
                    ClientPhone = phone,
                    Contents = "test",
                    Address = new Address1 { Latitude = 53.25, Longitude = 50.2, Address = "Ленинская д.10" },
                    Items = new List<Items> { new Items { Item = new Item1 { Name = "Пицца", Price = 450 }, Quantity = 2 } }
                }
            }
        };

        [Fact]
        public void A_created_order_is_accepted_priced_by_distance_and_listed()
        {
            var order = Order();

            // The same DTO goes to both calls, so the two prices compared below come from
            // identical pickup and drop-off points.
            var verified = ApiClient.Instance.VerifyOrder(order, out var verifyError);
            var created = ApiClient.Instance.CreateOrder(order, out var createError);

            Assert.Null(verifyError);
            Assert.Null(createError);
            Assert.Equal("accepted", created.Data.State);
            // The price itself goes into the failure message, so a wrong distance price shows its
            // value.
            Assert.True(created.Data.Price > 150, $"{created.Data.Price}");
            Assert.Equal(created.Data.Price, verified.Price);
            // The listed copy must match on both the service's id and the drop-off's external
            // order id, the key that AtService in PluginTest looks orders up by.
            Assert.Contains(ApiClient.Instance.GetOrders().Data, d => d.Id == created.Data.Id && d.DropOff[0].ExternalOrderId == order.DropOff[0].ExternalOrderId);
        }

        [Fact]
        public void GetOrders_follows_the_pages_to_the_last()
        {
            int before = ApiClient.Instance.GetOrders().Data.Count;
            // Creates 101 minus (before mod 100) orders, bringing the total to one past a multiple
            // of 100. For example, 37 before gives 64 more for 101, and 150 before gives 51 more
            // for 201.
            for (int i = 0; i < 101 - before % 100; i++)
            {
                ApiClient.Instance.CreateOrder(Order(), out _);
            }

            var orders = ApiClient.Instance.GetOrders();

            Assert.True(orders.Data.Count > 100);
            // Equal counts of entries and distinct ids mean no page was read twice or overlapped
            // another.
            Assert.Equal(orders.Data.Count, orders.Data.Select(d => d.Id).Distinct().Count());
        }

        [Fact]
        public void Refusals_are_parsed_into_ErrorMessageDto()
        {
            // A blank phone is refused: the result is null, and the out error carries 422 both as
            // HTTP status and as the body's code, with the message naming the field by its JSON
            // path.
            var refused = ApiClient.Instance.CreateOrder(Order(phone: ""), out var error);

            Assert.Null(refused);
            Assert.False(error.Success);
            Assert.Equal(422, error.StatusCode);
            Assert.Equal(422, error.Error.Code);
            Assert.Equal("required: drop_off[0].client_phone", error.Error.Message);

            var created = ApiClient.Instance.CreateOrder(Order(), out _);
            // CancelOrder answers true with a null error the first time. It answers false with the
            // service's message on a repeat, and false with status 404 for an id the service never
            // issued.
            Assert.True(ApiClient.Instance.CancelOrder(created.Data.Id, out var firstError));
            Assert.Null(firstError);
            Assert.False(ApiClient.Instance.CancelOrder(created.Data.Id, out var secondError));
            Assert.Equal("order is already canceled", secondError.Error.Message);
            Assert.False(ApiClient.Instance.CancelOrder(Guid.NewGuid().ToString(), out var unknownError));
            Assert.Equal(404, unknownError.StatusCode);
        }

        [Fact]
        public void GetCoordinate_gives_the_same_point_for_the_same_address_and_none_for_a_blank_one()
        {
            // A null address is answered with status OK and a point other than the client's. A
            // blank street gives ZERO_RESULTS with an empty Results list rather than a failure.
            var restaurant = ApiClient.Instance.GetCoordinate(null);
            var client = ApiClient.Instance.GetCoordinate(new AddressDto { City = "Самара", Street = "Ленинская", House = "10" });
            var again = ApiClient.Instance.GetCoordinate(new AddressDto { City = "Самара", Street = "Ленинская", House = "10" });
            var blank = ApiClient.Instance.GetCoordinate(new AddressDto { City = "Самара", Street = "", House = "10" });

            Assert.Equal("OK", restaurant.Status);
            Assert.NotEqual(restaurant.Results[0].Geometry.Location.Lat, client.Results[0].Geometry.Location.Lat);
            // The same address looked up twice must give the same longitude.
            Assert.Equal(client.Results[0].Geometry.Location.Lng, again.Results[0].Geometry.Location.Lng);
            Assert.Equal("ZERO_RESULTS", blank.Status);
            Assert.Empty(blank.Results);
        }
    }
}
