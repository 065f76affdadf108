// STAND-IN for Windows' device management (setupapi's device listing and
// RegisterDeviceNotification). Devices are read from the UsbBus folder; a change there posts
// WM_DEVICECHANGE to each window registered for the device's interface GUID, through Mono's
// internal XplatUI.PostMessage, so the message arrives when the window's thread pumps messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace RALMEDEX.DASLib.Connection.USBFramework
{
    public class DeviceManagement
    {
        private class Registration
        {
            public IntPtr Window;
            public Guid DeviceGuid;
        }

        private static readonly object RegistrationsLock = new object();
        private static readonly Dictionary<IntPtr, Registration> Registrations = new Dictionary<IntPtr, Registration>();
        private static int _nextHandle;
        private static Timer _busWatch;
        private static HashSet<string> _knownPaths;

        /// <summary>
        /// A DEV_BROADCAST_HDR whose type at offset 4 is DBT_DEVTYP_DEVICEINTERFACE. It is never
        /// freed, so it is still there whenever a posted message is read.
        /// </summary>
        private static readonly IntPtr DeviceInterfaceHeader = MakeHeader();

        private static IntPtr MakeHeader()
        {
            IntPtr header = Marshal.AllocHGlobal(12);
            Marshal.WriteInt32(header, 0, 12);
            Marshal.WriteInt32(header, 4, FileIODeclarations.FileIO.DBT_DEVTYP_DEVICEINTERFACE);
            Marshal.WriteInt32(header, 8, 0);
            return header;
        }

        private static bool HasGuid(string devicePath, Guid guid)
        {
            return devicePath.EndsWith("#" + guid.ToString("B"), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lists the paths of the devices present under the interface GUID, up to the length of
        /// devicePathNames. False when there is none.
        /// </summary>
        public bool FindDeviceFromGuid(Guid guid, ref string[] devicePathNames)
        {
            string[] found = UsbBus.Devices().Keys.Where(path => HasGuid(path, guid)).ToArray();
            for (int i = 0; i < devicePathNames.Length; i++)
            {
                devicePathNames[i] = i < found.Length ? found[i] : null;
            }
            return found.Length > 0;
        }

        public bool RegisterForDeviceNotifications(IntPtr recipientHandle, Guid deviceGuid, ref IntPtr deviceNotifyHandle)
        {
            lock (RegistrationsLock)
            {
                deviceNotifyHandle = new IntPtr(++_nextHandle);
                Registrations[deviceNotifyHandle] = new Registration { Window = recipientHandle, DeviceGuid = deviceGuid };
                if (_busWatch == null)
                {
                    _knownPaths = new HashSet<string>(UsbBus.Devices().Keys, StringComparer.OrdinalIgnoreCase);
                    _busWatch = new Timer(WatchBus, null, 200, 200);
                }
            }
            return true;
        }

        public bool StopReceivingDeviceNotifications(IntPtr deviceNotifyHandle)
        {
            lock (RegistrationsLock)
            {
                return Registrations.Remove(deviceNotifyHandle);
            }
        }

        private static void WatchBus(object state)
        {
            lock (RegistrationsLock)
            {
                var paths = new HashSet<string>(UsbBus.Devices().Keys, StringComparer.OrdinalIgnoreCase);
                foreach (string added in paths.Except(_knownPaths))
                {
                    Notify(added, FileIODeclarations.FileIO.DBT_DEVICEARRIVAL);
                }
                foreach (string removed in _knownPaths.Except(paths))
                {
                    Notify(removed, FileIODeclarations.FileIO.DBT_DEVICEREMOVECOMPLETE);
                }
                _knownPaths = paths;
            }
        }

        private static void Notify(string devicePath, int change)
        {
            foreach (Registration registration in Registrations.Values.Where(r => HasGuid(devicePath, r.DeviceGuid)))
            {
                PostMessage(registration.Window, FileIODeclarations.FileIO.WM_DEVICECHANGE, new IntPtr(change), DeviceInterfaceHeader);
            }
        }

        private static void PostMessage(IntPtr window, int msg, IntPtr wParam, IntPtr lParam)
        {
            Assembly forms = typeof(System.Windows.Forms.Form).Assembly;
            Type xplatUI = forms.GetType("System.Windows.Forms.XplatUI");
            Type msgType = forms.GetType("System.Windows.Forms.Msg");
            MethodInfo post = xplatUI.GetMethod("PostMessage", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(IntPtr), msgType, typeof(IntPtr), typeof(IntPtr) }, null);
            post.Invoke(null, new object[] { window, Enum.ToObject(msgType, msg), wParam, lParam });
        }
    }
}
