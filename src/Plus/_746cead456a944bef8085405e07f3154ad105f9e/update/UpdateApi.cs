/*
 * Drives the native update library for one device through three OTA commands: reading the version,
 * reading firmware file information and sending a firmware file. Each method builds a request
 * struct in unmanaged memory and passes it, with the caller's device pointer and transmission id,
 * to the native command entry point. On success the reply is marshalled back. Every method returns
 * an already completed Task, so the native call runs and blocks on the caller's thread. Out values
 * are set on every path, and any exception becomes a false result. OtaGetVersion and OtaUpdateSend
 * reject a zero transmission id, while OtaGetFirmwareInfo passes it on.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update
{
    public sealed class UpdateApi
    {
        /// <summary>
        /// Shared native instance taken from NativeApiUpdate.Delegate.Instance; all three methods
        /// issue their commands through it.
        /// </summary>
        private readonly INativeApi _update;

        public UpdateApi()
        {
            _update = NativeApiUpdate.Delegate.Instance;
        }
        /// <summary>
        /// Fills a device information struct whose name buffer carries the version text. The name
        /// bytes are decoded as UTF-8 and trailing NUL padding is removed, so '2', '.', '1'
        /// followed by 27 zero bytes gives "2.1". A null name array decodes to an empty string.
        /// </summary>
        public Task<bool> OtaGetVersion(IntPtr devicePtr, UInt32 transmissionId, out string version)
        {
            try
            {
                if (transmissionId == 0)
                {
                    version = string.Empty;
                    return Task.FromResult(false);
                }

                var deviceInfo = new NativeApiUpdate.SytemexDeviceInformation
                {
                    name = new byte[30]
                };

                // Allocated to the struct's marshalled size, and the same size is passed as the
                // data length for the native side.
                IntPtr infoPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(
                    System.Runtime.InteropServices.Marshal.SizeOf<NativeApiUpdate.SytemexDeviceInformation>());

                try
                {
                    System.Runtime.InteropServices.Marshal.StructureToPtr(deviceInfo, infoPtr, false);

                    var result = _update.OperateCmd(
                        devicePtr,
                        transmissionId,
                        (ushort)NativeApiUpdate.Function.OtaGetVersion,
                        infoPtr,
                        (UInt32)System.Runtime.InteropServices.Marshal.SizeOf<NativeApiUpdate.SytemexDeviceInformation>());

                    if (result == ElApiErrorCode.Success)
                    {
                        var returnedVersion = System.Runtime.InteropServices.Marshal.PtrToStructure<NativeApiUpdate.SytemexDeviceInformation>(infoPtr);
                        version = System.Text.Encoding.UTF8.GetString(returnedVersion.name ?? Array.Empty<byte>()).TrimEnd('\0');

                        return Task.FromResult(true);
                    }
                    else
                    {
                        version = string.Empty;
                        return Task.FromResult(false);
                    }
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(infoPtr);
                }
            }
            catch (Exception)
            {
                version = string.Empty;
                return Task.FromResult(false);
            }
        }


        /// <summary>
        /// Fails without a native call when the file does not exist. The full path is copied to
        /// unmanaged ANSI text and its pointer is placed in the struct, next to a 9-byte version
        /// buffer and a zero size for the native side to fill. On success the whole struct is
        /// copied back into firmwareInfo.
        /// </summary>
        public Task<bool> OtaGetFirmwareInfo(IntPtr devicePtr, UInt32 transmissionId, string firmwarePath, out NativeApiUpdate.SytemexOtaFirmwareInfo firmwareInfo)
        {
            try
            {
                if (!File.Exists(firmwarePath))
                {
                    firmwareInfo = default(NativeApiUpdate.SytemexOtaFirmwareInfo);
                    return Task.FromResult(false);
                }

                var fileInfo = new FileInfo(firmwarePath);
                var fullPath = Path.GetFullPath(firmwarePath);

                var info = new NativeApiUpdate.SytemexOtaFirmwareInfo
                {
                    version = new byte[9],
                    size = 0
                };

                IntPtr filePathPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(fullPath);
                info.filePath = filePathPtr;

                IntPtr infoPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(
                    System.Runtime.InteropServices.Marshal.SizeOf<NativeApiUpdate.SytemexOtaFirmwareInfo>());

                try
                {
                    System.Runtime.InteropServices.Marshal.StructureToPtr(info, infoPtr, false);


                    var result = _update.OperateCmd(
                        devicePtr,
                        transmissionId,
                        (ushort)NativeApiUpdate.Function.OtaFirmwareInfo,
                        infoPtr,
                        (UInt32)System.Runtime.InteropServices.Marshal.SizeOf<NativeApiUpdate.SytemexOtaFirmwareInfo>());

                    if (result == ElApiErrorCode.Success)
                    {

                        firmwareInfo = System.Runtime.InteropServices.Marshal.PtrToStructure<NativeApiUpdate.SytemexOtaFirmwareInfo>(infoPtr);

                        var version = System.Text.Encoding.ASCII.GetString(firmwareInfo.version).TrimEnd('\0', ' ');


                        return Task.FromResult(true);
                    }
                    else
                    {
                        firmwareInfo = default(NativeApiUpdate.SytemexOtaFirmwareInfo);
                        return Task.FromResult(false);
                    }
                }
                finally
                {
                    // Both blocks are freed as soon as the call returns, so the filePath field in
                    // the returned firmwareInfo must not be read after this method ends.
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(infoPtr);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(filePathPtr);
                }
            }
            catch (Exception)
            {
                firmwareInfo = default(NativeApiUpdate.SytemexOtaFirmwareInfo);
                return Task.FromResult(false);
            }
        }


        /// <summary>
        /// Sends the firmware file in one blocking native call that reports progress through a
        /// callback. A zero id or a missing file fails before anything is allocated.
        /// </summary>
        public Task<bool> OtaUpdateSend(IntPtr devicePtr, UInt32 transmissionId, string firmwarePath, Action<double> progressCallback)
        {
            try
            {
                if (transmissionId == 0)
                {
                    return Task.FromResult(false);
                }
                if (!File.Exists(firmwarePath))
                {
                    return Task.FromResult(false);
                }

                var fullPath = Path.GetFullPath(firmwarePath);

                // Starting at -10 lets the first report pass the 10-point test: a first value of 0
                // gives 0 - (-10) = 10.
                double lastLoggedPercent = -10;
                long lastLoggedTicks = 0;

                // The native side calls this with a percentage. The recorded percent and time move
                // on only when progress has risen 10 points, a second has passed or 100 has been
                // reached, yet every report is still forwarded to progressCallback.
                NativeApiUpdate.FirmwareUpdateStatusCallback statusCallback = (percentage) =>
                {
                    long nowTicks = DateTime.UtcNow.Ticks;
                    if (percentage - lastLoggedPercent >= 10 ||
                        (nowTicks - lastLoggedTicks) >= TimeSpan.FromSeconds(1).Ticks ||
                        percentage >= 100)
                    {
                        lastLoggedPercent = percentage;
                        lastLoggedTicks = nowTicks;
                    }

                    progressCallback?.Invoke((double)percentage);
                };

                // The function pointer does not keep the delegate alive. GC.KeepAlive in the
                // finally keeps the delegate reachable until OperateCmd has returned.
                IntPtr callbackPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(
                    statusCallback);

                IntPtr filePathPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(fullPath);

                // The struct holds just the two pointers; StructureToPtr copies them into the
                // unmanaged block that is handed to the native call.
                var otaUpdate = new NativeApiUpdate.SytemexOtaUpdate
                {
                    filePath = filePathPtr,
                    callback = callbackPtr
                };

                IntPtr otaPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(
                    System.Runtime.InteropServices.Marshal.SizeOf<NativeApiUpdate.SytemexOtaUpdate>());

                try
                {
                    System.Runtime.InteropServices.Marshal.StructureToPtr(otaUpdate, otaPtr, false);

                    var start = DateTime.Now;
                    var result = _update.OperateCmd(
                        devicePtr,
                        transmissionId,
                        (ushort)NativeApiUpdate.Function.OtaUpdateSend,
                        otaPtr,
                        (UInt32)System.Runtime.InteropServices.Marshal.SizeOf<NativeApiUpdate.SytemexOtaUpdate>());

                    var end = DateTime.Now;
                    var deltaTime = end - start;

                    if (result == ElApiErrorCode.Success)
                    {
                        // A final 100 is sent on success, so the caller sees completion even if
                        // the last native report was lower.
                        progressCallback?.Invoke(100.0);
                        return Task.FromResult(true);
                    }
                    else
                    {
                        var description = NativeConstants.GetErrorCodeDescription(result);
                        return Task.FromResult(false);
                    }
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(otaPtr);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(filePathPtr);
                    GC.KeepAlive(statusCallback);
                }
            }
            catch (Exception)
            {
                return Task.FromResult(false);
            }
        }
    }
}
