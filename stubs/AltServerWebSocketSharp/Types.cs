// Stand-in for the outside WebSocket library (AltServerWebSocketSharp) that no registry serves:
// the event arguments, context and log types that AltServer uses.
using System;
using System.Collections.Specialized;
using System.Text;

namespace AltServerWebSocketSharp
{
    /// <summary>
    /// This stub has only Warn and Error, while the library's LogLevel also has Trace, Debug, Info
    /// and Fatal.
    /// </summary>
    public enum LogLevel
    {
        Warn,
        Error
    }

    public class LogData
    {
        internal LogData(LogLevel level, string message)
        {
            Level = level;
            Message = message;
        }

        public LogLevel Level { get; }
        public string Message { get; }
    }

    public class Logger
    {
        public Action<LogData, string> Output { get; set; }

        internal void Write(LogLevel level, string message)
        {
            Output?.Invoke(new LogData(level, message), null);
        }
    }

    public class CloseEventArgs : EventArgs
    {
        internal CloseEventArgs(ushort code, string reason)
        {
            Code = code;
            Reason = reason;
        }

        public ushort Code { get; }
        public string Reason { get; }
    }

    public class MessageEventArgs : EventArgs
    {
        internal MessageEventArgs(byte[] rawData)
        {
            RawData = rawData;
        }

        public byte[] RawData { get; }
        public string Data => Encoding.UTF8.GetString(RawData);
    }
}

namespace AltServerWebSocketSharp.Net.WebSockets
{
    public class WebSocketContext
    {
        internal WebSocketContext(NameValueCollection queryString)
        {
            QueryString = queryString;
        }

        public NameValueCollection QueryString { get; }
    }
}
