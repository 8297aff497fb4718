/*
 * Polls the delivery service on a timer and mirrors the state of each tagged order into the linked
 * iiko delivery order. StartCheckOrders schedules CheckOrder, which skips a tick if the previous
 * one is still running, fetches orders through ApiClient and finds each linked iiko order through
 * SendedOrderCache. Order and courier state changes are applied through an edit session, announced
 * with comments and messages, and recorded in SendedOrderCache so each transition is handled once.
 * Finished or canceled orders go into SubHandler.CompletedOrdersCache and are skipped afterwards.
 * Orders that drop out of the service's list are passed to SubHandler.Handler.
 */
using LormeDor.Front.Broniboy.BroniboyClient.DTOs;
using LormeDor.Front.Broniboy.Properties;
using Get.Common.Cache;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;

namespace LormeDor.Front.Broniboy.Timers
{
	/// <summary>
	/// Every member is static, so all callers share one timer, one PIN and one pair of locks.
	/// </summary>
	public class CheckOrdersTimer
	{
		public static System.Threading.Timer Timer;
		/// <summary>
		/// Guards only the lazy creation in GetInstance.
		/// </summary>
		private static readonly object _locker = new object();
		/// <summary>
		/// Held for a whole CheckOrder run; a tick that finds it taken returns at once instead of
		/// waiting.
		/// </summary>
		private static readonly object _checkLocker = new object();

		/// <summary>
		/// Computed once, when the class is first used: the default of 30 seconds gives 30000 ms,
		/// and later changes to the setting do not reach a timer that is already running.
		/// </summary>
		public static int TimerCallBackTimeOut = 1000 * AppSettings.Default.TimerInSeconds;

		/// <summary>
		/// Read by StartCheckOrders and used on every tick to get credentials for the operations
		/// that need them.
		/// </summary>
		private static string _pin;

		private static CheckOrdersTimer Instance { get; set; }

		private static TimerCallback CallBack { get; set; }

		/// <summary>
		/// Static so the EntityAlreadyInUseException handler can reach the order being processed
		/// when the exception was thrown; it is reassigned for each order and after each call that
		/// changes the status.
		/// </summary>
		private static Resto.Front.Api.Data.Orders.IDeliveryOrder _deliveryOrder;

		#region кэш id iiko и id broniboy

		/// <summary>
		/// The expression body builds a new SerializableCache on every access, each over
		/// SendedOrdersCache.json in the plugin data directory, so no cache object is kept between
		/// accesses. Lookups use both the Guid parsed from a drop-off ExternalOrderId and the iiko
		/// DeliveryId, while writes use DeliveryId. Each value holds the iiko order Id, the last
		/// handled courier state and the last handled order state string.
		/// </summary>
		public static SerializableCache<Guid, (Guid iikoId, CourierState courierState, string stateString)> SendedOrderCache =>
			new SerializableCache<Guid, (Guid, CourierState, string)>(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(),
				"SendedOrdersCache.json"));

		#endregion

		/// <summary>
		/// Lazily creates the single instance under _locker and logs only when it creates it.
		/// </summary>
		public static CheckOrdersTimer GetInstance()
		{
			lock (_locker)
			{
				if (Instance == null)
				{
					Instance = new CheckOrdersTimer();
					PluginContext.Log.Info("CheckOrdersTimer");
				}

				return Instance;
			}
		}

		public static void StartCheckOrders()
		{
			try
			{
				_pin = AppSettings.Default.CourierPin;

				CallBack = CheckOrder;
				// The first tick comes after 15000 ms and later ticks every TimerCallBackTimeOut
				// ms, so with the default setting they run at 15 s, 45 s, 75 s and so on.
				Timer = new System.Threading.Timer(CallBack, null, 15000, TimerCallBackTimeOut);
			}
			catch (Exception e)
			{
				// Failures are only logged, not rethrown.
				PluginContext.Log.Error(string.Format("Error in {0}:\n{1}", nameof(StartCheckOrders), e));
			}
		}

