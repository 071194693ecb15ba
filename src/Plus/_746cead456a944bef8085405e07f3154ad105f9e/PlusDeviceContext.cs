/*
 * Holds the per-device state a Plus update session carries: the HID path, BLE address, product and
 * transmission identity, and an I/O lock that must be supplied when the context is constructed.
 */
using System;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e
{
    public class PlusDeviceContext
    {
        public string HidDeviceInstancePath { get; set; } = string.Empty;

        public byte[] BleAddress { get; set; } = Array.Empty<byte>();

        public PlusDeviceContext(IoLock ioLock)
        {
            IoLock = ioLock;
        }

        public byte SaveIndex { get; set; }

        public NativeApiFunction.ProductCode ProductCode { get; set; }

        public TransmissionType TransmissionType { get; set; }

        public uint TransmissionId { get; set; }

        public IoLock IoLock { get; set; }

        public byte BridgeEChildAddressType { get; set; }

        /// <summary>
        /// Unlike BleAddress, this has no initializer, so it stays null until something assigns it.
        /// </summary>
        public byte[] BridgeEChildMacAddress { get; set; }
    }
}
