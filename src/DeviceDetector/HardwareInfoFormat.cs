namespace FwUpdateTool.DeviceDetector
{
    /// <summary>
    /// What is known about one connected HID device: its attributes, its top-level collection and,
    /// for a Bluetooth device, its address and name.
    /// </summary>
    public class HardwareInfoFormat
    {
        public ushort VendorId { get; set; }

        public ushort ProductId { get; set; }

        public ushort Revision { get; set; }

        public ushort UsagePage { get; set; }

        public ushort Usage { get; set; }

        public string ProductName { get; set; }

        /// <summary>
        /// The upper-case 12-hex-digit address; null when the device is not reached over Bluetooth.
        /// </summary>
        public string BluetoothAddress { get; set; }

        public string BluetoothDeviceName { get; set; }
    }
}
