/*
 * Runs the plug-in's private static connection check by reflection after Start and expects the
 * lost-connection error titled Broniboy, since PluginTest points the default proxy at a dead local
 * port.
 */
using System.Reflection;
using Xunit;

namespace LormeDor.Front.Broniboy.Tests
{
    public class ConnectionCheckTests : PluginTest
    {
        [Fact]
        public void An_unreachable_internet_is_reported()
        {
            Start();

            // What the plug-in's one-minute timer runs.
            typeof(Broniboy).GetMethod("CheckInternetConnection", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            Assert.Contains(Messages("Error"), m => m.Text == "Соединение с интернетом потеряно, плагин временно остановлен!" && m.Title == "Broniboy");
        }
    }
}
