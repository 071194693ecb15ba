using System.Runtime.InteropServices;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.eahp.v1
{
    /// <summary>
    /// Replies are read from their first byte with these packed layouts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCsCPortDeviceIdentifier
    {
        public ushort VendorId;
        public ushort ProductId;
        public ushort Revision;
        public ushort FwVersionMajor;
        public ushort FwVersionMinor;
        public ushort FwVersionPatch;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EahpConstants.MAC_ADDRESS_SIZE)]
        public byte[] MacAddress;
        /// <summary>
        /// An EahpConnectionType value.
        /// </summary>
        public byte ConnectionNo;
    }

    /// <summary>
    /// ConnectionState carries the bit fields PowerStateHelper.FromConnectionState decodes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCsCPortPowerStatus
    {
        public ushort ConnectionState;
        public byte BatteryLevel;
    }

    /// <summary>
    /// Fixed head of a function id reply: DataSize bytes of data and NameSize bytes of UTF-16 name
    /// follow it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCsFIdInfoHeader
    {
        public ushort FunctionId;
        public ushort DataSize;
        public ushort NameSize;
    }

    public class EahpCsFIdInfo
    {
        public ushort FunctionId { get; set; }
        public byte[] Data { get; set; }
        public string Name { get; set; }
    }

    public struct EahpStepRange
    {
        public ushort Start;
        public ushort Step;
        public ushort Count;
    }

    // The replies below are handed to callers whole; the program reads none of their fields.

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCsCSetRecordTarget
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCsHStorageInfo
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCsPListPairedState
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCsFCustomIdStorageInfo
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCsFpEventOperation
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCmScrollByCursor
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCmFpDoDpi
    {
    }
}
