/*
 * Starts the plug-in for each test and checks that an order already sent to the courier service is
 * cancelled there when the POS takes it back. The POS does this by giving the order another
 * courier, closing it or cancelling it. A cancel the service refuses must give one warning only.
 */
using Xunit;

namespace LormeDor.Front.Broniboy.Tests
{
    public class CancelTests : PluginTest
    {
        public CancelTests()
        {
            Start();
        }

        [Fact]
        public void A_sent_order_given_another_courier_is_cancelled_at_the_courier_service()
        {
            var order = Send(NewOrder());

            // Settle waits until the plug-in has handled this courier change, so the state read
            // next at the service already shows the cancel.
            Host.SetCourier(order.Number, FrontHost.Host.OwnCourier);
            Settle();

            Assert.Equal("canceled", AtService(order).State);
            Assert.True(Shown("Warning", $"Заказ {order.Number} был отменен в Broniboy"));
            Assert.Contains($"\"{order.DeliveryId}\": \"canceled\"", DataFile("CompletedOrdersCache.json"));
        }

        [Fact]
        public void Closing_or_cancelling_a_sent_order_at_the_POS_cancels_it_there()
        {
            var closed = Send(NewOrder());
            var cancelled = Send(NewOrder());

            Host.Close(closed.Number);
            Host.Cancel(cancelled.Number);
            Settle();

            Assert.Equal("canceled", AtService(closed).State);
            Assert.Equal("canceled", AtService(cancelled).State);
        }

        [Fact]
        public void A_cancel_the_courier_service_refuses_is_reported_and_not_tried_again()
        {
            var order = Send(NewOrder());
            // A finished order at the service is what makes the cancel below be refused.
            AtServiceSet(order, ("state", "finished"), ("courier", "Иван Курьеров"));

            Host.SetCourier(order.Number, FrontHost.Host.OwnCourier);
            // A second change to another courier must not bring a second cancel attempt: only one
            // warning is expected. The completed-orders file still records the delivery as
            // canceled, though the service keeps it finished.
            Host.SetCourier(order.Number, FrontHost.Host.Cashier);
            Settle();

            var warning = Assert.Single(Messages("Warning"));
            Assert.Contains($"Заказ {order.Number} невозможно отменить автоматически\norder is finished and cannot be canceled", warning.Text);
            Assert.Equal("finished", AtService(order).State);
            Assert.Contains($"\"{order.DeliveryId}\": \"canceled\"", DataFile("CompletedOrdersCache.json"));
        }
    }
}
