/*
 * Exposes one driver object for a Bridge E dongle and its child devices by routing calls to four
 * back ends: host HID work (initialize, device info, destroy, host firmware update) to the
 * injected base service, dongle and child firmware commands to a BridgeEApiBase it creates,
 * pairing to a PairingController, and child queries to an EahpApi session. The constructor
 * forwards the pairing controller's events to this class's public events and registers an
 * unmanaged protocol callback, and Dispose undoes both. Every dongle call uses the transmission id
 * from the context given at construction, and GetDriverApi writes the chosen child's address into
 * that same context.
 */
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.generic;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10.pairing;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10
{
    /// <summary>
    /// Public driver API that composes the base HID service with Bridge E-specific features.
    /// </summary>
    public sealed class BridgeEDriver : IBridgeEDriverApi
    {
        /// <summary>
        /// GetDriverApi and TryGetPlusFunctionViaBridgeE only work when this is a
        /// BridgeEBaseHardwareServiceAdapter.
        /// </summary>
        private readonly IBridgeEBaseHardwareService bridgeEBaseService;
        private readonly BridgeEApiBase bridgeEApiBase;
        private readonly PairingController pairingController;
        /// <summary>
        /// Bound to the context's device path, transmission id and I/O lock in Bridge E mode, and
        /// it addresses whichever child was last selected with SwitchBridgeETarget.
        /// </summary>
        private readonly eahp.v1.EahpApi eahpApi;
        /// <summary>
        /// The same object the caller passed in, so GetDriverApi's writes to it are visible to
        /// anything else that holds this context.
        /// </summary>
        private readonly PlusDeviceContext derivedContext;
        /// <summary>
        /// The forwarding lambdas are kept in fields so Dispose can unsubscribe the exact delegate
        /// instances; a new lambda built in Dispose would not match, and the handlers would stay
        /// attached.
        /// </summary>
        private readonly Action<string> onLogMessage;
        private readonly Action<List<DetectedDevice>> onDevicesDetected;
        private readonly Action<PairingEventType, object> onPairingUpdate;
        private readonly Action<string> onStatusChanged;
        private readonly Action<string> onErrorOccurred;
        /// <summary>
        /// Holds the managed delegate so the garbage collector cannot reclaim it while native code
        /// holds its function pointer; the pointer alone does not keep the delegate alive.
        /// </summary>
        private ProtocolEventCallback? _protocolEventCallbackDelegate;
        /// <summary>
        /// Unmanaged block one pointer wide that holds the callback's function pointer; IntPtr.Zero
        /// means no callback is registered.
        /// </summary>
        private IntPtr _protocolEventCallbackParamPtr = IntPtr.Zero;

        /// <summary>
        /// These state properties read straight through to the pairing controller and keep no copy
        /// here.
        /// </summary>
        public bool IsRunning => pairingController.IsRunning;
        public bool IsScanning => pairingController.IsScanning;
        public List<DetectedDevice> DetectedDevices => pairingController.DetectedDevices;

        /// <summary>
        /// The first five events are raised through the forwarding lambdas, and the two connect
        /// events are raised inside the native callback, so those handlers run on the thread that
        /// invokes it.
        /// </summary>
        public event Action<string>? LogMessage;
        public event Action<List<DetectedDevice>>? DevicesDetected;
        public event Action<PairingEventType, object>? PairingUpdate;
        public event Action<string>? StatusChanged;
        public event Action<string>? ErrorOccurred;
        public event Action<byte[]>? DeviceConnected;
        public event Action<byte[]>? DeviceDisconnected;

        /// <summary>
        /// Initializes a new instance of the <see cref="BridgeEDriver"/> class.
        /// </summary>
        /// <param name="bridgeEBaseService">Base driver service providing core HID operations.</param>
        /// <param name="context">Device context containing Plus device metadata.</param>
        public BridgeEDriver(IBridgeEBaseHardwareService bridgeEBaseService, PlusDeviceContext context)
        {
            // A null base service fails here, before any native callback is registered.
            this.bridgeEBaseService = bridgeEBaseService ?? throw new ArgumentNullException(nameof(bridgeEBaseService));
            this.bridgeEBaseService = bridgeEBaseService;
            // Each driver gets its own BridgeEApiBase, which the pairing controller, the dongle
            // calls and the protocol callback registration all share.
            this.bridgeEApiBase = new BridgeEApiBase();
            this.derivedContext = context;

            // The pairing controller is built with the same BridgeEApiBase and transmission id as
            // this driver, so its native calls reach the same dongle session.
            pairingController = new PairingController(this.bridgeEApiBase, context.TransmissionId);

            // Each lambda reads the event field when it fires rather than when it is created, so
            // subscribers added after construction still receive events.
            this.onLogMessage = (message) => LogMessage?.Invoke(message);
            this.onDevicesDetected = (devices) => DevicesDetected?.Invoke(devices);
            this.onPairingUpdate = (type, data) => PairingUpdate?.Invoke(type, data);
            this.onStatusChanged = (status) => StatusChanged?.Invoke(status);
            this.onErrorOccurred = (error) => ErrorOccurred?.Invoke(error);

            pairingController.LogMessage += onLogMessage;
            pairingController.DevicesDetected += onDevicesDetected;
            pairingController.PairingUpdate += onPairingUpdate;
            pairingController.StatusChanged += onStatusChanged;
            pairingController.ErrorOccurred += onErrorOccurred;

            // EAHPコントローラの初期化
            // TransmissionIdやIoLockを渡して接続性を確保します
            eahpApi = new eahp.v1.EahpApi(
                context.HidDeviceInstancePath,
                context.TransmissionId,
                context.IoLock.IoLockSlim,
                eahp.v1.EahpConnectionMode.BridgeE);

            // This must run last because registration uses bridgeEApiBase and derivedContext,
            // which are set above.
            SetupProtocolEventCallback();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Handlers are removed first, then the native callback is cleared, and only then is
            // the controller disposed, because the native callback forwards into the controller.
            pairingController.LogMessage -= onLogMessage;
            pairingController.DevicesDetected -= onDevicesDetected;
            pairingController.PairingUpdate -= onPairingUpdate;
            pairingController.StatusChanged -= onStatusChanged;
            pairingController.ErrorOccurred -= onErrorOccurred;
            CleanupProtocolEventCallback();
            pairingController.Dispose();
        }

        /// <summary>
        /// Writes only to debug output, and never raises ErrorOccurred or LogMessage.
        /// </summary>
        private static void WriteError(string message)
        {
            System.Diagnostics.Debug.WriteLine(message);
        }
        /// <summary>
        /// Sets up the protocol event callback for real-time event monitoring.
        /// </summary>
        private void SetupProtocolEventCallback()
        {
            // Running cleanup first means a second setup frees the earlier block instead of
            // leaking it.
            CleanupProtocolEventCallback();

            // The delegate is stored in the field before its function pointer is taken, so it is
            // held for the whole time native code may call it.
            _protocolEventCallbackDelegate = BridgeEProtocolEventCallback;
            IntPtr callbackPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(_protocolEventCallbackDelegate);
            // Native code receives the address of a block holding the function pointer, not the
            // pointer itself, and the size sent is IntPtr.Size, which is 8 bytes in a 64-bit
            // process.
            _protocolEventCallbackParamPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(IntPtr.Size);
            System.Runtime.InteropServices.Marshal.WriteIntPtr(_protocolEventCallbackParamPtr, callbackPtr);

            // A failure here is only logged, and the block and delegate stay allocated until
            // CleanupProtocolEventCallback frees them.
            if (!bridgeEApiBase.SetReadEventCallback(
                    derivedContext.HidDeviceInstancePath,
                    derivedContext.TransmissionId,
                    _protocolEventCallbackParamPtr,
                    (uint)IntPtr.Size))
            {
                WriteError($"[BridgeEDriver] Failed to set protocol callback. Device:{derivedContext.HidDeviceInstancePath}");
            }
        }

        /// <summary>
        /// Cleans up the protocol event callback.
        /// </summary>
        private void CleanupProtocolEventCallback()
        {
            // The zero check lets cleanup run any number of times; once the block is freed, later
            // calls only clear the delegate.
            if (_protocolEventCallbackParamPtr != IntPtr.Zero)
            {
                // The native side is handed a null callback first, so it no longer calls the
                // delegate or reads the block once they are released.
                System.Runtime.InteropServices.Marshal.WriteIntPtr(_protocolEventCallbackParamPtr, IntPtr.Zero);
                // The result is ignored, and the block is freed whether or not the native side
                // accepted the null callback.
                bridgeEApiBase.SetReadEventCallback(derivedContext.HidDeviceInstancePath, derivedContext.TransmissionId, _protocolEventCallbackParamPtr, (uint)IntPtr.Size);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(_protocolEventCallbackParamPtr);
                _protocolEventCallbackParamPtr = IntPtr.Zero;
            }

            // The delegate is released only after the native side has been handed the null
            // callback.
            _protocolEventCallbackDelegate = null;
        }

        /// <summary>
        /// Forwards BridgeE protocol events to the shared pairing controller.
        /// </summary>
        /// <param name="opcode">Protocol opcode.</param>
        /// <param name="dataLength">Length of the event payload.</param>
        /// <param name="cmd">Command byte identifying the event type.</param>
        /// <param name="dataPtr">Pointer to the unmanaged payload buffer.</param>
        private void BridgeEProtocolEventCallback(byte opcode, byte dataLength, byte cmd, IntPtr dataPtr)
        {
            // The payload is copied into a managed array so consumers never touch the native
            // pointer; a null pointer or zero length gives an empty array, never null.
            byte[] data;
            if (dataPtr != IntPtr.Zero && dataLength > 0)
            {
                data = new byte[dataLength];
                System.Runtime.InteropServices.Marshal.Copy(dataPtr, data, 0, dataLength);
            }
            else
            {
                data = Array.Empty<byte>();
            }

            // Command 6 raises DeviceConnected and 7 raises DeviceDisconnected, but only when the
            // payload holds at least 7 bytes and the address parses; otherwise no connect event is
            // raised.
            if (cmd == 6 &&
                TryGetEventMacAddress(data, out var connectedMacAddress))
            {
                DeviceConnected?.Invoke(connectedMacAddress);
            }
            else if (cmd == 7 &&
                     TryGetEventMacAddress(data, out var disconnectedMacAddress))
            {
                DeviceDisconnected?.Invoke(disconnectedMacAddress);
            }

            // Every event reaches the pairing controller, including commands 6 and 7, and the
            // controller receives the managed copy.
            pairingController.HandleProtocolEvent(opcode, dataLength, cmd, data);
        }

        /// <summary>
        /// Extracts the MAC address from a BridgeE protocol event payload.
        /// </summary>
        /// <param name="data">BridgeE event payload including the leading address type byte.</param>
        /// <param name="macAddress">Big-endian BD_ADDR bytes.</param>
        /// <returns>True when a six-byte MAC address was found.</returns>
        private static bool TryGetEventMacAddress(byte[] data, out byte[] macAddress)
        {
            macAddress = Array.Empty<byte>();
            // The payload needs an address-type byte at index 0 followed by six address bytes, so
            // anything shorter than 7 bytes is rejected.
            if (data.Length < 7)
            {
                return false;
            }

            // For example, payload [t,01,02,03,04,05,06] yields bytes 01..06, which are formatted
            // in reverse as "06-05-04-03-02-01" and parsed back to [06,05,04,03,02,01], so the net
            // effect is a byte reversal.
            var littleEndianBytes = new byte[6];
            Array.Copy(data, 1, littleEndianBytes, 0, 6);
            return MacAddressHelper.TryParse(MacAddressHelper.FormatMacAddress(littleEndianBytes, true, "-"), out macAddress);
        }

        /// <summary>
        /// Sets the read event callback for monitoring read events.
        /// </summary>
        /// <param name="deviceInstancePath">The device instance path.</param>
        /// <param name="callback">The callback procedure pointer.</param>
        /// <param name="callbackSize">The callback procedure size.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool SetReadEventCallback(string deviceInstancePath, IntPtr callback, uint callbackSize)
        {
            // The caller chooses the device path, but the transmission id always comes from this
            // driver's context.
            return bridgeEApiBase.SetReadEventCallback(
                deviceInstancePath,
                derivedContext.TransmissionId,
                callback,
                callbackSize);
        }

        /// <summary>
        /// Starts read monitoring.
        /// </summary>
        /// <param name="deviceInstancePath">The device instance path.</param>
        /// <param name="mode">The monitoring mode.</param>
        /// <param name="intervalMs">The interval in milliseconds.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool StartReadMonitoring(string deviceInstancePath, byte mode, uint intervalMs = 250)
        {
            // intervalMs defaults to 250 ms, and the mode byte is passed through unchecked.
            return bridgeEApiBase.StartReadMonitoring(
                deviceInstancePath,
                derivedContext.TransmissionId,
                mode,
                intervalMs);
        }

        /// <summary>
        /// Stops read monitoring.
        /// </summary>
        /// <param name="deviceInstancePath">The device instance path.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool StopReadMonitoring(string deviceInstancePath)
        {
            return bridgeEApiBase.StopReadMonitoring(deviceInstancePath, derivedContext.TransmissionId);
        }

        /// <summary>
        /// Gets the read monitoring status.
        /// </summary>
        /// <param name="deviceInstancePath">The device instance path.</param>
        /// <param name="isMonitoring">Output: whether monitoring is active.</param>
        /// <param name="mode">Output: the current monitoring mode.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool GetReadMonitoringStatus(string deviceInstancePath, out bool isMonitoring, out byte mode)
        {
            return bridgeEApiBase.GetReadMonitoringStatus(
                deviceInstancePath,
                derivedContext.TransmissionId,
                out isMonitoring,
                out mode);
        }

        /// <summary>
        /// These dongle queries pass through to BridgeEApiBase with the context's transmission id.
        /// </summary>
        public bool GetDongleMacAddress(string deviceInstancePath, out byte[]? macAddress)
            => bridgeEApiBase.DongleGetDongleMacAddress(deviceInstancePath, derivedContext.TransmissionId, out macAddress);

        public bool GetPairedDeviceCount(string deviceInstancePath, out byte count)
            => bridgeEApiBase.DongleGetPairedDeviceCount(deviceInstancePath, derivedContext.TransmissionId, out count);

        public bool GetPairedDeviceInfo(string deviceInstancePath, int deviceIndex, out NativeApiFunction.TelinkPairedDeviceInfo deviceInfo)
            => bridgeEApiBase.DongleGetPairedDeviceInfo(deviceInstancePath, derivedContext.TransmissionId, deviceIndex, out deviceInfo);

        public bool UnpairChildDevice(string deviceInstancePath, byte addrType, byte[] macAddress)
        {
            // An address that is null or not exactly six bytes returns false without any native
            // call.
            if (macAddress is null || macAddress.Length != 6)
            {
                return false;
            }

            // Builds a seven-byte address made of the type byte followed by the MAC in the byte
            // order the caller supplied, the same layout TryGetEventMacAddress reads from events.
            var deviceAddress = new byte[7];
            deviceAddress[0] = addrType;
            Array.Copy(macAddress, 0, deviceAddress, 1, 6);
            return bridgeEApiBase.DongleUnpair(deviceInstancePath, derivedContext.TransmissionId, deviceAddress);
        }

        public bool GetDeviceInformation(string deviceInstancePath, byte reportId, NativeApiFunction.ProductCode productCode, out SytemexPlusDeviceInformation result)
            => bridgeEBaseService.GetDeviceInformation(deviceInstancePath, reportId, productCode, out result);

        public bool Initialize(string deviceInstancePath, byte reportId, NativeApiFunction.ProductCode productCode, out ShortBindInformation bindInfo)
            => bridgeEBaseService.Initialize(deviceInstancePath, reportId, productCode, out bindInfo);

        public bool Destroy(uint transmissionId)
            => bridgeEBaseService.Destroy(transmissionId);

        /// <summary>
        /// The overloads differ only by parameter type: HidUpdater parameters go to the base
        /// service, and BridgeEUpdater parameters go to BridgeEApiBase's child update.
        /// </summary>
        public Task<bool> UpdateFw(HidUpdater.UpdateParameters parameters, Action<double> callback)
            => bridgeEBaseService.UpdateFw(parameters, callback);

        public Task<bool> UpdateFw(BridgeEUpdater.UpdateParameters parameters, Action<double> callback)
            => bridgeEApiBase.UpdateChildDeviceFw(parameters, callback);

        public Task<bool> StartPairingAsync(string devicePath, NativeApiFunction.ProductCode productCode)
            => pairingController.StartPairingAsync(devicePath, productCode);

        public Task StopPairingAsync(NativeApiFunction.ProductCode productCode)
            => pairingController.StopPairingAsync(productCode);

        public Task<bool> PairWithDeviceAsync(string macAddressString, NativeApiFunction.ProductCode productCode, PairingDeviceType deviceType)
            => pairingController.PairWithDeviceAsync(macAddressString, productCode, deviceType);

        public Task<bool> UnpairDeviceAsync(string macAddressString, NativeApiFunction.ProductCode productCode)
            => pairingController.UnpairDeviceAsync(macAddressString, productCode);

        /// <summary>
        /// This convenience overload fixes the product code to Telink_M_ER_10.
        /// </summary>
        public bool GetDeviceInformation(string deviceInstancePath, byte reportId, out SytemexPlusDeviceInformation result)
        {
            return GetDeviceInformation(deviceInstancePath, reportId, NativeApiFunction.ProductCode.Telink_M_ER_10, out result);
        }

        /// <summary>
        /// Retrieves component device information for a BridgeE child device.
        /// </summary>
        public bool GetChildDeviceInformation(byte[] macAddress, byte addressType, out SytemexPlusDeviceInformation deviceInfo)
        {
            // The out value gets a 30-byte name buffer first, so even a false return carries a
            // non-null name array.
            deviceInfo = new SytemexPlusDeviceInformation { name = new byte[30] };

            try
            {
                // Every following EAHP call addresses this child until another switch is made.
                eahpApi.SwitchBridgeETarget(macAddress, addressType);

                // A new Random picks a session id from 1 to int.MaxValue - 1, so the id is never
                // zero.
                uint sessionId = (uint)new Random().Next(1, int.MaxValue);
                if (!eahpApi.SetSession(sessionId).IsSuccess)
                {
                    return false;
                }

                bool acquired = false;
                // Up to five acquire attempts with a 1-second sleep between them but not after the
                // last, so a failure blocks the calling thread for about 4 seconds plus call time;
                // success also requires EahpApi's SessionId to equal the id just set.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    var (acqResult, acquiredSessionId) = eahpApi.AcquireSession();
                    if (acqResult.IsSuccess && acquiredSessionId.HasValue && eahpApi.SessionId == sessionId)
                    {
                        acquired = true;
                        break;
                    }

                    if (attempt < 4)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                }

                if (!acquired)
                {
                    return false;
                }

                // From here on each query is optional: a failed query leaves its fields at their
                // defaults, and the method still returns true once the session is acquired.
                var (cmdResult, commands) = eahpApi.GetAvailableCommands();
                if (cmdResult.IsSuccess && commands != null)
                {
                    deviceInfo.availableCommands = commands;
                    // The returned command list is both stored in the result and applied as the
                    // EahpApi filter.
                    eahpApi.SetFilter(commands);
                }

                var (pidResult, pidInfo) = eahpApi.GetDeviceIdentifier();
                if (pidResult.IsSuccess && pidInfo.HasValue)
                {
                    deviceInfo.vendorId = pidInfo.Value.VendorId;
                    deviceInfo.productId = pidInfo.Value.ProductId;
                    deviceInfo.revision = pidInfo.Value.Revision;
                    deviceInfo.firmware.major = pidInfo.Value.FwVersionMajor;
                    deviceInfo.firmware.minor = pidInfo.Value.FwVersionMinor;
                    deviceInfo.firmware.patch = pidInfo.Value.FwVersionPatch;
                    // The MAC is stored as the serial number, copying at most six bytes; a shorter
                    // MAC leaves trailing zero bytes.
                    deviceInfo.serialNumber = new byte[6];
                    Array.Copy(
                        pidInfo.Value.MacAddress,
                        deviceInfo.serialNumber,
                        Math.Min(6, pidInfo.Value.MacAddress.Length));
                    deviceInfo.currentConnectionNo = (eahp.v1.EahpConnectionType)pidInfo.Value.ConnectionNo;
                }

                var (powerResult, powerInfo) = eahpApi.GetPowerStatus();
                if (powerResult.IsSuccess && powerInfo.HasValue)
                {
                    deviceInfo.powerState =
                        PowerStateHelper.FromConnectionState(powerInfo.Value.ConnectionState, powerInfo.Value.BatteryLevel);
                }

                var (nameResult, name) = eahpApi.GetDeviceName();
                if (nameResult.IsSuccess && !string.IsNullOrEmpty(name))
                {
                    // The name is encoded as UTF-16 little-endian, two bytes per character, and
                    // cut to the 30-byte buffer (15 characters); "Mouse" fills 10 bytes and leaves
                    // 20 zeros.
                    var nameBytes = System.Text.Encoding.Unicode.GetBytes(name);
                    var bytesToCopy = Math.Min(nameBytes.Length, deviceInfo.name.Length);
                    Array.Copy(nameBytes, deviceInfo.name, bytesToCopy);
                }

                return true;
            }
            catch (Exception)
            {
                // Any exception returns false, and deviceInfo keeps whatever fields were filled
                // before it was thrown.
                return false;
            }
        }

        /// <summary>
        /// Creates a driver API view for a BridgeE child by overlaying its address information.
        /// </summary>
        public IDriverApi GetDriverApi(byte addressType, byte[] macAddress)
        {
            // Any other base service implementation causes this method to throw instead of
            // returning a view.
            if (!(bridgeEBaseService is BridgeEBaseHardwareServiceAdapter))
            {
                throw new InvalidOperationException("BridgeEBaseHardwareServiceAdapter is not available.");
            }

            // Writes the child address into the shared context, and each call overwrites the
            // values of the previous child.
            derivedContext.BridgeEChildAddressType = addressType;
            derivedContext.BridgeEChildMacAddress = macAddress;
            return new DriverApi(this, derivedContext);
        }

        [Obsolete("廃止予定")]
        public bool TryGetPlusFunctionViaBridgeE<T>(
            NativeApiFunction.ProductCode productCode,
            byte[] macAddress,
            byte addressType,
            out T? service)
        {
            // Queries the child through a full EAHP session before checking T, so requests for
            // types other than IDriverApi do that work and then return false.
            service = default;

            var compat = bridgeEBaseService as BridgeEBaseHardwareServiceAdapter;
            if (compat is null)
            {
                return false;
            }

            if (!GetChildDeviceInformation(macAddress, addressType, out _))
            {
                return false;
            }

            _ = compat.Owner;

            if (typeof(T) == typeof(IDriverApi))
            {
                service = (T)(object)GetDriverApi(addressType, macAddress);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the EahpApi target is changed; dongle calls and pairing are not affected.
        /// </summary>
        public void SwitchBridgeETarget(byte[] macAddress, byte addressType)
            => eahpApi.SwitchBridgeETarget(macAddress, addressType);

        public Task<bool> GetChildDeviceOtaVersion(BridgeEUpdater.UpdateParameters parameters)
            => bridgeEApiBase.GetChildDeviceOtaVersion(parameters);

        /// <summary>
        /// Retrieves the connection status of a specified device.
        /// </summary>
        public bool GetDeviceStatus(
            string deviceInstancePath,
            byte addressType,
            byte[] macAddress,
            out PowerSourceConnectionState connectionState)
        {
            // Asks the dongle for a child's connection state by address type and MAC, using the
            // context's transmission id.
            return bridgeEApiBase.DongleGetDeviceStatus(
                deviceInstancePath,
                derivedContext.TransmissionId,
                addressType,
                macAddress,
                out connectionState);
        }

        /// <summary>
        /// Unmanaged callback delegate for protocol events.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate void ProtocolEventCallback(byte opcode, byte dataLength, byte cmd, IntPtr dataPtr);
    }
}
