// Stand-in for the POS front host's plug-in SDK (Resto.Front.Api): the plug-in context, the host's
// services, the plug-in attribute and exceptions, written from the plug-in's own calls. The host
// (stubs/FrontHost) sets the services; licensing is the real host's and is not rebuilt here.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
        public static IIntegrationService Integration { get; set; }

        /// <summary>What the host does when the plug-in asks to be shut down.</summary>
        public static Action<string> ShutdownHandler { get; set; }

        /// <summary>
        /// When no ShutdownHandler is set, this stub's Shutdown does nothing; the real SDK's
        /// Shutdown asks the host to stop the plug-in.
        /// </summary>
        public static void Shutdown(string reason) => ShutdownHandler?.Invoke(reason);
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; }
    }

    public interface IOperationService
    {
        IReadOnlyList<IUser> GetUsers();
        ICredentials AuthenticateByPin(string pin);
        IUser GetUserById(Guid id);
        void AddErrorMessage(string message, string title);
        void AddWarningMessage(string message, string title);
        void AddNotificationMessage(string message, string title);
        IOrder GetOrderById(Guid id);
        IDeliveryOrder GetDeliveryOrderById(Guid id);
        IDeliverySettings GetHostDeliverySettings();
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession editSession);
        void ChangeDeliveryConfirmTime(DateTime confirmTime, IDeliveryOrder order, ICredentials credentials);
        void PrintOrderItems(ICredentials credentials, IOrder order, IReadOnlyList<IOrderCookingItem> items);
        void PrepareDeliveryForSending(ICredentials credentials, IDeliveryOrder order, bool printBill);
        void SendDelivery(ICredentials credentials, IDeliveryOrder order);
    }
}

namespace Resto.Front.Api.Extensions
{
    using Resto.Front.Api.Exceptions;

    public static class OperationServiceExtensions
    {
        /// <summary>The order with that id, or null when the host has none.</summary>
        public static IDeliveryOrder TryGetDeliveryOrderById(this IOperationService operations, Guid id)
        {
            try
            {
                return operations.GetDeliveryOrderById(id);
            }
            catch (EntityNotFoundException)
            {
                return null;
            }
        }
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message) { }
    }

    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message) { }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message) { }
    }
}
