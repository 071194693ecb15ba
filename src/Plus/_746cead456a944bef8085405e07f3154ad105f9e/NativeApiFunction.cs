/*
 * Binds the device-service DLL: product and function codes, packed paired-device and BLE info
 * structs, and four Cdecl imports. The nested Delegate exposes these imports through INativeApi,
 * so callers can use this library or the updater one behind the same interface. InitializeLink
 * takes a device pointer, report id and product code and returns a ShortBindInformation;
 * OperateCmd and DestroyLink are keyed by a transmission id.
 */
using System;
using System.Runtime.InteropServices;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e
{
    public static class NativeApiFunction
    {
        /// <summary>
        /// Passed as the vendor argument of InitializeLink; names ending in _BLE use 1000 plus the
        /// base code, as 4 and 1004 do.
        /// </summary>
        public enum ProductCode : ushort
        {
            Telink_M_ER_10 = 1,
            GTech_M_HT1MR = 2,
            GTech_M_HT1MR_Dongle = 3,
            GTech_M_IT10MR = 4,
            Chicony_TK_QT11FMM = 5,
            Chicony_TK_QT11MMM = 6,
            Telink_M_FT30BRMS = 7,
            Chicony_M_EGG40BB = 8,
            GTech_M_IT10MR_BLE = 1004,
            Chicony_TK_QT11FMM_BLE = 1005,
            Chicony_TK_QT11MMM_BLE = 1006,
            Telink_M_FT30BRMS_BLE = 1007,
        }

        /// <summary>
        /// Ids that fit the ushort functionId of OperateCmd.
        /// </summary>
        public enum Function : ushort
        {
            None = 0,
            DongleStartScan = 12288,
            DongleStopScan = 12289,
            DonglePair = 12290,
            DongleUnpair = 12291,
            DongleGetPinCode = 12292,
            DongleGetDeviceStatus = 12293,
            SetReadEventCallback = 12294,
            StartReadMonitoring = 12295,
            StopReadMonitoring = 12296,
            DongleGetDongleMacAddress = 12300,
            DongleGetPairedDeviceCount = 12301,
            DongleGetPairedDeviceInfo = 12302,
            GetReadMonitoringStatus = 12303
        }

        /// <summary>
        /// Stateless adapter with a shared Instance. InitializeLink casts vendor to ProductCode
        /// without checking, so any ushort reaches native code unchanged.
        /// </summary>
        public sealed class Delegate : INativeApi
        {
            public static readonly INativeApi Instance = new Delegate();

            public ShortBindInformation InitializeLink(nint device, byte reportId, ushort vendor)
            {
                return NativeApiFunction.InitializeLink(device, reportId, (NativeApiFunction.ProductCode)vendor);
            }

            public ElApiErrorCode ReadAvailableCmd(int type, nint functionData, ref uint functionDataLength)
            {
                return NativeApiFunction.ReadAvailableCmd(type, functionData, ref functionDataLength);
            }

            public ElApiErrorCode OperateCmd(nint device, uint transmissionId, ushort functionId, nint data, uint dataLength)
            {
                return NativeApiFunction.OperateCmd(device, transmissionId, functionId, data, dataLength);
            }

            public bool DestroyLink(uint transmissionId)
            {
                return NativeApiFunction.DestroyLink(transmissionId);
            }
        }

        /// <summary>
        /// Packed to 12 bytes: index, addr_type, the 6-byte mac_address, pid and vid.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TelinkPairedDeviceInfo
        {
            public byte index;
            public byte addr_type;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] mac_address;
            public ushort pid;
            public ushort vid;
        }

        /// <summary>
        /// Packed to 14 bytes: a 6-byte address followed by two 32-bit millisecond timeouts.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WinBleEahpDeviceInfo
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] address;
            public uint connectTimeoutMs;
            public uint readWriteTimeoutMs;
        }

        /// <summary>
        /// The updater DLL has entry points with the same names, so only the DLL named here decides
        /// which library answers. The struct comes back by value.
        /// </summary>
        [DllImport("TDeviceService.dll", EntryPoint = "g_initialize_link", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern ShortBindInformation InitializeLink(nint device, byte reportId, ProductCode vendor);

        /// <summary>
        /// functionDataLength is passed by reference, so native code can read it and write back a
        /// new value; functionData is a raw pointer into caller memory.
        /// </summary>
        [DllImport("TDeviceService.dll", EntryPoint = "read_available_cmd", CallingConvention = CallingConvention.Cdecl)]
        private static extern ElApiErrorCode ReadAvailableCmd(int type, nint functionData, ref uint functionDataLength);

        [DllImport("TDeviceService.dll", EntryPoint = "operate_cmd", CallingConvention = CallingConvention.Cdecl)]
        private static extern ElApiErrorCode OperateCmd(nint device, uint transmissionId, ushort functionId, nint data, uint dataLength);

        [DllImport("TDeviceService.dll", EntryPoint = "g_destroy_link", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool DestroyLink(uint transmissionId);
    }
}
