// Stand-in for the POS front host's services to a plug-in: operations, notifications, log and data
// folder, over its own staff and delivery orders kept in memory. Every change of an order, the
// host's own commands' and the plug-in's alike, raises DeliveryOrderChanged in order on one
// background thread. While a cashier has an order open, the plug-in's changes to it fail as in use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;

namespace FrontHost
{
    public class Host : IOperationService, INotificationService, ILog, IIntegrationService
    {
        public static readonly User BroniboyCourier = new User(new Guid("5b1c0a9e-7d2f-4c1e-9a51-000000000001"), "Бронибой (курьерская служба)", "1111");
        public static readonly User OwnCourier = new User(new Guid("5b1c0a9e-7d2f-4c1e-9a51-000000000002"), "Петров (курьер)", "2222");
        public static readonly User Cashier = new User(new Guid("5b1c0a9e-7d2f-4c1e-9a51-000000000003"), "Анна (кассир)", "3333");

        private readonly IReadOnlyList<User> _staff = new[] { BroniboyCourier, OwnCourier, Cashier };
        private readonly List<DeliveryOrder> _orders = new List<DeliveryOrder>();
        private readonly HashSet<Guid> _open = new HashSet<Guid>();
        private readonly Subject<EntityChangedEventArgs<IDeliveryOrder>> _changes = new Subject<EntityChangedEventArgs<IDeliveryOrder>>();
        private readonly string _dataFolder;
        private readonly TextWriter _console;
        private readonly TextWriter _logFile;

        public Host(string dataFolder, TextWriter console)
        {
            _dataFolder = Directory.CreateDirectory(dataFolder).FullName;
            _console = TextWriter.Synchronized(console);
            var log = new FileStream(Path.Combine(_dataFolder, "host.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            _logFile = TextWriter.Synchronized(new StreamWriter(log) { AutoFlush = true });
            // One pipeline for all subscribers: each change reaches them in turn, in the order raised.
            var changed = _changes.ObserveOn(new EventLoopScheduler(start => new System.Threading.Thread(start) { IsBackground = true })).Publish();
            changed.Connect();
            DeliveryOrderChanged = changed;
        }

        /// <summary>Every message shown: its kind, title and text.</summary>
        public List<(string Kind, string Title, string Text)> Messages { get; } = new List<(string, string, string)>();

        public IReadOnlyList<User> Staff => _staff;

        /// <summary>Points the plug-in context at this host's services.</summary>
        public void Install(Action<string> shutdown)
        {
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
            PluginContext.Integration = this;
            PluginContext.ShutdownHandler = shutdown;
        }

        // ---- the cashier's commands ----

        public DeliveryOrder CreateOrder(string client, string phone, string city, string street, string house, decimal prepay, params ItemSpec[] items)
        {
            var duration = GetHostDeliverySettings().DefaultDeliveryDuration;
            var now = DateTime.Now;
            return Change(() =>
            {
                var order = new DeliveryOrder
                {
                    Number = _orders.Count + 1,
                    Items = items.Select(i => (IOrderItem)new ProductItem(Guid.NewGuid(), new Product(i.Name), i.Price * i.Amount,
                        i.Modifiers.Select(m => new Modifier(m)).ToList(), i.Amount, TimeSpan.FromMinutes(i.CookingMinutes))).ToList(),
                    Payments = prepay > 0 ? new[] { new Payment(true, prepay) } : Array.Empty<Payment>(),
                    DeliveryStatus = DeliveryStatus.Unconfirmed,
                    ExpectedDeliverTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, now.Kind) + duration,
                    Duration = duration,
                    Address = new Address(new Street(street, new City(city)), house),
                    Client = new Client(client, new[] { new Phone(phone) })
                };
                _orders.Add(order);
                return order;
            });
        }

        public DeliveryOrder SetCourier(int number, IUser courier) => Change(() => Order(number), o => o.Courier = courier);

        public DeliveryOrder StartCooking(int number) =>
            Change(() => Order(number), o => o.Items = o.Items.Cast<ProductItem>().Select(p => (IOrderItem)(p with { CookingStartTime = p.CookingStartTime ?? DateTime.Now })).ToList());

        public DeliveryOrder Close(int number) => Change(() => Order(number), o => o.DeliveryStatus = DeliveryStatus.Closed);

        public DeliveryOrder Cancel(int number) => Change(() => Order(number), o => o.DeliveryStatus = DeliveryStatus.Cancelled);

        /// <summary>A cashier opens the order on the POS: until Leave, the plug-in's changes to it fail as in use.</summary>
        public void Open(int number)
        {
            lock (_orders)
            {
                _open.Add(Order(number).Id);
            }
        }

        public void Leave(int number)
        {
            lock (_orders)
            {
                _open.Remove(Order(number).Id);
            }
        }

        public DeliveryOrder Find(int number)
        {
            lock (_orders)
            {
                return Order(number).Snapshot();
            }
        }

        public IReadOnlyList<DeliveryOrder> Orders()
        {
            lock (_orders)
            {
                return _orders.Select(o => o.Snapshot()).ToList();
            }
        }

        private DeliveryOrder Order(int number) =>
            _orders.FirstOrDefault(o => o.Number == number) ?? throw new EntityNotFoundException($"Order {number} not found");

        private DeliveryOrder Order(Guid id) =>
            _orders.FirstOrDefault(o => o.Id == id) ?? throw new EntityNotFoundException($"Order {id} not found");

        /// <summary>The order for a change by the plug-in, which fails while a cashier has it open.</summary>
        private DeliveryOrder Editable(Guid id) =>
            _open.Contains(id) ? throw new EntityAlreadyInUseException($"Order {Order(id).Number} is open on the POS") : Order(id);

        /// <summary>Applies a change to one order and raises DeliveryOrderChanged with its new state.</summary>
        private DeliveryOrder Change(Func<DeliveryOrder> find, Action<DeliveryOrder> change = null)
        {
            lock (_orders)
            {
                var order = find();
                change?.Invoke(order);
                var snapshot = order.Snapshot();
                _changes.OnNext(new EntityChangedEventArgs<IDeliveryOrder>(snapshot));
                return snapshot;
            }
        }

        // ---- INotificationService, IIntegrationService, ILog ----

        public IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; }

