/*
 * Routes StreamJsonRpc trace output into the plugin log under the RpcService source. Write
 * fragments are buffered until WriteLine ends the message. Messages containing the word
 * Information are dropped, and all others are flattened and logged.
 */
using System;
using System.Text;
using System.Diagnostics;

namespace LormeDor.Front.ChoiceQr.Rpc
{

    public class RpcTraceListener : TraceListener
    {
        private readonly StringBuilder _messageBuilder = new StringBuilder();
        private readonly PluginLogger _logger;
        private readonly string _source = nameof(RpcService);
        
        public RpcTraceListener(PluginLogger logger)
        {
            Name = nameof(RpcTraceListener);
            // Keeps the base listener from adding indentation to the buffered text.
            NeedIndent = false;
            _logger = logger;
        }

        public override void Write(string message)
        {
            _messageBuilder.Append(message);
        }

        public override void WriteLine(string message)
        {
            _messageBuilder.Append(message);
            
            // Any buffered text containing "Information" is discarded, so information-level
            // events, and any other message with that word, are not logged.
            if (_messageBuilder.ToString().Contains(TraceEventType.Information.ToString()))
                _messageBuilder.Clear();
            else
            {
                // Line breaks are removed and each pair of spaces is deleted, so three spaces
                // shrink to one and four vanish.
                _messageBuilder.Replace("\r\n", "").Replace("  ", "");
                _logger.LogInfo(_messageBuilder.ToString(), _source);
                _messageBuilder.Clear();
            }
        }
    }
}
