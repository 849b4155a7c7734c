/*
 * Declares the COM contracts the control uses: the incoming sendMessage interface, the IDispatch
 * event interface that sinks implement for receiveMessage, and the imported IObjectSafety
 * interface that script hosts query.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using DeviceConnectorWrapper;
using System.Net.NetworkInformation;
namespace DeviceConnectorCOM
{
/// <summary>
/// With no InterfaceType given, the interface is dual, so sendMessage is reachable through
/// IDispatch and the vtable.
/// </summary>
[Guid("0242191a-e5d4-4997-8d21-0cadea23c509")]  
public interface IDeviceConnectorCOM
{
    void sendMessage(string message);
}

[Guid("a8707e7d-188c-4edc-92f7-4f3879d81d6e"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IDeviceConnectorCOMEvents
{
    /// <summary>
    /// The sink method name must match the control's event name; DispId 1 is what hosts invoke.
    /// </summary>
    [DispId(1)]
    void receiveMessage(string newValue);
}

// Object Safety Interface from MSDN
// http://support.microsoft.com/kb/182597
[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
 Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
interface IObjectSafety
{

    /// <summary>
    /// PreserveSig makes the int an HRESULT returned as-is instead of being turned into an
    /// exception.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.PreserveSig)]
    int GetInterfaceSafetyOptions(
                                   [In]       ref Guid riid,
                                   [Out]      out int pdwSupportedOptions,
                                   [Out]      out int pdwEnabledOptions);

    [MethodImplAttribute(MethodImplOptions.PreserveSig)]
    int SetInterfaceSafetyOptions(
                                   [In]       ref Guid riid,
                                   [In]       int dwOptionSetMask,
                                   [In]       int dwEnabledOptions);
}
}
