/*
 * Byte-sized enums for battery charge state, charging method, charge level and combinable fault
 * flags, plus a packed connection-state struct for native interop.
 */
using System;
using System.Runtime.InteropServices;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e
{
    public enum ChargeState : byte
    {
        Unknown = 0,
        Charging = 1,
        DischargingActive = 2,
        DischargingInactive = 3
    }

    public enum ChargingMethod : byte
    {
        UnknownOrNotCharging = 0,
        ConstantCurrent = 1,
        ConstantVoltage = 2,
        Trickle = 3,
        Float = 4,
    }

    public enum ChargeLevel : byte
    {
        Unknown = 0,
        Low = 1,
        Critical = 2,
        Good = 3,
    }

    /// <summary>
    /// Reasons combine by bit: Battery | Other is 5.
    /// </summary>
    [Flags]
    public enum ChargingFaultReason : byte
    {
        None = 0,
        Battery = 1 << 0,
        ExternalPowerSource = 1 << 1,
        Other = 1 << 2,
    }

    /// <summary>
    /// Packed to 16 bytes: Size, Index, the 8-byte List, then three maxima and three masks of one
    /// byte each.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct DeviceConnectionState
    {
        public byte Size;
        public byte Index;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] List;
        public byte WiredMax;
        public byte WirelessMax;
        public byte BluetoothMax;
        public byte WiredBitMask;
        public byte WirelessBitMask;
        public byte BluetoothBitMask;
    }
}
