using System.Collections.Generic;
using System.Linq;
using FrontHost;
using LormeDor.Front.Broniboy.BroniboyClient.DTOs;
using LormeDor.Front.Broniboy.Properties;
using LormeDor.Front.Broniboy.Timers;
using Resto.Front.Api.Data.Brd;
using Xunit;

namespace LormeDor.Front.Broniboy.Tests
{
    public class FollowTests : PluginTest
    {
        /// <summary>
        /// The courier name set at the service, which the plug-in copies into comments and
        /// messages.
        /// </summary>
        private const string Courier = "Иван Курьеров";

        public FollowTests()
        {
            Start();
        }

        [Fact]
        public void The_order_is_followed_from_courier_assigned_through_on_way_to_delivered()
        {
            var order = Send(NewOrder());

            AtServiceSet(order, ("courier_state", "courier-assigned"), ("courier", Courier));
            Poll();
            // The comment grows by segments that each start with a dash: the first was written
            // when the order was sent, the second on assignment.
            Assert.Equal("-Курьер не назначен-На заказ назначен курьер " + Courier, Host.Find(order.Number).Comment);
            Assert.True(Shown("Notification", $"На заказ № {order.Number} назначен курьер {Courier}"));

            AtServiceSet(order, ("state", "on_way"));
            Poll();
            var onWay = Host.Find(order.Number);
            Assert.Equal(DeliveryStatus.OnWay, onWay.DeliveryStatus);
            Assert.EndsWith("-Заказ доставляется курьером " + Courier, onWay.Comment);
            // Reaching on_way also leaves every product item printed on the POS.
            Assert.True(onWay.Items.OfType<ProductItem>().All(i => i.Printed));

            AtServiceSet(order, ("state", "finished"));
            Poll();
            var delivered = Host.Find(order.Number);
            Assert.Equal(DeliveryStatus.Delivered, delivered.DeliveryStatus);
            Assert.NotNull(delivered.ActualDeliverTime);
            Assert.EndsWith($"-Курьер {Courier} успешно доставил ваш заказ", delivered.Comment);
            Assert.True(Shown("Notification", $"Курьер {Courier} успешно доставил ваш заказ № {order.Number}"));
            // A finished order is recorded under its delivery id with the state "finished" in the
            // completed-orders file.
            Assert.Contains($"\"{order.DeliveryId}\": \"finished\"", DataFile("CompletedOrdersCache.json"));
        }

        [Fact]
        public void Accepted_and_arrived_couriers_are_told_once_each()
        {
            var order = Send(NewOrder());

            AtServiceSet(order, ("courier_state", "courier-accepted"), ("courier", Courier));
            // The second poll sees the same courier_state, and only one notification is expected
            // in all, so a state already reported is not told again.
            Poll();
            Poll();
            AtServiceSet(order, ("courier_state", "courier-arrived"));
            Poll();

            // The comment's accepted line carries no courier name, while the notification checked
            // next does.
            Assert.Equal($"-Курьер не назначен-Курьер едет к вам!-Курьер {Courier} прибыл за заказом!", Host.Find(order.Number).Comment);
            Assert.Single(Messages("Notification"), m => m.Text == $"Курьер {Courier} едет к вам!");
            Assert.True(Shown("Notification", $"Курьер {Courier} прибыл за заказом № {order.Number}!"));
        }

        [Fact]
        public void An_order_cancelled_by_the_courier_service_loses_its_courier()
        {
            var order = Send(NewOrder());

            AtServiceSet(order, ("state", "canceled"));
            Poll();

            var cancelled = Host.Find(order.Number);
            // A cancel at the service removes the courier from the POS order, besides adding a
            // comment line and showing an error.
            Assert.Null(cancelled.Courier);
            Assert.EndsWith("-Заказ был отменен на стороне Broniboy", cancelled.Comment);
            Assert.True(Shown("Error", $"Доставка заказа № {order.Number} отменена Broniboy!"));
        }