        public string GetDataStorageDirectoryPath() => _dataFolder;

        public void Info(string message) => Write("log INFO", message);

        public void Warn(string message) => Write("log WARN", message);

        public void Error(string message) => Write("log ERROR", message);

        private void Write(string kind, string message)
        {
            _logFile.WriteLine($"{DateTime.Now:HH:mm:ss} {kind}: {message}");
            string line = message.Split('\n')[0].Trim();
            _console.WriteLine($"  [{kind}] {(line.Length > 160 ? line.Substring(0, 160) + "…" : line)}");
        }

        // ---- IOperationService ----

        public IReadOnlyList<IUser> GetUsers() => _staff;

        public ICredentials AuthenticateByPin(string pin) =>
            new Credentials(_staff.FirstOrDefault(u => u.Pin == pin) ?? throw new AuthenticationException("Unknown PIN"));

        public IUser GetUserById(Guid id) =>
            _staff.FirstOrDefault(u => u.Id == id) ?? throw new EntityNotFoundException($"User {id} not found");

        public void AddErrorMessage(string message, string title) => Show("Error", message, title);

        public void AddWarningMessage(string message, string title) => Show("Warning", message, title);

        public void AddNotificationMessage(string message, string title) => Show("Notification", message, title);

        private void Show(string kind, string message, string title)
        {
            lock (Messages)
            {
                Messages.Add((kind, title, message));
            }
            _console.WriteLine($"*** {kind} [{title}]: {message}");
        }

        public IOrder GetOrderById(Guid id) => GetDeliveryOrderById(id);

        public IDeliveryOrder GetDeliveryOrderById(Guid id)
        {
            lock (_orders)
            {
                return Order(id).Snapshot();
            }
        }

