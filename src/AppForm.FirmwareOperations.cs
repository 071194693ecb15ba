/*
 * Wraps HardwareService calls that read device information, reset user data and run firmware
 * updates, both for directly attached devices and for children reached through a BridgeE dongle.
 * It also provides a monitor that tracks which paired children are connected. Most operations
 * follow one pattern: Initialize a binding for the device path, fetch a function interface by the
 * returned transmission id, issue the call, then Destroy the binding in a finally block when its
 * id is non-zero. BridgeEChildMonitor instead holds one binding open from Start until Stop, and
 * keeps its paired list and connected set under its own lock, updating them from driver connect
 * and disconnect events.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.eahp.v1;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.generic;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update;

namespace FwUpdateTool
{
    /// <summary>
    /// Holds no per-device state beyond the injected service, optional lock and logger. Every
    /// method that binds a device opens and releases its own binding, so callers need no setup
    /// order between calls.
    /// </summary>
    internal sealed class FirmwareOperationService
    {
        /// <summary>
        /// Pairs a success flag with the information read. Information is copied from the out
        /// parameter whether or not the read succeeded, so callers should check IsSuccess before
        /// using it.
        /// </summary>
        internal readonly struct DeviceInformationResult
        {
            public DeviceInformationResult(bool isSuccess, SytemexPlusDeviceInformation information)
            {
                IsSuccess = isSuccess;
                Information = information;
            }

            public bool IsSuccess { get; }

            public SytemexPlusDeviceInformation Information { get; }
        }

        /// <summary>
        /// Identifies one connected child by its 6-byte MAC and its address type, the pair that the
        /// child information and reset calls below take as input.
        /// </summary>
        internal readonly struct BridgeEChild
        {
            public BridgeEChild(byte[] macAddress, byte addressType)
            {
                MacAddress = macAddress;
                AddressType = addressType;
            }

            public byte[] MacAddress { get; }

            public byte AddressType { get; }
        }

        private readonly HardwareService _hardwareService;
        private readonly ReaderWriterLockSlim _hardwareLock;
        /// <summary>
        /// Typed as object and only handed on to new HardwareService instances.
        /// </summary>
        private readonly object _hardwareLogger;
        /// <summary>
        /// Makes the dongle version read, child enumeration and child information read on one
        /// instance run one at a time.
        /// </summary>
        private readonly object _bridgeEDeviceLock = new object();

        /// <summary>
        /// Only hardwareService is required. When hardwareLock is null, dongle calls reuse that
        /// same service instead of building their own.
        /// </summary>
        public FirmwareOperationService(HardwareService hardwareService, ReaderWriterLockSlim hardwareLock = null, object hardwareLogger = null)
        {
            _hardwareService = hardwareService ?? throw new ArgumentNullException(nameof(hardwareService));
            _hardwareLock = hardwareLock;
            _hardwareLogger = hardwareLogger;
        }

        /// <summary>
        /// With no lock, returns the shared service. With a lock, builds a new HardwareService on
        /// that lock for each call and substitutes a fresh object when no logger was given.
        /// </summary>
        private HardwareService CreateBridgeEHardwareService()
        {
            if (_hardwareLock == null)
            {
                return _hardwareService;
            }

            return new HardwareService(_hardwareLock, _hardwareLogger ?? new object());
        }

        /// <summary>
        /// Runs the blocking read on the thread pool. Cancellation is checked only before and after
        /// the read, so a cancel that arrives during the read discards its result and throws
        /// OperationCanceledException. A token that is already cancelled before Task.Run starts
        /// cancels the task without running the read.
        /// </summary>
        public Task<DeviceInformationResult> TryGetDeviceInformationAsync(string deviceInstancePath, byte reportId, NativeApiFunction.ProductCode productCode, CancellationToken cancellationToken = default)
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                bool success = _hardwareService.GetDeviceInformation(deviceInstancePath, reportId, productCode, out SytemexPlusDeviceInformation information);
                cancellationToken.ThrowIfCancellationRequested();
                return new DeviceInformationResult(success, information);
            }, cancellationToken);
        }

        /// <summary>
        /// Returns true only when the driver call succeeds and yields exactly 6 bytes. Any failure
        /// before the driver call leaves macAddress as an empty array rather than null.
        /// </summary>
        public bool TryGetBridgeEDongleMacAddress(string deviceInstancePath, byte reportId, NativeApiFunction.ProductCode productCode, out byte[] macAddress)
        {
            macAddress = Array.Empty<byte>();
            if (string.IsNullOrWhiteSpace(deviceInstancePath))
            {
                return false;
            }

            if (!_hardwareService.Initialize(deviceInstancePath, reportId, productCode, out ShortBindInformation shortBind))
            {
                return false;
            }

            try
            {
                if (!_hardwareService.TryGetPlusFunctionService<IBridgeEDriverApi>(shortBind.transmissionId, out IBridgeEDriverApi api))
                {
                    return false;
                }

                return api.GetDongleMacAddress(deviceInstancePath, out macAddress) && macAddress != null && macAddress.Length == 6;
            }
            finally
            {
                // The binding is released even when the interface lookup fails. A transmission id
                // of 0 is never passed to Destroy.
                if (shortBind.transmissionId != 0)
                {
                    _hardwareService.Destroy(shortBind.transmissionId);
                }
            }
        }

        /// <summary>
        /// Performs the sequence set session, acquire session, wait, then reset user data. It
        /// returns false at the first failed step, and a null or blank path is rejected before any
        /// binding is made.
        /// </summary>
        public async Task<bool> TryExecuteResetData(string deviceInstancePath, byte reportId, NativeApiFunction.ProductCode productCode)
        {
            if (string.IsNullOrWhiteSpace(deviceInstancePath))
            {
                return false;
            }

            if (!_hardwareService.Initialize(deviceInstancePath, reportId, productCode, out ShortBindInformation shortBind))
            {
                return false;
            }

            try
            {
                if (!_hardwareService.TryGetPlusFunctionService<IDriverApi>(shortBind.transmissionId, out IDriverApi api))
                {
                    return false;
                }

                var eahpApi = api.GetEahpApi();
                var random = new Random();
                // Random.Next(1, int.MaxValue) yields a value from 1 to 2147483646. The value is
                // always positive, so the cast to uint keeps it unchanged and the session id is
                // never 0.
                uint sessionId = (uint)random.Next(1, int.MaxValue);
                if (!eahpApi.SetSession(sessionId).IsSuccess)
                {
                    return false;
                }

                var (sessionAcquireResult, sessionStatus) = eahpApi.AcquireSession();
                // Acquisition counts only if it succeeded, a status came back, and the api still
                // reports the id just set. For example, setting 12345 but reading back 999 returns
                // false.
                if (!sessionAcquireResult.IsSuccess || !sessionStatus.HasValue || eahpApi.SessionId != sessionId)
                {
                    return false;
                }

                // Waits 3000 ms between acquiring the session and resetting. The binding stays
                // open for the whole wait because the finally block runs only after the reset
                // call.
                await Task.Delay(3000);
                return eahpApi.ResetData(0, EahpResetType.UserData).IsSuccess;
            }
            finally
            {
                if (shortBind.transmissionId != 0)
                {
                    _hardwareService.Destroy(shortBind.transmissionId);
                }
            }
        }

        /// <summary>
        /// A null parameters argument faults the returned task with ArgumentNullException. A token
        /// that is already cancelled returns false instead of throwing. Exceptions from UpdateFw,
        /// including cancellation, propagate to the caller.
        /// </summary>
        public async Task<bool> UpdateHidAsync(HidUpdater.UpdateParameters parameters, Action<double> callback = null, CancellationToken cancellationToken = default)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            return await Task.Run(async () =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                // The parameters carry the product code as a number, and it is cast to the enum
                // that Initialize expects.
                NativeApiFunction.ProductCode productCode = (NativeApiFunction.ProductCode)parameters.ProductCode;

                if (!_hardwareService.Initialize(parameters.DeviceId, parameters.ReportId, productCode, out ShortBindInformation shortBind))
                {
                    return false;
                }
                try
                {
                    return await _hardwareService.UpdateFw(parameters, callback, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    if (shortBind.transmissionId != 0)
                    {
                        _hardwareService.Destroy(shortBind.transmissionId);
                    }
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike the HID path, no binding is opened here. OperationCanceledException from the
        /// update becomes false, while other exceptions propagate.
        /// </summary>
        public async Task<bool> UpdateBleAsync(BleUpdater.BleUpdateParameters parameters, Action<double> callback = null, CancellationToken cancellationToken = default)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            return await Task.Run(async () =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }
                try
                {
                    return await _hardwareService.UpdateFw(parameters, callback, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Always queries with the Telink_M_ER_10 product code and returns the firmware field of
        /// the information read. On any failure, version stays default.
        /// </summary>
        public bool TryGetBridgeEDongleVersion(string deviceInstancePath, byte reportId, out SemanticVersion version)
        {
            version = default;
            if (string.IsNullOrWhiteSpace(deviceInstancePath))
            {
                return false;
            }

            lock (_bridgeEDeviceLock)
            {
                if (!CreateBridgeEHardwareService().GetDeviceInformation(deviceInstancePath, reportId, NativeApiFunction.ProductCode.Telink_M_ER_10, out SytemexPlusDeviceInformation information))
                {
                    return false;
                }

                version = information.firmware;
                return true;
            }
        }

        /// <summary>
        /// Never returns null: every failure, including a zero transmission id, yields an empty
        /// list. A child is included only if its info reads, its ids pass the filters, its MAC has
        /// 6 bytes and its status reads as Connected.
        /// </summary>
        public List<BridgeEChild> GetConnectedBridgeEChildren(string deviceInstancePath, byte reportId, NativeApiFunction.ProductCode dongleProductCode, ushort childVendorId, ushort childProductId)
        {
            var children = new List<BridgeEChild>();
            if (string.IsNullOrWhiteSpace(deviceInstancePath))
            {
                return children;
            }

            lock (_bridgeEDeviceLock)
            {
                var service = CreateBridgeEHardwareService();
                if (!service.Initialize(deviceInstancePath, reportId, dongleProductCode, out ShortBindInformation shortBind) ||
                    shortBind.transmissionId == 0)
                {
                    return children;
                }

                try
                {
                    if (!service.TryGetPlusFunctionService<IBridgeEDriverApi>(shortBind.transmissionId, out IBridgeEDriverApi api))
                    {
                        return children;
                    }

                    // Counts of 0 and 255 are both treated as nothing to enumerate. A count of 3,
                    // for example, queries indexes 0, 1 and 2.
                    if (!api.GetPairedDeviceCount(deviceInstancePath, out byte pairedCount) || pairedCount == 0 || pairedCount == 255)
                    {
                        return children;
                    }

                    // Because count is at most 254 here, the byte counter stops at 254 and does
                    // not wrap.
                    for (byte i = 0; i < pairedCount; i++)
                    {
                        if (!api.GetPairedDeviceInfo(deviceInstancePath, i, out NativeApiFunction.TelinkPairedDeviceInfo info))
                        {
                            continue;
                        }

                        // A zero vendor or product id disables that filter, so passing 0 for both
                        // keeps every paired child.
                        if (childVendorId != 0 && info.vid != childVendorId)
                        {
                            continue;
                        }

                        if (childProductId != 0 && info.pid != childProductId)
                        {
                            continue;
                        }

                        if (info.mac_address == null || info.mac_address.Length != 6)
                        {
                            continue;
                        }

                        // A failed status query skips that child instead of aborting the whole
                        // enumeration.
                        if (!api.GetDeviceStatus(deviceInstancePath, info.addr_type, info.mac_address, out PowerSourceConnectionState state))
                        {
                            continue;
                        }

                        if (state != PowerSourceConnectionState.Connected)
                        {
                            continue;
                        }

                        // The MAC is cloned so that each returned child owns its own array.
                        children.Add(new BridgeEChild((byte[])info.mac_address.Clone(), info.addr_type));
                    }

                    return children;
                }
                finally
                {
                    if (shortBind.transmissionId != 0)
                    {
                        service.Destroy(shortBind.transmissionId);
                    }
                }
            }
        }

        /// <summary>
        /// Same thread-pool and cancellation handling as TryGetDeviceInformationAsync, applied to a
        /// child reached through the dongle.
        /// </summary>
        public Task<DeviceInformationResult> TryGetBridgeEChildDeviceInformationAsync(string deviceInstancePath, byte reportId, NativeApiFunction.ProductCode dongleProductCode, byte addressType, byte[] macAddress, CancellationToken cancellationToken = default)
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                bool success = TryGetBridgeEChildDeviceInformation(deviceInstancePath, reportId, dongleProductCode, addressType, macAddress, out SytemexPlusDeviceInformation information);
                cancellationToken.ThrowIfCancellationRequested();
                return new DeviceInformationResult(success, information);
            }, cancellationToken);
        }

        private bool TryGetBridgeEChildDeviceInformation(string deviceInstancePath, byte reportId, NativeApiFunction.ProductCode dongleProductCode, byte addressType, byte[] macAddress, out SytemexPlusDeviceInformation result)
        {
            result = default;
            // Rejects the request before binding when the path is blank or the MAC is missing or
            // not 6 bytes. In that case result stays default.
            if (string.IsNullOrWhiteSpace(deviceInstancePath) || macAddress == null || macAddress.Length != 6)
            {
                return false;
            }

            lock (_bridgeEDeviceLock)
            {
                var service = CreateBridgeEHardwareService();
                if (!service.Initialize(deviceInstancePath, reportId, dongleProductCode, out ShortBindInformation shortBind) ||
                    shortBind.transmissionId == 0)
                {
                    return false;
                }

                try
                {
                    if (!service.TryGetPlusFunctionService<IBridgeEDriverApi>(shortBind.transmissionId, out IBridgeEDriverApi api))
                    {
                        return false;
                    }

                    return api.GetChildDeviceInformation(macAddress, addressType, out result);
                }
                finally
                {
                    if (shortBind.transmissionId != 0)
                    {
                        service.Destroy(shortBind.transmissionId);
                    }
                }
            }
        }

        /// <summary>
        /// Cancellation is observed only before the update begins. An OperationCanceledException
        /// raised during the update becomes false, while other exceptions propagate.
        /// </summary>
        public async Task<bool> UpdateBridgeEChildAsync(BridgeEUpdater.UpdateParameters parameters, Action<double> callback = null, CancellationToken cancellationToken = default)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            return await Task.Run(async () =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                try
                {
                    var bridgeEUpdater = new BridgeEUpdater(null);
                    return await bridgeEUpdater.ExecuteUpdate(parameters, callback).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the same session, wait and reset sequence as TryExecuteResetData, but against a
        /// driver interface that the dongle API returns for the given child address type and MAC.
        /// </summary>
        public async Task<bool> TryExecuteResetDataViaBridgeE(string deviceInstancePath, byte reportId, NativeApiFunction.ProductCode dongleProductCode, byte addressType, byte[] macAddress)
        {
            if (string.IsNullOrWhiteSpace(deviceInstancePath) || macAddress == null || macAddress.Length != 6)
            {
                return false;
            }

            var service = CreateBridgeEHardwareService();
            if (!service.Initialize(deviceInstancePath, reportId, dongleProductCode, out ShortBindInformation shortBind) ||
                shortBind.transmissionId == 0)
            {
                return false;
            }

            try
            {
                if (!service.TryGetPlusFunctionService<IBridgeEDriverApi>(shortBind.transmissionId, out IBridgeEDriverApi api))
                {
                    return false;
                }

                var driverApi = api.GetDriverApi(addressType, macAddress);
                var eahpApi = driverApi.GetEahpApi();
                var random = new Random();
                uint sessionId = (uint)random.Next(1, int.MaxValue);
                if (!eahpApi.SetSession(sessionId).IsSuccess)
                {
                    return false;
                }

                var (sessionAcquireResult, sessionStatus) = eahpApi.AcquireSession();
                if (!sessionAcquireResult.IsSuccess || !sessionStatus.HasValue || eahpApi.SessionId != sessionId)
                {
                    return false;
                }

                await Task.Delay(3000);
                return eahpApi.ResetData(0, EahpResetType.UserData).IsSuccess;
            }
            finally
            {
                if (shortBind.transmissionId != 0)
                {
                    service.Destroy(shortBind.transmissionId);
                }
            }
        }
    }

    /// <summary>
    /// After Start, keeps one binding and read monitoring open on a dongle until Stop or Dispose.
    /// ConnectionChanged is raised outside the lock after a successful start, after stopping a
    /// running monitor, and after each event that changes the connected set.
    /// </summary>
    internal sealed class BridgeEChildMonitor : IDisposable
    {
        private readonly ReaderWriterLockSlim _hardwareLock;
        private readonly object _logger;
        /// <summary>
        /// Guards every mutable field below. Methods whose names end in Locked expect the caller to
        /// hold this lock.
        /// </summary>
        private readonly object _sync = new object();

        private HardwareService _service;
        private IBridgeEDriverApi _api;
        private uint _transmissionId;
        private string _donglePath = string.Empty;
        private bool _monitoring;
        /// <summary>
        /// Holds the MACs of paired children that passed the vendor and product filters at Start,
        /// in the order the dongle reported them.
        /// </summary>
        private readonly List<(byte[] mac, byte addr)> _pairedChildren = new List<(byte[], byte)>();
        /// <summary>
        /// Keys are built from the paired child's MAC, not from the event MAC. A reversed-order
        /// event therefore still maps to the same key that GetConnectedChild looks up.
        /// </summary>
        private readonly HashSet<string> _connectedMacKeys = new HashSet<string>();

        private const byte ReadMonitoringMode = 1;
        /// <summary>
        /// Passed to StartReadMonitoring together with ReadMonitoringMode, as an interval of 250
        /// ms.
        /// </summary>
        private const uint ReadMonitoringIntervalMs = 250;

        /// <summary>
        /// Stored so that the same delegate instances can be unsubscribed in StopInternalLocked.
        /// </summary>
        private Action<byte[]> _onConnected;
        private Action<byte[]> _onDisconnected;

        public event Action ConnectionChanged;

        /// <summary>
        /// Stays DateTime.MinValue until the first connect event. It is updated outside the lock
        /// for every valid connect event while started, even when the MAC matches no paired child.
        /// </summary>
        public DateTime LastChildConnectedUtc { get; private set; } = DateTime.MinValue;

        public BridgeEChildMonitor(ReaderWriterLockSlim hardwareLock, object logger)
        {
            _hardwareLock = hardwareLock ?? throw new ArgumentNullException(nameof(hardwareLock));
            _logger = logger ?? new object();
        }

        /// <summary>
        /// Written only while _sync is held, but this getter reads it without the lock.
        /// </summary>
        public bool IsStarted { get; private set; }

        public string DonglePath
        {
            get { lock (_sync) return _donglePath; }
        }

        public int PairedChildCount
        {
            get { lock (_sync) return _pairedChildren.Count; }
        }

        private static void WriteInfo(string message)
        {
        }

        /// <summary>
        /// If the monitor is already running for the same path (compared case-insensitively),
        /// returns true without refreshing or raising ConnectionChanged. Otherwise any previous
        /// session is torn down first, so calling Start with another path switches dongles. On
        /// failure, all state is reset and false is returned.
        /// </summary>
        public bool Start(string donglePath, byte reportId, NativeApiFunction.ProductCode dongleProductCode,
            ushort childVendorId, ushort childProductId)
        {
            lock (_sync)
            {
                if (IsStarted && string.Equals(_donglePath, donglePath, StringComparison.OrdinalIgnoreCase))
                {
                    return true; // already running for this dongle
                }

                StopInternalLocked();

                _service = new HardwareService(_hardwareLock, _logger);
                if (!_service.Initialize(donglePath, reportId, dongleProductCode, out ShortBindInformation shortBind) ||
                    shortBind.transmissionId == 0)
                {
                    WriteInfo("Start aborted: Initialize failed.");
                    StopInternalLocked();
                    return false;
                }

                _transmissionId = shortBind.transmissionId;
                _donglePath = donglePath;

                if (!_service.TryGetPlusFunctionService<IBridgeEDriverApi>(_transmissionId, out _api) || _api == null)
                {
                    WriteInfo("Start aborted: driver unavailable.");
                    StopInternalLocked();
                    return false;
                }

                // The paired list must be filled before the connected set is seeded, because
                // seeding iterates that list. Handlers are attached only after both are ready.
                RefreshPairedChildrenLocked(childVendorId, childProductId);
                RefreshInitialConnectedStateLocked();

                _onConnected = mac => HandleDeviceEvent(mac, true);
                _onDisconnected = mac => HandleDeviceEvent(mac, false);
                _api.DeviceConnected += _onConnected;
                _api.DeviceDisconnected += _onDisconnected;

                // Start still succeeds if polling could not begin. _monitoring records the outcome
                // so that StopReadMonitoring is called only when polling is active.
                _monitoring = _api.StartReadMonitoring(_donglePath, ReadMonitoringMode, ReadMonitoringIntervalMs);

                WriteInfo($"Started. paired={_pairedChildren.Count}, connected={_connectedMacKeys.Count}, monitoring={_monitoring}");
                // Set last, because HandleDeviceEvent ignores events while IsStarted is false.
                IsStarted = true;
            }

            // Raised after releasing _sync, so subscribers can call back into the monitor.
            ConnectionChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Raises ConnectionChanged only if a session was actually running, so repeated Stop calls
        /// stay silent.
        /// </summary>
        public void Stop()
        {
            bool wasStarted;
            lock (_sync)
            {
                wasStarted = IsStarted;
                StopInternalLocked();
            }

            if (wasStarted)
            {
                ConnectionChanged?.Invoke();
            }
        }

        /// <summary>
        /// Tears down monitoring without acquiring _sync. Caller must hold _sync.
        /// Native teardown calls are wrapped in try/catch so that a failure
        /// never breaks Start()/the next switch attempt.
        /// </summary>
        private void StopInternalLocked()
        {
            try
            {
                if (_api != null)
                {
                    // Handlers are detached before polling stops and the binding is destroyed.
                    if (_onConnected != null) _api.DeviceConnected -= _onConnected;
                    if (_onDisconnected != null) _api.DeviceDisconnected -= _onDisconnected;
                    if (_monitoring && !string.IsNullOrWhiteSpace(_donglePath))
                    {
                        try { _api.StopReadMonitoring(_donglePath); } catch { }
                    }
                }

                if (_service != null && _transmissionId != 0)
                {
                    try { _service.Destroy(_transmissionId); } catch { }
                }
            }
            catch (Exception ex)
            {
                WriteInfo("StopInternal error: " + ex.Message);
            }
            finally
            {
                // Runs even when teardown throws, so every field returns to its idle value and a
                // later Start begins from a clean state.
                _onConnected = null;
                _onDisconnected = null;
                _api = null;
                _service = null;
                _transmissionId = 0;
                _monitoring = false;
                _donglePath = string.Empty;
                _pairedChildren.Clear();
                _connectedMacKeys.Clear();
                IsStarted = false;
            }
        }

        /// <summary>
        /// Picks one paired child currently in Connected state (for display/update use).
        /// </summary>
        public bool GetConnectedChild(out int count, out byte[] macAddress, out byte addressType)
        {
            lock (_sync)
            {
                macAddress = Array.Empty<byte>();
                addressType = 0;
                // count is the size of the connected set. Keys are only added for paired children
                // and are cleared together with the list, so a count of 0 coincides with a false
                // return.
                count = _connectedMacKeys.Count;

                // Returns the first connected child in paired-list order, with a cloned MAC so the
                // caller cannot alter the stored one.
                foreach (var child in _pairedChildren)
                {
                    string key = MacKey(child.mac);
                    if (_connectedMacKeys.Contains(key))
                    {
                        macAddress = (byte[])child.mac.Clone();
                        addressType = child.addr;
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Reads the connected child's device info, retrying until it reports a
        /// non-zero firmware version or the attempts run out.
        /// Worker-thread only (blocks for each call plus sleeps).
        /// </summary>
        public bool TryGetChildInformation(byte[] macAddress, byte addressType, out SytemexPlusDeviceInformation result)
        {
            result = default;
            IBridgeEDriverApi api;
            lock (_sync)
            {
                // The api reference is captured under the lock but used outside it, so the lock is
                // not held across up to 16 blocking calls and sleeps.
                if (!IsStarted || _api == null || macAddress == null || macAddress.Length != 6)
                {
                    return false;
                }
                api = _api;
            }

            // With 16 attempts and a 300 ms sleep between them, a child that never reports
            // firmware costs 15 × 300 = 4500 ms of sleep plus the time of the calls themselves.
            const int maxAttempts = 16;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    bool ok = api.GetChildDeviceInformation(macAddress, addressType, out result);
                    // A firmware of 0.0.0 is treated as not ready yet, so the read is retried even
                    // if the call itself reported success.
                    bool fwZero = result.firmware.major == 0 && result.firmware.minor == 0 && result.firmware.patch == 0;
                    WriteInfo($"child info (attempt {attempt}/{maxAttempts}): ok={ok}, fw={result.firmware.major}.{result.firmware.minor}.{result.firmware.patch}, batteryPresent={result.powerState.batteryPresent}, batteryLevel={result.powerState.batteryLevel}");
                    if (ok && !fwZero)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    WriteInfo($"TryGetChildInformation error (attempt {attempt}/{maxAttempts}): {ex.Message}");
                }

                if (attempt < maxAttempts)
                {
                    System.Threading.Thread.Sleep(300);
                }
            }

            return false;
        }

        /// <summary>
        /// Re-reads the dongle's paired-children list, filtered by vendor/product id.
        /// </summary>
        private void RefreshPairedChildrenLocked(ushort childVendorId, ushort childProductId)
        {
            _pairedChildren.Clear();
            if (_api == null || string.IsNullOrWhiteSpace(_donglePath))
            {
                return;
            }

            // As in GetConnectedBridgeEChildren, counts of 0 and 255 leave the list empty.
            if (!_api.GetPairedDeviceCount(_donglePath, out byte count) || count == 0 || count == 255)
            {
                return;
            }

            for (byte i = 0; i < count; i++)
            {
                if (!_api.GetPairedDeviceInfo(_donglePath, i, out NativeApiFunction.TelinkPairedDeviceInfo info))
                {
                    continue;
                }

                if (childVendorId != 0 && info.vid != childVendorId)
                {
                    continue;
                }

                if (childProductId != 0 && info.pid != childProductId)
                {
                    continue;
                }

                if (info.mac_address == null || info.mac_address.Length != 6)
                {
                    continue;
                }

                // Each stored MAC is cloned so that it does not share an array with the driver's
                // info.
                _pairedChildren.Add(((byte[])info.mac_address.Clone(), info.addr_type));
            }
        }

        /// <summary>
        /// Seeds the connected set from the dongle's current status for every paired child.
        /// </summary>
        private void RefreshInitialConnectedStateLocked()
        {
            _connectedMacKeys.Clear();

            if (_api == null)
            {
                return;
            }

            foreach (var child in _pairedChildren)
            {
                // A child whose status cannot be read is left out of the connected set until a
                // connect event adds it.
                if (!_api.GetDeviceStatus(_donglePath, child.addr, child.mac, out PowerSourceConnectionState state))
                {
                    continue;
                }

                if (state == PowerSourceConnectionState.Connected)
                {
                    _connectedMacKeys.Add(MacKey(child.mac));
                }
            }
        }

        /// <summary>
        /// Matches the event MAC against each paired child's MAC and updates the connected set.
        /// </summary>
        private void HandleDeviceEvent(byte[] eventMac, bool isConnected)
        {
            bool changed = false;
            lock (_sync)
            {
                // Events that arrive while the monitor is stopped, or that carry a malformed MAC,
                // are dropped without touching the set or the timestamp.
                if (!IsStarted || eventMac == null || eventMac.Length != 6)
                {
                    return;
                }

                foreach (var child in _pairedChildren)
                {
                    if (!MacMatches(eventMac, child.mac))
                    {
                        continue;
                    }

                    string key = MacKey(child.mac);
                    // changed is true only when the set actually changes. A duplicate connect
                    // event makes Add return false, and a disconnect for an absent key makes
                    // Remove return false, so neither raises ConnectionChanged.
                    changed = isConnected ? _connectedMacKeys.Add(key) : _connectedMacKeys.Remove(key);
                    break;
                }
            }

            if (isConnected)
            {
                LastChildConnectedUtc = DateTime.UtcNow;
            }

            if (changed)
            {
                WriteInfo("Connection event: " + (isConnected ? "Connected" : "Disconnected") + " " + BitConverter.ToString(eventMac));
                ConnectionChanged?.Invoke();
            }
        }

        private static string MacKey(byte[] mac)
        {
            // BitConverter.ToString formats bytes as upper-case hex joined by dashes. For example,
            // bytes 1A 2B 3C 4D 5E 6F produce "1A-2B-3C-4D-5E-6F".
            return BitConverter.ToString(mac);
        }

        /// <summary>
        /// Matches the event MAC against a paired child's raw MAC in both byte orders.
        /// </summary>
        private static bool MacMatches(byte[] a, byte[] rawPaired)
        {
            // Any array that is null or not exactly 6 bytes never matches.
            if (a == null || a.Length != 6 || rawPaired == null || rawPaired.Length != 6)
            {
                return false;
            }

            // Both orders are checked in one pass. For example, a = 01 02 03 04 05 06 against
            // rawPaired = 06 05 04 03 02 01 leaves same false but reversed true, so the two match.
            bool same = true, reversed = true;
            for (int i = 0; i < 6; i++)
            {
                if (a[i] != rawPaired[i]) same = false;
                if (a[i] != rawPaired[5 - i]) reversed = false;
            }

            return same || reversed;
        }

        public void Dispose()
        {
            // Disposing behaves exactly like Stop, including raising ConnectionChanged if a
            // session was running.
            Stop();
        }
    }
}