        [Fact]
        public void Changes_refused_while_the_order_is_open_on_the_POS_are_made_once_it_is_left()
        {
            var order = Send(NewOrder());
            AtServiceSet(order, ("state", "on_way"), ("courier", Courier));
            Poll();

            // With the order open on the POS, the plug-in's change does not go through: it shows
            // an error, and the status stays OnWay.
            Host.Open(order.Number);
            AtServiceSet(order, ("state", "finished"), ("courier_state", "courier-arrived"));
            Poll();
            Assert.True(Shown("Error", "Необходимо выйти из заказа, чтобы применились изменения."));
            Assert.Equal(DeliveryStatus.OnWay, Host.Find(order.Number).DeliveryStatus);

            Host.Leave(order.Number);
            // After Leave, the next poll applies what was held back; the comment then ends with
            // the arrived line, not the delivered one.
            Poll();

            var delivered = Host.Find(order.Number);
            Assert.Equal(DeliveryStatus.Delivered, delivered.DeliveryStatus);
            Assert.EndsWith($"-Курьер {Courier} прибыл за заказом!", delivered.Comment);
        }

        [Fact]
        public void An_order_the_courier_service_no_longer_lists_is_sent_again()
        {
            // Sent before and then lost by the courier service: known to the plug-in, missing from the service's list.
            var order = Host.SetCourier(NewOrder().Number, FrontHost.Host.BroniboyCourier);
            // Seeds the plug-in's sent-order cache as if this delivery had been accepted earlier.
            CheckOrdersTimer.SendedOrderCache.AddOrUpdate(order.DeliveryId, (order.Id, CourierState.CourierNotAssigned, "accepted"));
            // LastOrders gets an entry carrying this delivery's id, as an earlier poll that saw
            // the order would have left it.
            SubHandler.LastOrders.Add(new Data { DropOff = new List<DropOffAllOrders> { new DropOffAllOrders { ExternalOrderId = order.DeliveryId.ToString() } } });

            Poll();

            Assert.Equal("accepted", AtService(order).State);
            Assert.True(Shown("Notification", $"ЗАКАЗ {order.Number} УСПЕШНО ОТПРАВЛЕН В БРОНИБОЙ!"));
        }

        [Fact]
        public void On_way_without_automatic_sending_only_warns()
        {
            // PluginTest's constructor sets this back to true before every test, so turning it off
            // here reaches no other test.
            AppSettings.Default.UseAutomaticDeliverySending = false;
            var order = Send(NewOrder());

            AtServiceSet(order, ("state", "on_way"), ("courier", Courier));
            Poll();

            var onWay = Host.Find(order.Number);
            // Without automatic sending, the status stays Unconfirmed, though the on-way comment
            // line is still added.
            Assert.Equal(DeliveryStatus.Unconfirmed, onWay.DeliveryStatus);
            Assert.EndsWith("-Заказ доставляется курьером " + Courier, onWay.Comment);
            Assert.True(Shown("Warning", $"Заказ № {order.Number} перешел в статус доставляется, но текущие настройки не позволяют отправить его автоматически"));
        }

        [Fact]
        public void States_are_kept_for_a_new_plugin_through_the_cache_files()
        {
            var order = Send(NewOrder());
            AtServiceSet(order, ("courier_state", "courier-assigned"), ("courier", Courier));
            Poll();

            // Clearing LastOrders and starting a new plug-in leaves only the cache files in the
            // shared data folder to carry the courier state. The single notification and the
            // unchanged comment show it is not reported a second time.
            SubHandler.LastOrders.Clear();
            Start();
            Poll();

            Assert.Single(Messages("Notification"), m => m.Text.StartsWith($"На заказ № {order.Number} назначен курьер"));
            Assert.Equal("-Курьер не назначен-На заказ назначен курьер " + Courier, Host.Find(order.Number).Comment);
        }
    }
}
