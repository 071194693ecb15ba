/*
 * Sends dongle and child-device commands to a native library through one command entry point. Each
 * command names a function code, a device instance path and a transmission id. Request data goes
 * out in a byte buffer or an unmanaged struct, and after a successful call the reply that the
 * native side wrote into that same memory is read back into out values. The synchronous methods
 * return false whenever the native call does not report Success. Path copies, pinned handles and
 * unmanaged blocks are released in finally blocks. GetDeviceInformation opens and destroys its own
 * link instead of taking a transmission id, and the two child-device OTA methods hand their
 * parameters to a BridgeEUpdater.
 */
using System;
using System.Threading.Tasks;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10
{
    public sealed class BridgeEApiBase : IBridgeEApiBase
    {
        /// <summary>
        /// Created in the constructor with a null argument; within this class only the two
        /// child-device OTA methods use it.
        /// </summary>
        private readonly BridgeEUpdater bridgeEUpdater;
        /// <summary>
        /// Native command interface for every call in this class, whether it goes through
        /// OperateCmd or through InitializeLink and DestroyLink.
        /// </summary>
        private readonly INativeApi function = new NativeApiFunction.Delegate();

        public BridgeEApiBase()
        {
            bridgeEUpdater = new(null);
        }

        /// <summary>
        /// A blank or null path becomes a null pointer; otherwise the path is copied into unmanaged
        /// memory as a UTF-16 string for the call. The finally frees that copy even if the native
        /// call throws, and data and dataLength pass through untouched.
        /// </summary>
        private ElApiErrorCode OperateCmd(string deviceInstancePath, uint transmissionId, ushort functionId, nint data, uint dataLength)
        {
            var devicePtr = string.IsNullOrWhiteSpace(deviceInstancePath) ? IntPtr.Zero : System.Runtime.InteropServices.Marshal.StringToHGlobalUni(deviceInstancePath);
            try
            {
                return function.OperateCmd(devicePtr, transmissionId, functionId, data, dataLength);
            }
            finally
            {
                if (devicePtr != IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(devicePtr);
                }
            }
        }

        /// <summary>
        /// A null or empty buffer sends a null pointer with length 0. Otherwise the array is pinned
        /// so the collector cannot move it while native code reads the request and writes its reply
        /// into the same bytes. Callers read their results from the array after a true return, and
        /// the handle is freed on every path.
        /// </summary>
        private bool ExecuteFunction(string deviceInstancePath, uint transmissionId, NativeApiFunction.Function functionId, byte[]? buffer)
        {
            if (buffer == null || buffer.Length == 0)
            {
                return OperateCmd(deviceInstancePath, transmissionId, (ushort)functionId, IntPtr.Zero, 0) == ElApiErrorCode.Success;
            }

            var pinnedBuffer = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                return OperateCmd(deviceInstancePath, transmissionId, (ushort)functionId, pinnedBuffer.AddrOfPinnedObject(), (uint)buffer.Length) == ElApiErrorCode.Success;
            }
            finally
            {
                pinnedBuffer.Free();
            }
        }

        public bool DongleStartScan(string deviceInstancePath, uint transmissionId)
        {
            return ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.DongleStartScan, null);
        }

        public bool DongleStopScan(string deviceInstancePath, uint transmissionId)
        {
            return ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.DongleStopScan, null);
        }

        public bool DonglePair(string deviceInstancePath, uint transmissionId, byte[] macAddress)
        {
            return ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.DonglePair, macAddress);
        }

        public bool DongleUnpair(string deviceInstancePath, uint transmissionId, byte[] data)
        {
            return ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.DongleUnpair, data);
        }

        /// <summary>
        /// The 11-byte request holds the address type at index 0, the MAC at 1–6, and room at 7–10
        /// for the 4-byte PIN that the reply fills. A MAC that is not exactly 6 bytes fails before
        /// any native call, and pinCode stays 0.
        /// </summary>
        public bool DongleGetPinCode(string deviceInstancePath, uint transmissionId, byte addrType, byte[] macAddress, out uint pinCode)
        {
            pinCode = 0;
            if (macAddress == null || macAddress.Length != 6) return false;

            var data = new byte[11];
            data[0] = addrType;
            Array.Copy(macAddress, 0, data, 1, 6);

            if (!ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.DongleGetPinCode, data))
                return false;

            // The reply overwrites the request buffer, so the echoed type and MAC in bytes 0–6 are
            // checked against the caller's originals. For example, a reply whose byte 3 differs
            // from macAddress[2] is rejected.
            bool echoedMatch = data[0] == addrType;
            if (echoedMatch)
            {
                for (int i = 0; i < 6; i++)
                {
                    if (data[1 + i] != macAddress[i]) { echoedMatch = false; break; }
                }
            }
            // The PIN is read little-endian from bytes 7 to 10.
            var echoedCode = BitConverter.ToUInt32(data, 7);
            // A reply for another address type or MAC carries no code for this device.
            if (!echoedMatch) return false;
            pinCode = echoedCode;
            return true;
        }

        /// <summary>
        /// The caller's callback pointer is itself the data argument, sent with the caller's size.
        /// It goes straight to OperateCmd with no pinning, because it is already an unmanaged
        /// pointer.
        /// </summary>
        public bool SetReadEventCallback(string deviceInstancePath, uint transmissionId, nint callback, uint callbackSize)
        {
            return OperateCmd(deviceInstancePath, transmissionId, (ushort)NativeApiFunction.Function.SetReadEventCallback, callback, callbackSize) == ElApiErrorCode.Success;
        }

        public bool StartReadMonitoring(string deviceInstancePath, uint transmissionId, byte mode, uint intervalMs = 250)
        {
            return ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.StartReadMonitoring, null);
        }

        public bool StopReadMonitoring(string deviceInstancePath, uint transmissionId)
        {
            return ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.StopReadMonitoring, null);
        }

        public bool GetReadMonitoringStatus(string deviceInstancePath, uint transmissionId, out bool isMonitoring, out byte mode)
        {
            isMonitoring = false;
            mode = 0;

            // In the two-byte reply, a nonzero byte 0 means monitoring is on and byte 1 is the
            // mode. Both outputs stay false and 0 if the call fails.
            var data = new byte[2];
            if (!ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.GetReadMonitoringStatus, data))
                return false;

            isMonitoring = data[0] != 0;
            mode = data[1];
            return true;
        }

        public bool DongleGetDongleMacAddress(string deviceInstancePath, uint transmissionId, out byte[] macAddress)
        {
            macAddress = new byte[6];
            var ret = ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.DongleGetDongleMacAddress, macAddress);
            // A fresh zeroed array replaces the buffer on failure, so bytes written during a
            // failed call are not handed back.
            if (!ret)
                macAddress = new byte[6];

            return ret;
        }

        public bool DongleGetPairedDeviceCount(string deviceInstancePath, uint transmissionId, out byte count)
        {
            count = 0;
            var data = new byte[1];
            var ret = ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.DongleGetPairedDeviceCount, data);

            if (ret)
            {
                // count stays 0 unless the call succeeds.
                count = data[0];
            }
            return ret;
        }

        public bool DongleGetPairedDeviceInfo(string deviceInstancePath, uint transmissionId, int deviceIndex, out NativeApiFunction.TelinkPairedDeviceInfo deviceInfo)
        {
            deviceInfo = default;

            var structSize = System.Runtime.InteropServices.Marshal.SizeOf<NativeApiFunction.TelinkPairedDeviceInfo>();
            // Byte 0 carries the index and the struct is read from offset 1, so the native side
            // writes it there and the buffer holds one byte more than the struct.
            var buffer = new byte[structSize + 1];

            // The index is truncated to a byte, so 256 becomes 0 and -1 becomes 255.
            buffer[0] = (byte)deviceIndex;

            // The buffer is pinned here rather than through ExecuteFunction because its pinned
            // address is still needed after the call, to read the struct out of the buffer.
            var pinnedBuffer = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                var result = OperateCmd(deviceInstancePath, transmissionId, (ushort)NativeApiFunction.Function.DongleGetPairedDeviceInfo, pinnedBuffer.AddrOfPinnedObject(), (uint)buffer.Length);
                if (result != ElApiErrorCode.Success)
                    return false;

                // Reads sizeof(struct) bytes starting one byte in.
                IntPtr structPtr = IntPtr.Add(pinnedBuffer.AddrOfPinnedObject(), 1);
                deviceInfo = System.Runtime.InteropServices.Marshal.PtrToStructure<NativeApiFunction.TelinkPairedDeviceInfo>(structPtr);
                return true;
            }
            finally
            {
                pinnedBuffer.Free();
            }
        }


        /// <summary>
        /// Opens a temporary link for the report id, sends the version command on the transmission
        /// id that link returns, copies the reply struct out and destroys the link. A non-positive
        /// transmission type or a zero transmission id counts as a failed link, and the method
        /// returns before any block is allocated or any link needs destroying.
        /// </summary>
        public bool GetDeviceInformation(string deviceInstancePath, byte reportId, out SytemexPlusDeviceInformation result)
        {
            // This copy of the path serves only InitializeLink; OperateCmd below makes and frees
            // its own copy.
            var devicePtr = string.IsNullOrWhiteSpace(deviceInstancePath) ? IntPtr.Zero : System.Runtime.InteropServices.Marshal.StringToHGlobalUni(deviceInstancePath);

            try
            {
                var bindInfo = function.InitializeLink(devicePtr, reportId, 1);
                if ((int)bindInfo.transmissionType <= 0 || bindInfo.transmissionId == 0)
                {
                    result = default;
                    return false;
                }

                var deviceInfo = new SytemexPlusDeviceInformation
                {
                    name = new byte[30]
                };

                IntPtr infoPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf<SytemexPlusDeviceInformation>());


                try
                {
                    // The struct, with its 30-byte name array set, is copied into the block before
                    // the call. The native side therefore receives initialized memory of the
                    // struct's marshalled size, which is also passed as the data length.
                    System.Runtime.InteropServices.Marshal.StructureToPtr(deviceInfo, infoPtr, false);

                    var cmdResult = OperateCmd(
                        deviceInstancePath,
                        bindInfo.transmissionId,
                        (ushort)NativeApiUpdate.Function.OtaGetVersion,
                        infoPtr,
                        (UInt32)System.Runtime.InteropServices.Marshal.SizeOf<SytemexPlusDeviceInformation>());

                    if (cmdResult != ElApiErrorCode.Success)
                    {
                        result = default;
                        return false;
                    }

                    result = System.Runtime.InteropServices.Marshal.PtrToStructure<SytemexPlusDeviceInformation>(infoPtr);
                    return true;

                }
                finally
                {
                    // The block is freed before the link is destroyed, and both happen on success,
                    // on failure and on exception once the link is valid.
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(infoPtr);
                    function.DestroyLink(bindInfo.transmissionId);
                }
            }
            finally
            {
                if (devicePtr != IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(devicePtr);
                }
            }
        }


        /// <summary>
        /// Both child-device methods return the updater's task unchanged, so its result and any
        /// exception reach the caller directly.
        /// </summary>
        public Task<bool> GetChildDeviceOtaVersion(BridgeEUpdater.UpdateParameters parameters)
        {
            return bridgeEUpdater.GetDeviceVersion(parameters);
        }

        public Task<bool> UpdateChildDeviceFw(BridgeEUpdater.UpdateParameters parameters, Action<double> callback)
        {
            return bridgeEUpdater.ExecuteUpdate(parameters, callback);
        }

        /// <summary>
        /// connectionState stays Unknown for a bad MAC or a failed call. On success, the reply byte
        /// at index 7 is cast to the enum as it is, so a value with no named member is passed on
        /// unchanged.
        /// </summary>
        public bool DongleGetDeviceStatus(string deviceInstancePath, uint transmissionId, byte statusType, byte[] macAddress, out PowerSourceConnectionState connectionState)
        {
            connectionState = PowerSourceConnectionState.Unknown;

            if (macAddress == null || macAddress.Length != 6) return false;

            var data = new byte[1 + 6 + 1]; // StatusType + MAC + ConnectionState
            data[0] = statusType;
            Array.Copy(macAddress, 0, data, 1, 6);

            var success = ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.DongleGetDeviceStatus, data);

            if (success)
            {
                var csByte = data[7];
                connectionState = (PowerSourceConnectionState)csByte;
            }

            return success;
        }
    }
}
