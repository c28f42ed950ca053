/*
 * Sends exceptions that would otherwise go unreported to the plugin log by hooking the app
 * domain's unhandled exception event and the task scheduler's unobserved task exception event.
 */
using Resto.Front.Api;
using System;
using System.Threading.Tasks;

namespace LormeDor.Front.ChoiceQr
{
    public class UnhandledExceptionHandler
    {
        /// <summary>
        /// Each call adds the handlers again, so calling it twice logs every such exception twice.
        /// </summary>
        internal static void Handle()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            PluginContext.Log.Error("Unobserver exception in task scheduler", e.Exception);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            PluginContext.Log.Error("Unhandled exception in app domain", (Exception)e.ExceptionObject);
        }
    }
}
