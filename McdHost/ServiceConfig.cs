using System;
using System.Collections.Concurrent;

namespace McdServerService
{
    /// <summary>
    /// Byte 0 of every frame.
    /// </summary>
    public enum McdProtocolEnum : byte
    {
        Base64Envelope = 1,
        DataSet = 2
    }

    /// <summary>
    /// Settings of the running service, read from McdHost.ini by McdServerHost.Initialize.
    /// </summary>
    public static class ServiceConfig
    {
        public const string ServiceNameSuffix = "";
        public static string ConnectString = "";
        public static string PublicKey = "";
        /// <summary>
        /// Callers registered with CRY4: each gets every log line on its named pipe.
        /// </summary>
        public static readonly ConcurrentDictionary<IntPtr, object> Callers = new ConcurrentDictionary<IntPtr, object>();
    }
}
