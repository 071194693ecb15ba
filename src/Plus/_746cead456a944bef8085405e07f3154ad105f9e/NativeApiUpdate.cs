/*
 * Binds the firmware-update DLL through the same four Cdecl entry points as the device-service
 * binding, with its own product codes, OTA function ids and packed structs for bridge, BLE and OTA
 * data. The nested Delegate routes INativeApi calls here. The OTA structs carry raw pointers for
 * the file path and progress callback, so the memory and delegate behind them must outlive the
 * native call that uses them.
 */
using System;
using System.Runtime.InteropServices;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e
{
    public static class NativeApiUpdate
    {
        /// <summary>
        /// Base codes sit below 1000, _BLE variants at 1000 plus and _BridgeE variants at 2000
        /// plus, sharing their last digits, as 1004 and 2004 do. This set differs from
        /// NativeApiFunction.ProductCode.
        /// </summary>
        public enum ProductCode : ushort
        {
            Telink_M_ER_10 = 1,
            GTech_M_HT1MR = 2,
            GTech_M_HT1MR_Dongle = 3,
            GTech_M_IT10MR_BLE = 1004,
            Chicony_TK_QT11FMM_BLE = 1005,
            Chicony_TK_QT11MMM_BLE = 1006,
            Telink_M_FT30BRMS_BLE = 1007,
            Chicony_M_EGG40BB_BLE = 1008,
            GTech_M_HT1MR_BridgeE = 2002,
            GTech_M_IT10MR_BridgeE = 2004,
            Chicony_TK_QT11FMM_BridgeE = 2005,
            Chicony_TK_QT11MMM_BridgeE = 2006,
            Telink_M_FT30BRMS_BridgeE = 2007,
            Chicony_M_EGG40BB_BridgeE = 2008
        }

        /// <summary>
        /// Ids that fit the ushort functionId of OperateCmd.
        /// </summary>
        public enum Function : ushort
        {
            None = 0,
            OtaGetVersion = 8192,
            OtaFirmwareInfo = 8193,
            OtaUpdateSend = 8194
        }

        /// <summary>
        /// Passed to native code as a function pointer through SytemexOtaUpdate.callback, so the
        /// delegate instance must be kept alive for the whole update.
        /// </summary>
        public delegate void FirmwareUpdateStatusCallback(byte percentage);

        /// <summary>
        /// The pointer-sized handle comes first, so the packed struct is 15 bytes in a 64-bit
        /// process (8 + 1 + 6) and 11 in a 32-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BridgeEDeviceInfo
        {
            public nint hid_interface_handle;
            public byte addr_type;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] mac_addr;
        }

        /// <summary>
        /// CharSet.Unicode makes each char two bytes, so each 37-char field takes 74 bytes and the
        /// struct 6 + 4 × 74 + 4 = 306 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct WinBleDeviceInfo
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] address;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 37)]
            public char[] serviceUuid;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 37)]
            public char[] writeCharacteristicUuid;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 37)]
            public char[] readCharacteristicUuid;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 37)]
            public char[] notifyCharacteristicUuid;

            public uint connectTimeoutMs;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SytemexDeviceInformation
        {
            /// <summary>
            /// Fixed 30-byte name buffer, marshaled as raw bytes with no string decoding.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
            public byte[] name;
        }

        /// <summary>
        /// filePath is a raw pointer; the caller owns the memory it points at, and nothing here
        /// frees it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SytemexOtaFirmwareInfo
        {
            public uint size;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
            public byte[] version;
            public nint filePath;
        }

        /// <summary>
        /// filePath follows the same ownership rule as in the firmware-info struct above.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SytemexOtaUpdate
        {
            public nint callback;
            public nint filePath;
        }

        /// <summary>
        /// Same stateless adapter as in NativeApiFunction; vendor values outside ProductCode pass
        /// through unchanged.
        /// </summary>
        public sealed class Delegate : INativeApi
        {
            public static readonly INativeApi Instance = new Delegate();

            public ShortBindInformation InitializeLink(nint device, byte reportId, ushort vendor)
            {
                return NativeApiUpdate.InitializeLink(device, reportId, (NativeApiUpdate.ProductCode)vendor);
            }

            public ElApiErrorCode ReadAvailableCmd(int type, nint functionData, ref uint functionDataLength)
            {
                return NativeApiUpdate.ReadAvailableCmd(type, functionData, ref functionDataLength);
            }

            public ElApiErrorCode OperateCmd(nint device, uint transmissionId, ushort functionId, nint data, uint dataLength)
            {
                return NativeApiUpdate.OperateCmd(device, transmissionId, functionId, data, dataLength);
            }

            public bool DestroyLink(uint transmissionId)
            {
                return NativeApiUpdate.DestroyLink(transmissionId);
            }
        }

        /// <summary>
        /// Entry point names match the device-service DLL; only the DLL name separates the two
        /// bindings.
        /// </summary>
        [DllImport("TUpdater.dll", EntryPoint = "g_initialize_link", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern ShortBindInformation InitializeLink(nint device, byte reportId, ProductCode vendor);

        [DllImport("TUpdater.dll", EntryPoint = "read_available_cmd", CallingConvention = CallingConvention.Cdecl)]
        private static extern ElApiErrorCode ReadAvailableCmd(int type, nint functionData, ref uint functionDataLength);

        [DllImport("TUpdater.dll", EntryPoint = "operate_cmd", CallingConvention = CallingConvention.Cdecl)]
        private static extern ElApiErrorCode OperateCmd(nint device, uint transmissionId, ushort functionId, nint data, uint dataLength);

        [DllImport("TUpdater.dll", EntryPoint = "g_destroy_link", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool DestroyLink(uint transmissionId);
    }
}
