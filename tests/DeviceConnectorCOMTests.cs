/*
 * Exercises the DeviceConnectorCOM control through three paths: messages sent into the native
 * engine and back, creating and removing its COM class keys under HKEY_CLASSES_ROOT, and its
 * answers to IObjectSafety-style option queries. The tests use the real registry and the real
 * native library, so they need rights to write class keys and the library on the load path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;
namespace DeviceConnectorCOM.Tests
{
    public class DeviceConnectorCOMTests
    {
        [Fact]
        public void SendMessageBringsBackApplicationDirPathThenEachMessage()
        {
            DeviceConnectorCOM control = new DeviceConnectorCOM();
            List<string> received = new List<string>();
            control.receiveMessage += received.Add;

            // The first message yields an applicationDirPath message holding the assembly folder
            // before the echo; later messages come back alone, as the second check shows.
            control.sendMessage("{\"function\":\"scan\",\"value\":\"1\"}");
            // Backslashes become forward slashes, so a folder C:\x\y is expected as C:/x/y.
            string folder = Path.GetDirectoryName(typeof(DeviceConnectorCOM).Assembly.Location).Replace(@"\", @"/");
            Assert.Equal(new[] { "{\"function\":\"applicationDirPath\",\"value\":\"" + folder + "\"}", "{\"function\":\"scan\",\"value\":\"1\"}" }, received);

            received.Clear();
            control.sendMessage("second");
            Assert.Equal(new[] { "second" }, received);
        }

        [Fact]
        public void RegisterWritesTheControlKeysAndUnregisterRemovesThem()
        {
            string clsid = "CLSID\\" + typeof(DeviceConnectorCOM).GUID.ToString("B");
            Registry.ClassesRoot.CreateSubKey(clsid + "\\InprocServer32").Dispose();
            try
            {
                DeviceConnectorCOM.Register(typeof(DeviceConnectorCOM));
            }
            catch (NotImplementedException)
            {
                // Mono implements no typelib calls of Marshal
            }
            // These checks run even when the typelib step threw, so Register must write these keys
            // regardless.
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(clsid))
            {
                Assert.EndsWith("mscoree.dll", (string)key.OpenSubKey("InprocServer32").GetValue(null));
                Assert.NotNull(key.OpenSubKey("Control"));
                Assert.Equal("131473", key.OpenSubKey("MiscStatus").GetValue(""));
                Assert.NotNull(key.OpenSubKey("ToolBoxBitmap32").GetValue(""));
            }

            // Unregister removes the whole CLSID key, including the InprocServer32 subkey created
            // above.
            DeviceConnectorCOM.Unregister(typeof(DeviceConnectorCOM));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(clsid));
            Assert.Throws<ArgumentException>(() => DeviceConnectorCOM.Register(null));
        }

        [Fact]
        public void ReportsSafeForUntrustedCallersAndData()
        {
            DeviceConnectorCOM control = new DeviceConnectorCOM();
            Guid riid = new Guid("00020400-0000-0000-C000-000000000046"); // IDispatch, which IE asks about
            int supported;
            int enabled;
            // A return of 0 is S_OK, and 3 in both outputs means option bits 1 and 2 are each
            // supported and enabled.
            Assert.Equal(0, control.GetInterfaceSafetyOptions(ref riid, out supported, out enabled));
            Assert.Equal(3, supported);
            Assert.Equal(3, enabled);
            // Setting bits within that mask succeeds, while bit 8, outside it, gives E_FAIL.
            Assert.Equal(0, control.SetInterfaceSafetyOptions(ref riid, 3, 3));
            Assert.Equal(unchecked((int)0x80004005), control.SetInterfaceSafetyOptions(ref riid, 8, 8));

            riid = new Guid("37D84F60-42CB-11CE-8135-00AA004BB851"); // IPersistPropertyBag, which the control lacks
            // An interface the control does not implement yields E_NOINTERFACE for both get and
            // set.
            Assert.Equal(unchecked((int)0x80004002), control.GetInterfaceSafetyOptions(ref riid, out supported, out enabled));
            Assert.Equal(unchecked((int)0x80004002), control.SetInterfaceSafetyOptions(ref riid, 3, 3));
        }
    }
}
