// Stand-in for the POS front host's data: staff and delivery orders as the host hands them to the
// plug-in. An order handed out is a snapshot; the host changes its own copy and hands out new ones.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace FrontHost
{
    public record User(Guid Id, string Name, string Pin) : IUser;

    public record Credentials(IUser User) : ICredentials;

    public record DeliverySettings(TimeSpan DefaultDeliveryDuration) : IDeliverySettings;

    public record Payment(bool IsPrepay, decimal Sum) : IPaymentItem;

    public record City(string Name) : ICity;

    public record Street(string Name, ICity City) : IStreet;

    public record Address(IStreet Street, string House, string Building = null, string Floor = null, string Flat = null,
        string Entrance = null, string Doorphone = null, string AdditionalInfo = null) : IAddress;

    public record Phone(string Value) : IPhone;

    public record Client(string Name, IReadOnlyList<IPhone> Phones) : IClient;

    public record Product(string Name) : IProduct;

    public record Modifier(decimal ResultSum) : IOrderModifierItem;

    /// <summary>What a cashier puts on an order: a product, its price for one, how many, and its modifiers' sums.</summary>
    public record ItemSpec(string Name, decimal Price, decimal Amount, int CookingMinutes = 15, params decimal[] Modifiers);

    public record ProductItem(Guid Id, IProduct Product, decimal ResultSum, IReadOnlyList<IOrderModifierItem> AssignedModifiers,
        decimal Amount, TimeSpan? CookingTime) : IOrderProductItem
    {
        public bool Deleted { get; init; }
        public DateTime? CookingStartTime { get; init; }
        public bool Printed { get; init; }
    }

    public class DeliveryOrder : IDeliveryOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public Guid DeliveryId { get; } = Guid.NewGuid();
        public int Number { get; init; }
        public IReadOnlyList<IOrderItem> Items { get; set; }
        public decimal ResultSum => Items.OfType<IOrderProductItem>().Where(i => !i.Deleted)
            .Sum(i => i.ResultSum + i.AssignedModifiers.Sum(m => m.ResultSum));
        public IReadOnlyList<IPaymentItem> Payments { get; init; }
        public IUser Courier { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; }
        public string Comment { get; set; } = string.Empty;
        public DateTime ExpectedDeliverTime { get; init; }
        public TimeSpan? Duration { get; init; }
        public IAddress Address { get; init; }
        public IClient Client { get; init; }
        public DateTime? ConfirmTime { get; set; }
        public DateTime? ActualDeliverTime { get; set; }

        public DeliveryOrder Snapshot() => (DeliveryOrder)MemberwiseClone();

        public override string ToString() =>
            $"Order {Number}: {DeliveryStatus}, courier {Courier?.Name ?? "none"}, comment \"{Comment}\", " +
            $"actual delivery time {ActualDeliverTime?.ToString("g") ?? "none"}, sum {ResultSum}, client {Client.Name} {Client.Phones.FirstOrDefault()?.Value}, " +
            $"{Address.Street.City.Name}, {Address.Street.Name} {Address.House}; " +
            string.Join(", ", Items.OfType<ProductItem>().Select(i => $"{i.Product.Name} x{i.Amount}{(i.CookingStartTime != null ? " (cooking)" : "")}"));
    }
}
