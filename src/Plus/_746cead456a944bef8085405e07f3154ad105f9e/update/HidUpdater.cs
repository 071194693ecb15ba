/*
 * Performs firmware updates and version queries over a HID link addressed by a device path string.
 * Each public method copies the path into unmanaged UTF-16 memory and passes that pointer, with
 * the report ID and product code, to InitializeLink. The same pointer and the returned
 * transmission ID are then used for the UpdateApi OTA calls. Finally blocks destroy any link that
 * was opened and free the path buffer. ExecuteUpdate reads the file's firmware info, then the
 * device's current version, then sends the image, checking the cancellation token between steps
 * and destroying the link on cancel.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update
{
    /// <summary>
    /// Handler for HID firmware updates.
    /// </summary>
    public sealed class HidUpdater
    {
        private readonly UpdateApi updateApi;
        /// <summary>
        /// Shared native entry point from a static singleton; InitializeLink and DestroyLink calls
        /// in this class go through it.
        /// </summary>
        private readonly INativeApi nativeApi = NativeApiUpdate.Delegate.Instance;

        public HidUpdater(object? logger)
        {
            this.updateApi = new UpdateApi();
        }

        private static void WriteInfo(string message)
        {
        }

        private static void WriteError(string message)
        {
        }

        /// <summary>
        /// Executes firmware update via HID.
        /// </summary>
        public async Task<bool> ExecuteUpdate(UpdateParameters parameters, Action<double>? progressCallback = null, CancellationToken cancellationToken = default)
        {
            // Returns true only after all three OTA steps succeed; any failed step, cancellation
            // or caught exception yields false.
            try
            {
                // An already cancelled token exits before the path is copied to unmanaged memory.
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                // This check rejects only null and empty IDs, where BridgeEUpdater also rejects
                // whitespace-only ones.
                if (string.IsNullOrEmpty(parameters.DeviceId))
                {
                    WriteError("Error: No device selected");
                    return false;
                }

                if (string.IsNullOrEmpty(parameters.FirmwarePath) || !System.IO.File.Exists(parameters.FirmwarePath))
                {
                    WriteError("Error: Firmware file not found");
                    return false;
                }

                WriteInfo($"Using Report ID: {parameters.ReportId}, Product Code: 0x{parameters.ProductCode:X4}");
                WriteInfo($"Firmware file: {parameters.FirmwarePath}");

                // Convert device ID string (HID path) to a native pointer
                IntPtr devicePtr = Marshal.StringToHGlobalUni(parameters.DeviceId);
                // The default value has transmissionId 0, which DestroyLinkSafely treats as "no
                // link" until InitializeLink returns.
                ShortBindInformation bindInfo = default;
                // Set atomically to 1 by the first teardown that passes the validity check.
                int linkDestroyed = 0;

                // Called from the finally and from the cancellation callback, possibly on
                // different threads. The Interlocked exchange lets only the first caller destroy
                // the link.
                void DestroyLinkSafely()
                {
                    if (bindInfo.transmissionType == TransmissionType.Invalid || bindInfo.transmissionId == 0)
                    {
                        return;
                    }

                    if (Interlocked.Exchange(ref linkDestroyed, 1) != 0)
                    {
                        return;
                    }

                    bool destroyed = this.nativeApi.DestroyLink(bindInfo.transmissionId);
                    WriteInfo($"Device connection destroyed: {destroyed}");
                }

                try
                {
                    WriteInfo("Initializing device connection...");
                    // The path pointer itself is the device argument here, where the BLE and
                    // bridge updaters pass a marshalled descriptor.
                    bindInfo = this.nativeApi.InitializeLink(devicePtr, parameters.ReportId, parameters.ProductCode);

                    // Both the Invalid type and a raw zero type are rejected, as is a zero
                    // transmission ID.
                    if (bindInfo.transmissionType == TransmissionType.Invalid || 
                        (int)bindInfo.transmissionType == 0 || 
                        bindInfo.transmissionId == 0)
                    {
                        WriteError("Failed to initialize device connection");
                        return false;
                    }

                    WriteInfo($"Device connected. Transmission Type: {bindInfo.transmissionType}, ID: {bindInfo.transmissionId:X8}");

                    // Registered after the link exists, so a cancel destroys the live link. If the
                    // token is already cancelled, Register runs the callback at once and the check
                    // below returns false. The registration is disposed on leaving the try block.
                    using var cancellationRegistration = cancellationToken.Register(DestroyLinkSafely);
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    // Step 1: Get firmware info
                    if (!await this.updateApi.OtaGetFirmwareInfo(
                            devicePtr,
                            bindInfo.transmissionId,
                            parameters.FirmwarePath,
                            out _))
                    {
                        WriteError("Failed to get firmware info");
                        return false;
                    }

                    // Checked between steps, so a cancel that arrives after a step finishes stops
                    // before the next native call and does not rely only on link teardown.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    // Step 2: Get current firmware version
                    if (!await this.updateApi.OtaGetVersion(
                            devicePtr,
                            bindInfo.transmissionId,
                            out _))
                    {
                        WriteError("Failed to get current firmware version");
                        return false;
                    }

                    // Last check before the send, which is the step that transfers the image.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    // Step 3: Send OTA update
                    if (!await this.updateApi.OtaUpdateSend(
                            devicePtr,
                            bindInfo.transmissionId,
                            parameters.FirmwarePath,
                            progress => 
                            {
                                // Progress stops reaching the caller once cancellation is
                                // requested, even if the send keeps reporting.
                                if (!cancellationToken.IsCancellationRequested)
                                {
                                    progressCallback?.Invoke(progress);
                                }
                            }))
                    {
                        WriteError("Firmware update failed");
                        return false;
                    }

                    WriteInfo("Firmware update completed successfully");
                    return true;
                }
                finally
                {
                    // The link is destroyed before the path buffer it was opened with is freed;
                    // this does nothing if the cancel callback already destroyed it.
                    DestroyLinkSafely();
                    Marshal.FreeHGlobal(devicePtr);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any step, raised after the finally has cleaned up, are reduced
                // to their message and a false result.
                WriteError($"Error during firmware update: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gets firmware version from device via HID.
        /// </summary>
        public async Task<bool> GetDeviceVersion(string deviceId, byte reportId, ushort productCode)
        {
            // Does not validate deviceId. It opens a link, calls OtaGetVersion once and discards
            // the version output, returning only its success flag.
            try
            {
                WriteInfo($"Get Device Version: ReportID={reportId}, Product=0x{productCode:X4}");

                IntPtr devicePtr = Marshal.StringToHGlobalUni(deviceId);
                ShortBindInformation bindInfo = default;

                try
                {
                    bindInfo = this.nativeApi.InitializeLink(devicePtr, reportId, productCode);
                    if (bindInfo.transmissionType == TransmissionType.Invalid ||
                        (int)bindInfo.transmissionType == 0 ||
                        bindInfo.transmissionId == 0)
                    {
                        WriteError("Failed to initialize link");
                        return false;
                    }

                    WriteInfo($"Link established (Type={bindInfo.transmissionType}, ID=0x{bindInfo.transmissionId:X8})");
                    return await this.updateApi.OtaGetVersion(
                        devicePtr,
                        bindInfo.transmissionId,
                        out _);
                }
                finally
                {
                    // Teardown runs only if InitializeLink produced a usable ID; nothing else can
                    // destroy this link, so no once-only flag is needed.
                    if (bindInfo.transmissionType != TransmissionType.Invalid && bindInfo.transmissionId != 0)
                    {
                        bool destroyed = this.nativeApi.DestroyLink(bindInfo.transmissionId);
                        WriteInfo($"Link destroyed: {destroyed}");
                    }

                    Marshal.FreeHGlobal(devicePtr);
                }
            }
            catch (Exception ex)
            {
                WriteError($"Get Device Version error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gets firmware info from selected file via HID.
        /// </summary>
        public async Task<bool> GetFileVersion(string deviceId, string firmwarePath, byte reportId, ushort productCode)
        {
            // BridgeEUpdater.GetFileVersion also calls this method. A missing or whitespace path
            // is rejected before anything is allocated, and the file's firmware info is then read
            // over a fresh link and discarded.
            try
            {
                if (string.IsNullOrWhiteSpace(firmwarePath) || !System.IO.File.Exists(firmwarePath))
                {
                    WriteError("Firmware file not found");
                    return false;
                }

                WriteInfo($"Get File Version: ReportID={reportId}, Product=0x{productCode:X4}");

                IntPtr devicePtr = Marshal.StringToHGlobalUni(deviceId);
                ShortBindInformation bindInfo = default;

                try
                {
                    bindInfo = this.nativeApi.InitializeLink(devicePtr, reportId, productCode);
                    if (bindInfo.transmissionType == TransmissionType.Invalid ||
                        (int)bindInfo.transmissionType == 0 ||
                        bindInfo.transmissionId == 0)
                    {
                        WriteError("Failed to initialize link");
                        return false;
                    }

                    WriteInfo($"Link established (Type={bindInfo.transmissionType}, ID=0x{bindInfo.transmissionId:X8})");
                    return await this.updateApi.OtaGetFirmwareInfo(
                        devicePtr,
                        bindInfo.transmissionId,
                        firmwarePath,
                        out _);
                }
                finally
                {
                    // Same rule as above: destroy only an opened link, then free the path buffer.
                    if (bindInfo.transmissionType != TransmissionType.Invalid && bindInfo.transmissionId != 0)
                    {
                        bool destroyed = this.nativeApi.DestroyLink(bindInfo.transmissionId);
                        WriteInfo($"Link destroyed: {destroyed}");
                    }

                    Marshal.FreeHGlobal(devicePtr);
                }
            }
            catch (Exception ex)
            {
                WriteError($"Get File Version error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Parameters for HID firmware update.
        /// </summary>
        public class UpdateParameters
        {
            /// <summary>
            /// The HID device path, copied into unmanaged UTF-16 memory and passed directly as the
            /// device pointer.
            /// </summary>
            public string DeviceId { get; set; } = string.Empty;
            public string FirmwarePath { get; set; } = string.Empty;
            /// <summary>
            /// Passed as the report ID argument of InitializeLink.
            /// </summary>
            public byte ReportId { get; set; }
            public ushort ProductCode { get; set; }
        }
    }
}
