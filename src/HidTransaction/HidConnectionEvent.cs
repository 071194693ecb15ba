using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FwUpdateTool.DeviceDetector;

namespace FwUpdateTool.HidTransaction
{
    /// <summary>
    /// Carries the interface path of a device that arrived or went away.
    /// </summary>
    public class HidConnectionEventArgs : EventArgs
    {
        public HidConnectionEventArgs(string instancePath)
        {
            InstancePath = instancePath;
        }

        /// <summary>
        /// The device interface path, spelled as the interface list of the configuration manager
        /// spells it (the keys of HidConnection's device list).
        /// </summary>
        public string InstancePath { get; }
    }

    /// <summary>
    /// Watches the arrival and removal of the device interfaces of one class for a window. The
    /// window's owner passes every window message to the hook it is handed, and the watcher raises
    /// <see cref="Arrival"/> and <see cref="Removal"/> from the WM_DEVICECHANGE messages.
    /// </summary>
    public class HidConnectionEvent
    {
        /// <summary>
        /// Sees a window message; sets <paramref name="handled"/> when the message needs no further
        /// processing, and then its return value is the message's result.
        /// </summary>
        public delegate IntPtr DeviceChangeHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled);

        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;
        private const uint DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;

        private readonly IntPtr _hwnd;
        private readonly Action<DeviceChangeHook> _addHook;
        private readonly Action<DeviceChangeHook> _removeHook;
        private readonly DeviceChangeHook _hook;
        private readonly CmWrapper _cm = new CmWrapper();

        /// <summary>
        /// The interface paths as the interface list spells them, looked up without regard to
        /// case: the name in a notification may be spelled otherwise.
        /// </summary>
        private readonly Dictionary<string, string> _interfacePaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private IntPtr _notificationHandle;
        private Guid _interfaceClassGuid;

        public HidConnectionEvent(IntPtr hwnd, Action<DeviceChangeHook> add, Action<DeviceChangeHook> remove)
        {
            _hwnd = hwnd;
            _addHook = add;
            _removeHook = remove;
            _hook = OnWindowMessage;
        }

        public event Action<HidConnectionEventArgs> Arrival;

        public event Action<HidConnectionEventArgs> Removal;

        /// <summary>
        /// Registers the window for the notifications of an interface class and hands the hook to
        /// the window's owner. False when the registration failed.
        /// </summary>
        public bool EnableDeviceChangeWatch(Guid interfaceClassGuid)
        {
            var filter = new DEV_BROADCAST_DEVICEINTERFACE_W
            {
                dbcc_size = Marshal.SizeOf(typeof(DEV_BROADCAST_DEVICEINTERFACE_W)),
                dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE,
                dbcc_classguid = interfaceClassGuid
            };
            _notificationHandle = RegisterDeviceNotificationW(_hwnd, ref filter, DEVICE_NOTIFY_WINDOW_HANDLE);
            if (_notificationHandle == IntPtr.Zero)
            {
                return false;
            }

            _interfaceClassGuid = interfaceClassGuid;
            RememberInterfacePaths();
            _addHook(_hook);
            return true;
        }

        /// <summary>
        /// Ends the registration and takes the hook back from the window's owner.
        /// </summary>
        public void DisableDeviceChangeWatch()
        {
            UnregisterDeviceNotification(_notificationHandle);
            _notificationHandle = IntPtr.Zero;
            _removeHook(_hook);
        }

        private IntPtr OnWindowMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WM_DEVICECHANGE || lParam == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            var eventType = (int)wParam.ToInt64();
            if (eventType != DBT_DEVICEARRIVAL && eventType != DBT_DEVICEREMOVECOMPLETE)
            {
                return IntPtr.Zero;
            }

            var header = (DEV_BROADCAST_HDR)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_HDR));
            if (header.dbch_devicetype != DBT_DEVTYP_DEVICEINTERFACE)
            {
                return IntPtr.Zero;
            }

            var nameOffset = Marshal.OffsetOf(typeof(DEV_BROADCAST_DEVICEINTERFACE_W), nameof(DEV_BROADCAST_DEVICEINTERFACE_W.dbcc_name)).ToInt64();
            var name = Marshal.PtrToStringUni(new IntPtr(lParam.ToInt64() + nameOffset));
            if (eventType == DBT_DEVICEARRIVAL)
            {
                RememberInterfacePaths();
                Arrival?.Invoke(new HidConnectionEventArgs(ToListSpelling(name)));
            }
            else
            {
                var path = ToListSpelling(name);
                _interfacePaths.Remove(name);
                Removal?.Invoke(new HidConnectionEventArgs(path));
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Records how the interface list spells the present interfaces, so that a removed one
        /// can still be spelled the same way.
        /// </summary>
        private void RememberInterfacePaths()
        {
            foreach (var path in _cm.GetDeviceInterfaceList(_interfaceClassGuid))
            {
                _interfacePaths[path] = path;
            }
        }

        private string ToListSpelling(string name)
        {
            return _interfacePaths.TryGetValue(name, out var path) ? path : name;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_HDR
        {
            public int dbch_size;
            public int dbch_devicetype;
            public int dbch_reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEV_BROADCAST_DEVICEINTERFACE_W
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;

            /// <summary>
            /// The first character of the interface path; in a notification the rest follows.
            /// </summary>
            public char dbcc_name;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr RegisterDeviceNotificationW(IntPtr hRecipient, ref DEV_BROADCAST_DEVICEINTERFACE_W NotificationFilter, uint Flags);

        [DllImport("user32.dll")]
        private static extern bool UnregisterDeviceNotification(IntPtr Handle);
    }
}
