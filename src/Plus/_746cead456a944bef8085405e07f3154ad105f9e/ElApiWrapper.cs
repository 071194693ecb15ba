/*
 * Declares the value types that describe a bound device. TransmissionType and ShortBindInformation
 * identify a transmission path: INativeApi.InitializeLink returns one, and the hardware services
 * output one from Initialize. SytemexPlusDeviceInformation gathers the name, vendor, product and
 * revision IDs, serial bytes, connection, firmware version, power state and command list that
 * GetDeviceInformation fills in. The interop structs use sequential layout with Pack = 1, so field
 * order and field sizes alone fix their unmanaged layout.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.eahp.v1;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e 
{
    // 仕様の判定
    public enum TransmissionType
    {
        /// <summary>
        /// TransmissionType has no explicit base type, so it is int-backed. Invalid is its only
        /// negative member, and default(TransmissionType) is Unknown, not Invalid.
        /// </summary>
        Invalid = -1,
        Unknown = 0,                // 不明な接続タイプ（初期化失敗など）
        HidDevice = 1,              // HIDデバイスの直接接続
        HidDongle = 2,              // HIDドングルの直接接続
        HidDeviceThroughDongle = 3, // ドングル経由でのHIDデバイス接続
        Bluetooth = 4,              // Bluetooth直結接続
        BridgeEDongle = 5,          // Bridge-Eドングル接続
        HidDeviceThroughBridgeE = 6, // Bridge-E経由でのHIDデバイス接続
        BleDevice = 7,              // BLE HOGP通常複数行デバイス
    }

    // 通信経路情報を保持するソケット構造体
    // v0.0.9 新規追加
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "CA1401:P/Invokes should not be visible", Justification = "<保留中>")]
    public struct ShortBindInformation 
    {
        /// <summary>
        /// A 4-byte int enum and a uint with no padding under Pack = 1 make this struct 8 bytes
        /// when marshaled: transmissionType at offset 0 and transmissionId at offset 4.
        /// </summary>
        public TransmissionType transmissionType;

        /// <summary>
        /// Same type as the transmissionId taken by INativeApi.OperateCmd, INativeApi.DestroyLink
        /// and IPlusHardwareServiceBase.Destroy.
        /// </summary>
        public uint transmissionId;
    }

    // セマンティックバージョン構造体
    // v0.0.11 新規追加
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "CA1815:構造体には等値メソッドをオーバーライドする必要があります", Justification = "<保留中>")]
    public struct SemanticVersion 
    {
        /// <summary>
        /// Three ushorts with no padding make 6 bytes in all. CharSet has no effect here because
        /// the struct has no string or char fields.
        /// </summary>
        public ushort major;

        public ushort minor;

        public ushort patch;
    }

    // 電源の接続状態
    public enum PowerSourceConnectionState : byte
    {
        Disconnected = 0,
        Connected = 1,
        Unknown = 2,
    }

    // 電源状態構造体
    // v0.0.11 新規追加
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct PowerState 
    {
        public byte batteryLevel;              // バッテリー残量 (0-100)

        public byte batteryPresent;            // 電池の有無

        /// <summary>
        /// PowerSourceConnectionState is byte-backed, so wired and wireless each take one byte. A
        /// zero-initialized value reads as Disconnected.
        /// </summary>
        public PowerSourceConnectionState wired;     // 有線接続の状態

        public PowerSourceConnectionState wireless;  // 無線接続の状態

        public ChargeState batteryChargeState;    // 充電状態

        public ChargeLevel batteryChargeLevel;    // 充電完了度（Full/NotFull）

        public ChargingMethod chargingMethod;     // 充電方式

        public ChargingFaultReason chargingFaultReason; // 充電エラー/異常の理由
    }

    /// <summary>
    /// Its arrays and list are references, so copying this struct copies only the references, and
    /// both copies then share the same contents.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "CA1815:構造体には等値メソッドをオーバーライドする必要があります", Justification = "<保留中>")]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct SytemexPlusDeviceInformation 
    {
        /// <summary>
        /// The struct does no decoding; whoever reads this field turns the bytes into text.
        /// </summary>
        public byte[] name;             // null文字が使用されているようなので配列で取得

        public ushort vendorId;

        public ushort productId;

        public ushort revision;

        /// <summary>
        /// ByValArray makes this an inline field of exactly EahpConstants.MAC_ADDRESS_SIZE (6)
        /// bytes in the marshaled layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EahpConstants.MAC_ADDRESS_SIZE)]
        public byte[] serialNumber;

        /// <summary>
        /// An EahpConnectionType byte: 0 is None, 1-8 Wired, 9-16 WirelessDongle, 17-24 Bluetooth
        /// and 25-32 DedicatedDongle.
        /// </summary>
        public EahpConnectionType currentConnectionNo;

        public DeviceConnectionState connection;

        public SemanticVersion firmware;        // アップデート用の情報

        public PowerState powerState;           // 電源・充電の状態

        /// <summary>
        /// Elements are ushort, the same as EahpCommand's base type and
        /// IEahpApi.GetAvailableCommands' result, so entries compare directly against
        /// (ushort)EahpCommand values.
        /// </summary>
        public ushort[] availableCommands;

        public List<EahpDataParsers.PhysicalInputDefinition> parsedInfo;
    }
}
