using System;
using System.ComponentModel.Design;
using System.Net.WebSockets;
using Resto.Front.Api;

namespace LormeDor.Front.ChoiceQr.Services.Helpers
{
	/// <summary>
	/// Helper to show notifications in backoffice and log exceptions.
	/// </summary>
	public static class ExceptionHelper
	{
		private static readonly string _errorMessage = "Something went wrong";
		
		/// <summary>
		/// Shows a notification in backOffice.
		/// </summary>
		/// <param name="message">Message to be displayed. If null or white-space, default message shown.</param>
		public static void ShowUiNotification(string message)
		{
			// An empty or white-space message falls back to the default text.
			PluginContext.Operations.AddErrorMessage(string.IsNullOrWhiteSpace(message) ? _errorMessage : message, "ChoiceQR plugin");
		}
	
		/// <summary>
		/// Handles the given exception and writes the corresponding log message.
		/// </summary>
		public static void Handle(Exception ex)
		{
			// Only the base exception of an aggregate is logged, so sibling inner exceptions are
			// dropped.
			if (ex is AggregateException)
			{
				HandleException(ex.GetBaseException());
			}
			else
			{
				HandleException(ex);
			}
		}

		/// <summary>
		/// Handles the given exception by checking its type and logging the corresponding message.
		/// </summary>
		private static void HandleException(Exception ex)
		{
			if (ex is UserDefinedException)
			{
				PluginContext.Log.Error(ex.Message);
			}
			else if (ex is WebSocketException)
			{
				// For socket errors the inner message is preferred because it usually carries the
				// specific cause.
				var mergedMessage = ex.InnerException?.Message ?? ex.Message;
				PluginContext.Log.Error(mergedMessage);
			}
			else
			{
				// Unknown exceptions are logged with their full text, including the stack trace.
				PluginContext.Log.Error(ex.ToString());
			}
		}
	}
}
