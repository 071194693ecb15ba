using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10.pairing
{
    public class PairingController : IPairingController, IDisposable
    {
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private readonly IBridgeEApiBase _apiBase;
        private readonly uint _transmissionId;

        public PairingController(IBridgeEApiBase apiBase, uint transmissionId)
        {
            _apiBase = apiBase;
            _transmissionId = transmissionId;
        }

        public event Action<string> LogMessage;
        public event Action<List<DetectedDevice>> DevicesDetected;
        public event Action<PairingEventType, object> PairingUpdate;
        public event Action<string> StatusChanged;
        public event Action<string> ErrorOccurred;

        private void Log(string message, [CallerMemberName] string memberName = "")
        {
            LogWithTag(memberName, message);
        }

        private void LogWithTag(string tag, string message)
        {
            LogMessage?.Invoke($"[{tag}] {message}");
        }

        private BridgeEPairingState _pairingManager;
        private string _deviceInstancePath;
        private CancellationTokenSource _scanCts;
        private bool _isRunning = false;
        private bool _isScanning = false;
        private System.Threading.Timer _scanTimer = null;
        private const int SCAN_TIMEOUT_SECONDS = 120;
        private const int GET_PINCODE_DELAY_MS = 5000;
        private TaskCompletionSource<bool> _pairingBeginTcs;

        public bool IsRunning => _isRunning;
        public bool IsScanning => _isScanning;
        public List<DetectedDevice> DetectedDevices => _pairingManager?.GetDetectedDevices() ?? new List<DetectedDevice>();

        private static ElApiErrorCode ToErrorCode(bool success)
            => success ? ElApiErrorCode.Success : ElApiErrorCode.InvalidStatus;
        public async Task<bool> StartPairingAsync(string devicePath, NativeApiFunction.ProductCode productCode)
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_isRunning)
                {
                    Log("Pairing already in progress");
                    return false;
                }

                if (string.IsNullOrWhiteSpace(devicePath) || _transmissionId == 0)
                {
                    Log("Invalid device path or transmission ID");
                    StatusChanged?.Invoke("Initialization failed");
                    ErrorOccurred?.Invoke("Device initialization failed");
                    return false;
                }

                // A manager left by an earlier attempt is stopped and cleaned up before it is replaced.
                if (_pairingManager != null) await StopPairingCoreAsync().ConfigureAwait(false);

                _deviceInstancePath = devicePath;
                _isRunning = true;
                _isScanning = false;
                StatusChanged?.Invoke("Initializing...");

                try
                {
                    var pairingManager = new BridgeEPairingState(_apiBase);
                    _pairingManager = pairingManager;

                    SetupEventHandlers();

                    StatusChanged?.Invoke("Using shared callback...");

                    StatusChanged?.Invoke("Starting monitor...");
                    var monitorError = ToErrorCode(pairingManager.StartMonitoring(_deviceInstancePath, _transmissionId, 1, 250u));
                    if (monitorError != ElApiErrorCode.Success)
                    {
                        Log($"Failed to start monitoring: error 0x{monitorError:X8}");
                        ErrorOccurred?.Invoke($"Monitoring start failed: 0x{monitorError:X8}");
                        await StopPairingCoreAsync().ConfigureAwait(false);
                        return false;
                    }

                    await pairingManager.StopScanAsync(_deviceInstancePath, _transmissionId).ConfigureAwait(false);
                    await Task.Delay(500).ConfigureAwait(false);

                    StatusChanged?.Invoke("Scanning for devices...");
                    var scanError = ToErrorCode(await pairingManager.StartScanAsync(_deviceInstancePath, _transmissionId).ConfigureAwait(false));
                    if (scanError != ElApiErrorCode.Success)
                    {
                        Log($"Failed to start scan: error 0x{scanError:X8}");
                        ErrorOccurred?.Invoke($"Scan start failed: 0x{scanError:X8}");
                        await StopPairingCoreAsync().ConfigureAwait(false);
                        return false;
                    }
                    _isScanning = true;

                    _scanTimer?.Dispose();
                    _scanTimer = new System.Threading.Timer(_ =>
                    {
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                LogWithTag("StartPairingAsync", "Scan timeout reached (120 seconds) - stopping scan automatically");
                                await StopScanAsync().ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                LogWithTag("StartPairingAsync", $"Error during auto-stop: {ex.Message}");
                            }
                        });
                    }, null, TimeSpan.FromSeconds(SCAN_TIMEOUT_SECONDS), System.Threading.Timeout.InfiniteTimeSpan);

                    StatusChanged?.Invoke($"Scanning - will auto-stop in {SCAN_TIMEOUT_SECONDS} seconds...");
                    return true;
                }
                catch (Exception ex)
                {
                    Log("Error during pairing start: " + ex.Message);
                    ErrorOccurred?.Invoke("Pairing start error: " + ex.Message);
                    await StopPairingCoreAsync().ConfigureAwait(false);
                    return false;
                }
            }
            finally
            {
                _gate.Release();
            }
        }

        internal void HandleProtocolEvent(byte opcode, byte dataLength, byte cmd, byte[] data)
        {
            if (cmd == 0x0C) // CMD_SMP_PAIRING_BEGIN
            {
                _pairingBeginTcs?.TrySetResult(true);
                LogWithTag("HandleProtocolEvent", "CMD_SMP_PAIRING_BEGIN received");
            }
            _pairingManager?.HandleProtocolEvent(opcode, dataLength, cmd, data);
        }

        private async Task<bool> StopScanAsync()
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_scanTimer == null)
                {
                    Log("Scan is not running (timer is null)");
                    return false;
                }

                _scanTimer?.Dispose();
                _scanTimer = null;

                if (_pairingManager == null || _transmissionId <= 0 || string.IsNullOrWhiteSpace(_deviceInstancePath))
                {
                    Log("No active scan to stop");
                    return false;
                }

                try
                {
                    StatusChanged?.Invoke("Stopping scan...");
                    var scanStopError = ToErrorCode(await _pairingManager.StopScanAsync(_deviceInstancePath, _transmissionId).ConfigureAwait(false));

                    _isScanning = false;

                    if (scanStopError == ElApiErrorCode.Success)
                    {
                        Log("Scan stopped successfully");
                        var devices = _pairingManager.GetDetectedDevices();
                        StatusChanged?.Invoke($"Scan stopped - {devices.Count} device(s) found");
                        return true;
                    }
                    else
                    {
                        Log($"Failed to stop scan: error 0x{scanStopError:X8}");
                        ErrorOccurred?.Invoke($"Scan stop failed: 0x{scanStopError:X8}");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Log("Error stopping scan: " + ex.Message);
                    ErrorOccurred?.Invoke("Scan stop error: " + ex.Message);
                    _isScanning = false;
                    return false;
                }
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task StopPairingAsync(NativeApiFunction.ProductCode productCode)
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await StopPairingCoreAsync().ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }

        private async Task StopPairingCoreAsync()
        {
            if (_isScanning && _pairingManager != null && _transmissionId > 0 && !string.IsNullOrWhiteSpace(_deviceInstancePath))
            {
                try
                {
                    Log("Stopping scan before pairing stop...", "StopPairingAsync");
                    await _pairingManager.StopScanAsync(_deviceInstancePath, _transmissionId).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log("Error stopping scan before pairing stop: " + ex.Message, "StopPairingAsync");
                }
            }

            _isRunning = false;
            _isScanning = false;

            _scanTimer?.Dispose();
            _scanTimer = null;

            _scanCts?.Cancel();
            _scanCts?.Dispose();
            _scanCts = null;

            if (_pairingManager != null && _transmissionId > 0 && !string.IsNullOrWhiteSpace(_deviceInstancePath))
            {
                try
                {
                    _pairingManager.StopMonitoring(_deviceInstancePath, _transmissionId);
                }
                catch (Exception ex)
                {
                    Log("Error stopping monitor: " + ex.Message, "StopPairingAsync");
                }

                try
                {
                    _pairingManager.Cleanup();
                }
                catch (Exception ex)
                {
                    Log("Error cleaning up pairing manager: " + ex.Message, "StopPairingAsync");
                }
            }

            _pairingManager = null;
            _deviceInstancePath = null;

            StatusChanged?.Invoke("Stopped");
            Log("Pairing stopped", "StopPairingAsync");
            await Task.CompletedTask;
        }

        public async Task<bool> PairWithDeviceAsync(string macAddressString, NativeApiFunction.ProductCode productCode, PairingDeviceType deviceType)
        {
            // Held for the whole flow, so a stop waits for it instead of clearing the path and the
            // manager under it.
            await _gate.WaitAsync().ConfigureAwait(false);
            if (_pairingManager == null || _transmissionId <= 0 || string.IsNullOrWhiteSpace(_deviceInstancePath))
            {
                Log("Pairing not initialized");
                _gate.Release();
                return false;
            }

            var pairingManager = _pairingManager;
            if (pairingManager == null)
            {
                Log("Pairing manager reference lost");
                _gate.Release();
                return false;
            }

            try
            {
                Log($"Ensuring scan is stopped before {deviceType} pairing...");
                if (_scanTimer != null)
                {
                    _scanTimer.Dispose();
                    _scanTimer = null;
                }

                if (!MacAddressHelper.TryParse(macAddressString, out var macBytes))
                {
                    Log("Invalid MAC address format: " + macAddressString);
                    _isRunning = false;
                    await LogAndTryStopScanAsync("PairWithDeviceAsync", productCode).ConfigureAwait(false);
                    return false;
                }

                Log($"Starting {deviceType} pairing with device: {macAddressString}");
                StatusChanged?.Invoke($"{deviceType} pairing in progress...");

                // CMD_SMP_PAIRING_BEGIN(0x0C) を待つためのTCSを準備
                _pairingBeginTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                var pairingError = ToErrorCode(pairingManager.StartPairing(_deviceInstancePath, _transmissionId, macBytes, deviceType));
                if (pairingError != ElApiErrorCode.Success)
                {
                    Log($"Failed to start {deviceType} pairing: error 0x{pairingError:X8}");
                    _pairingBeginTcs = null;
                    _isRunning = false;
                    await LogAndTryStopScanAsync("PairWithDeviceAsync", productCode).ConfigureAwait(false);
                    return false;
                }

                var beginReceived = await WaitForPairingBeginAsync(GET_PINCODE_DELAY_MS).ConfigureAwait(false);
                if (!beginReceived)
                {
                    Log($"CMD_SMP_PAIRING_BEGIN was not received within {GET_PINCODE_DELAY_MS} ms. Continuing.");
                }
                _pairingBeginTcs = null;

                var pinCodeTypeName = deviceType == PairingDeviceType.Keyboard ? "6-digit PIN code" : "PIN code";
                Log($"Requesting {pinCodeTypeName}...");
                StatusChanged?.Invoke("Requesting PIN code...");

                var pinCodeError = ToErrorCode(pairingManager.GetPinCode(_deviceInstancePath, _transmissionId, 1, macBytes, out var pinCode));
                if (pinCodeError != ElApiErrorCode.Success)
                {
                    Log($"Failed to request PIN code: error 0x{pinCodeError:X8}");
                    _isRunning = false;
                    await LogAndTryStopScanAsync("PairWithDeviceAsync", productCode).ConfigureAwait(false);
                    return false;
                }

                if (pinCode == 0)
                {
                    Log($"{pinCodeTypeName} not received");
                    StatusChanged?.Invoke("PIN code not received");
                    _isRunning = false;
                    await LogAndTryStopScanAsync("PairWithDeviceAsync", productCode).ConfigureAwait(false);
                    return false;
                }

                _isScanning = false;
                var scanStopForPinError = ToErrorCode(await pairingManager.StopScanAsync(_deviceInstancePath, _transmissionId).ConfigureAwait(false));
                Log(scanStopForPinError == ElApiErrorCode.Success
                    ? "Scan stopped successfully"
                    : $"Warning: StopScan returned error 0x{scanStopForPinError:X8} (continuing anyway)");

                bool inputHandled = false;

                if (deviceType == PairingDeviceType.Keyboard)
                {
                    int firstDigit = pairingManager.GetPinDigitAt(0);
                    StatusChanged?.Invoke($"Enter digit 1/6: {firstDigit}");
                }

                Log($"Switching to Interrupt mode for {deviceType} input...");
                StatusChanged?.Invoke(deviceType == PairingDeviceType.Keyboard ? "Keyboard input mode..." : "Mouse input mode...");

                if (deviceType == PairingDeviceType.Keyboard)
                {
                    inputHandled = await HandleKeyboardInputAsync(pairingManager);
                }
                else
                {
                    inputHandled = await HandleMouseInputAsync(pairingManager);
                }

                if (!inputHandled)
                {
                    _isRunning = false;
                    return false;
                }

                var confirmMessage = deviceType == PairingDeviceType.Keyboard
                    ? "Waiting for Enter key..."
                    : "Waiting for confirmation... (Press Button1 + Button2)";
                StatusChanged?.Invoke(confirmMessage);

                // Enter(またはButton1+2)完了まで待つ結果判定を後段に進めないことが目的。
                if (!await pairingManager.WaitForKeypressCompletionAsync(timeoutSeconds: 30))
                {
                    Log("Confirmation timeout");
                    StatusChanged?.Invoke(deviceType == PairingDeviceType.Keyboard ? "Enter timeout" : "Confirmation timeout");
                    _isRunning = false;
                    return false;
                }

                Log($"Waiting for {deviceType} pairing result...");
                StatusChanged?.Invoke("Waiting for result...");

                bool pairingSuccess = pairingManager.WaitForPairingResult(10);

                if (pairingSuccess)
                {
                    Log($"*** {deviceType.ToString().ToUpper()} PAIRING SUCCESS ***");
                    StatusChanged?.Invoke($"{deviceType} pairing successful");

                    pairingManager.WaitForSecurityDone(5);
                }
                else
                {
                    Log($"*** {deviceType.ToString().ToUpper()} PAIRING FAILED ***");
                    StatusChanged?.Invoke($"{deviceType} pairing failed");
                }

                await LogAndTryStopScanAsync("PairWithDeviceAsync", productCode).ConfigureAwait(false);

                _pairingBeginTcs = null;
                _isRunning = false;
                StatusChanged?.Invoke("Ready");

                return pairingSuccess;
            }
            catch (Exception ex)
            {
                Log($"Error during {deviceType} pairing: {ex.Message}");
                StatusChanged?.Invoke("Error: " + ex.Message);
                _isRunning = false;
                _isScanning = false;
                _pairingBeginTcs = null;
                await LogAndTryStopScanAsync("PairWithDeviceAsync", productCode).ConfigureAwait(false);
                await Task.Delay(500);
                StatusChanged?.Invoke("Ready");
                return false;
            }
            finally
            {
                _gate.Release();
            }
        }

        private async Task<bool> HandleKeyboardInputAsync(BridgeEPairingState pairingManager)
        {
            StatusChanged?.Invoke("Waiting for keyboard input (6 digits)...");
            int digitIndex = 0;

            while (digitIndex < 6)
            {
                int expectedDigit = pairingManager.GetPinDigitAt(digitIndex);
                StatusChanged?.Invoke($"Enter digit {digitIndex + 1}/6: {expectedDigit}");

                if (!await pairingManager.WaitForKeyboardDigitAsync(digitIndex, timeoutSeconds: 30))
                {
                    Log($"Digit {digitIndex + 1} input failed");
                    StatusChanged?.Invoke("Keyboard input timeout/error");
                    return false;
                }

                if (digitIndex < 5)
                {
                    int nextDigit = pairingManager.GetPinDigitAt(digitIndex + 1);
                    StatusChanged?.Invoke($"Enter digit {digitIndex + 2}/6: {nextDigit}");
                }
                else
                {
                    StatusChanged?.Invoke("Press Enter to confirm");
                }

                digitIndex++;
            }

            return true;
        }

        private async Task<bool> HandleMouseInputAsync(BridgeEPairingState pairingManager)
        {
            StatusChanged?.Invoke("Waiting for keypress input (12 bits)...");

            int prevCount = 0;
            for (int i = 11; i >= 0; i--)
            {
                StatusChanged?.Invoke($"Keypress: {12 - i}/12");

                if (!await pairingManager.WaitForKeypressAsync(prevCount, timeoutSeconds: 30))
                {
                    Log($"TIMEOUT or ERROR");
                    StatusChanged?.Invoke("Keypress timeout");
                    return false;
                }

                prevCount++;
            }

            return true;
        }

        public Task<bool> UnpairDeviceAsync(string macAddressString, NativeApiFunction.ProductCode productCode)
        {
            if (_pairingManager == null || _transmissionId <= 0 || string.IsNullOrWhiteSpace(_deviceInstancePath))
            {
                Log("Pairing manager is not initialized");
                return Task.FromResult(false);
            }

            if (!MacAddressHelper.TryParse(macAddressString, out var macBytes))
            {
                Log("Invalid MAC address format: " + macAddressString);
                return Task.FromResult(false);
            }

            try
            {
                StatusChanged?.Invoke("Unpairing device...");
                var unpairError = ToErrorCode(UnpairDevice(_deviceInstancePath, macBytes, 0));

                if (unpairError != ElApiErrorCode.Success)
                {
                    Log($"Unpair command failed: error 0x{unpairError:X8}");
                    StatusChanged?.Invoke("Unpair failed");
                    return Task.FromResult(false);
                }

                StatusChanged?.Invoke("Unpaired");
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                Log("Error during unpair: " + ex.Message);
                StatusChanged?.Invoke("Unpair error");
                return Task.FromResult(false);
            }
        }

        public bool UnpairDevice(string deviceInstancePath, byte[] macAddress, byte addrType = 0x00)
        {
            if (macAddress == null || macAddress.Length != 6)
            {
                Log("Invalid MAC address");
                return false;
            }

            var macStr = MacAddressHelper.FormatColonSeparated(macAddress, true);
            Log($"Unpairing device: {(string.IsNullOrEmpty(macStr) ? "Invalid MAC" : macStr)}");

            byte[] unpairDataBuf = new byte[7];
            unpairDataBuf[0] = addrType;
            Array.Copy(macAddress, 0, unpairDataBuf, 1, 6);

            if (!_apiBase.DongleUnpair(deviceInstancePath, _transmissionId, unpairDataBuf))
            {
                Log("Failed to unpair");
                return false;
            }

            Log("Device unpaired successfully");
            return true;
        }

        private void SetupEventHandlers()
        {
            if (_pairingManager == null) return;

            _pairingManager.LogMessage += (message) => LogWithTag("SetupEventHandlers", message);

            _pairingManager.DevicesDetected += (detectedDevices) =>
            {
                DevicesDetected?.Invoke(detectedDevices);

                LogWithTag("SetupEventHandlers", $"Detected {detectedDevices.Count} device(s)");
                foreach (var device in detectedDevices)
                {
                    LogWithTag("SetupEventHandlers", $"  - {MacAddressHelper.FormatMacAddress(device.MacAddress, separator: ":")}");
                }
            };

            _pairingManager.PairingUpdate += (type, data) =>
            {
                PairingUpdate?.Invoke(type, data);
            };

            _pairingManager.DeviceConnected += (macAddr, addrType) =>
            {
                var macStr = BitConverter.ToString(macAddr).Replace("-", ":");
                LogWithTag("SetupEventHandlers", $"Device connected: {macStr}");
            };

            _pairingManager.DeviceDisconnected += (macAddr, addrType) =>
            {
                var macStr = BitConverter.ToString(macAddr).Replace("-", ":");
                LogWithTag("SetupEventHandlers", $"Device disconnected: {macStr}");
            };
        }

        public void Dispose()
        {
            // Stops monitoring and cleans up a pairing manager that is still active.
            if (_pairingManager != null) StopPairingCoreAsync().GetAwaiter().GetResult();
            _pairingBeginTcs?.TrySetCanceled();
            _pairingBeginTcs = null;
            _scanTimer?.Dispose();
            _scanTimer = null;
            _scanCts?.Dispose();
            _scanCts = null;
            _gate?.Dispose();
        }

        private async Task<bool> WaitForPairingBeginAsync(int timeoutMs)
        {
            var tcs = _pairingBeginTcs;
            if (tcs == null)
                return false;

            var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)).ConfigureAwait(false);
            return completed == tcs.Task && tcs.Task.Status == TaskStatus.RanToCompletion && tcs.Task.Result;
        }

        private async Task LogAndTryStopScanAsync(string tag, NativeApiFunction.ProductCode productCode)
        {
            try
            {
                _isScanning = false;

                if (_pairingManager == null || _transmissionId <= 0 || string.IsNullOrWhiteSpace(_deviceInstancePath))
                {
                    LogWithTag(tag, "StopScan skipped (not initialized)");
                    return;
                }

                var stopError = ToErrorCode(await _pairingManager.StopScanAsync(_deviceInstancePath, _transmissionId).ConfigureAwait(false));
                LogWithTag(tag, stopError == ElApiErrorCode.Success
                    ? "Scan stopped successfully"
                    : $"Warning: StopScan returned error 0x{stopError:X8} (continuing anyway)");
            }
            catch (Exception ex)
            {
                LogWithTag(tag, $"StopScan failed (ignored): {ex.Message}");
            }
        }
    }

    public class PinCodeEventData
    {
        public ushort PinCode { get; set; }
        public int PinCode6Digit { get; set; }
        public byte AddressType { get; set; }
        public PairingDeviceType DeviceType { get; set; }
        public byte[] MacAddress { get; set; } = Array.Empty<byte>();
    }

    public class KeyboardDigitProgressData
    {
        public int CurrentDigit { get; set; }
        public int TotalDigits { get; set; } = 6;
        public int NextDisplayDigit { get; set; } // 次に表示すべき桁
        public string EnteredDigits { get; set; } = ""; // 入力済み桁（例：【3】 → "3"）
    }
}
