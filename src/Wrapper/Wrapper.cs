/*
 * Passes text messages between managed code and the native DeviceConnector library. One shared
 * instance hands the library its callback through init, sends text out through sendMesage, and
 * raises receiveMessageEvent for each message the library calls back with.
 */
using System;
using System.Runtime.InteropServices;
namespace DeviceConnectorWrapper
{
    // The bridge to the native device connector engine (the library DeviceConnector).
    public class Wrapper
    {
        /// <summary>
        /// Cdecl here and on both imports must match the native functions' calling convention.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void MessageCallback(string message);

        [DllImport("DeviceConnector", CallingConvention = CallingConvention.Cdecl)]
        private static extern void DeviceConnector_init(MessageCallback callback);

        [DllImport("DeviceConnector", CallingConvention = CallingConvention.Cdecl)]
        private static extern void DeviceConnector_sendMessage(string message);

        public static Wrapper Instance { get; } = new Wrapper();

        public event Action<string> receiveMessageEvent;

        // kept alive here, as the engine holds on to it
        private readonly MessageCallback callback;

        private Wrapper()
        {
            callback = receiveMessage;
        }

        public void init()
        {
            DeviceConnector_init(callback);
        }

        public void sendMesage(string message)
        {
            DeviceConnector_sendMessage(message);
        }

        /// <summary>
        /// Runs on whatever thread the native library calls from; with no subscribers the message
        /// is dropped.
        /// </summary>
        private void receiveMessage(string message)
        {
            receiveMessageEvent?.Invoke(message);
        }
    }
}
