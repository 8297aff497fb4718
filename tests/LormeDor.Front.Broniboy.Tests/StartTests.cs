using System;
using LormeDor.Front.Broniboy.Properties;
using LormeDor.Front.Broniboy.Timers;
using Xunit;

namespace LormeDor.Front.Broniboy.Tests
{
    public class StartTests : PluginTest
    {
        [Fact]
        public void Start_checks_the_settings_and_the_connection_then_reports_success()
        {
            Start();

            Assert.Contains(Messages("Notification"), m => m.Text == "Подключение прошло успешно, данные сохранены" && m.Title == "Broniboy");
            Assert.Empty(Errors());
            Assert.Empty(Shutdowns);
        }

        /// <summary>
        /// Each case breaks its own setting and every setting checked after it, so only the first
        /// check in the start's order may speak; the host is then asked to shut the plug-in down, and
        /// neither the order poll nor the order-change subscription starts.
        /// </summary>
        [Theory]
        [InlineData(0, "Не верно указан пин-код курьера")]
        [InlineData(1, "Не верно указан id курьера")]
        [InlineData(2, "Не указан город")]
        [InlineData(3, "Данные авторизации не прошли валидацию")]
        public void The_first_failing_check_shows_its_error_and_shuts_the_plugin_down(int firstBroken, string error)
        {
            var settings = AppSettings.Default;
            if (firstBroken <= 0) settings.CourierPin = "9999";
            if (firstBroken <= 1) settings.Courierid = Guid.NewGuid();
            if (firstBroken <= 2) settings.City = "";
            if (firstBroken <= 3) settings.Token = "wrong-token";

            var timer = CheckOrdersTimer.Timer;

            Start();
            Host.StartCooking(NewOrder().Number);
            Settle();

            Assert.Same(timer, CheckOrdersTimer.Timer);
            var shown = Assert.Single(Errors());
            Assert.Contains(error, shown.Text);
            Assert.Single(Shutdowns);
            Assert.DoesNotContain(Messages("Notification"), m => m.Text.StartsWith("Подключение прошло успешно"));
        }
    }
}
