/*
 * Runs the started plug-in against the host double and checks what reaches the courier service. It
 * covers a successful send with its notification, comment, cache entry and body, the amounts and
 * times in that body, orders refused locally or by the service, and a comment that must wait until
 * the order is left on the POS.
 */
using System;
using System.Linq;
using FrontHost;
using LormeDor.Front.Broniboy.BroniboyClient;
using Xunit;

namespace LormeDor.Front.Broniboy.Tests
{
    public class SendTests : PluginTest
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test begins with a freshly started
        /// plug-in.
        /// </summary>
        public SendTests()
        {
            Start();
        }

        [Fact]
        public void A_cooked_order_with_the_configured_courier_is_sent_to_the_courier_service()
        {
            var order = Send(NewOrder());

            Assert.True(Shown("Notification", $"ЗАКАЗ {order.Number} УСПЕШНО ОТПРАВЛЕН В БРОНИБОЙ!"));
            // The comment follows the courier state the service reports, which here is that no
            // courier is assigned yet.
            Assert.Equal("-Курьер не назначен", order.Comment);
            // The delivery id must be stored in the plug-in's cache file of sent orders.
            Assert.Contains(order.DeliveryId.ToString(), DataFile("SendedOrdersCache.json"));
            var sent = AtService(order);
            Assert.Equal("accepted", sent.State);
            Assert.Equal(CourierState.CourierNotAssigned, sent.CourierState);
            Assert.Equal(new[] { "Пицца", "Морс" }, sent.DropOff[0].Items.Select(i => i.Item.Name));
            Assert.Equal("+79001234567", sent.DropOff[0].ClientPhone);
        }

        [Fact]
        public void The_body_carries_unit_prices_with_modifiers_amounts_less_prepayment_and_the_times()
        {
            var order = Send(NewOrder(prepay: 100, items: new[]
            {
                new ItemSpec("Пицца", 450, 2, 10, 30, 20),
                new ItemSpec("Морс", 120, 1, 25)
            }));

            var dropOff = AtService(order).DropOff[0];
            // Unit prices include modifiers, so the pizza goes out at 475 against its base of 450,
            // while the drink stays at 120.
            Assert.Equal(new[] { 475m, 120m }, dropOff.Items.Select(i => i.Item.Price));
            Assert.Equal(new[] { 2m, 1m }, dropOff.Items.Select(i => i.Quantity));
            // Worked example: 475 × 2 + 120 × 1 = 1070, and less the prepayment of 100 that gives
            // 970 for both the taking and the buyout amount.
            Assert.Equal(970m, dropOff.TakingAmount);
            Assert.Equal(970m, dropOff.BuyoutAmount);
            Assert.Equal(DateTimeFormatter.Format(order.ExpectedDeliverTime), DateTimeFormatter.Format(dropOff.DeliveryInterval[0]));
            // Pickup is 25 minutes after the expected delivery time minus the order's duration.
            // Times are compared through the formatter, so they only need to match at the
            // formatted precision.
            var pickup = order.ExpectedDeliverTime - order.Duration.Value + TimeSpan.FromMinutes(25);
            Assert.Equal(DateTimeFormatter.Format(pickup), DateTimeFormatter.Format(AtService(order).Pickup.Time.Value));
        }

        [Fact]
        public void Mistakes_in_the_order_are_shown_and_nothing_is_sent()
        {
            // Three faulty orders are used. The first is started without the courier and the
            // second has an empty street; both are stopped before sending. The third has an empty
            // phone and is refused by the service with a 422.
            var noCourier = NewOrder();
            Host.StartCooking(noCourier.Number);
            var noStreet = NewOrder(street: "");
            Host.SetCourier(noStreet.Number, FrontHost.Host.BroniboyCourier);
            Host.StartCooking(noStreet.Number);
            var noPhone = NewOrder(phone: "");
            Host.SetCourier(noPhone.Number, FrontHost.Host.BroniboyCourier);
            Host.StartCooking(noPhone.Number);
            Settle();

            Assert.True(Shown("Error", "Пожалуйста выберите курьера для доставки!"));
            Assert.True(Shown("Error", $"Заказ {noStreet.Number} : у клиента - Иван Петров введен некорректный адрес"));
            Assert.True(Shown("Error", "Не удалось отправить заказ в Broniboy, пожалуйста обратитесь в службу технической поддержки!\nКод ошибки: 422 Сообщение: required: drop_off[0].client_phone"));
            Assert.All(new[] { noCourier, noStreet, noPhone }, o => Assert.Null(AtService(o)));
            Assert.DoesNotContain(Messages("Notification"), m => m.Text.Contains("УСПЕШНО ОТПРАВЛЕН"));
        }

        [Fact]
        public void An_order_open_on_the_POS_when_it_is_sent_is_followed_once_it_is_left()
        {
            var order = NewOrder();
            Host.Open(order.Number);
            Host.SetCourier(order.Number, FrontHost.Host.BroniboyCourier);
            Host.StartCooking(order.Number);
            // While the order is open on the POS its comment cannot be written, so the user is
            // asked to leave it first.
            Eventually(() => Shown("Error", "Необходимо выйти из заказа, чтобы применились изменения!"), "the comment to be refused");
            Host.Leave(order.Number);
            Eventually(() => Host.Find(order.Number).Comment == "-Курьер не назначен", "the comment once the order is left");

            // Moves the order to an assigned, named courier at the service. Poll then picks up the
            // change, and the courier note is appended to the existing comment.
            AtServiceSet(order, ("courier_state", "courier-assigned"), ("courier", "Иван Курьеров"));
            Poll();

            Assert.Equal("-Курьер не назначен-На заказ назначен курьер Иван Курьеров", Host.Find(order.Number).Comment);
        }
    }
}
