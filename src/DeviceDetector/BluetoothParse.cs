using System;
using System.Collections.Generic;

namespace FwUpdateTool.DeviceDetector
{
    /// <summary>
    /// Lists the Bluetooth LE devices the system knows, through their device interfaces.
    /// </summary>
    internal static class BluetoothParse
    {
        /// <summary>
        /// GUID_BLUETOOTHLE_DEVICE_INTERFACE: exposed by the devnode of each Bluetooth LE device.
        /// </summary>
        private static readonly Guid BluetoothLeDeviceInterface = new Guid("781aee18-7733-4ce4-add0-91f41c67b592");

        /// <summary>
        /// DEVPKEY_NAME: the name a devnode is shown with.
        /// </summary>
        private static readonly DEVPROPKEY DEVPKEY_NAME = new DEVPROPKEY(new Guid("b725f130-47ef-101a-a5f1-02608c9ebac0"), 10);

        /// <summary>
        /// The Bluetooth LE devices keyed by their upper-case 12-hex-digit address. Never throws:
        /// a device that cannot be read (for example one that went away meanwhile) is left out,
        /// and a failed enumeration gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, BluetoothInfoFormat> GetBluetoothDevices()
        {
            var cm = new CmWrapper();
            var devices = new Dictionary<string, BluetoothInfoFormat>();
            try
            {
                foreach (var interfacePath in cm.GetDeviceInterfaceList(BluetoothLeDeviceInterface))
                {
                    try
                    {
                        var devinst = cm.LocateDevNode(cm.GetDeviceInstancePath(interfacePath));
                        if (cm.GetDevNodeProperty(devinst, GuidTable.DEVPKEY_Device_ClassGuid) != GuidTable.BluetoothClassGuid)
                        {
                            continue;
                        }

                        var address = cm.GetDevNodeProperty(devinst, GuidTable.PKEY_DeviceInterface_Bluetooth_DeviceAddress).ToUpperInvariant();
                        devices[address] = new BluetoothInfoFormat { Name = cm.GetDevNodeProperty(devinst, DEVPKEY_NAME) };
                    }
                    catch (Exception)
                    {
                        // This device is left out; the others are still listed.
                    }
                }
            }
            catch (Exception)
            {
                // No list of Bluetooth LE devices: none is known.
            }

            return devices;
        }
    }
}
