/*
 * Drives firmware updates and version queries for a Bluetooth LE device through the native link
 * layer. Each public method packs the address and the four GATT UUIDs into a native device
 * descriptor in unmanaged memory, opens a link with InitializeLink, and runs one or two UpdateApi
 * OTA calls with that descriptor and the returned transmission ID. A finally block then destroys
 * the link and frees the descriptor. Failures, including exceptions, come back as a false result
 * rather than being thrown. ExecuteUpdate also ties its cancellation token to link teardown, so a
 * cancel destroys the link while an OTA call is being awaited.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update
{
    /// <summary>
    /// Handler for Bluetooth LE firmware updates.
    /// </summary>
    public sealed class BleUpdater
    {
        /// <summary>
        /// Each updater instance creates its own UpdateApi, which carries out the OTA steps over an
        /// already opened link.
        /// </summary>
        private readonly UpdateApi updateApi;
        /// <summary>
        /// Shared native entry point taken from a static singleton; all link creation and teardown
        /// in this class goes through it.
        /// </summary>
        private readonly INativeApi nativeApi = NativeApiUpdate.Delegate.Instance;
        /// <summary>
        /// A hyphenated GUID string in "D" format has 36 characters, so 37 slots hold it plus a
        /// terminating null.
        /// </summary>
        private const int WChar37Size = 37;
        public BleUpdater()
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
        /// Builds a fixed-size WCHAR37 array with null termination.
        /// </summary>
        private static char[] ToFixedWChar37(string? value)
        {
            // The new array is zero-filled, so every slot after the terminator is already '\0'.
            var result = new char[WChar37Size];
            if (string.IsNullOrEmpty(value))
            {
                result[0] = '\0';
                return result;
            }

            // At most 36 characters are copied, so index 36 is always free for the terminator; a
            // 40-character input keeps only its first 36 characters.
            int copyLen = Math.Min(value.Length, 36);
            value.CopyTo(0, result, 0, copyLen);
            result[copyLen] = '\0';
            return result;
        }

        private static char[] GuidToFixed37(Guid guid)
        {
            // Guid.Empty becomes an empty field instead of a string of zero digits. Any other GUID
            // gives a 36-character "D" string that fills slots 0 to 35, with the null at 36.
            return guid == Guid.Empty
                ? ToFixedWChar37(string.Empty)
                : ToFixedWChar37(guid.ToString("D"));
        }

        /// <summary>
        /// Builds the marshalable descriptor that InitializeLink and the OTA calls receive;
        /// timeoutMs defaults to 10000 and is stored as connectTimeoutMs.
        /// </summary>
        private static NativeApiUpdate.WinBleDeviceInfo BuildBleDeviceInfo(
            ulong bluetoothAddress,
            Guid serviceUuid,
            Guid writeCharUuid,
            Guid readCharUuid,
            Guid notifyCharUuid,
            uint timeoutMs = 10000)
        {
            var deviceInfo = new NativeApiUpdate.WinBleDeviceInfo
            {
                address = new byte[6],
                serviceUuid = GuidToFixed37(serviceUuid),
                writeCharacteristicUuid = GuidToFixed37(writeCharUuid),
                readCharacteristicUuid = GuidToFixed37(readCharUuid),
                notifyCharacteristicUuid = GuidToFixed37(notifyCharUuid),
                connectTimeoutMs = timeoutMs
            };

            // Writes the low 48 bits of the address most significant byte first. For
            // 0x112233445566, i=0 puts 0x66 in address[5] and i=5 puts 0x11 in address[0], so the
            // array reads 11 22 33 44 55 66. Bits above 48 are dropped.
            for (int i = 0; i < 6; i++)
            {
                deviceInfo.address[5 - i] = (byte)((bluetoothAddress >> (i * 8)) & 0xFF);
            }

            return deviceInfo;
        }

        /// <summary>
        /// Executes firmware update via Bluetooth LE.
        /// </summary>
        public async Task<bool> ExecuteUpdate(BleUpdateParameters parameters, Action<double>? progressCallback = null, CancellationToken cancellationToken = default)
        {
            // Returns true only when link setup, the firmware info step and the send all succeed;
            // every early exit, and any exception caught below, yields false.
            try
            {
                // An already cancelled token exits before any unmanaged memory is allocated or any
                // link is opened.
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                // Zero is the value this method treats as "no device selected".
                if (parameters.BluetoothAddress == 0)
                {
                    WriteError("Error: No device selected");
                    return false;
                }

                // The file is checked before the link is opened, so a bad path never costs a
                // native connection.
                if (string.IsNullOrEmpty(parameters.FirmwarePath) || !System.IO.File.Exists(parameters.FirmwarePath))
                {
                    WriteError("Error: Firmware file not found");
                    return false;
                }

                WriteInfo($"Using Product Code: 0x{parameters.ProductCode:X4}");
                WriteInfo($"Starting Bluetooth LE firmware update for device: {parameters.DeviceDisplay}");
                WriteInfo($"Bluetooth Address: 0x{parameters.BluetoothAddress:X12}");
                WriteInfo($"Firmware file: {parameters.FirmwarePath}");

                // The connect timeout is fixed at 10000 ms here; the parameters object has no
                // field for it.
                var bleInfo = BuildBleDeviceInfo(
                    parameters.BluetoothAddress,
                    parameters.ServiceUuid,
                    parameters.WriteCharacteristicUuid,
                    parameters.ReadCharacteristicUuid,
                    parameters.NotifyCharacteristicUuid,
                    timeoutMs: 10000);

                // Allocated outside the inner try, so the finally below frees it on every path
                // that reaches that try.
                IntPtr devicePtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeApiUpdate.WinBleDeviceInfo>());
                // The default value has transmissionId 0, which DestroyLinkSafely treats as "no
                // link" until InitializeLink assigns a real one.
                ShortBindInformation bindInfo = default;
                // Switched to 1 by the first DestroyLinkSafely call that gets past the validity
                // check; it is an int so Interlocked.Exchange can swap it atomically.
                int linkDestroyed = 0;

                // Can run both from the finally block and from the cancellation callback, which
                // may fire on another thread. The atomic exchange lets only the first caller reach
                // DestroyLink, so one link is never destroyed twice.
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
                    WriteInfo($"Bluetooth LE connection destroyed: {destroyed}");
                }

                try
                {
                    // fDeleteOld is false because the freshly allocated block holds no earlier
                    // structure whose contents would need releasing.
                    Marshal.StructureToPtr(bleInfo, devicePtr, false);

                    WriteInfo("Initializing Bluetooth LE connection...");
                    // The report ID argument is 0 here, where the HID and bridge paths pass a
                    // report ID from their parameters; the product code is passed through
                    // unchanged.
                    bindInfo = this.nativeApi.InitializeLink(devicePtr, 0, parameters.ProductCode);

                    // A link counts as open only with a type that is neither Invalid nor zero and
                    // a non-zero ID.
                    if (bindInfo.transmissionType == TransmissionType.Invalid ||
                        bindInfo.transmissionType == 0 ||
                        bindInfo.transmissionId == 0)
                    {
                        WriteError("Failed to initialize Bluetooth LE connection");
                        return false;
                    }

                    WriteInfo($"Bluetooth LE connected. Transmission Type: {bindInfo.transmissionType}, ID: {bindInfo.transmissionId:X8}");

                    // Registered only after the link exists, so a cancel during an awaited OTA
                    // call destroys the link under it. If the token is already cancelled, Register
                    // runs DestroyLinkSafely at once and the check below returns false. The
                    // registration is disposed on leaving the try block, before the finally runs.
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

                    // Step 2: Send OTA update
                    if (!await this.updateApi.OtaUpdateSend(
                            devicePtr,
                            bindInfo.transmissionId,
                            parameters.FirmwarePath,
                            progress => 
                            {
                                // Progress stops reaching the caller once cancellation is
                                // requested, even if OtaUpdateSend keeps reporting.
                                if (!cancellationToken.IsCancellationRequested)
                                {
                                    progressCallback?.Invoke(progress);
                                }
                            }))
                    {
                        WriteError("Firmware update failed");
                        return false;
                    }

                    WriteInfo("Bluetooth LE firmware update completed successfully");
                    return true;
                }
                finally
                {
                    // The link is destroyed before the descriptor is freed, so the descriptor
                    // stays allocated for as long as the link built from it exists. If the cancel
                    // callback already destroyed the link, this call does nothing.
                    DestroyLinkSafely();
                    Marshal.FreeHGlobal(devicePtr);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the OTA calls after the finally has cleaned
                // up, is turned into false and only its message is kept.
                WriteError($"Error during Bluetooth LE firmware update: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gets firmware version from device via Bluetooth LE.
        /// </summary>
        public async Task<bool> GetDeviceVersion(
            ulong bluetoothAddress,
            ushort productCode,
            Guid serviceUuid,
            Guid writeCharUuid,
            Guid readCharUuid,
            Guid notifyCharUuid)
        {
            // Opens a short-lived link just to read the device's firmware version. The version
            // output is discarded and only the success flag is returned. This method takes no
            // cancellation token and does not check for a zero address.
            try
            {
                WriteInfo($"Get Device Version: Product=0x{productCode:X4}, BLE Address=0x{bluetoothAddress:X12}");

                var bleInfo = BuildBleDeviceInfo(bluetoothAddress, serviceUuid, writeCharUuid, readCharUuid, notifyCharUuid);
                IntPtr devicePtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeApiUpdate.WinBleDeviceInfo>());
                ShortBindInformation bindInfo = default;

                try
                {
                    Marshal.StructureToPtr(bleInfo, devicePtr, false);
                    bindInfo = this.nativeApi.InitializeLink(devicePtr, 0, productCode);

                    if (bindInfo.transmissionType == TransmissionType.Invalid ||
                        bindInfo.transmissionType == 0 ||
                        bindInfo.transmissionId == 0)
                    {
                        WriteError("Failed to initialize BLE link");
                        return false;
                    }

                    WriteInfo($"BLE Link established (Type={bindInfo.transmissionType}, ID=0x{bindInfo.transmissionId:X8})");
                    return await this.updateApi.OtaGetVersion(
                        devicePtr,
                        bindInfo.transmissionId,
                        out _);
                }
                finally
                {
                    // Teardown runs only if InitializeLink produced a usable ID. No once-only flag
                    // is needed because no callback can destroy this link.
                    if (bindInfo.transmissionType != TransmissionType.Invalid && bindInfo.transmissionId != 0)
                    {
                        bool destroyed = this.nativeApi.DestroyLink(bindInfo.transmissionId);
                        WriteInfo($"BLE Link destroyed: {destroyed}");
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
        /// Gets firmware info from selected file via Bluetooth LE.
        /// </summary>
        public async Task<bool> GetFileVersion(
            ulong bluetoothAddress,
            string firmwarePath,
            ushort productCode,
            Guid serviceUuid,
            Guid writeCharUuid,
            Guid readCharUuid,
            Guid notifyCharUuid)
        {
            // Opens a link and has OtaGetFirmwareInfo read the given file over it; the info output
            // is discarded. Whitespace-only paths are rejected here, where ExecuteUpdate checks
            // only for null or empty.
            try
            {
                if (string.IsNullOrWhiteSpace(firmwarePath) || !System.IO.File.Exists(firmwarePath))
                {
                    WriteError("Firmware file not found");
                    return false;
                }

                WriteInfo($"Get File Version: Product=0x{productCode:X4}, BLE Address=0x{bluetoothAddress:X12}");

                var bleInfo = BuildBleDeviceInfo(bluetoothAddress, serviceUuid, writeCharUuid, readCharUuid, notifyCharUuid);
                IntPtr devicePtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeApiUpdate.WinBleDeviceInfo>());
                ShortBindInformation bindInfo = default;

                try
                {
                    Marshal.StructureToPtr(bleInfo, devicePtr, false);
                    bindInfo = this.nativeApi.InitializeLink(devicePtr, 0, productCode);

                    if (bindInfo.transmissionType == TransmissionType.Invalid ||
                        bindInfo.transmissionType == 0 ||
                        bindInfo.transmissionId == 0)
                    {
                        WriteError("Failed to initialize BLE link");
                        return false;
                    }

                    WriteInfo($"BLE Link established (Type={bindInfo.transmissionType}, ID=0x{bindInfo.transmissionId:X8})");
                    return await this.updateApi.OtaGetFirmwareInfo(
                        devicePtr,
                        bindInfo.transmissionId,
                        firmwarePath,
                        out _);
                }
                finally
                {
                    // Same teardown rule as GetDeviceVersion: destroy only a link that was
                    // actually opened, then free the descriptor.
                    if (bindInfo.transmissionType != TransmissionType.Invalid && bindInfo.transmissionId != 0)
                    {
                        bool destroyed = this.nativeApi.DestroyLink(bindInfo.transmissionId);
                        WriteInfo($"BLE Link destroyed: {destroyed}");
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
        /// Parameters for Bluetooth LE firmware update.
        /// </summary>
        public class BleUpdateParameters
        {
            /// <summary>
            /// ExecuteUpdate rejects zero as "no device"; only the low 48 bits reach the
            /// descriptor.
            /// </summary>
            public ulong BluetoothAddress { get; set; }
            public string DeviceDisplay { get; set; } = string.Empty;
            public string FirmwarePath { get; set; } = string.Empty;
            public ushort ProductCode { get; set; }
            /// <summary>
            /// Guid.Empty in this or any other UUID property is sent as an empty string.
            /// </summary>
            public Guid ServiceUuid { get; set; }
            public Guid WriteCharacteristicUuid { get; set; }
            public Guid ReadCharacteristicUuid { get; set; }
            public Guid NotifyCharacteristicUuid { get; set; }
        }
    }
}
