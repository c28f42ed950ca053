// Stand-in for the POS program's plugin API: the context that the host hands to a plugin. Log lines,
// notification and error messages go to standard output; notifications are raised by the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;

namespace Resto.Front.Api
{
    /// <summary>
    /// Implemented by the plugin class that the host creates; the host disposes it on unload.
    /// </summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static Operations Operations { get; } = new Operations();
        public static Notifications Notifications { get; } = new Notifications();
        public static PluginLog Log { get; } = new PluginLog();
        public static Integration Integration { get; } = new Integration();
    }

    public sealed class PluginLog
    {
        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

        internal static void Write(string level, string message) =>
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}");
    }

    public sealed class Integration
    {
        public string GetConfigsDirectoryPath() => Front.Current.ConfigsDirectory;
    }

    public sealed class Notifications
    {
        internal readonly Subject<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrders = new Subject<EntityChangedEventArgs<IDeliveryOrder>>();
        internal readonly Subject<EventArgs> StopList = new Subject<EventArgs>();

        public IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged => DeliveryOrders;
        public IObservable<EventArgs> StopListProductsRemainingAmountsChanged => StopList;
        public ChequePrintingNotification CashChequePrinting { get; } = new ChequePrintingNotification();
    }

    /// <summary>
    /// Each subscriber gets the order id of the cheque being printed and returns what to add to it.
    /// </summary>
    public sealed class ChequePrintingNotification
    {
        private readonly List<Func<Guid, CashCheque>> _handlers = new List<Func<Guid, CashCheque>>();

        public IDisposable Subscribe(Func<Guid, CashCheque> handler)
        {
            lock (_handlers) _handlers.Add(handler);
            return Disposable.Create(() => { lock (_handlers) _handlers.Remove(handler); });
        }

        internal IReadOnlyList<CashCheque> Raise(Guid orderId)
        {
            List<Func<Guid, CashCheque>> handlers;
            lock (_handlers) handlers = _handlers.ToList();
            return handlers.Select(handler => handler(orderId)).ToList();
        }
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>
    /// The licence module that the host checks before it creates the plugin.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;

        public int ModuleId { get; }
    }
}
