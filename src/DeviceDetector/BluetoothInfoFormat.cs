namespace FwUpdateTool.DeviceDetector
{
    /// <summary>
    /// What is known about one Bluetooth device besides its address.
    /// </summary>
    internal class BluetoothInfoFormat
    {
        public string Name { get; set; }
    }
}
