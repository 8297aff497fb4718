// Stand-in for the POS front host's plug-in SDK (Resto.Front.Api): the data it hands the plug-in
// (users, delivery orders and their parts, statuses) and the edit session, written from the
// plug-in's own calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Brd
{
    /// <summary>In the order the plug-in compares them.</summary>
    public enum DeliveryStatus
    {
        Unconfirmed,
        New,
        Waiting,
        OnWay,
        Delivered,
        Closed,
        Cancelled
    }

    public interface IDeliverySettings
    {
        TimeSpan DefaultDeliveryDuration { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentItem
    {
        bool IsPrepay { get; }
        decimal Sum { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    /// <summary>
    /// Declares only a small part of the SDK's order interface, which also carries such things as
    /// the order's status, guests and discounts; the other interfaces here are cut down the same
    /// way.
    /// </summary>
    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        /// <summary>The delivery's own id, not the order's.</summary>
        Guid DeliveryId { get; }
        IUser Courier { get; }
        DeliveryStatus DeliveryStatus { get; }
        string Comment { get; }
        DateTime ExpectedDeliverTime { get; }
        TimeSpan? Duration { get; }
        IAddress Address { get; }
        IClient Client { get; }
    }

    public interface IOrderItem
    {
        bool Deleted { get; }
    }

    public interface IOrderCookingItem : IOrderItem
    {
        DateTime? CookingStartTime { get; }
        TimeSpan? CookingTime { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
        decimal Amount { get; }
    }

    public interface IOrderModifierItem
    {
        decimal ResultSum { get; }
    }

    public interface IProduct
    {
        string Name { get; }
    }

    public interface IAddress
    {
        IStreet Street { get; }
        string House { get; }
        string Building { get; }
        string Floor { get; }
        string Flat { get; }
        string Entrance { get; }
        string Doorphone { get; }
        string AdditionalInfo { get; }
    }

    public interface IStreet
    {
        string Name { get; }
        ICity City { get; }
    }

    public interface ICity
    {
        string Name { get; }
    }

    public interface IClient
    {
        string Name { get; }
        IReadOnlyList<IPhone> Phones { get; }
    }

    public interface IPhone
    {
        string Value { get; }
    }
}

namespace Resto.Front.Api.Editors
{
    /// <summary>Changes gathered here take effect only when the host's SubmitChanges applies them.</summary>
    public interface IEditSession
    {
        /// <summary>
        /// These four delivery edits are all the session offers here, while the SDK's edit session
        /// declares many more, such as adding products to an order.
        /// </summary>
        bool HasChanges { get; }
        void ChangeDeliveryCourier(bool isCourierDelivery, IDeliveryOrder order, IUser courier);
        void ChangeDeliveryComment(string comment, IDeliveryOrder order);
        void SetDeliveryDelivered(IDeliveryOrder order);
        void ChangeDeliveryActualDeliverTime(DateTime actualDeliverTime, IDeliveryOrder order);
    }
}
