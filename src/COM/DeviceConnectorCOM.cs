/*
 * Exposes a COM control that scripts drive through sendMessage and that reports back through the
 * receiveMessage event. The first sendMessage call gets the shared Wrapper, initializes it,
 * subscribes to its receive event and sends it the assembly's directory before any caller message.
 * Wrapper callbacks go through receiveEvent and fireReceiveMessageEvent to COM event sinks. Static
 * hooks add control-specific CLSID registry entries when regasm registers the type and delete them
 * when it unregisters it. IObjectSafety answers script hosts for only two interfaces.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.ComponentModel;
using System.Runtime.InteropServices.ComTypes;
using System.IO;
using Microsoft.Win32;
using DeviceConnectorWrapper;
namespace DeviceConnectorCOM
{
    /// <summary>
    /// ClassInterface None leaves IDeviceConnectorCOM as the only interface clients get, and
    /// ComSourceInterfaces makes the receiveMessage event a connection point whose sinks implement
    /// IDeviceConnectorCOMEvents, matched by name.
    /// </summary>
    [Guid("f74f88f8-51a4-404c-8bdc-0f37af5e3761")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IDeviceConnectorCOMEvents))]
    public class DeviceConnectorCOM : IDeviceConnectorCOM, IObjectSafety
    {
        /// <summary>
        /// Stays null until the first sendMessage call and marks whether setup has been done.
        /// </summary>
        private Wrapper wrapper;

       
        #region registration functions
        /// <summary>
        /// Regasm invokes this during registration; the message is printed and the exception
        /// rethrown, so registration fails instead of leaving partial entries unnoticed.
        /// </summary>
        [ComRegisterFunction, EditorBrowsable(EditorBrowsableState.Never)]
        public static void Register(Type t)
        {
            try
            {
                DeviceConnectorCOMControlRegistration.RegasmRegisterControl(t);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Runs under regasm unregistration with the same print-and-rethrow handling as Register.
        /// </summary>
        [ComUnregisterFunction, EditorBrowsable(EditorBrowsableState.Never)]
        public static void Unregister(Type t)
        {
            try
            {
                DeviceConnectorCOMControlRegistration.RegasmUnregisterControl(t);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw;
            }
        }
        #endregion 
        #region IObjectSafety Members
        /// <summary>
        /// Bit flags that are combined with OR, so 1 | 2 gives 3.
        /// </summary>
        public enum ObjectSafetyOptions
        {
            INTERFACESAFE_FOR_UNTRUSTED_CALLER = 1,
            INTERFACESAFE_FOR_UNTRUSTED_DATA = 2,
            INTERFACE_USES_DISPEX = 4,
            INTERFACE_USES_SECURITY_MANAGER = 8,
        }

        /// <summary>
        /// Returned directly as HRESULTs because the interface uses PreserveSig; unchecked is
        /// needed since the values exceed int.MaxValue.
        /// </summary>
        private const int E_NOINTERFACE = unchecked((int)0x80004002);
        private const int E_FAIL = unchecked((int)0x80004005);

        // Only the interfaces that scripts call are safe: IDispatch and the control's own
        private static bool IsScriptedInterface(Guid riid)
        {
            return riid == new Guid("00020400-0000-0000-C000-000000000046") || riid == typeof(IDeviceConnectorCOM).GUID;
        }

        /// <summary>
        /// For an accepted interface both outputs are 3 (caller plus data); out parameters must
        /// still be assigned on the rejection path.
        /// </summary>
        public int GetInterfaceSafetyOptions(ref System.Guid riid, out int pdwSupportedOptions,out int pdwEnabledOptions)
        {
            if (!IsScriptedInterface(riid))
            {
                pdwSupportedOptions = 0;
                pdwEnabledOptions = 0;
                return E_NOINTERFACE;
            }
            ObjectSafetyOptions ops = ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_CALLER | ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_DATA;
            pdwSupportedOptions = (int)ops;
            pdwEnabledOptions = (int)ops;
            return 0;
        }

        public int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions)
        {
            if (!IsScriptedInterface(riid))
                return E_NOINTERFACE;
            // Any bit outside 1 and 2 is refused, e.g. mask 5 gives 5 & ~3 = 4, so E_FAIL; masks 0
            // through 3 succeed. dwEnabledOptions is not read and nothing is stored.
            if ((dwOptionSetMask & ~(int)(ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_CALLER | ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_DATA)) != 0)
                return E_FAIL;
            return 0;
        }
        #endregion
        #region interface functions

        public void sendMessage(string message)
        {
            // One-time setup: init runs before subscribing and before the directory message, which
            // carries a path like C:\app\bin rewritten as C:/app/bin.
            if (wrapper == null)
            {
                wrapper = Wrapper.Instance;
                wrapper.init();
                wrapper.receiveMessageEvent += receiveEvent;
                wrapper.sendMesage("{\"function\":\"applicationDirPath\",\"value\":\"" + System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).Replace(@"\", @"/") + "\"}");
            }
            // Every call, the first included, forwards the caller's text unchanged.
            wrapper.sendMesage(message);
        }
        #endregion

        /// <summary>
        /// Adapts the wrapper's callback to the COM event, passing null for the unused EventArgs.
        /// </summary>
        private void receiveEvent(string message)
        {
            fireReceiveMessageEvent(message, null);
        }



        #region events
        /// <summary>
        /// Kept out of the type library; COM clients see the event only through
        /// IDeviceConnectorCOMEvents.
        /// </summary>
        [ComVisibleAttribute(false)]
        public delegate void ReceiveMessageEventHandler(string newValue);

        public event ReceiveMessageEventHandler receiveMessage;
        /// <summary>
        /// The object parameter is cast back to string, so only string messages may be passed.
        /// </summary>
        private void fireReceiveMessageEvent(Object message, EventArgs e)
        {
            if (this.receiveMessage != null)   // if no one listens, it's null
            {
                this.receiveMessage.Invoke((string)message);
            }
        }
        #endregion

    }

    /// <summary>
    /// Hidden from COM so regasm does not register this helper itself.
    /// </summary>
    [ComVisible(false)]
    internal class DeviceConnectorCOMControlRegistration
    {
        #region ole flags
        private const int OLEMISC_RECOMPOSEONRESIZE = 0x1;
        private const int OLEMISC_CANTLINKINSIDE = 0x10;
        private const int OLEMISC_INSIDEOUT = 0x80;
        private const int OLEMISC_ACTIVATEWHENVISIBLE = 0x100;
        private const int OLEMISC_SETCLIENTSITEFIRST = 0x20000;
        #endregion
        
        /// <summary>
        /// Opens the CLSID key as writable and points InprocServer32 at mscoree.dll in the system
        /// directory. It then adds the control entries. MiscStatus stores 0x1 | 0x10 | 0x80 | 0x100
        /// | 0x20000 = 131473 as a string.
        /// </summary>
        public static void RegasmRegisterControl(Type t)
        {
            GuardNullType(t, "t");

            RegistryKey key = Registry.ClassesRoot.OpenSubKey("CLSID\\" + t.GUID.ToString("B"), true);

            try
            {
                RegistryKey subKey = null;
                subKey = key.OpenSubKey("InprocServer32", true);
                if (subKey != null)
                {
                    subKey.SetValue(null, Environment.SystemDirectory + "\\mscoree.dll");
                }
                // The empty key's presence alone marks the CLSID as a control.
                using (subKey = key.CreateSubKey("Control"))
                { 
                }
               
                // Ole Misc Status flags
                using (subKey = key.CreateSubKey("MiscStatus"))
                {
                    int iFlags = OLEMISC_RECOMPOSEONRESIZE | OLEMISC_CANTLINKINSIDE | 
                        OLEMISC_INSIDEOUT | OLEMISC_ACTIVATEWHENVISIBLE | 
                        OLEMISC_SETCLIENTSITEFIRST;
                    subKey.SetValue("", iFlags.ToString(), RegistryValueKind.String);
                }

                using (subKey = key.CreateSubKey("ToolBoxBitmap32"))
                {
                    // Resource id 101 inside this assembly file supplies the toolbox bitmap.
                    subKey.SetValue("", string.Format("{0}, 101", Assembly.GetExecutingAssembly().Location), RegistryValueKind.String);
                }
                using (subKey = key.CreateSubKey("TypeLib"))
                {
                    Guid libId = Marshal.GetTypeLibGuidForAssembly(t.Assembly);
                    subKey.SetValue("", libId.ToString("B"), RegistryValueKind.String);
                }
                using (subKey = key.CreateSubKey("Version"))
                {
                    int majorVersion;
                    int minorVersion;
                    Marshal.GetTypeLibVersionForAssembly(t.Assembly, out majorVersion, out minorVersion);
                    // Stored as "major.minor", e.g. 1.0.
                    subKey.SetValue("", String.Format("{0}.{1}",majorVersion,minorVersion));
                }
            }
            finally
            {
                // Disposed even if a write throws.
                if (key != null)
                    key.Dispose();
            }
        }


        public static void RegasmUnregisterControl(Type t)
        {
            GuardNullType(t, "t");
            // Deletes the whole CLSID tree, including the entries regasm itself wrote.
            Registry.ClassesRoot.DeleteSubKeyTree("CLSID\\" + t.GUID.ToString("B"));
        }


        /// <summary>
        /// Rejects a null type with an ArgumentException naming the parameter.
        /// </summary>
        private static void GuardNullType(Type t, string param)
        {
            if (t == null)
                throw new ArgumentException("The CLR type must be specified.", param);
        }
    }
}
