using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using CourierService;
using FrontHost;
using LormeDor.Front.Broniboy.BroniboyClient.DTOs;
using LormeDor.Front.Broniboy.Properties;
using LormeDor.Front.Broniboy.Timers;
using Resto.Front.Api.Data.Orders;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
// The plug-in's subscriptions live in one static CompositeDisposable, which stays disposed once
// StopTests has run: its collection goes last.
[assembly: TestCollectionOrderer("LormeDor.Front.Broniboy.Tests.CollectionsByName", "LormeDor.Front.Broniboy.Tests")]

namespace LormeDor.Front.Broniboy.Tests
{
    public class CollectionsByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
    }

    /// <summary>
    /// Joins the plug-in as the start does: a new stand-in host whose services the plug-in context
    /// points at, the settings pointed at the courier service stand-in (one for the whole run, on a
    /// free loopback port), and the plug-in created by Start. The tests run the order poll themselves.
    /// </summary>
    public abstract class PluginTest
    {
        protected const string Token = "test-token";
        protected static readonly int Port = FreePort();
        private static readonly CourierServer Service = StartService();
        private static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "broniboy-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly HttpClient Http = new HttpClient();

        protected readonly Host Host = new Host(DataFolder, TextWriter.Null);
        protected readonly List<string> Shutdowns = new List<string>();
        private readonly List<int> _seen = new List<int>();

        protected PluginTest()
        {
            // The connection check asks a dead proxy on this machine, so it never leaves it.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
            var settings = AppSettings.Default;
            settings.BroniboyUrl = $"http://127.0.0.1:{Port}{CourierServer.ApiBase}";
            settings.GoogleMapsUrl = $"http://127.0.0.1:{Port}{CourierServer.GeocoderPath}";
            settings.Token = Token;
            settings.Courierid = FrontHost.Host.BroniboyCourier.Id;
            settings.CourierPin = FrontHost.Host.BroniboyCourier.Pin;
            settings.City = "Самара";
            settings.Street = "Primernaya";
            settings.House = "1";
            settings.UseAutomaticDeliverySending = true;
            ApiClient.Instance = null;
            Host.Install(reason => Shutdowns.Add(reason));
        }

        protected static string DataFile(string name) => File.ReadAllText(Path.Combine(DataFolder, name));

        protected Broniboy Start()
        {
            ApiClient.Instance = null;
            var plugin = new Broniboy();
            CheckOrdersTimer.Timer?.Change(Timeout.Infinite, Timeout.Infinite);
            Host.DeliveryOrderChanged.Subscribe(e => { lock (_seen) _seen.Add(e.Entity.Number); });
            return plugin;
        }

        /// <summary>Waits until the plug-in has handled every order change raised so far.</summary>
        protected void Settle()
        {
            var marker = Host.CreateOrder("marker", "", "", "", "", 0, new ItemSpec("not cooking", 1, 1));
            Eventually(() => { lock (_seen) return _seen.Contains(marker.Number); }, "the host's changes to be handled");
        }

        /// <summary>One tick of the plug-in's order poll.</summary>
        protected void Poll()
        {
            CheckOrdersTimer.CheckOrder(null);
            Settle();
        }

        protected static void Eventually(Func<bool> condition, string what)
        {
            var until = DateTime.Now.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        protected List<(string Kind, string Title, string Text)> Messages(string kind)
        {
            lock (Host.Messages)
            {
                return Host.Messages.Where(m => m.Kind == kind).ToList();
            }
        }

        /// <summary>
        /// Error messages but the connection check's, which every plug-in started in this run shows
        /// once a minute, this machine being offline.
        /// </summary>
        protected List<(string Kind, string Title, string Text)> Errors() =>
            Messages("Error").Where(m => !m.Text.StartsWith("Соединение с интернетом потеряно")).ToList();

        protected bool Shown(string kind, string text) => Messages(kind).Any(m => m.Text.Contains(text));

        protected DeliveryOrder NewOrder(string phone = "+79001234567", string street = "Ленинская", decimal prepay = 0, params ItemSpec[] items) =>
            Host.CreateOrder("Иван Петров", phone, "Самара", street, "10", prepay,
                items.Length > 0 ? items : new[] { new ItemSpec("Пицца", 450, 2), new ItemSpec("Морс", 120, 1) });

        /// <summary>The cashier's way to send an order: the configured courier, then cooking.</summary>
        protected DeliveryOrder Send(DeliveryOrder order)
        {
            Host.SetCourier(order.Number, FrontHost.Host.BroniboyCourier);
            Host.StartCooking(order.Number);
            Eventually(() => Host.Find(order.Number).Comment == "-Курьер не назначен", $"order {order.Number} to be sent");
            Settle();
            return Host.Find(order.Number);
        }

        protected static Data AtService(IDeliveryOrder order) =>
            ApiClient.Instance.GetOrders().Data.SingleOrDefault(d => d.DropOff[0].ExternalOrderId == order.DeliveryId.ToString());

        /// <summary>The couriers' side, through the courier service stand-in's control call.</summary>
        protected static void AtServiceSet(IDeliveryOrder order, params (string Name, string Value)[] fields)
        {
            var form = new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)));
            Http.PostAsync($"http://127.0.0.1:{Port}{CourierServer.ControlPath}{AtService(order).Id}", form).Result.EnsureSuccessStatusCode();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static CourierServer StartService()
        {
            var service = new CourierServer(Port, Token);
            service.Start();
            return service;
        }
    }
}
