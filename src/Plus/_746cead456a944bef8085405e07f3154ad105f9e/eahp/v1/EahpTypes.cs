/*
 * Shared EAHP v1 constants and enums. Every enum member carries an explicit value, so declaration
 * order does not matter, but editing a value changes what casts to and from the enum produce.
 * Seven enums are byte-backed, EahpCommand is ushort and EahpConnectionMode is int. Four enums
 * give 0 to Invalid or None, so a zero-initialized field reads as that member.
 */
namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.eahp.v1
{
    public static class EahpConstants
    {
        /// <summary>
        /// Sizes serialNumber in SytemexPlusDeviceInformation, so changing it changes that
        /// struct's marshaled layout.
        /// </summary>
        public const int MAC_ADDRESS_SIZE = 6;
        /// <summary>
        /// Port number 0, the same value many IEahpApi tgtPort parameters default to.
        /// </summary>
        public const byte IO_PORT_SELF = 0;
    }

    /// <summary>
    /// Read is bit 7 (0x80) and Write is bit 6 (0x40). They share no bits, so OR-ing them gives
    /// 192, though the enum has no Flags attribute.
    /// </summary>
    public enum EahpAccessMode : byte
    {
        Read = 128,
        Write = 64,
    }

    /// <summary>
    /// Size, ArrayBuffer and StepStackBuffer are 1-3, and a zero byte maps to Invalid.
    /// </summary>
    public enum EahpBufferRequestType : byte
    {
        Invalid = 0,
        Size = 1,
        ArrayBuffer = 2,
        StepStackBuffer = 3,
    }

    /// <summary>
    /// Values are explicit and not declared in numeric order. C# accepts a duplicate value without
    /// complaint, so check a new code against the whole list before adding it.
    /// </summary>
    public enum EahpCommand : ushort
    {
        CLockStatus = 0x0001,
        CsCPortHostCount = 0x0101,
        CsCPortStatus = 0x0102,
        CsCPortDeviceIdentifier = 0x0103,
        CsCPortListAvailableCommands = 0x0104,
        CsCPortPowerStatus = 0x0105,
        CsCRecordMax = 0x0106,
        CsCRecordTarget = 0x0107,
        CsCListAvailableRecordIds = 0x0108,
        CsCPortDeviceName = 0x0901,
        CsCSetRecordTarget = 0x0902,
        CsCSetWiredPriority = 0x0903,
        CsCSetDedicatedDonglePos = 0x0904,
        CsHReboot = 0x0201,
        CsHListPhysicalInput = 0x0202,
        CsHButtonToVendorDefined = 0x0203,
        CsHStorageInfo = 0x0204,
        CsHResetData = 0x0A01,
        CsPListPairedState = 0x0341,
        CsPdPairedInfo = 0x0301,
        CsPdPairedState = 0x0302,
        CsPdStartDiscovery = 0x0303,
        CsPdListDiscoveredDevice = 0x0304,
        CsPdCancelDiscovery = 0x0305,
        CsPdCancelPairingMode = 0x0306,
        CsPdStartPairing = 0x0B01,
        CsPdRemovePairedDevice = 0x0B02,
        CsPdStartPairingMode = 0x0B03,
        CsPbPairedState = 0x0321,
        CsPbCancelPairingMode = 0x0322,
        CsPbStartPairingMode = 0x0B21,
        CsPbRemovePairedDevice = 0x0B22,
        CsPResetRecordTarget = 0x0B41,
        CsFListIds = 0x1001,
        CsFIdInfo = 0x1002,
        CsFCustomIdStorageInfo = 0x1003,
        CsFListMacroIds = 0x1004,
        CsFListExecuteMethodIds = 0x1005,
        CsFAddCustomId = 0x1801,
        CsFEditCustomId = 0x1802,
        CsFRemoveCustomId = 0x1803,
        CsFpListEventOperation = 0x1101,
        CsFpListMax = 0x1102,
        CsFpSetEventOperation = 0x1901,
        CsFpResetEventOperation = 0x1902,
        CsFpName = 0x1903,
        CmButtonToGeneral = 0x2001,
        CmScrollByCursor = 0x2002,
        CmCReportRate = 0x2101,
        CmCSetReportRateDram = 0x2102,
        CmCDpi = 0x2103,
        CmCSetDpi = 0x2104,
        CmCSetDpiList = 0x2105,
        CmProfileSelect = 0x2801,
        CmCSetReportRate = 0x2901,
        CmSetHatGestureThreshold = 0x2902,
        CmFpDoVScroll = 0x2A01,
        CmFpDoHScroll = 0x2A02,
        CmFpDoDpi = 0x2A03,
        CmFpDoDpiSet = 0x2A04,
    }

    /// <summary>
    /// Int-backed, unlike the other enums here; default(EahpConnectionMode) is HidOrHogp.
    /// </summary>
    public enum EahpConnectionMode
    {
        HidOrHogp = 0,
        BridgeE = 1,
        BleService = 2,
    }

    /// <summary>
    /// Four blocks of eight. A value v from 1 to 32 sits in block (v-1)/8 (Wired, WirelessDongle,
    /// Bluetooth, DedicatedDongle) at slot (v-1)%8+1. For example, 19 gives block 2 (Bluetooth) and
    /// slot 3, which is Bluetooth3.
    /// </summary>
    public enum EahpConnectionType : byte
    {
        None = 0,
        Wired1 = 1,
        Wired2 = 2,
        Wired3 = 3,
        Wired4 = 4,
        Wired5 = 5,
        Wired6 = 6,
        Wired7 = 7,
        Wired8 = 8,
        WirelessDongle1 = 9,
        WirelessDongle2 = 10,
        WirelessDongle3 = 11,
        WirelessDongle4 = 12,
        WirelessDongle5 = 13,
        WirelessDongle6 = 14,
        WirelessDongle7 = 15,
        WirelessDongle8 = 16,
        Bluetooth1 = 17,
        Bluetooth2 = 18,
        Bluetooth3 = 19,
        Bluetooth4 = 20,
        Bluetooth5 = 21,
        Bluetooth6 = 22,
        Bluetooth7 = 23,
        Bluetooth8 = 24,
        DedicatedDongle1 = 25,
        DedicatedDongle2 = 26,
        DedicatedDongle3 = 27,
        DedicatedDongle4 = 28,
        DedicatedDongle5 = 29,
        DedicatedDongle6 = 30,
        DedicatedDongle7 = 31,
        DedicatedDongle8 = 32,
    }

    /// <summary>
    /// Codes run from 0 to 21 with no gaps, and default(EahpErrorCode) is Success, so an unset
    /// field reads as success.
    /// </summary>
    public enum EahpErrorCode : byte
    {
        Success = 0,
        Busy = 1,
        Init = 2,
        NotInitialized = 3,
        UnknownCommand = 4,
        SaveToFlash = 5,
        InvalidSessionId = 6,
        InvalidCrc = 7,
        InvalidOffset = 8,
        InvalidRequestType = 9,
        InvalidInputFormat = 10,
        InvalidProfileId = 11,
        InvalidPhysicalInputId = 12,
        InvalidFunctionId = 13,
        InvalidConnectionDestination = 14,
        InvalidSizeRequest = 15,
        InsufficientResources = 16,
        AddItem = 17,
        EditItem = 18,
        RemoveItem = 19,
        DiscoveryTimeout = 20,
        FailedToPairing = 21,
    }

    /// <summary>
    /// Disabled is 0, so a zero-initialized value reads as Disabled.
    /// </summary>
    public enum EahpFunctionEnable : byte
    {
        Disabled = 0,
        Enabled = 1,
    }

    /// <summary>
    /// Invalid is 0, and the three request kinds take 1-3.
    /// </summary>
    public enum EahpProfileRequestType : byte
    {
        Invalid = 0,
        ProfileId = 1,
        Profile = 2,
        AllProfiles = 3,
    }

    /// <summary>
    /// IEahpApi.ResetData defaults to UserData (1), so a caller that omits the argument passes
    /// UserData rather than Invalid (0).
    /// </summary>
    public enum EahpResetType : byte
    {
        Invalid = 0,
        UserData = 1,
    }
}
