/*
 * Routes device operations to one of three backends chosen by the constructor: a HID service, a
 * BLE service or a Bridge-E bridge service. Each constructor also builds an EahpApi from the
 * context's instance path or BLE address, transmission id and shared I/O lock. Public methods
 * check which backend fields are set and return false with a default out value when the needed one
 * is null. Child device information in Bridge-E mode is read through direct EAHP calls: switch
 * target, set and confirm a session, then query commands, identifier, power state and name. Two
 * adapter classes forward every call to a HardwareService so it can be handed in as the HID or BLE
 * backend.
 */
using System;
using System.Threading.Tasks;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.eahp.v1;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update;
using NativeApiFunction = FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.NativeApiFunction;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.generic
{
    /// <summary>
    /// Unified API facade for device operations.
    /// Supports HID, BLE, and Bridge-E connection modes through EAHP commands.
    /// </summary>
    public sealed class DriverApi : IDriverApi
    {
        /// <summary>
        /// Only the fields that match the constructor used are assigned; the rest stay null and act
        /// as the mode switch for every method below.
        /// </summary>
        private readonly IHidPlusHardwareService _hidService;
        private readonly IBlePlusHardwareService _bleService;
        private readonly IPlusHardwareServiceBase _bridgeService;
        private readonly IHidFwUpdatable _hidFwUpdatable;
        private readonly IBleFwUpdatable _bleFwUpdatable;
        private readonly IBridgeEChildFwUpdatable _bridgeEChildFwUpdatable;

        private readonly EahpApi _eahpApi;
        private readonly PlusDeviceContext _context;

        public DriverApi(IHidPlusHardwareService hidService, PlusDeviceContext context)
        {
            _hidService = hidService ?? throw new ArgumentNullException(nameof(hidService));
            // An "as" cast yields null when the service lacks that update interface, which makes
            // the matching UpdateFw overload return false instead of throwing.
            _hidFwUpdatable = hidService as IHidFwUpdatable;
            _bleFwUpdatable = hidService as IBleFwUpdatable;
            _context = context;
            // HID mode addresses the device by its instance path with the HidOrHogp connection
            // mode.
            _eahpApi = new EahpApi(context.HidDeviceInstancePath, context.TransmissionId,
                context.IoLock.IoLockSlim, EahpConnectionMode.HidOrHogp);
        }

        public DriverApi(IBlePlusHardwareService bleService, PlusDeviceContext context)
        {
            _bleService = bleService ?? throw new ArgumentNullException(nameof(bleService));
            _hidFwUpdatable = bleService as IHidFwUpdatable;
            _bleFwUpdatable = bleService as IBleFwUpdatable;
            _context = context;
            // BLE mode keys the EAHP channel on the BLE address instead of an instance path and
            // passes no explicit connection mode.
            _eahpApi = new EahpApi(context.BleAddress, context.TransmissionId, context.IoLock.IoLockSlim);
        }

        public DriverApi(IBridgeEDriverApi bridgeService, PlusDeviceContext context)
        {
            _bridgeService = bridgeService ?? throw new ArgumentNullException(nameof(bridgeService));
            // The bridge service is also stored as the HID service, so the HID Initialize and
            // GetDeviceInformation overloads and the first branch of Destroy reach the bridge in
            // this mode.
            _hidService = bridgeService;
            _bridgeEChildFwUpdatable = bridgeService;
            _context = context;
            _eahpApi = new EahpApi(context.HidDeviceInstancePath, context.TransmissionId,
                context.IoLock.IoLockSlim, EahpConnectionMode.BridgeE);
            // Selects the child device from the context before any EAHP command can be sent
            // through the bridge.
            _eahpApi.SwitchBridgeETarget(context.BridgeEChildMacAddress, context.BridgeEChildAddressType);
        }

        /// <summary>
        /// Returns the shared instance, so a caller's target switch or session change also affects
        /// this object's later EAHP calls.
        /// </summary>
        public EahpApi GetEahpApi() => _eahpApi;

        public bool Initialize(string deviceInstancePath, byte reportId, NativeApiFunction.ProductCode productCode,
            out ShortBindInformation bindInfo)
        {
            if (_hidService == null)
            {
                bindInfo = default;
                return false;
            }

            return _hidService.Initialize(deviceInstancePath, reportId, productCode, out bindInfo);
        }

        public bool Initialize(string deviceInstancePath, byte addressType, byte[] macAddress,
            out ShortBindInformation bindInfo)
        {
            // The bridge backend must also implement the HID service interface, and the MAC must
            // be exactly 6 bytes; for example, a 5-byte array returns false without changing the
            // EAHP target.
            var bridgeInit = _bridgeService as IHidPlusHardwareService;
            if (bridgeInit == null || macAddress == null || macAddress.Length != 6)
            {
                bindInfo = default;
                return false;
            }

            // Retargets before initializing, then passes the context's SaveIndex in the report-id
            // position and the context's ProductCode, ignoring no caller values except the path.
            _eahpApi.SwitchBridgeETarget(macAddress, addressType);
            return bridgeInit.Initialize(deviceInstancePath, _context.SaveIndex,
                _context.ProductCode, out bindInfo);
        }

        public bool GetDeviceInformation(string deviceInstancePath, byte reportId,
            NativeApiFunction.ProductCode productCode, out SytemexPlusDeviceInformation result)
        {
            if (_hidService == null)
            {
                result = default;
                return false;
            }

            return _hidService.GetDeviceInformation(deviceInstancePath, reportId, productCode, out result);
        }

        public bool GetDeviceInformation(string deviceInstancePath, byte addressType, byte[] macAddress,
            out SytemexPlusDeviceInformation result)
        {
            // Same 6-byte MAC rule as the bridge Initialize; any other length or null returns
            // false with a default result.
            if (_bridgeService == null || macAddress == null || macAddress.Length != 6)
            {
                result = default;
                return false;
            }

            // BridgeEChild mode: use EAHP to send commands to the child device
            return GetBridgeEChildDeviceInformation(macAddress, addressType, out result);
        }

        /// <summary>
        /// Opens an EAHP session with the child and fills deviceInfo field by field; only session
        /// setup failures or exceptions return false, while each later query that fails just leaves
        /// its fields at their defaults.
        /// </summary>
        private bool GetBridgeEChildDeviceInformation(byte[] macAddress, byte addressType,
            out SytemexPlusDeviceInformation deviceInfo)
        {
            // The 30-byte name buffer is allocated first so the name copy below has a fixed bound
            // and the caller gets a usable struct even on a false return.
            deviceInfo = new SytemexPlusDeviceInformation { name = new byte[30] };
            try
            {
                _eahpApi.SwitchBridgeETarget(macAddress, addressType);

                // Random.Next excludes its upper bound, so the id lies in 1 to int.MaxValue - 1
                // and the cast to uint never sees a negative value.
                uint sessionId = (uint)new Random().Next(1, int.MaxValue);
                var setSessionResult = _eahpApi.SetSession(sessionId);
                if (!setSessionResult.IsSuccess)
                {
                    return false;
                }

                var acquireResult = _eahpApi.AcquireSession();
                // Acquiring must succeed, return a value and leave SessionId equal to the id just
                // set; any mismatch is treated as a failed session.
                if (!acquireResult.Item1.IsSuccess || !acquireResult.Item2.HasValue
                    || _eahpApi.SessionId != sessionId)
                {
                    return false;
                }

                // The available-command list is stored in the result and also set as the EAHP
                // filter for the commands that follow.
                var cmdResult = _eahpApi.GetAvailableCommands(0);
                if (cmdResult.Item1.IsSuccess && cmdResult.Item2 != null)
                {
                    deviceInfo.availableCommands = cmdResult.Item2;
                    _eahpApi.SetFilter(cmdResult.Item2);
                }

                var devResult = _eahpApi.GetDeviceIdentifier(0);
                if (devResult.Item1.IsSuccess && devResult.Item2.HasValue)
                {
                    deviceInfo.vendorId = devResult.Item2.Value.VendorId;
                    deviceInfo.productId = devResult.Item2.Value.ProductId;
                    deviceInfo.revision = devResult.Item2.Value.Revision;
                    deviceInfo.firmware.major = devResult.Item2.Value.FwVersionMajor;
                    deviceInfo.firmware.minor = devResult.Item2.Value.FwVersionMinor;
                    deviceInfo.firmware.patch = devResult.Item2.Value.FwVersionPatch;
                    // The serial number is taken from the reported MAC, copying at most 6 bytes; a
                    // 4-byte MAC leaves bytes 4 and 5 as zero.
                    deviceInfo.serialNumber = new byte[6];
                    Array.Copy(devResult.Item2.Value.MacAddress, deviceInfo.serialNumber,
                        Math.Min(6, devResult.Item2.Value.MacAddress.Length));
                    // The raw connection number is cast straight to the enum without a range
                    // check.
                    deviceInfo.currentConnectionNo = (EahpConnectionType)devResult.Item2.Value.ConnectionNo;
                }

                var powerResult = _eahpApi.GetPowerStatus(0);
                if (powerResult.Item1.IsSuccess && powerResult.Item2.HasValue)
                {
                    // Power state is derived from both the connection state and the battery level
                    // by the helper.
                    deviceInfo.powerState =
                        PowerStateHelper.FromConnectionState(powerResult.Item2.Value.ConnectionState,
                            powerResult.Item2.Value.BatteryLevel);
                }

                var nameResult = _eahpApi.GetDeviceName(0);
                if (nameResult.Item1.IsSuccess && !string.IsNullOrEmpty(nameResult.Item2))
                {
                    // UTF-16 uses 2 bytes per character, so the 30-byte buffer holds 15
                    // characters; a 20-character name gives 40 bytes and only the first 30 are
                    // kept.
                    var nameBytes = System.Text.Encoding.Unicode.GetBytes(nameResult.Item2);
                    int len = Math.Min(nameBytes.Length, deviceInfo.name.Length);
                    Array.Copy(nameBytes, deviceInfo.name, len);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// BLE overloads only work when the BLE constructor was used; in HID or Bridge-E mode they
        /// return false.
        /// </summary>
        public bool Initialize(NativeApiFunction.WinBleEahpDeviceInfo deviceInfo,
            NativeApiFunction.ProductCode productCode, out ShortBindInformation bindInfo)
        {
            if (_bleService == null)
            {
                bindInfo = default;
                return false;
            }

            return _bleService.Initialize(deviceInfo, productCode, out bindInfo);
        }

        public bool GetDeviceInformation(NativeApiFunction.WinBleEahpDeviceInfo deviceInfo, byte reportId,
            NativeApiFunction.ProductCode productCode, out SytemexPlusDeviceInformation result)
        {
            if (_bleService == null)
            {
                result = default;
                return false;
            }

            return _bleService.GetDeviceInformation(deviceInfo, reportId, productCode, out result);
        }

        /// <summary>
        /// Backends are tried in HID, BLE, bridge order; in Bridge-E mode the bridge is also the
        /// HID service, so the first branch handles it.
        /// </summary>
        public bool Destroy(uint transmissionId)
        {
            if (_hidService != null)
            {
                return _hidService.Destroy(transmissionId);
            }

            if (_bleService != null)
            {
                return _bleService.Destroy(transmissionId);
            }

            return _bridgeService != null && _bridgeService.Destroy(transmissionId);
        }

        /// <summary>
        /// With no HID updater the null-conditional falls through to a completed task holding
        /// false, so callers can always await the result.
        /// </summary>
        public Task<bool> UpdateFw(HidUpdater.UpdateParameters parameters, Action<double> callback)
        {
            return _hidFwUpdatable?.UpdateFw(parameters, callback) ?? Task.FromResult(false);
        }

        public Task<bool> UpdateFw(BleUpdater.BleUpdateParameters parameters, Action<double> callback)
        {
            return _bleFwUpdatable?.UpdateFw(parameters, callback) ?? Task.FromResult(false);
        }

        public Task<bool> UpdateFw(BridgeEUpdater.UpdateParameters parameters, Action<double> callback)
        {
            return _bridgeEChildFwUpdatable?.UpdateFw(parameters, callback) ?? Task.FromResult(false);
        }
    }

    /// <summary>
    /// Exposes one HardwareService as a HID backend with both updater interfaces; every member
    /// forwards unchanged to the owner.
    /// </summary>
    internal sealed class DriverHidHardwareServiceAdapter : IHidPlusHardwareService, IPlusHardwareServiceBase, IBleFwUpdatable, IHidFwUpdatable
    {
        private readonly HardwareService _owner;

        public DriverHidHardwareServiceAdapter(HardwareService owner)
        {
            _owner = owner;
        }

        public bool Initialize(string deviceInstancePath, byte reportId, NativeApiFunction.ProductCode productCode,
            out ShortBindInformation bindInfo)
        {
            return _owner.Initialize(deviceInstancePath, reportId, productCode, out bindInfo);
        }

        public bool GetDeviceInformation(string deviceInstancePath, byte reportId,
            NativeApiFunction.ProductCode productCode, out SytemexPlusDeviceInformation result)
        {
            return _owner.GetDeviceInformation(deviceInstancePath, reportId, productCode, out result);
        }

        public bool Destroy(uint transmissionId)
        {
            return _owner.Destroy(transmissionId);
        }

        /// <summary>
        /// Both update overloads go to the same owner, which picks the BLE or HID path by parameter
        /// type.
        /// </summary>
        public Task<bool> UpdateFw(BleUpdater.BleUpdateParameters parameters, Action<double> callback)
        {
            return _owner.UpdateFw(parameters, callback);
        }

        public Task<bool> UpdateFw(HidUpdater.UpdateParameters parameters, Action<double> callback)
        {
            return _owner.UpdateFw(parameters, callback);
        }
    }

    /// <summary>
    /// Same forwarding as the HID adapter but through the BLE Initialize and GetDeviceInformation
    /// overloads, letting one HardwareService back the BLE constructor.
    /// </summary>
    internal sealed class DriverBleHardwareServiceAdapter : IBlePlusHardwareService, IPlusHardwareServiceBase, IBleFwUpdatable, IHidFwUpdatable
    {
        private readonly HardwareService _owner;

        public DriverBleHardwareServiceAdapter(HardwareService owner)
        {
            _owner = owner;
        }

        public bool Initialize(NativeApiFunction.WinBleEahpDeviceInfo deviceInfo,
            NativeApiFunction.ProductCode productCode, out ShortBindInformation bindInfo)
        {
            return _owner.Initialize(deviceInfo, productCode, out bindInfo);
        }

        public bool GetDeviceInformation(NativeApiFunction.WinBleEahpDeviceInfo deviceInfo, byte reportId,
            NativeApiFunction.ProductCode productCode, out SytemexPlusDeviceInformation result)
        {
            return _owner.GetDeviceInformation(deviceInfo, reportId, productCode, out result);
        }

        public bool Destroy(uint transmissionId)
        {
            return _owner.Destroy(transmissionId);
        }

        public Task<bool> UpdateFw(BleUpdater.BleUpdateParameters parameters, Action<double> callback)
        {
            return _owner.UpdateFw(parameters, callback);
        }

        public Task<bool> UpdateFw(HidUpdater.UpdateParameters parameters, Action<double> callback)
        {
            return _owner.UpdateFw(parameters, callback);
        }
    }
}
