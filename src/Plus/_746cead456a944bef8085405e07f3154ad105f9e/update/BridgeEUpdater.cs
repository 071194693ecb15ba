/*
 * Runs firmware updates and version queries through a bridge USB device, with the target given by
 * an address type and a six-byte MAC. The HID device path is copied into unmanaged UTF-16 memory,
 * and that pointer, the address type and the MAC go into a native bridge descriptor. The
 * descriptor opens the link and is passed to each UpdateApi OTA call along with the transmission
 * ID. Finally blocks destroy any link that was opened and free both unmanaged buffers. File
 * version queries are handed to a HidUpdater, so they use a plain HID link instead of the bridge
 * descriptor.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update
{
    /// <summary>
    /// Handler for firmware updates via BridgeE (bridge USB device).
    /// </summary>
    public sealed class BridgeEUpdater
    {
        private readonly UpdateApi _updateApi;
        /// <summary>
        /// Used only by GetFileVersion, which reads file info over a direct HID link.
        /// </summary>
        private readonly HidUpdater _hidUpdater;
        private readonly INativeApi _nativeApi = NativeApiUpdate.Delegate.Instance;

        /// <summary>
        /// The logger is only forwarded to the inner HidUpdater.
        /// </summary>
        public BridgeEUpdater(object? logger = null)
        {
            _updateApi = new UpdateApi();
            _hidUpdater = new HidUpdater(logger);
        }

        private static void WriteInfo(string message)
        {
        }

        private static void WriteError(string message)
        {
        }

        /// <summary>
        /// The MAC is copied into a fresh array, so later changes to the caller's array do not
        /// reach the descriptor. A null or non-six-byte MAC leaves six zero bytes. hidHandle is
        /// stored as given.
        /// </summary>
        private static NativeApiUpdate.BridgeEDeviceInfo BuildBridgeEDeviceInfo(IntPtr hidHandle, byte addrType, byte[]? macAddress)
        {
            byte[] addressBytes = new byte[6];
            if (macAddress != null && macAddress.Length == 6)
            {
                Array.Copy(macAddress, addressBytes, 6);
            }

            return new NativeApiUpdate.BridgeEDeviceInfo
            {
                hid_interface_handle = hidHandle,
                addr_type = addrType,
                mac_addr = addressBytes
            };
        }

        /// <summary>
        /// Executes firmware update via BridgeE.
        /// </summary>
        public async Task<bool> ExecuteUpdate(UpdateParameters parameters, Action<double>? progressCallback = null)
        {
            // Takes no cancellation token. Returns true only after the firmware info step and the
            // send both succeed, and false on any failed step or exception.
            try
            {
                if (string.IsNullOrWhiteSpace(parameters.DeviceId))
                {
                    WriteError("Error: No device selected");
                    return false;
                }

                // The default MacAddress of six zero bytes passes this check.
                if (parameters.MacAddress == null || parameters.MacAddress.Length != 6)
                {
                    WriteError("Error: Invalid BridgeE MAC address");
                    return false;
                }

                if (string.IsNullOrEmpty(parameters.FirmwarePath) || !System.IO.File.Exists(parameters.FirmwarePath))
                {
                    WriteError("Error: Firmware file not found");
                    return false;
                }

                WriteInfo($"Using Report ID: {parameters.ReportId}, Product Code: 0x{parameters.ProductCode:X4}");
                WriteInfo($"Starting BridgeE firmware update for device: {parameters.DeviceDisplay}");
                WriteInfo($"Firmware file: {parameters.FirmwarePath}");

                // This pointer is stored in the descriptor's hid_interface_handle field, so it
                // must outlive the link; the finally frees it last, after DestroyLink.
                IntPtr hidHandlePtr = Marshal.StringToHGlobalUni(parameters.DeviceId);
                var bridgeInfo = BuildBridgeEDeviceInfo(hidHandlePtr, parameters.AddrType, parameters.MacAddress);

                // Sized from the managed struct layout so StructureToPtr below writes exactly one
                // descriptor.
                IntPtr bridgeInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeApiUpdate.BridgeEDeviceInfo>());
                ShortBindInformation bindInfo = default;

                try
                {
                    // fDeleteOld is false because the freshly allocated block holds no earlier
                    // structure to release.
                    Marshal.StructureToPtr(bridgeInfo, bridgeInfoPtr, false);

                    WriteInfo("Initializing BridgeE connection...");
                    // The report ID and product code come straight from the parameters.
                    bindInfo = _nativeApi.InitializeLink(bridgeInfoPtr, parameters.ReportId, parameters.ProductCode);

                    if (bindInfo.transmissionType == TransmissionType.Invalid || 
                        (int)bindInfo.transmissionType == 0 || 
                        bindInfo.transmissionId == 0)
                    {
                        WriteError("Failed to initialize BridgeE connection");
                        return false;
                    }

                    WriteInfo($"BridgeE connected. Transmission Type: {bindInfo.transmissionType}, ID: {bindInfo.transmissionId:X8}");

                    // Step 1: Get firmware info
                    if (!await _updateApi.OtaGetFirmwareInfo(
                            bridgeInfoPtr,
                            bindInfo.transmissionId,
                            parameters.FirmwarePath,
                            out var fwInfo))
                    {
                        WriteError("Failed to get firmware info");
                        return false;
                    }

                    // Step 2: Send OTA update
                    if (!await _updateApi.OtaUpdateSend(
                            bridgeInfoPtr,
                            bindInfo.transmissionId,
                            parameters.FirmwarePath,
                            progressCallback))
                    {
                        WriteError("Firmware update failed");
                        return false;
                    }

                    WriteInfo("BridgeE firmware update completed successfully");
                    return true;
                }
                finally
                {
                    // No once-only flag is used: with no cancellation callback, this finally is
                    // the only place the link is destroyed.
                    if (bindInfo.transmissionType != TransmissionType.Invalid && bindInfo.transmissionId != 0)
                    {
                        bool destroyed = _nativeApi.DestroyLink(bindInfo.transmissionId);
                        WriteInfo($"BridgeE connection destroyed: {destroyed}");
                    }

                    Marshal.FreeHGlobal(bridgeInfoPtr);
                    Marshal.FreeHGlobal(hidHandlePtr);
                }
            }
            catch (Exception ex)
            {
                WriteError($"Error during BridgeE firmware update: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gets firmware version from device via BridgeE.
        /// </summary>
        public async Task<bool> GetDeviceVersion(UpdateParameters parameters)
        {
            // Applies the same device and MAC checks as ExecuteUpdate but none on the firmware
            // file, then makes one OtaGetVersion call whose version output is discarded.
            try
            {
                if (string.IsNullOrWhiteSpace(parameters.DeviceId))
                {
                    WriteError("Error: No device selected");
                    return false;
                }

                if (parameters.MacAddress == null || parameters.MacAddress.Length != 6)
                {
                    WriteError("Error: Invalid BridgeE MAC address");
                    return false;
                }

                WriteInfo($"Get Device Version: ReportID={parameters.ReportId}, Product=0x{parameters.ProductCode:X4}");

                // Allocated before the inner try and released in its finally, together with the
                // descriptor.
                IntPtr hidHandlePtr = Marshal.StringToHGlobalUni(parameters.DeviceId);
                var bridgeInfo = BuildBridgeEDeviceInfo(hidHandlePtr, parameters.AddrType, parameters.MacAddress);

                IntPtr bridgeInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeApiUpdate.BridgeEDeviceInfo>());
                ShortBindInformation bindInfo = default;

                try
                {
                    Marshal.StructureToPtr(bridgeInfo, bridgeInfoPtr, false);
                    bindInfo = _nativeApi.InitializeLink(bridgeInfoPtr, parameters.ReportId, parameters.ProductCode);

                    if (bindInfo.transmissionType == TransmissionType.Invalid || 
                        (int)bindInfo.transmissionType == 0 || 
                        bindInfo.transmissionId == 0)
                    {
                        WriteError("Failed to initialize BridgeE link");
                        return false;
                    }

                    WriteInfo($"BridgeE link established (Type={bindInfo.transmissionType}, ID=0x{bindInfo.transmissionId:X8})");
                    return await _updateApi.OtaGetVersion(
                        bridgeInfoPtr,
                        bindInfo.transmissionId,
                        out _);
                }
                finally
                {
                    // The link is torn down before either buffer is freed, keeping the path and
                    // descriptor valid while the link exists.
                    if (bindInfo.transmissionType != TransmissionType.Invalid && bindInfo.transmissionId != 0)
                    {
                        bool destroyed = _nativeApi.DestroyLink(bindInfo.transmissionId);
                        WriteInfo($"BridgeE link destroyed: {destroyed}");
                    }

                    Marshal.FreeHGlobal(bridgeInfoPtr);
                    Marshal.FreeHGlobal(hidHandlePtr);
                }
            }
            catch (Exception ex)
            {
                WriteError($"Get Device Version error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gets firmware info from selected file via BridgeE.
        /// </summary>
        public async Task<bool> GetFileVersion(string deviceId, string firmwarePath, byte reportId, ushort productCode)
        {
            // The bridge descriptor and MAC are not used here; the path, report ID and product
            // code go straight to HidUpdater.GetFileVersion, which opens its own HID link.
            return await _hidUpdater.GetFileVersion(deviceId, firmwarePath, reportId, productCode);
        }

        /// <summary>
        /// Parameters for BridgeE firmware update.
        /// </summary>
        public class UpdateParameters
        {
            public string DeviceId { get; set; } = string.Empty;
            public string DeviceDisplay { get; set; } = string.Empty;
            public string FirmwarePath { get; set; } = string.Empty;
            public byte ReportId { get; set; }
            public ushort ProductCode { get; set; }
            /// <summary>
            /// Copied unchanged into the descriptor's addr_type field.
            /// </summary>
            public byte AddrType { get; set; }
            /// <summary>
            /// Must be exactly six bytes when a method is called; the default array meets that with
            /// all zeros.
            /// </summary>
            public byte[] MacAddress { get; set; } = new byte[6];
        }
    }
}