		public static void CheckOrder(object state)
		{
			// Declared outside the try block so the EntityAlreadyInUseException handler can
			// restore the states that were read before this tick changed them.
			var courierState = CourierState.CourierNotAssigned;
			var lastCourierState = string.Empty;
			var stateBeforeCheck = string.Empty;
			// The return sits before the try block, so the finally block never calls Monitor.Exit
			// on a lock that this call does not hold.
			if (!Monitor.TryEnter(_checkLocker))
			{
				return;
			}
			try
			{
				// When SubHandler.LastOrders is set, new orders are added to that list itself,
				// which carries the orders seen so far into later ticks and into the
				// vanished-order pass below.
				var lastOrders = SubHandler.LastOrders ?? new System.Collections.Generic.List<Data>();
				var orders = ApiClient.Instance.GetOrders();
				// A null result ends the tick with an error message; the finally block still
				// releases the lock.
				if (orders == null)
				{
					PluginContext.Operations.AddErrorMessage("Неверные данные бронибоя, введите корректные данные и перезагрузите плагин", "broniboy");

					return;
				}

				if (orders.Data.Count > 0)
				{
					foreach (var order in orders.Data.OrderBy(o => o.Pickup.Time))
					{
						// Only the first drop-off of each order is read, and only orders whose
						// contents include the iikoOS marker are handled.
						if (order.DropOff[0].Contents != null && order.DropOff[0].Contents.Contains("iikoOS"))
						{
							// Stores an order the first time its ExternalOrderId is seen; later
							// ticks find the stored copy.
							if (lastOrders == null || lastOrders.Count == 0 ||
								!lastOrders.Any(o => o.DropOff[0].ExternalOrderId == order.DropOff[0].ExternalOrderId))
							{
								if (order != null)
								{
									lastOrders.Add(order);
								}
							}

							var prev = lastOrders
								.FirstOrDefault(o => o.DropOff[0].ExternalOrderId == order.DropOff[0].ExternalOrderId);
							if (prev != null)
							{
								// Guid.Parse throws on an ExternalOrderId that is not a Guid; the
								// general catch then logs the error, and the rest of this tick's
								// orders are not processed.
								var id = Guid.Parse(prev.DropOff[0].ExternalOrderId);
								if (SendedOrderCache.TryGetById(id,
									out (Guid iikoId, CourierState courierState, string stateString) orderProperties))
								{
									_deliveryOrder = PluginContext.Operations.TryGetDeliveryOrderById(orderProperties.iikoId);
									// Only orders found in iiko whose status is at most Delivered,
									// in enum order, are synced.
									if (_deliveryOrder != null && _deliveryOrder.DeliveryStatus <= Resto.Front.Api.Data.Brd.DeliveryStatus.Delivered)
									{
										// Orders already marked finished or canceled in
										// CompletedOrdersCache are left alone.
										if (!SubHandler.CompletedOrdersCache.Contains(_deliveryOrder.DeliveryId.ToString()))
										{
											PluginContext.Log.Info("Broniboy Order:::::");
											PluginContext.Log.Info(Newtonsoft.Json.JsonConvert.SerializeObject(order));

											// Comment, courier and delivered changes collect in
											// this session and are submitted together after both
											// switches; confirm, print, prepare and send calls go
											// straight through Operations with the PIN
											// credentials.
											var session = PluginContext.Operations.CreateEditSession();
											var credentials = PluginContext.Operations.AuthenticateByPin(_pin);
											// Loads the order state and courier state handled
											// before, which the cases below compare against so
											// that each transition produces its comment and
											// message once.
											if (SendedOrderCache.TryGetById(_deliveryOrder.DeliveryId,
												out (Guid iikoId, CourierState courierState, string stateString) broniboyOrderValue))
											{
												courierState = broniboyOrderValue.courierState;
												lastCourierState = broniboyOrderValue.stateString;
												stateBeforeCheck = lastCourierState;
											}

											switch (order.State)
											{
												case "accepted":
													if (lastCourierState == "accepted")
													{
														break;
													}

													SendedOrderCache.AddOrUpdate(_deliveryOrder.DeliveryId,
														(_deliveryOrder.Id, courierState, "accepted"));
													break;
												case "canceled":
													if (lastCourierState == "canceled")
													{
														break;
													}

													// Passes a null courier to clear the assignment in
													// iiko before the cancellation is noted in the
													// comment.
													session.ChangeDeliveryCourier(false, _deliveryOrder, null);
													session.ChangeDeliveryComment(
														ChangeActualDeliveryComment(_deliveryOrder.Comment,
															"-Заказ был отменен на стороне Broniboy"), _deliveryOrder);
													PluginContext.Operations.AddErrorMessage(
														$"Доставка заказа № {_deliveryOrder.Number} отменена Broniboy!", "Broniboy");
													SendedOrderCache.AddOrUpdate(_deliveryOrder.DeliveryId,
														(_deliveryOrder.Id, courierState, "canceled"));

													break;
												case "on_way":
													try
													{
														if (lastCourierState == "on_way")
														{
															break;
														}

														// With automatic sending, one tick can take the
														// order all the way to sent: it is confirmed if
														// Unconfirmed, printed and prepared if below
														// Waiting, then sent if Waiting. Each step re-reads
														// the order so the next status check sees the result
														// of the step before it. An Unconfirmed order goes
														// through all three steps, while one that is already
														// Waiting is only sent.
														if (AppSettings.Default.UseAutomaticDeliverySending)
														{
															if (_deliveryOrder.DeliveryStatus == Resto.Front.Api.Data.Brd.DeliveryStatus.Unconfirmed)
															{
																PluginContext.Operations.ChangeDeliveryConfirmTime(DateTime.Now,
																	_deliveryOrder, credentials);
																_deliveryOrder =
																	PluginContext.Operations.GetDeliveryOrderById(
																		_deliveryOrder.Id);
															}

															if (_deliveryOrder.DeliveryStatus < Resto.Front.Api.Data.Brd.DeliveryStatus.Waiting)
															{
																PluginContext.Operations.PrintOrderItems(credentials, _deliveryOrder,
																	_deliveryOrder.Items.OfType<Resto.Front.Api.Data.Orders.IOrderCookingItem>().ToList());
																PluginContext.Operations.PrepareDeliveryForSending(credentials,
																	_deliveryOrder, false);
																_deliveryOrder =
																	PluginContext.Operations.GetDeliveryOrderById(
																		_deliveryOrder.Id);
															}

															if (_deliveryOrder.DeliveryStatus == Resto.Front.Api.Data.Brd.DeliveryStatus.Waiting)
															{
																PluginContext.Operations.SendDelivery(credentials, _deliveryOrder);
																_deliveryOrder =
																	PluginContext.Operations.GetDeliveryOrderById(
																		_deliveryOrder.Id);
															}
														}
														else if (_deliveryOrder.DeliveryStatus < Resto.Front.Api.Data.Brd.DeliveryStatus.OnWay)
														{
															PluginContext.Operations.AddWarningMessage(
																$"Заказ № {_deliveryOrder.Number} перешел в статус доставляется, но текущие настройки не позволяют отправить его автоматически, пожалуйста отправьте доставку вручную через iiko front!",
																"Broniboy");
														}

														session.ChangeDeliveryComment(
															ChangeActualDeliveryComment(_deliveryOrder.Comment,
																"-Заказ доставляется курьером " + order.Couriers[0].Name), _deliveryOrder);
														PluginContext.Operations.AddNotificationMessage(
															$"Заказ № {_deliveryOrder.Number} доставляется курьером {order.Couriers[0].Name}!", "Broniboy");
														// Written last, so if a step above throws
														// NotSupportedException the state stays unrecorded
														// and the next tick tries again.
														SendedOrderCache.AddOrUpdate(_deliveryOrder.DeliveryId,
															(_deliveryOrder.Id, courierState, "on_way"));
													}
													catch (NotSupportedException ex)
													{
														PluginContext.Operations.AddErrorMessage(
															"Текущие настройки оплаты доставки не позволяют произвести отправку, пожалуйста поменяйте настройку в конфиг файле или измените настройку в iiko office проводить оплату!",
															"Broniboy");
														PluginContext.Log.Error(
															$"The current delivery payment settings do not allow sending, please change the setting in the config file or change the setting in iiko office to make payments {ex}");
													}

													break;
												case "finished":
													// Sending here skips confirming and printing. The
													// order is marked delivered only once it reaches
													// OnWay; otherwise nothing is recorded and a later
													// tick retries.
													if (lastCourierState != "finished")
													{
														if (_deliveryOrder.DeliveryStatus < Resto.Front.Api.Data.Brd.DeliveryStatus.Waiting)
														{
															PluginContext.Operations.PrepareDeliveryForSending(credentials, _deliveryOrder, false);
															_deliveryOrder =
																PluginContext.Operations.GetDeliveryOrderById(
																	_deliveryOrder.Id);
														}

														if (_deliveryOrder.DeliveryStatus == Resto.Front.Api.Data.Brd.DeliveryStatus.Waiting)
														{
															PluginContext.Operations.SendDelivery(credentials, _deliveryOrder);
															_deliveryOrder =
																PluginContext.Operations.GetDeliveryOrderById(
																	_deliveryOrder.Id);
														}

														if (_deliveryOrder.DeliveryStatus == Resto.Front.Api.Data.Brd.DeliveryStatus.OnWay)
														{
															session.SetDeliveryDelivered(_deliveryOrder);
															session.ChangeDeliveryComment(
																ChangeActualDeliveryComment(_deliveryOrder.Comment,
																	"-Курьер " + order.Couriers[0].Name + " успешно доставил ваш заказ"),
																_deliveryOrder);
															PluginContext.Operations.AddNotificationMessage(
																$"Курьер {order.Couriers[0].Name} успешно доставил ваш заказ № {_deliveryOrder.Number}",
																"Broniboy");
															session.ChangeDeliveryActualDeliverTime(DateTime.Now, _deliveryOrder);
															SendedOrderCache.AddOrUpdate(_deliveryOrder.DeliveryId,
																(_deliveryOrder.Id, courierState, "finished"));
														}
													}

													break;
											}


											// Re-reads the state string that the switch above may
											// have just written, so the courier records below keep
											// it and the completion check sees it.
											if (SendedOrderCache.TryGetById(_deliveryOrder.DeliveryId,
												out (Guid iikoId, CourierState courierState, string stateString) val))
											{
												lastCourierState = val.stateString;
											}

											// Every case except CourierNotAssigned acts once per
											// change, compared with the courierState loaded before
											// the switches; CourierNotAssigned is rewritten
											// without any message on each tick.
											switch (order.CourierState)
											{
												case CourierState.CourierNotAssigned:
													SendedOrderCache.AddOrUpdate(_deliveryOrder.DeliveryId,
														(_deliveryOrder.Id, CourierState.CourierNotAssigned, lastCourierState));
													break;
												case CourierState.CourierAssigned:
													if (courierState != CourierState.CourierAssigned)
													{
														session.ChangeDeliveryComment(
															ChangeActualDeliveryComment(_deliveryOrder.Comment,
																"-На заказ назначен курьер " + order.Couriers[0].Name), _deliveryOrder);
														PluginContext.Operations.AddNotificationMessage(
															$"На заказ № {_deliveryOrder.Number} назначен курьер {order.Couriers[0].Name}", "Broniboy");
														SendedOrderCache.AddOrUpdate(_deliveryOrder.DeliveryId,
															(_deliveryOrder.Id, CourierState.CourierAssigned, lastCourierState));
													}

													break;
												case CourierState.CourierAccepted:
													if (courierState != CourierState.CourierAccepted)
													{
														session.ChangeDeliveryComment(
															ChangeActualDeliveryComment(_deliveryOrder.Comment, "-Курьер едет к вам!"),
															_deliveryOrder);
														PluginContext.Operations.AddNotificationMessage("Курьер " + order.Couriers[0].Name + " едет к вам!", "Broniboy");
														SendedOrderCache.AddOrUpdate(_deliveryOrder.DeliveryId,
															(_deliveryOrder.Id, CourierState.CourierAccepted, lastCourierState));

													}

													break;
												case CourierState.CourierArrived:
													if (courierState != CourierState.CourierArrived)
													{
														session.ChangeDeliveryComment(
															ChangeActualDeliveryComment(_deliveryOrder.Comment,
																"-Курьер " + order.Couriers[0].Name + " прибыл за заказом!"), _deliveryOrder);
														PluginContext.Operations.AddNotificationMessage(
															$"Курьер {order.Couriers[0].Name} прибыл за заказом № {_deliveryOrder.Number}!",
															"Broniboy");
														SendedOrderCache.AddOrUpdate(_deliveryOrder.DeliveryId,
															(_deliveryOrder.Id, CourierState.CourierArrived, lastCourierState));

													}

													break;
											}


											// Nothing is submitted when no change was queued or
											// when the order is already Closed or later; the order
											// is re-read just before the submit.
											if (session.HasChanges && _deliveryOrder.DeliveryStatus < Resto.Front.Api.Data.Brd.DeliveryStatus.Closed)
											{
												_deliveryOrder =
													PluginContext.Operations.GetDeliveryOrderById(_deliveryOrder.Id);
												PluginContext.Operations.SubmitChanges(credentials, session);
											}

											// Marked done only once its changes are made, so that refused ones are tried again.
											if (lastCourierState == "finished" || lastCourierState == "canceled")
											{
												// Keyed by the DeliveryId string that the
												// CompletedOrdersCache check above looks up.
												SubHandler.CompletedOrdersCache.AddOrUpdate(_deliveryOrder.DeliveryId.ToString(), lastCourierState);
											}

										}
									}
								}
							}
						}
					}
				}

				// Orders seen before but missing from this response are handed to
				// SubHandler.Handler with whatever TryGetDeliveryOrderById returns for their
				// cached iiko Id.
				foreach (var lastOrder in lastOrders)
				{
					if (orders.Data.FirstOrDefault(o => o.DropOff[0].ExternalOrderId == lastOrder.DropOff[0].ExternalOrderId) ==
						null)
					{
						if (SendedOrderCache.TryGetById(Guid.Parse(lastOrder.DropOff[0].ExternalOrderId),
							out (Guid iikoId, CourierState courierState, string stateString) vanished))
						{
							SubHandler.Handler(PluginContext.Operations.TryGetDeliveryOrderById(vanished.iikoId));
						}
					}
				}
			}
			catch (EntityAlreadyInUseException)
			{
				PluginContext.Operations.AddErrorMessage("Необходимо выйти из заказа, чтобы применились изменения.", "Broniboy");
				// Rolls the cache entry back to the courier state and order state loaded before
				// the switches, so the next tick repeats the transition and rebuilds its session
				// changes. It uses the static _deliveryOrder, which holds the order that was being
				// processed when the exception was thrown.
				SendedOrderCache.AddOrUpdate(_deliveryOrder.DeliveryId,
					(_deliveryOrder.Id, courierState, stateBeforeCheck));
			}
			catch (Exception e)
			{
				PluginContext.Log.Error(string.Format("{0}", e));
			}
			finally
			{
				Monitor.Exit(_checkLocker);
			}
		}


		/// <summary>
		/// Appends addingString and keeps the result only while it is under 500 characters;
		/// otherwise the old comment is dropped. For example, a 495-character comment plus a
		/// 10-character note gives 505, so only the note is returned. A null comment concatenates
		/// as empty, which also gives just the note.
		/// </summary>
		private static string ChangeActualDeliveryComment(string actualComment, string addingString)
		{
			try
			{
				var newCommentValue = actualComment + addingString;
				return newCommentValue.Length < 500 ? newCommentValue : addingString;
			}
			catch (Exception e)
			{
				PluginContext.Log.Error(string.Format("Get error in {0}:\n{1}", nameof(ChangeActualDeliveryComment), e));
			}

			// Reached only if building the string threw; the caller then sets an empty comment.
			return string.Empty;
		}
	}
}
