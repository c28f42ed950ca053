// Stand-in for the POS program: only the part that hosts the plugin. It loads the front from a data
// file, checks the plugin's licence module with a licence stand-in that always refuses, and, behind
// that check, creates the plugin in its own application domain with the plugin's settings file and
// takes host commands on standard input (see the README).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;

namespace FrontHost
{
    public static class Program
    {
        public const string PluginAssemblyName = "LormeDor.Front.ChoiceQr";

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: mono FrontHost.exe <front data file>");
                return 2;
            }

            var pluginType = FindPluginType();
            var moduleId = pluginType.GetCustomAttribute<PluginLicenseModuleIdAttribute>()?.ModuleId;
            if (!LicenceServer.IsLicensed(moduleId))
            {
                Console.WriteLine($"Licence module {moduleId} of {pluginType.FullName} is not licensed: the plugin is not started.");
                return 1;
            }

            Run(AppDomain.CurrentDomain.BaseDirectory, args[0], Console.In, Console.Out);
            return 0;
        }

        /// <summary>
        /// What the host runs once the licence is granted; tests and tries call it directly. The
        /// plugin folder holds this program, the plugin and its settings file; the plugin gets its
        /// own application domain, as the POS program gives it, that ends when the plugin does.
        /// </summary>
        public static void Run(string pluginFolder, string dataFile, TextReader input, TextWriter output)
        {
            pluginFolder = Path.GetFullPath(pluginFolder);
            var setup = new AppDomainSetup
            {
                ApplicationBase = pluginFolder,
                ConfigurationFile = Path.Combine(pluginFolder, PluginAssemblyName + ".dll.config"),
            };
            var domain = AppDomain.CreateDomain(PluginAssemblyName, null, setup);
            try
            {
                var session = (HostSession)domain.CreateInstanceAndUnwrap(typeof(HostSession).Assembly.FullName, typeof(HostSession).FullName);
                session.Run(Path.GetFullPath(dataFile), input, output);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        internal static Type FindPluginType() =>
            Assembly.Load(PluginAssemblyName).GetTypes().Single(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);
    }

    /// <summary>
    /// Stand-in for the licence server: no module is licensed here.
    /// </summary>
    internal static class LicenceServer
    {
        internal static bool IsLicensed(int? moduleId) => false;
    }

    public sealed class HostSession : MarshalByRefObject
    {
        public void Run(string dataFile, TextReader input, TextWriter output)
        {
            Console.SetOut(TextWriter.Synchronized(output));
            var front = Front.Load(dataFile);
            var plugin = (IFrontPlugin)Activator.CreateInstance(Program.FindPluginType());
            string line;
            while ((line = input.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Execute(front, line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Command '{line}' failed: {e.Message}");
                }
            }
            plugin.Dispose();
            if (PluginContext.Notifications.StopList.HasObservers || PluginContext.Notifications.DeliveryOrders.HasObservers)
                Console.WriteLine("Notifications still subscribed after the plugin was disposed.");
            Console.WriteLine("Plugin disposed.");
        }

        private static void Execute(Front front, string[] command)
        {
            switch (command.FirstOrDefault())
            {
                case null:
                    return;
                case "menu":
                    foreach (var (caption, onClick) in PluginContext.Operations.MenuButtons.ToList())
                    {
                        Console.WriteLine($"Pressing '{caption}'");
                        onClick(caption);
                    }
                    return;
                case "print":
                    foreach (var cheque in PluginContext.Notifications.CashChequePrinting.Raise(Guid.Parse(command[1])).Where(c => c?.AfterCheque != null))
                        Console.WriteLine($"Printed after the cheque:{Environment.NewLine}{cheque.AfterCheque}");
                    return;
                case "delivery":
                    var deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(Guid.Parse(command[1]));
                    PluginContext.Notifications.DeliveryOrders.OnNext(new EntityChangedEventArgs<IDeliveryOrder>(EntityEventType.Added, deliveryOrder));
                    return;
                case "stoplist":
                    lock (front.Sync)
                    {
                        var productId = Guid.Parse(command[1]);
                        if (command[2] == "none") front.StopList.Remove(productId);
                        else front.StopList[productId] = decimal.Parse(command[2], System.Globalization.CultureInfo.InvariantCulture);
                    }
                    PluginContext.Notifications.StopList.OnNext(EventArgs.Empty);
                    return;
                case "state":
                    lock (front.Sync)
                        Console.WriteLine(JsonConvert.SerializeObject(new { front.Orders, front.DeliveryOrders, front.Streets, front.StopList }, Front.Json));
                    return;
                default:
                    Console.WriteLine("Commands: menu | print <orderId> | delivery <deliveryOrderId> | stoplist <productId> <amount|none> | state | quit");
                    return;
            }
        }
    }
}
