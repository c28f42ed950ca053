/*
 * Formats plugin log lines and writes them through PluginContext.Log. Each instance has its own
 * random batch id, added to info messages by default so lines from the same logger can be grouped;
 * error messages never carry it. A non-blank source appears in brackets before the message.
 */
using System;
using System.Threading.Tasks;
using Resto.Front.Api;

namespace LormeDor.Front.ChoiceQr
{
    public class PluginLogger
    {
        private readonly Guid _messageBatchId = Guid.NewGuid();

        public void LogInfo(string message, string source = "", bool withBatchId = true)
        {
            var resultMessage = withBatchId ? GetResultMessageWithBatchId(message, source) : GetResultMessage(message, source);
            PluginContext.Log.Info(resultMessage);
        }

        public void LogError(string message, string source = "")
        {
            var resultMessage = GetResultMessage(message, source);
            PluginContext.Log.Error(resultMessage);
        }

        /// <summary>
        /// Logs only while the flag is false and then sets it, but blocks the calling thread for
        /// three seconds on every call: three calls with one flag give one log line and about nine
        /// seconds of waiting.
        /// </summary>
        public void WaitAndLog(string message, ref bool isWaitMessageAlreadyLogged)
        {
            if (!isWaitMessageAlreadyLogged)
            {
                LogInfo(message);
                isWaitMessageAlreadyLogged = true;
            }
            Task.Delay(TimeSpan.FromSeconds(3)).Wait();
        }

        private string GetResultMessage(string message, string source)
        {
            if (!string.IsNullOrWhiteSpace(source))
            {
                return $"[{source}]: {message}";
            }
            return message;
        }

        private string GetResultMessageWithBatchId(string message, string source)
        {
            if (!string.IsNullOrWhiteSpace(source))
            {
                return $"[MessageBatchId: {_messageBatchId}] [{source}]: {message}";
            }

            return $"[MessageBatchId: {_messageBatchId}]: {message}";
        }
    }
}