        /// <summary>
        /// This always returns 60 minutes, whatever the settings are, whereas the real host returns
        /// its configured delivery settings.
        /// </summary>
        public IDeliverySettings GetHostDeliverySettings() => new DeliverySettings(TimeSpan.FromMinutes(60));

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            foreach (var group in ((EditSession)editSession).Changes.GroupBy(c => c.OrderId))
            {
                Change(() => Editable(group.Key), o =>
                {
                    foreach (var (_, apply) in group)
                    {
                        apply(o);
                    }
                });
            }
        }

        public void ChangeDeliveryConfirmTime(DateTime confirmTime, IDeliveryOrder order, ICredentials credentials) =>
            Change(() => Editable(order.Id), o =>
            {
                o.ConfirmTime = confirmTime;
                if (o.DeliveryStatus == DeliveryStatus.Unconfirmed)
                {
                    o.DeliveryStatus = DeliveryStatus.New;
                }
            });

        /// <summary>
        /// Nothing is printed in this stub: the given items are only marked Printed, and those
        /// without a cooking start time get one now. The real host sends them to the kitchen
        /// printers.
        /// </summary>
        public void PrintOrderItems(ICredentials credentials, IOrder order, IReadOnlyList<IOrderCookingItem> items) =>
            Change(() => Editable(order.Id), o =>
            {
                var printed = items.OfType<ProductItem>().Select(i => i.Id).ToHashSet();
                o.Items = o.Items.Select(i => i is ProductItem p && printed.Contains(p.Id)
                    ? p with { Printed = true, CookingStartTime = p.CookingStartTime ?? DateTime.Now }
                    : i).ToList();
            });

        /// <summary>
        /// printBill is ignored here, so no bill is printed even when it is true, unlike the real
        /// host, which prints one then.
        /// </summary>
        public void PrepareDeliveryForSending(ICredentials credentials, IDeliveryOrder order, bool printBill) =>
            Change(() => Editable(order.Id), o =>
            {
                if (o.DeliveryStatus > DeliveryStatus.Waiting)
                {
                    throw new InvalidOperationException($"Order {o.Number} is {o.DeliveryStatus} and cannot be prepared for sending");
                }
                o.DeliveryStatus = DeliveryStatus.Waiting;
            });

        public void SendDelivery(ICredentials credentials, IDeliveryOrder order) =>
            Change(() => Editable(order.Id), o =>
            {
                if (o.DeliveryStatus != DeliveryStatus.Waiting)
                {
                    throw new InvalidOperationException($"Order {o.Number} is {o.DeliveryStatus}, not Waiting, and cannot be sent");
                }
                o.DeliveryStatus = DeliveryStatus.OnWay;
            });

        private class EditSession : IEditSession
        {
            public List<(Guid OrderId, Action<DeliveryOrder> Apply)> Changes { get; } = new List<(Guid, Action<DeliveryOrder>)>();

            public bool HasChanges => Changes.Count > 0;

            public void ChangeDeliveryCourier(bool isCourierDelivery, IDeliveryOrder order, IUser courier) =>
                Changes.Add((order.Id, o => o.Courier = courier));

            public void ChangeDeliveryComment(string comment, IDeliveryOrder order) =>
                Changes.Add((order.Id, o => o.Comment = comment));

            public void ChangeDeliveryActualDeliverTime(DateTime actualDeliverTime, IDeliveryOrder order) =>
                Changes.Add((order.Id, o => o.ActualDeliverTime = actualDeliverTime));

            public void SetDeliveryDelivered(IDeliveryOrder order) =>
                Changes.Add((order.Id, o =>
                {
                    if (o.DeliveryStatus != DeliveryStatus.OnWay)
                    {
                        throw new InvalidOperationException($"Order {o.Number} is {o.DeliveryStatus}, not OnWay, and cannot be delivered");
                    }
                    o.DeliveryStatus = DeliveryStatus.Delivered;
                }));
        }
    }
}
