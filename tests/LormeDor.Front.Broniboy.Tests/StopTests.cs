/*
 * Checks that a disposed plug-in ignores order changes. A courier order started afterwards never
 * reaches the service, keeps an empty comment and gets no success notification.
 */
using Xunit;

namespace LormeDor.Front.Broniboy.Tests
{
    /// <summary>Runs last: once disposed, the plug-in's static subscriptions stay disposed.</summary>
    public class StopTests : PluginTest
    {
        [Fact]
        public void After_Dispose_order_changes_no_longer_reach_the_plugin()
        {
            var plugin = Start();

            // Dispose ends the plug-in's subscriptions, so the starts that follow go unhandled.
            plugin.Dispose();
            var order = NewOrder();
            Host.SetCourier(order.Number, FrontHost.Host.BroniboyCourier);
            Host.StartCooking(order.Number);
            Settle();

            Assert.Null(AtService(order));
            Assert.Equal(string.Empty, Host.Find(order.Number).Comment);
            Assert.DoesNotContain(Messages("Notification"), m => m.Text.Contains("УСПЕШНО ОТПРАВЛЕН"));
        }
    }
}
