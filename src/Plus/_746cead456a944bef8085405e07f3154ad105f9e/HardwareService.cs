/*
 * Opens native links to HID or BLE devices, records a context for each successful link keyed by
 * its transmission id, and hands out per-link driver API objects on request. Initialize must run
 * before TryGetPlusFunctionService for that id; for the Telink product code, Initialize also
 * builds the factory table that the IBridgeEDriverApi lookup depends on. Driver objects are cached
 * in a concurrent map and dropped, along with the context, by Destroy. GetDeviceInformation works
 * apart from that state: it opens its own short-lived link, reads version, identifier and power
 * data, then destroys the link. Firmware updates are passed straight to the HID or BLE updater
 * objects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.eahp.v1;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.generic;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e
{
    /// <summary>
    /// Plus based hardware service implementation. Manages HID/BLE device link creation, information polling, and HID FW updates.
    /// </summary>
    public sealed class HardwareService
        : IUnknownPlusHardwareService,
          IHidPlusHardwareService,
          IPlusHardwareServiceBase,
          IBlePlusHardwareService,
          IHidFwUpdatable,
          IBleFwUpdatable
    {
        /// <summary>
        /// Dictionary of device contexts by transmission ID.
        /// </summary>
        private readonly Dictionary<uint, PlusDeviceContext> _deviceContexts = new Dictionary<uint, PlusDeviceContext>();

        /// <summary>
        /// Shared lock passed to the EAHP API instances.
        /// </summary>
        private readonly ReaderWriterLockSlim _lockSlim;

        /// <summary>
        /// Cached instantiated plus function services, keyed by transmissionId and service Type.
        /// </summary>
        private readonly ConcurrentDictionary<(uint TransmissionId, Type Type), object> _plusFunctionServices = new ConcurrentDictionary<(uint, Type), object>();

        /// <summary>
        /// Next available SaveIndex for BLE devices.
        /// </summary>
        private byte _nextSaveIndex;

        /// <summary>
        /// In-process updater instances.
        /// </summary>
        private readonly HidUpdater _hidUpdater;

        /// <summary>
        /// BLE update executor adapter.
        /// </summary>
        private readonly BleUpdater _bleUpdater;

        /// <summary>
        /// Dictionary of factories for creating product code specific plus API instances.
        /// </summary>
        private Dictionary<NativeApiFunction.ProductCode, Func<IBridgeEDriverApi>> bridgeEApiFactories;

        #region Constructor

        /// <summary>
        /// The same lock object is wrapped in SelfIoLock, which every stored PlusDeviceContext
        /// receives, and is also passed raw to each EahpApi created for information reads. Only the
        /// logger is null-checked.
        /// </summary>
        public HardwareService(ReaderWriterLockSlim lockSlim, object logger)
        {
            _lockSlim = lockSlim;
            // The logger is required but is only handed on to the HID updater.
            var managementLogger = logger ?? throw new ArgumentNullException(nameof(logger));

            SelfIoLock = new IoLock(lockSlim);

            _hidUpdater = new HidUpdater(managementLogger);
            _bleUpdater = new BleUpdater();
        }

        #endregion

        #region Logging

        private static void WriteInfo(string message)
        {
        }

        private static void WriteWarning(string message)
        {
        }

        private static void WriteError(string message)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Locking class object instance for the service
        /// </summary>
        public IoLock SelfIoLock { get; }

        #endregion

        /// <summary>
        /// Native function API instance for device link creation, information polling, and HID FW updates.
        /// </summary>
        private static INativeApi NativeFunctionApi => new NativeApiFunction.Delegate();

        /// <summary>
        /// Get available function service by transmissionId
        /// </summary>
        /// <param name="transmissionId">Communication ID</param>
        /// <returns>true if the requested service is available, otherwise false</returns>
        public bool TryGetPlusFunctionService<T>(uint transmissionId, out T service)
        {
            // An id with no stored context (never initialized, failed, or already destroyed)
            // yields false with a default service.
            if (!this._deviceContexts.TryGetValue(transmissionId, out var context))
            {
                service = default;
                return false;
            }

            // Only IDriverApi and IBridgeEDriverApi are served; any other T falls through to the
            // final false.
            if (typeof(T) == typeof(IDriverApi))
            {
                var serviceKey = (transmissionId, typeof(T));
                // GetOrAdd keeps one instance per (id, type) pair, so repeated calls for the same
                // link reuse the driver. Under concurrent first calls the factory may run more
                // than once, but only one result is stored and returned.
                var instance = this._plusFunctionServices.GetOrAdd(serviceKey, _ =>
                {
                    // The adapter depends on the link type: BLE links get the BLE adapter, HID
                    // devices and HID dongles get the Bridge E adapter, and any other type gets
                    // the HID adapter.
                    if (context.TransmissionType == TransmissionType.BleDevice)
                    {
                        return new DriverApi(new DriverBleHardwareServiceAdapter(this), context);
                    }
                    if (context.TransmissionType is TransmissionType.HidDevice or TransmissionType.HidDongle)
                    {
                        return new DriverApi(new BridgeEBaseHardwareServiceAdapter(this), context);
                    }
                    return new DriverApi(new DriverHidHardwareServiceAdapter(this), context);
                });
                // The cache key includes typeof(T), so an entry stored under this key was created
                // for this same T.
                service = (T)instance;
                return true;
            }

            if (typeof(T) == typeof(IBridgeEDriverApi))
            {
                var serviceKey = (transmissionId, typeof(T));
                var instance = this._plusFunctionServices.GetOrAdd(serviceKey, _ =>
                {
                    // If no factory is registered for the product code, the NotSupportedException
                    // escapes TryGetPlusFunctionService instead of giving false. Because GetOrAdd
                    // stores nothing when its factory throws, a later call retries.
                    return this.GetBridgeEDriverApi(context);
                });
                service = (T)instance;
                return true;
            }

            service = default;
            return false;
        }

        /// <summary>
        /// Create device plus function service
        /// </summary>
        private void InitializeBridgeE(PlusDeviceContext context)
        {
            // Create Bridge E API factories for supported product codes
            this.bridgeEApiFactories = this.CreateBridgeEApiFactories(context);
        }

        /// <summary>
        /// Create a factory dictionary for Bridge E API instances based on product code.
        /// </summary>
        private Dictionary<NativeApiFunction.ProductCode, Func<IBridgeEDriverApi>> CreateBridgeEApiFactories(PlusDeviceContext context)
        {
            // Only one product code has an entry. Each call of the entry builds a new
            // BridgeEDriver around the context captured when the table was made.
            return new Dictionary<NativeApiFunction.ProductCode, Func<IBridgeEDriverApi>>
            {
                // Bridge E_ER10_TELINK = 0x0001
                { NativeApiFunction.ProductCode.Telink_M_ER_10, () =>
                    {
                        return new BridgeEDriver(new BridgeEBaseHardwareServiceAdapter(this), context);
                    }
                }
            };
        }

        /// <summary>
        /// GetBridgeEDriverApi with factory pattern.
        /// </summary>
        private IBridgeEDriverApi GetBridgeEDriverApi(PlusDeviceContext context)
        {
            // The table stays null until a Telink HID device has been initialized, so any earlier
            // lookup takes the throw branch.
            if (this.bridgeEApiFactories == null || !this.bridgeEApiFactories.TryGetValue(context.ProductCode, out var factory))
            {
                throw new NotSupportedException($"Unsupported ProductCode: 0x{context.ProductCode:X4}");
            }
            return factory();
        }

        /// <summary>
        /// Initialize device (HID) - Creates command/interrupt links with device.
        /// </summary>
        /// <param name="deviceInstancePath">Device Instance Path string</param>
        /// <param name="reportId">Report id</param>
        /// <param name="productCode">Product code for API selection.</param>
        /// <param name="bindInfo">Short binding information</param>
        /// <returns>true if the creation of the link with the device is successful, otherwise false.</returns>
        public bool Initialize(string deviceInstancePath, byte reportId, NativeApiFunction.ProductCode productCode, out ShortBindInformation bindInfo)
        {
            // A null, empty or whitespace path is passed to native code as a null pointer.
            // Otherwise an unmanaged UTF-16 copy is made for the call and freed in the finally
            // block.
            var lpDevice = string.IsNullOrWhiteSpace(deviceInstancePath) ? IntPtr.Zero : Marshal.StringToHGlobalUni(deviceInstancePath);
            try
            {
                // On failure nothing is stored, and bindInfo is left as default.
                if (!this.InitializeCore(lpDevice, reportId, productCode, out bindInfo))
                {
                    return false;
                }

                // Store device context along with transport path
                this._deviceContexts[bindInfo.transmissionId] = new PlusDeviceContext(SelfIoLock)
                {
                    SaveIndex = reportId,
                    ProductCode = productCode,
                    HidDeviceInstancePath = deviceInstancePath,
                    TransmissionType = bindInfo.transmissionType,
                    TransmissionId = bindInfo.transmissionId,
                };

                // Each Telink HID initialization replaces the whole factory table. The replacement
                // captures the context just stored.
                if (productCode == NativeApiFunction.ProductCode.Telink_M_ER_10)
                {
                    this.InitializeBridgeE(this._deviceContexts[bindInfo.transmissionId]);
                }
                return true;
            }
            finally
            {
                // The unmanaged string is freed on every exit path, including early return and
                // exceptions.
                if (lpDevice != IntPtr.Zero) Marshal.FreeHGlobal(lpDevice);
            }
        }

        /// <summary>
        /// Initialize device connection (BLE).
        /// </summary>
        /// <param name="deviceInfo">device info</param>
        /// <param name="productCode"> BLE HCI productCode </param>
        /// <param name="bindInfo"> device identifier and link type short binding information.</param>
        public bool Initialize(NativeApiFunction.WinBleEahpDeviceInfo deviceInfo, NativeApiFunction.ProductCode productCode, out ShortBindInformation bindInfo)
        {
            // The outer catch turns any failure, including allocation or marshaling errors, into
            // false with a default bindInfo.
            try
            {
                // Allocate memory and marshal struct
                var lpDevice = Marshal.AllocHGlobal(Marshal.SizeOf<NativeApiFunction.WinBleEahpDeviceInfo>());
                try
                {
                    // The block is freshly allocated and holds no old structure, so nothing needs
                    // to be released before writing.
                    Marshal.StructureToPtr(deviceInfo, lpDevice, false);

                    // The counter only advances after a successful link, so a failed attempt
                    // leaves the index for the next device. For example, with the counter at 0, a
                    // failure keeps it at 0; the next success uses 0 and moves it to 1. Being a
                    // byte, it wraps from 255 back to 0.
                    var saveIndex = this._nextSaveIndex;
                    if (!this.InitializeCore(lpDevice, saveIndex, productCode, out bindInfo))
                    {
                        return false;
                    }
                    // The id-keyed context is replaced if the native layer returns an id already
                    // in use, while cached services for that id stay until Destroy.
                    this._nextSaveIndex++;

                    // Store device context along with SaveIndex
                    this._deviceContexts[bindInfo.transmissionId] = new PlusDeviceContext(SelfIoLock)
                    {
                        SaveIndex = saveIndex,
                        ProductCode = productCode,
                        BleAddress = deviceInfo.address,
                        TransmissionType = bindInfo.transmissionType,
                        TransmissionId = bindInfo.transmissionId,
                    };
                    return true;
                }
                finally
                {
                    // Freed right after the native call returns, whether the link succeeded or
                    // not.
                    Marshal.FreeHGlobal(lpDevice);
                }
            }
            catch (Exception ex)
            {
                WriteError($"InitializeBle failed: {ex.Message}");
                bindInfo = default;
                return false;
            }
        }

        /// <summary>
        /// NativeFunctionApi builds a new delegate object on every access. A transmission type of
        /// zero or below, or an id of zero, counts as failure. Native exceptions are caught and
        /// reported as false with a default bindInfo.
        /// </summary>
        private bool InitializeCore(IntPtr devicePtr, byte saveIndex, NativeApiFunction.ProductCode productCode, out ShortBindInformation bindInfo)
        {
            try
            {
                // Call native InitializeLink - it returns the bind information structure directly
                bindInfo = NativeFunctionApi.InitializeLink(devicePtr, saveIndex, (ushort)productCode);

                // Check if initialization failed: a zero or negative transmission type or a zero id
                // means no link was made.
                if (bindInfo.transmissionType <= 0 || bindInfo.transmissionId == 0)
                {
                    WriteError($"Failed to initialize link: {bindInfo.transmissionType}");
                    bindInfo = default;
                    return false;
                }

                WriteInfo($"Initialized: TransmissionId=0x{bindInfo.transmissionId:X8}, Type={bindInfo.transmissionType}, SaveIndex={saveIndex}");

                return true;
            }
            catch (Exception ex)
            {
                WriteError($"Initialize failed: {ex.Message}");
                bindInfo = default;
                return false;
            }
        }

        /// <summary>
        /// The Telink read path uses two separate native APIs, each on its own temporary link. The
        /// update API reads a name block that holds a version string. The function API reads six
        /// bytes into serialNumber. Neither link is registered in the context map, and both are
        /// destroyed before returning.
        /// </summary>
        private bool GetBridgeEDeviceInformation(
            string deviceInstancePath,
            byte reportId,
            out SytemexPlusDeviceInformation result
        )
        {
            result = default;
            var lpDevice = string.IsNullOrWhiteSpace(deviceInstancePath) ? IntPtr.Zero : Marshal.StringToHGlobalUni(deviceInstancePath);

            try
            {
                INativeApi updateApi = new NativeApiUpdate.Delegate();
                // If this link fails, false is returned and the outer finally frees the path
                // string.
                var bindInfo = updateApi.InitializeLink(lpDevice, reportId, (ushort)NativeApiFunction.ProductCode.Telink_M_ER_10);

                if (bindInfo.transmissionType <= 0 || bindInfo.transmissionId == 0)
                {
                    result = default;
                    return false;
                }

                // The name array is sized before marshaling, so the unmanaged block passed to the
                // command is the full structure size.
                NativeApiUpdate.SytemexDeviceInformation nativeInfo = new NativeApiUpdate.SytemexDeviceInformation
                {
                    name = new byte[30]
                };
                var lpNativeInfo = Marshal.AllocHGlobal(Marshal.SizeOf<NativeApiUpdate.SytemexDeviceInformation>());
                try
                {
                    Marshal.StructureToPtr(nativeInfo, lpNativeInfo, false);
                    var errorCode = updateApi.OperateCmd(lpDevice, bindInfo.transmissionId, 0x2000, lpNativeInfo, (uint)Marshal.SizeOf<NativeApiUpdate.SytemexDeviceInformation>());
                    // A non-success command result returns false; the inner finally still frees
                    // the buffer and destroys the link.
                    if (errorCode != ElApiErrorCode.Success)
                    {
                        result = default;
                        return false;
                    }

                    // The buffer is read back only after the command succeeds.
                    nativeInfo = Marshal.PtrToStructure<NativeApiUpdate.SytemexDeviceInformation>(lpNativeInfo);
                    // Trailing NULs from the fixed buffer are removed before parsing.
                    var nameString = Encoding.UTF8.GetString(nativeInfo.name).TrimEnd('\0');
                    if (!string.IsNullOrWhiteSpace(nameString))
                    {
                        var trimmedName = nameString.Trim();
                        // A leading V or v is dropped before splitting. For example, "V1.2.3"
                        // becomes "1.2.3", which gives 1.2.3, and "v2..5" gives 2.5.0 because
                        // empty entries are removed and missing parts default to 0.
                        if (trimmedName.StartsWith("V") || trimmedName.StartsWith("v")) trimmedName = trimmedName.Substring(1);
                        var dataArray = trimmedName.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
                        result.firmware = new SemanticVersion
                        {
                            major = dataArray.Length > 0 ? ToUShort(dataArray[0]) : (ushort)0,
                            minor = dataArray.Length > 1 ? ToUShort(dataArray[1]) : (ushort)0,
                            patch = dataArray.Length > 2 ? ToUShort(dataArray[2]) : (ushort)0,
                        };
                    }

                    // A failure while reading the six bytes only logs a warning; the version
                    // already parsed is still returned with true.
                    try
                    {
                        INativeApi commonApi = new NativeApiFunction.Delegate();
                        var macBindInfo = commonApi.InitializeLink(lpDevice, reportId, (ushort)NativeApiFunction.ProductCode.Telink_M_ER_10);
                        if (macBindInfo.transmissionType > 0 && macBindInfo.transmissionId != 0)
                        {
                            try
                            {
                                // A zero-filled buffer is copied out so the command has an
                                // initialized block to write into.
                                var macData = new byte[6];
                                var lpData = Marshal.AllocHGlobal(macData.Length);
                                try
                                {
                                    Marshal.Copy(macData, 0, lpData, macData.Length);
                                    var getErrorCode = commonApi.OperateCmd(lpDevice, macBindInfo.transmissionId, 0x300C, lpData, (uint)macData.Length);
                                    if (getErrorCode == ElApiErrorCode.Success)
                                    {
                                        // The copy back happens only on success; otherwise
                                        // serialNumber stays null.
                                        Marshal.Copy(lpData, macData, 0, macData.Length);
                                        result.serialNumber = new byte[6];
                                        Array.Copy(macData, result.serialNumber, macData.Length);
                                    }
                                }
                                finally
                                {
                                    Marshal.FreeHGlobal(lpData);
                                }
                            }
                            finally
                            {
                                // The second link is destroyed even if the command or copy throws.
                                commonApi.DestroyLink(macBindInfo.transmissionId);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteWarning($"Failed to get dongle mac address: {ex.Message}");
                    }
                }
                finally
                {
                    // The update link is destroyed only after its info buffer is freed, and on
                    // every path out of this block.
                    Marshal.FreeHGlobal(lpNativeInfo);
                    updateApi.DestroyLink(bindInfo.transmissionId);
                }
                // True is returned even when the name is blank, leaving firmware at its default.
                return true;

                // Non-numeric or out-of-range parts become 0. For example, "3a" and "70000" both
                // give 0.
                ushort ToUShort(string pz)
                {
                    if (!ushort.TryParse(pz, out var qa))
                    {
                        return 0;
                    }
                    return qa;
                }
            }
            finally
            {
                // Freed on every path, including the early false return.
                if (lpDevice != IntPtr.Zero) Marshal.FreeHGlobal(lpDevice);
            }
        }

        /// <summary>
        /// Get device information using EahpApi (HID) - reads all info in one call.
        /// </summary>
        public bool GetDeviceInformation(
            string deviceInstancePath,
            byte reportId,
            NativeApiFunction.ProductCode productCode,
            out SytemexPlusDeviceInformation result
        )
        {
            // The Telink product takes its own two-link path and never builds an EahpApi.
            if (productCode == NativeApiFunction.ProductCode.Telink_M_ER_10)
            {
                return this.GetBridgeEDeviceInformation(deviceInstancePath, reportId, out result);
            }

            var lpDevice = string.IsNullOrWhiteSpace(deviceInstancePath) ? IntPtr.Zero : Marshal.StringToHGlobalUni(deviceInstancePath);

            try
            {
                // The link made here is not stored in the context map. GetDeviceInformationCore
                // destroys it when it finishes.
                if (!this.InitializeCore(lpDevice, reportId, productCode, out var bindInfo))
                {
                    result = default;
                    return false;
                }

                // The path is read back from the unmanaged copy; a null pointer gives an empty
                // string. The using declaration disposes eahpApi after GetDeviceInformationCore
                // has already destroyed the link.
                using var eahpApi = new EahpApi(Marshal.PtrToStringUni(lpDevice) ?? string.Empty, bindInfo.transmissionId, this._lockSlim, EahpConnectionMode.HidOrHogp);

                return this.GetDeviceInformationCore(lpDevice, bindInfo, eahpApi, out result);
            }
            finally
            {
                if (lpDevice != IntPtr.Zero) Marshal.FreeHGlobal(lpDevice);
            }
        }

        /// <summary>
        /// Get device information using EahpApi (BLE) - reads all info in one call.
        /// </summary>
        public bool GetDeviceInformation(
            NativeApiFunction.WinBleEahpDeviceInfo deviceInfo,
            byte reportId,
            NativeApiFunction.ProductCode productCode,
            out SytemexPlusDeviceInformation result
        )
        {
            // Any exception, including from marshaling or from the EahpApi constructor, is
            // reported as false with a default result.
            try
            {
                // Allocate memory and marshal struct
                var lpDevice = Marshal.AllocHGlobal(Marshal.SizeOf<NativeApiFunction.WinBleEahpDeviceInfo>());
                try
                {
                    Marshal.StructureToPtr(deviceInfo, lpDevice, false);

                    // Here reportId is the save index, and the BLE counter used by Initialize is
                    // neither read nor advanced.
                    if (!this.InitializeCore(lpDevice, reportId, productCode, out var bindInfo))
                    {
                        result = default;
                        return false;
                    }

                    // The BLE reader is addressed by the device address rather than a path.
                    using var eahpApi = new EahpApi(deviceInfo.address, bindInfo.transmissionId, this._lockSlim);

                    return this.GetDeviceInformationCore(lpDevice, bindInfo, eahpApi, out result);
                }
                finally
                {
                    // The marshaled device info is freed only after the whole read has finished.
                    Marshal.FreeHGlobal(lpDevice);
                }
            }
            catch (Exception ex)
            {
                WriteError($"GetDeviceInformation (BLE) failed: {ex.Message}");
                result = default;
                return false;
            }
        }

        /// <summary>
        /// The reads run in a fixed order. The session must be set and acquired first, and a
        /// mismatch aborts the read. The command list, identifier and power status are then each
        /// optional. targetPort defaults to 0, and both callers use the default.
        /// </summary>
        private bool GetDeviceInformationCore(
            IntPtr devicePtr,
            ShortBindInformation bindInfo,
            EahpApi eahpApi,
            out SytemexPlusDeviceInformation result,
            byte targetPort = 0
        )
        {
            // Assigning a default first leaves the out value defined on the exception path.
            result = default;
            try
            {
                result = new SytemexPlusDeviceInformation
                {
                    name = new byte[30]
                };

                // Step 2: Set session
                var sessionValue = (uint)new Random().Next(1, int.MaxValue);
                // The random value lies from 1 to int.MaxValue - 1, so it is never zero. A failed
                // set only logs a warning; the acquisition check below decides.
                var sessionResult = eahpApi.SetSession(sessionValue);
                if (sessionResult.IsSuccess)
                {
                    WriteInfo($"Session set: 0x{sessionValue:X8}");
                }
                else
                {
                    WriteWarning($"Failed to set session: {sessionResult.ErrorMessage}");
                }

                // Step 3: Acquire session and verify
                var (acquireResult, acquiredSession) = eahpApi.AcquireSession();
                // Acquisition must succeed and the reader's session id must equal the value just
                // set, otherwise the read returns false. The finally block still destroys the
                // link.
                if (!acquireResult.IsSuccess || !acquiredSession.HasValue || eahpApi.SessionId != sessionValue)
                {
                    WriteWarning($"Session acquisition failed: {acquireResult.ErrorMessage}");
                    return false;
                }

                // Step 4: Get available commands
                var (availableCommandsResult, availableCommands) = eahpApi.GetAvailableCommands(targetPort);
                // The list is both returned to the caller and given to SetFilter on the reader.
                if (availableCommandsResult.IsSuccess && availableCommands != null)
                {
                    var filterCommand = availableCommands;
                    result.availableCommands = availableCommands;
                    eahpApi.SetFilter(filterCommand);
                    WriteInfo($"Available commands: {availableCommands.Length} commands");
                    WriteInfo($"  Commands: [{string.Join(", ", availableCommands.Select(c => $"0x{c:X4}"))}]");
                }
                else
                {
                    WriteWarning($"Failed to get available commands: {availableCommandsResult.ErrorMessage}");
                }

                // Step 5: Get device identifier (VARIABLE - only if available)
                var (deviceIdResult, deviceId) = eahpApi.GetDeviceIdentifier();
                if (deviceIdResult.IsSuccess && deviceId.HasValue)
                {
                    result.vendorId = deviceId.Value.VendorId;
                    result.productId = deviceId.Value.ProductId;
                    result.revision = deviceId.Value.Revision;
                    result.firmware.major = deviceId.Value.FwVersionMajor;
                    result.firmware.minor = deviceId.Value.FwVersionMinor;
                    result.firmware.patch = deviceId.Value.FwVersionPatch;
                    // serialNumber is 8 bytes, but at most 6 MAC bytes are copied. With a 6-byte
                    // MAC, bytes 6 and 7 stay zero.
                    result.serialNumber = new byte[8];
                    Array.Copy(deviceId.Value.MacAddress, result.serialNumber, Math.Min(6, deviceId.Value.MacAddress.Length));

                    WriteInfo($"Device: VID=0x{result.vendorId:X4}, PID=0x{result.productId:X4}, REV=0x{result.revision:X4}");
                    WriteInfo($"FW: {result.firmware.major}.{result.firmware.minor}.{result.firmware.patch}");
                }
                else
                {
                    WriteWarning($"Failed to get device identifier: {deviceIdResult.ErrorMessage}");
                }

                // Step 6: Get power status (VARIABLE - only if available)
                var (powerStatusResult, powerStatus) = eahpApi.GetPowerStatus(targetPort);
                if (powerStatusResult.IsSuccess && powerStatus.HasValue)
                {
                    // The packed state word is split into fields by PowerStateHelper. The battery
                    // level passes through unchanged.
                    result.powerState = PowerStateHelper.FromConnectionState(powerStatus.Value.ConnectionState, powerStatus.Value.BatteryLevel);
                    WriteInfo($"Power: Battery={result.powerState.batteryLevel}%, " +
                              $"Wired={result.powerState.wired}, " +
                              $"Wireless={result.powerState.wireless}, " +
                              $"ChargeState={result.powerState.batteryChargeState}, " +
                              $"ChargeLevel={result.powerState.batteryChargeLevel}");
                }
                else
                {
                    WriteWarning($"Failed to get power status: {powerStatusResult.ErrorMessage}");
                }

                // True is returned even if the command list, identifier or power steps failed.
                // Only a session failure or an exception gives false.
                return true;
            }
            catch (Exception ex)
            {
                WriteError($"GetDeviceInformationCore failed: {ex.Message}");
                return false;
            }
            finally
            {
                // Destroy link
                NativeFunctionApi.DestroyLink(bindInfo.transmissionId);
            }
        }

        /// <summary>
        /// Destroy device link and release resources.
        /// </summary>
        /// <param name="transmissionId">transmission id</param>
        public bool Destroy(uint transmissionId)
        {
            // Removing an absent id does nothing. The native destroy still runs, and its result is
            // returned either way.
            this._deviceContexts.Remove(transmissionId);
            // Iterating the concurrent map's keys while removing entries is permitted. This drops
            // every cached driver for the id, of either service type.
            foreach (var key in this._plusFunctionServices.Keys)
            {
                if (key.TransmissionId == transmissionId)
                    this._plusFunctionServices.TryRemove(key, out _);
            }
            return NativeFunctionApi.DestroyLink(transmissionId);
        }

        /// <summary>
        /// Executes Telink USB HID firmware update (Async).
        /// </summary>
        public async Task<bool> UpdateFw(HidUpdater.UpdateParameters parameters, Action<double> callback)
        {
            // This forwards with a token that can never be cancelled.
            return await this.UpdateFw(parameters, callback, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Executes Telink USB HID firmware update (Async - with Cancellation Support).
        /// </summary>
        public async Task<bool> UpdateFw(HidUpdater.UpdateParameters parameters, Action<double> callback, CancellationToken cancellationToken)
        {
            try
            {
                // Any exception, including an OperationCanceledException from the token, is logged
                // and reported as false instead of being thrown.
                return await this._hidUpdater.ExecuteUpdate(parameters, callback, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                WriteError($"HID firmware update failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Executes Telink BLE firmware update (Async).
        /// </summary>
        public Task<bool> UpdateFw(BleUpdater.BleUpdateParameters parameters, Action<double> callback)
        {
            // Returns the task from the cancellable overload directly, without awaiting it here.
            return this.UpdateFw(parameters, callback, CancellationToken.None);
        }

        /// <summary>
        /// Executes Telink BLE firmware update with cancellation support (Async).
        /// </summary>
        public async Task<bool> UpdateFw(BleUpdater.BleUpdateParameters parameters, Action<double> callback, CancellationToken cancellationToken)
        {
            try
            {
                // As in the HID path, exceptions and cancellation become false.
                return await this._bleUpdater.ExecuteUpdate(parameters, callback, cancellationToken);
            }
            catch (Exception ex)
            {
                WriteError($"BLE firmware update failed: {ex.Message}");
                return false;
            }
        }
    }
}
