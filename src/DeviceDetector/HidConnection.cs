/*
 * Keeps a dictionary of the connected HID interfaces that match one of two resource-configured
 * filters, keyed by interface path. InitDeviceList rebuilds it by enumerating every HID interface
 * through the shared Cm wrapper. HandleArrival and HandleRemoval then update the same dictionary
 * one path at a time. For each candidate, the interface is opened to read its attributes, product
 * string and top-level usage, then tested against the filters. Matches with a Bluetooth
 * grandparent node also get the Bluetooth address and paired-device name. Callers read the result
 * through CurrentDeviceList and the slot-based queries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using FwUpdateTool.Properties;
using Microsoft.Win32.SafeHandles;

namespace FwUpdateTool.DeviceDetector
{
    public class HidConnection
    {
        /// <summary>
        /// Static, so every HidConnection instance shares one wrapper for configuration-manager
        /// lookups.
        /// </summary>
        private static readonly CmWrapper Cm = new CmWrapper();

        /// <summary>
        /// Keys are the interface path strings, as enumerated or as passed to HandleArrival,
        /// compared with the default case-sensitive string comparer.
        /// </summary>
        private readonly Dictionary<string, HardwareInfoFormat> _currentDeviceList;

        /// <summary>
        /// Index 0 backs slot 1 and index 1 backs slot 2 in the GetDevice...ByFilterSlot methods.
        /// </summary>
        private readonly List<DeviceFilter> _deviceFilters;

        /// <summary>
        /// Gets a collection with the HID devices that are currently connected.
        /// The first string parameter holds the device's device path.
        /// </summary>
        public ReadOnlyDictionary<string, HardwareInfoFormat> CurrentDeviceList { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="HidConnection"/> class.
        /// </summary>
        public HidConnection()
        {
            _currentDeviceList = new Dictionary<string, HardwareInfoFormat>();
            // The read-only view wraps the live dictionary rather than a snapshot, so later adds
            // and removals show through it immediately.
            CurrentDeviceList = new ReadOnlyDictionary<string, HardwareInfoFormat>(this._currentDeviceList);
            // Filters are read once here, so resource changes made after construction are not
            // picked up.
            _deviceFilters = LoadDeviceFilters();
        }

        /// <summary>
        /// Adds or refreshes one arriving interface, but only if it passes a filter; non-matching
        /// arrivals leave the dictionary untouched.
        /// </summary>
        private void AddDevice(string interfacename)
        {
            Dictionary<string, BluetoothInfoFormat> dictOfBluetoothDevices;
            // An empty Bluetooth dictionary makes TryGetTargetDeviceInfo skip the Bluetooth
            // lookup, so HID-style paths never query paired devices here.
            if (IsHidInterfacePath(interfacename))
            {
                dictOfBluetoothDevices = new Dictionary<string, BluetoothInfoFormat>();
            }
            else
            {
                // Perhaps not pretty, but a simple solution that doesn't require
                // shared global data between these notification classes.
                dictOfBluetoothDevices = BluetoothParse.GetBluetoothDevices();
            }

            if (!TryGetTargetDeviceInfo(interfacename, dictOfBluetoothDevices, out var key, out var value))
            {
                return;
            }

            // An arrival for a path already present replaces its stored info instead of throwing
            // as Add would on a duplicate key.
            if (CurrentDeviceList.ContainsKey(key))
            {
                _currentDeviceList[key] = value;
            }
            else
            {
                _currentDeviceList.Add(key, value);
            }
        }

        /// <summary>
        /// Returns the same hardwareInfo object it was given, adding Bluetooth fields only when the
        /// device node's grandparent belongs to the Bluetooth class.
        /// </summary>
        private HardwareInfoFormat GetBluetoothInfoIfExists(
            string instanceid,
            Dictionary<string, BluetoothInfoFormat> bluetoothDevices,
            HardwareInfoFormat hardwareInfo)
        {
            var devinst = Cm.LocateDevNode(instanceid);
            try
            {
                // The walk goes two levels up: the HID node's parent carries the Bluetooth
                // address, and that parent's parent decides whether the device is Bluetooth at
                // all.
                var hidparent = Cm.GetParentDevNode(devinst);
                var hidparentinstanceid = Cm.GetDeviceInstanceId(hidparent);
                var bleparent = Cm.GetParentDevNode(hidparent);
                if (IsBluetoothClass(bleparent))
                {
                    // Get bluetooth device address
                    var bluetoothaddress = GetBluetoothAddress(hidparent).ToUpper();

                    // Get bluetooth device name
                    hardwareInfo.BluetoothAddress = bluetoothaddress;
                    // The upper-cased address is both the value stored and the key used here, so a
                    // device missing from the paired list keeps its address with no name.
                    if (bluetoothDevices.TryGetValue(bluetoothaddress, out var keyValue))
                    {
                        hardwareInfo.BluetoothDeviceName = keyValue.Name;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any configuration-manager failure is only logged, and the info filled in so far
                // is still returned.
                Debug.WriteLine($"Exception caught - {ex.GetType().Name}: {ex.Message}");
            }

            return hardwareInfo;
        }

        /// <summary>
        /// Never returns null: on any open or parse failure it yields a fresh HardwareInfoFormat
        /// with default field values, which then goes through the filters like any other result.
        /// </summary>
        private HardwareInfoFormat GetHidInfo(string deviceInterface)
        {
            HardwareInfoFormat hid = null;
            SafeFileHandle handle = null;
            try
            {
                // A desired access of 0 asks for query-only access, which lets HID attributes be
                // read without read or write rights to the device.
                handle = NativeMethods.CreateFile(
                    deviceInterface,
                    0,
                    NativeMethods.FileShare.FILE_SHARE_READ | NativeMethods.FileShare.FILE_SHARE_WRITE,
                    IntPtr.Zero,
                    NativeMethods.Mode.OPEN_EXISTING,
                    0,
                    IntPtr.Zero);

                if (handle.IsInvalid)
                {
                    var error = Marshal.GetLastWin32Error();
                    int hr = Marshal.GetHRForLastWin32Error();
                    handle.Dispose();
                    throw new Win32Exception(error);
                }

                hid = ParseHidDetailInfo(handle);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Exception caught - {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                // if any error on open hid, it will exit handle to null
                if (handle != null && !handle.IsInvalid)
                {
                    handle.Close();
                }

                // The handle is disposed whether the open succeeded or not; the invalid branch
                // above has already disposed it once before throwing.
                handle?.Dispose();

                if (hid == null)
                {
                    hid = new HardwareInfoFormat();
                }
            }

            return hid;
        }

        /// <summary>
        /// Each of the three queries is independent, so a failing one just leaves its fields at
        /// their defaults while the others still fill in.
        /// </summary>
        private HardwareInfoFormat ParseHidDetailInfo(SafeFileHandle handle)
        {
            // HidP_GetCaps returns a status code rather than a bool, and only this value is taken
            // as success.
            const int HidpStatusSuccess = unchecked((int)0x00110000);

            var hardwareInfo = new HardwareInfoFormat();

            // Get VID, PID, Version number
            if (NativeMethods.HidD_GetAttributes(handle, out var attributes))
            {
                hardwareInfo.VendorId = attributes.VendorID;
                hardwareInfo.ProductId = attributes.ProductID;
                hardwareInfo.Revision = attributes.VersionNumber;
            }

            // Get product name
            var stringBuilder = new StringBuilder(128);
            // The builder's capacity is passed as the buffer size, so the product string is read
            // into a 128-character buffer.
            if (NativeMethods.HidD_GetProductString(handle, stringBuilder, (uint)stringBuilder.Capacity))
            {
                hardwareInfo.ProductName = stringBuilder.ToString();
            }

            // Get Usage and UsagePage
            var preparsedData = (IntPtr)0;
            try
            {
                // The preparsed-data block is allocated by the HID library and must be released
                // with HidD_FreePreparsedData, which the finally block does even if HidP_GetCaps
                // throws.
                if (NativeMethods.HidD_GetPreparsedData(handle, out preparsedData) && preparsedData != (IntPtr)0)
                {
                    if (NativeMethods.HidP_GetCaps(preparsedData, out var capabilities) == HidpStatusSuccess)
                    {
                        hardwareInfo.UsagePage = (ushort)capabilities.UsagePage;
                        hardwareInfo.Usage = (ushort)capabilities.Usage;
                    }
                }
            }
            finally
            {
                if (preparsedData != (IntPtr)0)
                {
                    NativeMethods.HidD_FreePreparsedData(preparsedData);
                    preparsedData = (IntPtr)0;
                }
            }

            return hardwareInfo;
        }

        private bool IsBluetoothClass(uint devinst)
        {
            return Cm.GetDevNodeProperty(devinst, GuidTable.DEVPKEY_Device_ClassGuid) == GuidTable.BluetoothClassGuid;
        }

        /// <summary>
        /// Extract the Bluetooth MAC address from a HID device.
        /// </summary>
        /// <see cref="https://docs.microsoft.com/en-us/windows/win32/bluetooth/installing-a-bluetooth-device"/>
        /// <param name="devinst">Device Instance Handle</param>
        /// <returns></returns>
        private string GetBluetoothAddress(uint devinst)
        {
            return Cm.GetDevNodeProperty(devinst, GuidTable.PKEY_DeviceInterface_Bluetooth_DeviceAddress);
        }

        /// <summary>
        /// Initialize list of connected HID devivces. Use this when the application starts up.
        /// </summary>
        /// <returns></returns>
        public ReadOnlyDictionary<string, HardwareInfoFormat> InitDeviceList()
        {
            // Clearing first makes this a full rebuild that discards entries added by earlier
            // arrivals.
            this._currentDeviceList.Clear();

            // Get HID devices
            NativeMethods.HidD_GetHidGuid(out var hidGuid);
            var listofpaths = Cm.GetDeviceInterfaceList(hidGuid);
            // Fetched once for the whole enumeration instead of per device, unlike AddDevice.
            var dictOfBluetoothDevices = BluetoothParse.GetBluetoothDevices();

            foreach (var devicepath in listofpaths)
            {
                if (TryGetTargetDeviceInfo(devicepath, dictOfBluetoothDevices, out var instanceid, out var hardwareInfo))
                {
                    // Add throws ArgumentException if the enumerated list contains the same path
                    // twice.
                    this._currentDeviceList.Add(instanceid, hardwareInfo);
                }
            }

            return this.CurrentDeviceList;
        }

        /// <summary>
        /// Handle adding device. Use this in WM_DEVICECHANGE.
        /// </summary>
        /// <param name="interfaceName"></param>
        public void HandleArrival(string interfaceName)
        {
            AddDevice(interfaceName);
        }

        /// <summary>
        /// Handle removing device. Use this in WM_DEVICECHANGE.
        /// </summary>
        /// <param name="interfaceName"></param>
        public void HandleRemoval(string interfaceName)
        {
            RemoveDevice(interfaceName);
        }

        /// <summary>
        /// slotNumber : 1 on target slot 1, and 2 on target slot 2
        /// </summary>
        /// <param name="slotNumber"></param>
        /// <returns></returns>
        public HardwareInfoFormat GetDeviceByFilterSlot(int slotNumber)
        {
            var zeroBasedIndex = slotNumber - 1;
            // With two filters, only slots 1 and 2 are valid; slot 0 or 3 returns null here, an
            // empty string or a count of 0 in the sibling methods.
            if (zeroBasedIndex < 0 || zeroBasedIndex >= _deviceFilters.Count)
            {
                return null;
            }

            var filter = _deviceFilters[zeroBasedIndex];

            // If several devices match, the result is whichever the dictionary enumerates first.
            return CurrentDeviceList.Values.FirstOrDefault(device => IsDeviceMatch(filter, device));
        }

        /// <summary>
        /// slotNumber : 1 on target slot 1, and 2 on target slot 2
        /// </summary>
        /// <param name="slotNumber"></param>
        /// <returns></returns>
        public string GetDeviceInstancePathByFilterSlot(int slotNumber)
        {
            var zeroBasedIndex = slotNumber - 1;
            if (zeroBasedIndex < 0 || zeroBasedIndex >= _deviceFilters.Count)
            {
                return string.Empty;
            }

            var filter = _deviceFilters[zeroBasedIndex];

            // When nothing matches, FirstOrDefault yields a default pair whose Key is null, which
            // the ?? turns into an empty string.
            return CurrentDeviceList.FirstOrDefault(pair => IsDeviceMatch(filter, pair.Value)).Key ?? string.Empty;
        }

        /// <summary>
        /// slotNumber : 1 on target slot 1, and 2 on target slot 2
        /// </summary>
        /// <param name="slotNumber"></param>
        /// <returns></returns>
        public int GetDeviceCountByFilterSlot(int slotNumber)
        {
            var zeroBasedIndex = slotNumber - 1;

            if (zeroBasedIndex < 0 || zeroBasedIndex >= _deviceFilters.Count)
            {
                return 0;
            }

            var filter = _deviceFilters[zeroBasedIndex];

            return CurrentDeviceList.Values.Count(device => IsDeviceMatch(filter, device));
        }

        /// <summary>
        /// The lookup uses the interface name exactly as given, so removal succeeds only when the
        /// path string matches the one stored at arrival, including case.
        /// </summary>
        private void RemoveDevice(string interfacename)
        {
            // Bluetooth devices aren't included in this dictionary by default. They will be found only if
            // InitDeviceList was used instead of the PnP device detection mechanism.
            var instanceId = interfacename;

            if (!this._currentDeviceList.TryGetValue(instanceId, out var hardwareInfo))
            {
                return;
            }

            // Stored info is tested against the filters again, so only entries that still pass a
            // filter are removed.
            if (!IsTargetDevice(hardwareInfo))
            {
                return;
            }

            if (CurrentDeviceList.ContainsKey(instanceId))
            {
                _currentDeviceList.Remove(instanceId);
            }
        }

        #region DeviceFilter

        private sealed class DeviceFilter
        {
            public ushort VendorId { get; set; }

            public ushort ProductId { get; set; }

            public ushort Revision { get; set; }

            public ushort UsagePage { get; set; }

            public ushort Usage { get; set; }
        }

        /// <summary>
        /// Slot order follows list order: DeviceFilter1 is slot 1 and DeviceFilter2 is slot 2.
        /// </summary>
        private static List<DeviceFilter> LoadDeviceFilters()
        {
            return new List<DeviceFilter>
            {
                LoadDeviceFilter("DeviceFilter1"),
                LoadDeviceFilter("DeviceFilter2")
            };
        }

        private static DeviceFilter LoadDeviceFilter(string prefix)
        {
            return new DeviceFilter
            {
                VendorId = ParseFilterValue($"{prefix}VendorId"),
                ProductId = ParseFilterValue($"{prefix}ProductId"),
                Revision = ParseFilterValue($"{prefix}Revision"),
                UsagePage = ParseFilterValue($"{prefix}UsagePage"),
                Usage = ParseFilterValue($"{prefix}Usage")
            };
        }

        /// <summary>
        /// Turns a resource string into a filter value, accepting hex with a 0x prefix or plain
        /// decimal and falling back to 0 on anything unparsable.
        /// </summary>
        private static ushort ParseFilterValue(string resourceKeyBase)
        {
            string rawValue = ResourceCatalog.GetUpdateProductValue(resourceKeyBase);
            // A missing or blank value becomes 0, which acts as a wildcard for every field except
            // Usage.
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                rawValue = "0x0000";
            }

            rawValue = rawValue.Trim();
            // NumberStyles.HexNumber rejects the 0x prefix, so it is stripped first; for example
            // "0x1A2B" becomes 6699, while a bare "0x" leaves an empty string and yields 0.
            if (rawValue.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return ushort.TryParse(rawValue.Substring(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var hexValue)
                    ? hexValue
                    : (ushort)0;
            }

            // Decimal input is parsed after trimming, so " 42 " gives 42, while "70000" overflows
            // ushort and gives 0.
            return ushort.TryParse(rawValue, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value)
                ? value
                : (ushort)0;
        }
        #endregion
        /// <summary>
        /// True when any of the configured filters matches, so a device can be kept even if it fits
        /// only one slot.
        /// </summary>
        private bool IsTargetDevice(HardwareInfoFormat hardwareInfo)
        {
            return _deviceFilters.Any(filter => IsDeviceMatch(filter, hardwareInfo));
        }

        /// <summary>
        /// For example, a filter with VendorId 0x1A2B, ProductId 0, Revision 0, UsagePage 0xFF00
        /// and Usage 1 accepts any product or revision from that vendor, but only on usage page
        /// 0xFF00 with usage 1.
        /// </summary>
        private static bool IsDeviceMatch(DeviceFilter filter, HardwareInfoFormat hardwareInfo)
        {
            return IsFilterMatch(filter.VendorId, hardwareInfo.VendorId)
                   && IsFilterMatch(filter.ProductId, hardwareInfo.ProductId)
                   && IsFilterMatch(filter.Revision, hardwareInfo.Revision)
                   && IsFilterMatch(filter.UsagePage, hardwareInfo.UsagePage)
                   && IsFilterMatch(filter.Usage, hardwareInfo.Usage, treatZeroAsWildcard: false);
        }

        private static bool IsFilterMatch(ushort filterValue, ushort actualValue)
        {
            return IsFilterMatch(filterValue, actualValue, treatZeroAsWildcard: true);
        }

        /// <summary>
        /// With the wildcard flag set, a zero filter value matches anything; otherwise the two
        /// values must be equal.
        /// </summary>
        private static bool IsFilterMatch(ushort filterValue, ushort actualValue, bool treatZeroAsWildcard)
        {
            return (treatZeroAsWildcard && filterValue == 0) || filterValue == actualValue;
        }

        /// <summary>
        /// The out instanceId is the interface name itself, and hardwareInfo is always set, even
        /// when the result is false.
        /// </summary>
        private bool TryGetTargetDeviceInfo(string interfaceName, Dictionary<string, BluetoothInfoFormat> bluetoothDevices, out string instanceId, out HardwareInfoFormat hardwareInfo)
        {
            // The instance path is resolved before the filter test and is used only for the
            // Bluetooth parent walk.
            var devicePath = Cm.GetDeviceInstancePath(interfaceName);
            instanceId = interfaceName;
            hardwareInfo = GetHidInfo(interfaceName);

            if (!IsTargetDevice(hardwareInfo))
            {
                return false;
            }

            // Callers pass an empty dictionary to skip the Bluetooth lookup entirely.
            if (bluetoothDevices.Count > 0)
            {
                hardwareInfo = GetBluetoothInfoIfExists(devicePath, bluetoothDevices, hardwareInfo);
            }

            return true;
        }

        private static bool IsHidInterfacePath(string interfaceName)
        {
            if (string.IsNullOrWhiteSpace(interfaceName))
            {
                return false;
            }

            // Accepts the instance-ID form "HID\..." and both device-path prefixes "\\?\HID#" and
            // "\\.\HID#", ignoring case.
            return interfaceName.StartsWith("HID\\", StringComparison.OrdinalIgnoreCase)
                || interfaceName.StartsWith("\\\\?\\HID#", StringComparison.OrdinalIgnoreCase)
                || interfaceName.StartsWith("\\\\.\\HID#", StringComparison.OrdinalIgnoreCase);
        }
    }
}
