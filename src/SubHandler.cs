/*
 * Sends iiko delivery orders assigned to one configured courier to the Broniboy service, and
 * cancels them there when they leave that courier or are closed or cancelled.
 * HandlerDeliveryOrderUpdate takes order-change events and passes the order to Handler. Handler
 * first runs CancelDelivery, then loads the service's order list into LastOrders, geocodes the
 * pickup and client addresses, builds a BroniboyOrderDto and creates it unless the order is
 * already known as sent. LastOrders is in memory, CompletedOrdersCache is a JSON file, and both
 * are shared by sending and cancelling; sent orders are also recorded in
 * CheckOrdersTimer.SendedOrderCache. _pinCourier is set only by the constructor, so an instance
 * must exist before Handler edits an order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Get.Common.Cache;
using LormeDor.Front.Broniboy.Properties;
using LormeDor.Front.Broniboy.Timers;
using Resto.Front.Api.Data.Orders;
using LormeDor.Front.Broniboy.BroniboyClient.DTOs;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Data.Brd;
using AddressDto = LormeDor.Front.Broniboy.BroniboyClient.DTOs.AddressDto;
using LormeDor.Front.Broniboy.Api.DTOs;
using Resto.Front.Api.Data.Payments;

namespace LormeDor.Front.Broniboy
{
    public class SubHandler
    {
        /// <summary>
        /// Service orders created by this plug-in, matched to iiko deliveries by the first
        /// drop-off's ExternalOrderId, which holds the DeliveryId as a string. CancelDelivery reads
        /// it to find the service id to cancel. No code here removes entries, so it only grows
        /// while the plug-in runs.
        /// </summary>
        public static List<BroniboyClient.DTOs.Data> LastOrders = new List<BroniboyClient.DTOs.Data>();
        /// <summary>
        /// Static but assigned in the constructor, so it stays null until a SubHandler has been
        /// constructed; Handler and its retry path use it to authenticate the comment edit.
        /// </summary>
        private static string _pinCourier;

        public SubHandler()
        {
            _pinCourier = AppSettings.Default.CourierPin;
        }

        /// <summary>
        /// Entry point for order-change events. Any exception that escapes Handler is logged here,
        /// so it never reaches the event source.
        /// </summary>
        public void HandlerDeliveryOrderUpdate(EntityChangedEventArgs<IDeliveryOrder> obj)
        {
            try
            {
                Handler(obj.Entity);
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error($"Error in {nameof(HandlerDeliveryOrderUpdate)}:\n{exception}");
            }
        }

        /// <summary>
        /// Runs for every change of a delivery order, so it must tolerate repeated calls for the
        /// same order. The order of checks matters: cancellation runs before the completed-order
        /// check so that a closed or reassigned order is cancelled once, marked completed, and then
        /// skipped by the return below on later events.
        /// </summary>
        public static void Handler(IDeliveryOrder deliveryOrder)
        {
            try
            {
                CancelDelivery(deliveryOrder);
                if (CompletedOrdersCache.Contains(deliveryOrder.DeliveryId.ToString()))
                {
                    return;
                }
                // Every update of a delivery with no courier shows this prompt, unless the order
                // is already in CompletedOrdersCache.
                if (deliveryOrder.Courier == null)
                {
                    PluginContext.Operations.AddErrorMessage($"Пожалуйста выберите курьера для доставки!", "Broniboy");
                    return;
                }
                // Orders of any other courier get no further handling beyond CancelDelivery.
                if (deliveryOrder.Courier != null && deliveryOrder.Courier.Id == AppSettings.Default.Courierid)
                {
                    DateTime deliverNowTime = DateTime.Now;
                    PluginContext.Log.Info($"---------------------------\n" +
                                           $"{nameof(HandlerDeliveryOrderUpdate)} - order#{deliveryOrder.Number}({deliveryOrder.Id}) - {deliverNowTime}");
                    
                    // The loop repeats only when the terminal reports the order as in use or
                    // modified. Each pass sleeps 5 s first and blocks the thread that raised the
                    // event. A return inside the loop, such as the address check, ends the whole
                    // method.
                    bool needRetry;
                    do
                    {
                        // Reloaded on each pass so a retry works on the order's current state, not
                        // the copy from the failed attempt.
                        deliveryOrder = PluginContext.Operations.GetOrderById(deliveryOrder.Id) as IDeliveryOrder;
                        needRetry = false;
                        try
                        {
                            PluginContext.Log.Info("Rest info :::  \nCity: '" + AppSettings.Default.City + "', Street: '" + AppSettings.Default.Street + "', House: '" + AppSettings.Default.House + "'");
                            
                            var ordersResponce = ApiClient.Instance.GetOrders();
                            if (ordersResponce != null && ordersResponce.Data.Count > 0)
                            {
                                foreach (var orderBroniboy in ordersResponce.Data)
                                {
                                    if (orderBroniboy.DropOff[0].Contents != null && orderBroniboy.DropOff[0].Contents.Contains("iikoOS"))
                                    {
                                        if (LastOrders.Count < 1 || LastOrders.FirstOrDefault(o => (o != null && o.DropOff[0].ExternalOrderId == orderBroniboy.DropOff[0].ExternalOrderId)) == null)
                                        {
                                            if (orderBroniboy != null)
                                                LastOrders.Add(orderBroniboy);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                PluginContext.Log.Info("Result from GetAllOrdersAsync() is null or empty");
                            }
                            
                            // Called with a null address, and the first geocoding result becomes
                            // the pickup point.
                            var restCoordinates = ApiClient.Instance.GetCoordinate(null);
                            Location restCoordinate = restCoordinates.Results[0].Geometry.Location;
                            //Адрес клиента
                            AddressDto addressDto = new AddressDto()
                            {
                                City = deliveryOrder.Address.Street.City.Name,
                                Street = deliveryOrder.Address.Street.Name,
                                House = deliveryOrder.Address.House
                            };

                            // Stops before any service call when city, street or house is empty.
                            // The user gets an error naming the order and client.
                            if (addressDto.City.Length < 1 || addressDto.Street.Length < 1 || addressDto.House.Length < 1)
                            {
                                PluginContext.Operations.AddErrorMessage($"Заказ {deliveryOrder.Number} : у клиента - {deliveryOrder.Client.Name} введен некорректный адрес"
                                        , "Broniboy");
                                return;
                            }

                            var clientCoordinates = ApiClient.Instance.GetCoordinate(addressDto);
                            Location clientCoordinate = clientCoordinates.Results[0].Geometry.Location;


                            // Позиции 
                            var defaultDeliveryDuration = PluginContext.Operations.GetHostDeliverySettings().DefaultDeliveryDuration;

                            var orderItems = new List<BroniboyClient.DTOs.Items>();
                            foreach (IOrderProductItem item in deliveryOrder.Items.OfType<IOrderProductItem>().Where(i => !i.Deleted))
                            {
                                string id = item.Id.ToString();
                                string name = item.Product.Name;
                                // Per-unit price includes the item's modifiers. Example: ResultSum
                                // 300, modifiers 60, Amount 2 gives (300 + 60) / 2 = 180.00. An
                                // Amount of zero raises DivideByZeroException, which the outer
                                // catch in this method reports.
                                decimal price = Math.Round((item.ResultSum + item.AssignedModifiers.Sum(m => m.ResultSum)) / item.Amount, 2);
                                decimal quantity = item.Amount;
                                PluginContext.Log.Info($"Item. Id: '{id}', Name: '{name}', Price: '{price}', Quantity: '{quantity}'");

                                BroniboyClient.DTOs.Items newProduct = new BroniboyClient.DTOs.Items
                                {
                                    Item = new Item1
                                    {
                                        ExternalId = id,
                                        Name = name,
                                        Price = price
                                    },
                                    Quantity = quantity
                                };
                                orderItems.Add(newProduct);
                            }

                            List<DropOff> dropOffs = new List<DropOff>();
                            // The client's delivery interval holds one value: the expected
                            // delivery time.
                            var deliveryInterval = new List<string> { BroniboyClient.DateTimeFormatter.Format(deliveryOrder.ExpectedDeliverTime) };
                            // Reloaded again so Duration and the items below come from the latest
                            // revision.
                            deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(deliveryOrder.Id);
                            var currentDuration = deliveryOrder.Duration ?? TimeSpan.Zero;
                            // A null Max, for example when no item has a cooking time, becomes
                            // zero on the next line.
                            var longestCookingTime = deliveryOrder.Items.Select(x => x as IOrderCookingItem)
                                                                                            .Where(i => !i.Deleted).Select(i => i.CookingTime).Max();
                            var advancedOrderDuration = longestCookingTime ?? TimeSpan.Zero;
                            // Pickup time is the expected delivery time minus the delivery
                            // duration plus the longest cooking time. Example: expected 19:00,
                            // duration 60 min, longest cooking 20 min gives 18:20.
                            var deliveryTsToSend = BroniboyClient.DateTimeFormatter.Format(deliveryOrder.ExpectedDeliverTime - currentDuration + advancedOrderDuration);

                            // A non-empty building is added after the house number, so house 5 and
                            // building 2 give "д.5/2".
                            string building = string.IsNullOrEmpty(deliveryOrder.Address.Building) ? string.Empty : "/" + deliveryOrder.Address.Building;
                            string floor = deliveryOrder.Address.Floor;
                            string street = $"{deliveryOrder.Address.Street.Name} д.{deliveryOrder.Address.House}{building}";
                            string additionalInfo = deliveryOrder.Comment;
                            string flat = deliveryOrder.Address.Flat;
                            string entrance = deliveryOrder.Address.Entrance;
                            string doorphone = deliveryOrder.Address.Doorphone;
                            // Only prepayments count. Example: ResultSum 1500 with a 500
                            // prepayment leaves 1000 for the courier to collect.
                            decimal buyoutAmount = deliveryOrder.Payments.Count == 0 ? 0 : deliveryOrder.Payments.Where(p => p.IsPrepay).Sum(p => p.Sum);
                            var takingAmount = deliveryOrder.ResultSum - buyoutAmount;
                            // The first client phone is the contact for the drop-off.
                            string clientPhone = deliveryOrder.Client.Phones[0].Value;
                            // The "iikoOS" prefix is what lets the list sync above, and so
                            // LastOrders, recognise orders created by this plug-in.
                            string contents = "iikoOS " + deliveryOrder.Comment;
                            // DeliveryId is the key that links the service order to the iiko
                            // delivery in LastOrders, CompletedOrdersCache and SendedOrderCache.
                            string externalOrderId = deliveryOrder.DeliveryId.ToString();

                            // Both BuyoutAmount and TakingAmount get the amount left after
                            // prepayment.
                            dropOffs.Add(new DropOff
                            {
                                Address = new Address1
                                {
                                    Longitude = clientCoordinate.Lng,
                                    Latitude = clientCoordinate.Lat,
                                    Floor = floor,
                                    Address = street,
                                    Flat = flat,
                                    Entrance = entrance,
                                    AccessCodeEntrance = doorphone
                                },
                                BuyoutAmount = takingAmount,
                                TakingAmount = takingAmount,
                                ClientPhone = clientPhone,
                                Contents = contents,
                                DeliveryInterval = deliveryInterval,
                                ExternalOrderId = externalOrderId,
                                Items = orderItems
                            });

                            // One order with one drop-off. The pickup address text comes from
                            // settings, while its coordinates come from the geocoding result
                            // above.
                            BroniboyOrderDto order = new BroniboyOrderDto()
                            {
                                DropOff = dropOffs,
                                PaymentType = "b2b_account",
                                Pickup = new Pickup()
                                {
                                    Address = new Addresses()
                                    {
                                        Longitude = restCoordinate.Lng,
                                        Latitude = restCoordinate.Lat,
                                        DeliveryComment = deliveryOrder.Address.AdditionalInfo,
                                        Address = $"{AppSettings.Default.Street} д.{AppSettings.Default.House}"
                                    },
                                    EstimatedTime = deliveryTsToSend,
                                    Place = AppSettings.Default.PlaceId
                                },
                            };

                            try
                            {
                                // Without the service's list, an order this plug-in has already sent counts as there.
                                if (!(ordersResponce?.Data.Any(o => o.DropOff[0].ExternalOrderId == order.DropOff[0].ExternalOrderId)
                                      ?? CheckOrdersTimer.SendedOrderCache.Contains(deliveryOrder.DeliveryId)))
                                {
                                    // The order is created only when it is not found, so events
                                    // for an order that already exists send nothing new.
                                    PluginContext.Log.Info("Datum.DropOff[0].ExternalOrderId == order.DropOff[0].ExternalOrderId == null condition");
                                    // Only CreateOrder decides the outcome. The out parameter from
                                    // VerifyOrder is overwritten by the one from CreateOrder.
                                    ApiClient.Instance.VerifyOrder(order, out ErrorMessageDto error);
                                    var response = ApiClient.Instance.CreateOrder(order, out error);
                                    // Success needs a response whose state is "accepted"; any
                                    // other state shows the error from CreateOrder.
                                    if (response != null && response.Data.State == "accepted")
                                    {
                                        // Authenticates with the courier PIN from settings; a
                                        // wrong PIN ends in the AuthenticationException handler
                                        // below.
                                        var credentials = PluginContext.Operations.AuthenticateByPin(_pinCourier);
                                        PluginContext.Operations.AddNotificationMessage($"ЗАКАЗ {deliveryOrder.Number} УСПЕШНО ОТПРАВЛЕН В БРОНИБОЙ!", "Broniboy");
                                        PluginContext.Operations.AddNotificationMessage($"Курьер не назначен на заказ № {deliveryOrder.Number}", "Broniboy");
                                        // Reloaded before editing so the edit session targets the
                                        // current revision.
                                        deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(deliveryOrder.Id);
                                        var editSession = PluginContext.Operations.CreateEditSession();
                                        // Marks the delivery comment to show that no courier is
                                        // assigned on the service side yet.
                                        editSession.ChangeDeliveryComment("-Курьер не назначен", deliveryOrder);
                                        PluginContext.Operations.SubmitChanges(credentials, editSession);
                                        // Recording the order here makes the check above treat it
                                        // as sent when the service list cannot be loaded.
                                        CheckOrdersTimer.SendedOrderCache.AddOrUpdate(deliveryOrder.DeliveryId, (deliveryOrder.Id, CourierState.CourierNotAssigned, "accepted"));
                                    }
                                    else
                                    {
                                        PluginContext.Operations.AddErrorMessage(
                                            $"Не удалось отправить заказ в Broniboy, пожалуйста обратитесь в службу технической поддержки!\nКод ошибки: {error.StatusCode} Сообщение: {error.Error.Message}"
                                            , "Broniboy");
                                    }
                                }
                            }
                            catch (AuthenticationException authenticationException)
                            {
                                PluginContext.Operations.AddErrorMessage("Не удалось отправить заказ в Broniboy, проверьте правильность ввода пин-кода курьера в конфигурационном файле плагина!"
                                        , "Broniboy");
                                PluginContext.Log.Error($"Error in try send order:\n{authenticationException}");
                            }
                            catch (EntityAlreadyInUseException)
                            {
                                // Reached when the order was created but the comment edit failed
                                // because the order is open on a terminal. The order is recorded
                                // as sent, and after 10 s the comment edit is tried once more. If
                                // that throws again, the exception leaves this catch, reaches the
                                // outer loop and starts a full retry.
                                PluginContext.Operations.AddErrorMessage("Необходимо выйти из заказа, чтобы применились изменения!", "Broniboy");
                                CheckOrdersTimer.SendedOrderCache.AddOrUpdate(deliveryOrder.DeliveryId, (deliveryOrder.Id, CourierState.CourierNotAssigned, "accepted"));
                                Thread.Sleep(10000);
                                var credentials = PluginContext.Operations.AuthenticateByPin(_pinCourier);
                                var editSession = PluginContext.Operations.CreateEditSession();
                                editSession.ChangeDeliveryComment("-Курьер не назначен", deliveryOrder);
                                PluginContext.Operations.SubmitChanges(credentials, editSession);
                            }
                            catch (System.Net.WebException webException)
                            {
                                // Only a protocol error whose message has this text stops the
                                // plug-in. Any other WebException is swallowed here with no
                                // message or log.
                                if (webException.Status == System.Net.WebExceptionStatus.ProtocolError && webException.Message.Contains("Неверно указан протокол"))
                                {
                                    PluginContext.Operations.AddErrorMessage("Плагин будет остановлен, так как в конфигурационном файле плагина введен некорректный протокол адреса сервера Broniboy, пожалуйста обратитесь в службу технической поддержки!"
                                            , "Broniboy");
                                    PluginContext.Shutdown("Plugin was disposed, because wrong protocol entered in config file!");
                                }
                            }
                            catch (Exception exc)
                            {
                                PluginContext.Operations.AddErrorMessage($"Не удалось отправить заказ в Broniboy, пожалуйста обратитесь в службу технической поддержки!\n" + exc.Message, "Broniboy");
                                PluginContext.Log.Error($"Error in try send order:\n{exc}");
                                PluginContext.Log.Info($"---------------------------");
                                // Rethrown so the loop's handlers do not retry it. The method's
                                // outer catch reports it a second time.
                                throw new ApplicationException("Get error in try to send order!", exc);
                            }


                            // The list used here was fetched before CreateOrder, so a just-created
                            // order is usually found and tracked only on a later event.
                            if (LastOrders.FirstOrDefault(last => (last.DropOff.Count > 0 && last.DropOff[0].ExternalOrderId == deliveryOrder.DeliveryId.ToString())) == null)
                            {
                                PluginContext.Log.Info("Datum.DropOff[0].ExternalOrderId == IDeliveryOrder.Id == null condition");
                                if (ordersResponce?.Data.Any(o => o.DropOff[0].ExternalOrderId == deliveryOrder.DeliveryId.ToString()) == true)
                                {
                                    LastOrders.Add(ordersResponce.Data.FirstOrDefault(o => o.DropOff[0].ExternalOrderId == deliveryOrder.DeliveryId.ToString()));
                                }
                            }
                            PluginContext.Log.Info($"---------------------------");
                        }
                        catch (EntityAlreadyInUseException)
                        {
                            // Another terminal holds the order. The user is asked to close it, and
                            // the whole pass runs again after 5 s.
                            needRetry = true;
                            PluginContext.Operations.AddErrorMessage("Необходимо выйти из заказа, чтобы применились изменения.", "Broniboy");
                            Thread.Sleep(5000);
                        }
                        catch (EntityModifiedException)
                        {
                            // The order changed during the pass, so it is rebuilt from a fresh
                            // copy after 5 s.
                            needRetry = true;
                            Thread.Sleep(5000);
                        }
                    } while (needRetry);
                }
            }
            catch (Exception ex)
            {
                // Last handler: reports any failure not handled above, including the rethrown send
                // error, so no exception leaves Handler.
                PluginContext.Operations.AddErrorMessage("Ошибка при обработке заказа Broniboy, пожалуйста обратитесь в службу технической поддержки!\n" + ex.Message
                        , "Broniboy");
                PluginContext.Log.Error($"Get error in {nameof(HandlerDeliveryOrderUpdate)}:\n{ex}");
                PluginContext.Log.Info($"---------------------------");
            }
        }

        /// <summary>
        /// Persisted in the plug-in data storage directory and keyed by DeliveryId as a string. An
        /// order in it is skipped by Handler and never cancelled again by CancelDelivery.
        /// </summary>
        public static readonly SerializableCache<string, string> CompletedOrdersCache =
                    new SerializableCache<string, string>(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(),
            "CompletedOrdersCache.json"));

        /// <summary>
        /// Cancels the service order only when the delivery is tracked in LastOrders, is not yet
        /// completed and still has a courier. It then has to be reassigned away from the configured
        /// courier, or be closed or cancelled.
        /// </summary>
        private static void CancelDelivery(IDeliveryOrder deliveryOrder)
        {
            try
            {
                if (LastOrders.Any(o => o.DropOff[0].ExternalOrderId == deliveryOrder.DeliveryId.ToString()) &&
                    !CompletedOrdersCache.Contains(deliveryOrder.DeliveryId.ToString()) &&
                    deliveryOrder.Courier != null)
                {
                    if (deliveryOrder.Courier.Id != AppSettings.Default.Courierid || 
                        deliveryOrder.DeliveryStatus == DeliveryStatus.Closed ||
                        deliveryOrder.DeliveryStatus == DeliveryStatus.Cancelled)
                    {
                        string OrderBroniboyID = LastOrders.FirstOrDefault(o => o.DropOff[0].ExternalOrderId == deliveryOrder.DeliveryId.ToString()).Id;
                        // The service id comes from the tracked LastOrders entry, not from the
                        // iiko order.
                        if (ApiClient.Instance.CancelOrder(OrderBroniboyID, out ErrorMessageDto error))
                        {
                            PluginContext.Operations.AddWarningMessage($"Заказ {deliveryOrder.Number} был отменен в Broniboy, так как он был отменен на фронте или изменен курьер!", "Broniboy");
                            PluginContext.Log.Info($"The order {deliveryOrder.Number} was canceled in the Broniboy as it was canceled or changed by the courier at the front");
                        }
                        // A failed cancellation only warns, and the user is asked to cancel by
                        // hand.
                        if (error != null)
                        {
                            PluginContext.Operations.AddWarningMessage($"Заказ {deliveryOrder.Number} невозможно отменить автоматически\n{error.Error.Message}!", "Broniboy");
                        }

                        // Marked as completed whether or not cancellation succeeded, so later
                        // events neither retry the cancel nor resend the order.
                        CompletedOrdersCache.AddOrUpdate(deliveryOrder.DeliveryId.ToString(), "canceled");
                    }
                }
            }
            catch (Exception exc)
            {
                PluginContext.Log.Error($"Get error in {nameof(CancelDelivery)}:\n{exc}");
            }
        }

        /// <summary>
        /// Rounds a time up to the next multiple of d and keeps the Kind. Example: 10:07 with a
        /// 5-minute step gives 10:10, and 10:10 stays 10:10.
        /// </summary>
        private static DateTime RoundUp(DateTime dt, TimeSpan d)
        {
            return new DateTime((dt.Ticks + d.Ticks - 1) / d.Ticks * d.Ticks, dt.Kind);
        }
    }
}
