/*
 * Plugin entry point. On construction it logs matching POS users, verifies the courier settings
 * and the courier service connection, starts the order check timer, subscribes to delivery order
 * changes and starts a one-minute internet check. Verification stops at the first failing setting
 * and shows a POS error message, after which the host is asked to shut the plugin down and nothing
 * is started. Delivery order changes reach SubHandler only once cooking has started for every item.
 * Dispose releases the order-change subscription held in the static CompositeDisposable and stops
 * both timers.
 */
using LormeDor.Front.Broniboy.Api.DTOs;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Exceptions;
using System;
using System.Linq;
using System.Net;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;

using System.Net.Sockets;
using System.Timers;
using LormeDor.Front.Broniboy.Timers;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace LormeDor.Front.Broniboy
{
    [PluginLicenseModuleId(21016318)]
    public class Broniboy : IFrontPlugin
    {
        /// <summary>
        /// Static, so it is shared by all instances; once disposed, Rx disposes anything added to
        /// it later immediately.
        /// </summary>
        private static readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        private static System.Timers.Timer _checkConnectionTimer;
        /// <summary>
        /// Written only by CheckInternetConnection, which runs on the timer's thread.
        /// </summary>
        private static bool IsInternetAvailable { get; set; }

        public Broniboy()
        {
            try
            {
                // Only logs the id and name of users whose lowercased name contains the given
                // text; nothing else here uses them.
                foreach (var user in PluginContext.Operations.GetUsers())
                {
                    if (user.Name != null && user.Name.ToLower().Contains("бронибой"))
                    {
                        PluginContext.Log.Info($"BRONIBOY users::::::::::\nuserId : {user.Id} | userName : {user.Name}");
                    }
                }

                // Any exception in this constructor, including one from verification, is logged by
                // the catch below rather than passed to the host.
                if (!VerifyConfigData())
                {
                    PluginContext.Shutdown("Plugin was disposed, because configuration data not valid!");
                    return;
                }

                CheckOrdersTimer.GetInstance();
                CheckOrdersTimer.StartCheckOrders();

                var subHandler = new SubHandler();

                //Важно - пропускает заказ, как только у всех блюд началось приготовление:
                var subscriptionDeliveryOrderChanged = PluginContext.Notifications.DeliveryOrderChanged
                    .Where(
                        d =>
                        {
                            // Every item is cast to IOrderCookingItem and must have a
                            // CookingStartTime; an order with no items passes, because All is true
                            // on an empty sequence.
                            return d.Entity.Items
                            .Select(x => x as IOrderCookingItem)
                            .All(i => i.CookingStartTime != null);
                        })
                    .Subscribe(subHandler.HandlerDeliveryOrderUpdate);
                // Kept in the composite so that Dispose ends the subscription.
                _subscriptions.Add(subscriptionDeliveryOrderChanged);

                SetTimer();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"{e}");
            }
        }
        private static void SetTimer()
        {
            // Create a timer with a 1 min interval.
            _checkConnectionTimer = new System.Timers.Timer(60000);

            // Hook up the Elapsed event for the timer. 
            _checkConnectionTimer.Elapsed += (s, e) => CheckInternetConnection();

            // AutoReset repeats the check every 60000 ms on a thread-pool thread, so the first
            // check runs one minute after start, not at once.
            _checkConnectionTimer.AutoReset = true;
            _checkConnectionTimer.Enabled = true;

        }
        /// <summary>
        /// Treats only a 200 reply as connected, while any other status or a WebException marks the
        /// connection as lost; while it stays lost, the error message is shown again on every tick,
        /// once a minute.
        /// </summary>
        private static void CheckInternetConnection()
        {
            try
            {
                // Make a request for google.com
                HttpWebResponse response = (HttpWebResponse)WebRequest.Create("http://www.google.com").GetResponse();

                // Success
                if (HttpStatusCode.OK == response.StatusCode)
                {
                    // Closing the response releases the connection before the next tick.
                    response.Close();
                    IsInternetAvailable = true;
                }
                else
                {
                    response.Close();
                    IsInternetAvailable = false;
                }
            }
            catch (WebException)
            {
                IsInternetAvailable = false;
                // Error
            }
            if (!IsInternetAvailable)
            {
                PluginContext.Operations.AddErrorMessage("Соединение с интернетом потеряно, плагин временно остановлен!", "Broniboy");
            }
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure shows its own POS error, logs a
        /// warning and returns false: courier PIN login, courier lookup by id, then non-empty City,
        /// Street, House and CourierPin, and finally a live request to the courier service. The
        /// address settings are the same ones GetCoordinate uses when no client address is given.
        /// </summary>
        private bool VerifyConfigData()
        {
            try
            {
                // AuthenticationException from a wrong PIN and EntityNotFoundException from an
                // unknown courier id are caught below; other exceptions propagate to the
                // constructor's catch.
                PluginContext.Operations.AuthenticateByPin(Properties.AppSettings.Default.CourierPin.ToString());
                PluginContext.Operations.GetUserById(Properties.AppSettings.Default.Courierid);
            }
            catch (AuthenticationException ex)
            {
                PluginContext.Operations.AddErrorMessage("Ошибка!Не верно указан пин-код курьера в конфигурационном файле плагина, пожалуйста проверьте правильность ввода пин-кода!", "Broniboy");
                PluginContext.Log.Warn("Error! The courier pin is incorrect in the application configuration file, please check if the pin is entered correctly!");

                return false;
            }
            catch (EntityNotFoundException ex)
            {
                PluginContext.Operations.AddErrorMessage("Ошибка!Не верно указан id курьера в конфигурационном файле плагина, пожалуйста проверьте правильность ввода id!", "Broniboy");
                PluginContext.Log.Warn("Error! The courier ID is incorrect in the application configuration file, please check if the ID is entered correctly!");

                return false;
            }
            if (String.IsNullOrEmpty(Properties.AppSettings.Default.City))
            {
                PluginContext.Operations.AddErrorMessage("Ошибка!Не указан город в конфигурационном файле плагина!", "Broniboy");
                PluginContext.Log.Warn("Error! The city is not set in the application configuration file!!");
                return false;
            }
            if (String.IsNullOrEmpty(Properties.AppSettings.Default.Street))
            {
                PluginContext.Operations.AddErrorMessage("Ошибка!Не указана улица в конфигурационном файле плагина!", "Broniboy");
                PluginContext.Log.Warn("Error! The street is not set in the application configuration file!!");
                return false;
            }
            if (String.IsNullOrEmpty(Properties.AppSettings.Default.House))
            {
                PluginContext.Operations.AddErrorMessage("Ошибка!Не указан дом в конфигурационном файле плагина!", "Broniboy");
                PluginContext.Log.Warn("Error! The house is not set in the application configuration file!!");
                return false;
            }
            if (String.IsNullOrEmpty(Properties.AppSettings.Default.CourierPin))
            {
                PluginContext.Operations.AddErrorMessage("Ошибка!Не указан пин-код курьера в конфигурационном файле плагина!", "Broniboy");
                PluginContext.Log.Warn("Error! The courier pin-code is not set in the application configuration file!!");
                return false;
            }

            // Fetches every page of the order list, so startup makes one request per page before
            // reporting success.
            if (ApiClient.Instance.CheckValidConfig())
            {
                PluginContext.Operations.AddNotificationMessage("Подключение прошло успешно, данные сохранены", "Broniboy");
                return true;
            }

            PluginContext.Operations.AddErrorMessage("Данные авторизации не прошли валидацию, проверьте правильность ввода данных подключения в конфигурационном файле плагина!", "Broniboy");
            return false;
        }
        public void Dispose()
        {
            // Ends the delivery order subscription added in the constructor, and stops both timers.
            _subscriptions?.Dispose();
            _checkConnectionTimer?.Dispose();
            CheckOrdersTimer.Timer?.Dispose();
        }
    }
}
