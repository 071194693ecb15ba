/*
 * Tracks one BLE dongle's scan and pairing session. HandleProtocolEvent decodes command bytes from
 * the dongle's event stream, updates a single shared PairingState under _stateLock, and
 * republishes progress through the public events. Scanning keeps each advertising report twice: in
 * a live per-MAC device map and in a raw byte buffer that StopScanAsync cuts into 37-byte packets
 * to rebuild the final list. StartPairing resets the state and sends the pair request, GetPinCode
 * fetches and splits the PIN, and the wait methods then watch flags that the handler sets. The
 * synchronous waits sleep on _stateLock with Monitor.Wait and wake on PulseAll, while the async
 * keypress waits sleep on a one-slot semaphore that the same handler releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10.pairing
{
    // BridgeE 페어링 및 스캔 상태 및 컨텍스트 관리 객체이다
    public class BridgeEPairingState
    {
        // pairing keypress timeout (30 seconds)
        private const int KEYPRESS_TIMEOUT_SEC = 30;

        // keypress 입력 횟수 constants
        private const int KEYPRESS_COUNT_KEYBOARD = 6;

        /// <summary>
        /// Size of one advertising report. ProcessAdvertiseData cuts the accumulated raw buffer
        /// into slices of this length, so an 80-byte buffer yields two packets (bytes 0–36 and
        /// 37–73) and its last 6 bytes are dropped.
        /// </summary>
        private const int BLE_ADV_PACKET_LEN = 37;

        private const int MIN_ADV_PACKET_LEN = 6;

        // base API 래퍼 필드이다
        private readonly IBridgeEApiBase _apiBase;

        // 디바이스 검색 리스트 업데이트 이벤트이다
        public event Action<List<DetectedDevice>> DevicesDetected;

        // 로그 메시지 이벤트이다
        public event Action<string> LogMessage;

        // 페어링 이벤트 이벤트이다
        public event Action<PairingEventType, object> PairingUpdate;

        // 디바이스 연결 이벤트이다
        public event Action<byte[], byte> DeviceConnected;

        // 디바이스 연결 해제 이벤트이다
        public event Action<byte[], byte> DeviceDisconnected;

        // 데이터 관찰용 이벤트이다
        public event Action<byte[]> DataReceived;

        // 호출한 멤버 이름을 태그로 붙여 로그를 남기는 함수이다
        private void Log(string message, [CallerMemberName] string memberName = "")
        {
            // CallerMemberName fills in the calling method's name, so a call from
            // HandleConnectEvent is logged as "[HandleConnectEvent] ...".
            LogWithTag(memberName, message);
        }

        // 태그를 붙여 로그 메시지 이벤트를 발생시키는 함수이다
        private void LogWithTag(string tag, string message)
        {
            // With no LogMessage subscriber the message is silently discarded.
            LogMessage?.Invoke("[" + tag + "] " + message);
        }

        /// <summary>
        /// The single mutable session record shared by the protocol handler, the scan methods and
        /// the wait methods. The field is readonly and never replaced; StartPairing and
        /// StartScanAsync only clear or reassign its members.
        /// </summary>
        private readonly PairingState _state = new PairingState();
        /// <summary>
        /// Guards _state and also serves as the monitor that WaitForPairingResult and
        /// WaitForSecurityDone sleep on. The handler's PulseAll calls work only because they run
        /// while holding this same lock.
        /// </summary>
        private readonly object _stateLock = new object();

        /// <summary>
        /// Starts at 0 with a maximum of 1, so it works as an auto-reset wake-up flag, not a
        /// counter. Several keypress events that arrive before anyone waits collapse into one
        /// signal. Waiters must therefore compare KeypressCount themselves rather than count
        /// signals. The events that end a wait (clear, completed, timeout, pairing failure)
        /// signal it too, so a sleeping waiter sees them at once.
        /// </summary>
        private readonly SemaphoreSlim _keypressSemaphore = new SemaphoreSlim(0, 1);

        // 콜백 파라미터 포인터
        private IntPtr _callbackParamPtr = IntPtr.Zero;

        // 생성자이다
        public BridgeEPairingState(IBridgeEApiBase service)
        {
            // Every dongle command (scan, pair, PIN, monitoring) goes through this wrapper.
            _apiBase = service;
        }

        // Cleanup 함수이다
        public void Cleanup()
        {
            // free the allocated callback param memory
            if (_callbackParamPtr != IntPtr.Zero)
            {
                try
                {
                    // Releases the unmanaged block. A failure is logged instead of thrown, so
                    // Cleanup never fails its caller.
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(_callbackParamPtr);
                }
                catch (Exception ex)
                {
                    Log($"Error freeing callback memory: {ex.Message}");
                }
                // The pointer is zeroed even after a failed free, so a repeated Cleanup call skips
                // the free instead of releasing the same block twice.
                _callbackParamPtr = IntPtr.Zero;
            }
        }

        // 프로토콜 이벤트 핸들링
        public void HandleProtocolEvent(byte opcode, byte dataLength, byte cmd, byte[] data)
        {
            // A report without payload is dropped before DataReceived and before the switch. Any
            // command that arrives with empty data therefore changes no state and wakes no waiter.
            if (data == null || data.Length == 0)
                return;

            // 데이터 관찰용 이벤트 발생
            DataReceived?.Invoke(data);

            // Every state change and every event raised below happens while this lock is held, so
            // subscribers run on the calling thread inside the lock. Because lock is re-entrant, a
            // subscriber that calls GetPinDigitAt or GetDetectedDevices on the same thread does
            // not deadlock.
            lock (_stateLock)
            {
                // Only cmd selects the handling; opcode and dataLength are not read.
                switch (cmd)
                {
                    case 0x03: // BT_ADV_REPORT_EVENT
                        // Also runs under the outer lock; ProcessSingleDevice takes the same lock
                        // again, which the re-entrant lock allows.
                        HandleAdvertiseReport(data);
                        break;

                    case 0x06: // BT_CONNECT_EVENT
                        HandleConnectEvent(data);
                        break;

                    case 0x07: // BT_DISCONNECT_EVENT
                        HandleDisconnectEvent(data);
                        break;

                    case 0x0C: // PAIRING_PROCESS
                        Log("SMP: Pairing process started");
                        break;

                    case 0x0D: // PAIRING_SUCCESS
                        Log("SMP: Pairing SUCCESS");
                        // The flag is set before PulseAll because WaitForPairingResult rechecks
                        // PairingSuccess and PairingFail as soon as it wakes.
                        _state.PairingSuccess = true;
                        PairingUpdate?.Invoke(PairingEventType.Completed, true);
                        Monitor.PulseAll(_stateLock);
                        break;

                    case 0x0E: // PAIRING_FAIL
                        Log("SMP: Pairing FAILED");
                        _state.PairingFail = true;
                        PairingUpdate?.Invoke(PairingEventType.Completed, false);
                        Monitor.PulseAll(_stateLock);
                        // Released so that an async keyboard-digit wait sleeping on the semaphore
                        // wakes and sees PairingFail. The CurrentCount check keeps the count from
                        // passing its maximum of 1, which would make Release throw
                        // SemaphoreFullException. Every Release in this class runs under
                        // _stateLock, so two releasers cannot both pass the check.
                        if (_keypressSemaphore.CurrentCount == 0) _keypressSemaphore.Release();
                        break;

                    case 0x0F: // SECURITY_PROCESS
                        Log("SMP: Security process DONE");
                        _state.SecurityDone = true;
                        Monitor.PulseAll(_stateLock);
                        break;

                    case 0x10: // KEYPRESS_START
                        Log("SMP: Keypress input started");
                        break;

                    case 0x11: // KEYPRESS_ENTRY
                        // Each 0x11 event raises the counter by one. The keypress waits compare it
                        // against a snapshot, so a single entry after the snapshot is enough to
                        // satisfy them.
                        _state.KeypressCount++;
                        Log($"SMP: Keypress entered [{_state.KeypressCount}] (Thread: {System.Threading.Thread.CurrentThread.ManagedThreadId})");
                        Log($"     PairingUpdate subscribers: {PairingUpdate?.GetInvocationList().Length ?? 0}");
                        // The new count is passed as the event's object argument, so subscribers
                        // receive a boxed int here.
                        PairingUpdate?.Invoke(PairingEventType.KeypressProgress, _state.KeypressCount);
                        Log($"     PairingUpdate invoked, now signaling semaphore");
                        // Wakes any Monitor.Wait sleeper. Those sleepers recheck their own flags,
                        // which a keypress does not set, so they go back to sleep.
                        Monitor.PulseAll(_stateLock);

                        // Wake up any waiting keypress waiters
                        if (_keypressSemaphore.CurrentCount == 0)
                        {
                            // If a signal is already pending, no second one is added. The waiter
                            // that takes the pending signal rereads KeypressCount and sees every
                            // entry since its snapshot.
                            _keypressSemaphore.Release();
                        }
                        Log($"     Semaphore signaled");
                        break;

                    case 0x12: // KEYPRESS_CLEAR
                        Log("SMP: Keypress CLEARED (incorrect input - pairing failed)");
                        // Clear sets KeypressCompleted just as 0x13 does, so
                        // WaitForKeypressCompletionAsync returns true on either one. Only
                        // PairingFail and the Completed event's false flag tell this case apart.
                        _state.KeypressCompleted = true;
                        _state.PairingFail = true;  // Mark as failed to stop keypress monitoring
                        PairingUpdate?.Invoke(PairingEventType.Completed, false);
                        Monitor.PulseAll(_stateLock);
                        if (_keypressSemaphore.CurrentCount == 0) _keypressSemaphore.Release();
                        break;

                    case 0x13: // KEYPRESS_COMPLETED (Success)
                        Log("SMP: Keypress COMPLETED (correct input)");
                        _state.KeypressCompleted = true;
                        PairingUpdate?.Invoke(PairingEventType.Completed, true);
                        Monitor.PulseAll(_stateLock);
                        if (_keypressSemaphore.CurrentCount == 0) _keypressSemaphore.Release();
                        break;

                    case 0x14: // KEYPRESS_TIMEOUT
                        Log("SMP: Keypress TIMEOUT");
                        // This flag stays true until StartPairing's Reset. Each keypress wait
                        // checks it first and returns false at once while it is set.
                        _state.KeypressTimeout = true;
                        PairingUpdate?.Invoke(PairingEventType.Timeout, null);
                        Monitor.PulseAll(_stateLock);
                        if (_keypressSemaphore.CurrentCount == 0) _keypressSemaphore.Release();
                        break;

                    default:
                        // Commands outside the listed set are logged in hex and change no state.
                        Log($"Unknown command: 0x{cmd:X2}");
                        break;
                }
            }
        }

        // 광고 패킷 수신 처리 함수 (단일 패킷 스트리밍 방식)
        private void HandleAdvertiseReport(byte[] data)
        {
            // Minimum 6 bytes for MAC address
            if (data.Length < 6)
            {
                // Too short to hold the 6-byte address. Such a report is neither buffered nor
                // added to the device map.
                Log($"Invalid advertise packet: too short ({data.Length} bytes)");
                return;
            }

            // Extract MAC address for logging (first 6 bytes)
            byte[] macAddress = new byte[6];
            Array.Copy(data, 0, macAddress, 0, 6);
            string macString = MacAddressHelper.FormatColonSeparated(macAddress, true);
            // An empty formatted address is shown as "Invalid MAC" only in the log line.
            string macStringDisplay = string.IsNullOrEmpty(macString) ? "Invalid MAC" : macString;

            // BitConverter produces "AA-BB-CC"; replacing the dashes gives "AA BB CC".
            string hexDataFull = BitConverter.ToString(data).Replace("-", " ");
            // The whole report, address included, is then appended to AdvertiseRawData for the
            // rebuild in ProcessAdvertiseData, and is also parsed at once by ProcessSingleDevice.
            Log($"Advertise detected: MAC={macStringDisplay}, Raw[{data.Length}]: {hexDataFull}");

            // 원본 데이터 임시 저장
            _state.AdvertiseRawData.AddRange(data);

            // 새로 발견된 디바이스 파싱 및 전역 상태 반영
            ProcessSingleDevice(data);
        }

        // 연결 완료 이벤트 핸들링 함수
        private void HandleConnectEvent(byte[] data)
        {
            // Extract MAC address for logging
            if (data.Length >= 8)
            {
                // Connect payload layout: byte 0 address type, bytes 1–6 address, byte 7 result.
                // Shorter payloads only produce the log line in the else branch.
                byte addrType = data[0];
                byte[] macAddress = new byte[6];
                Array.Copy(data, 1, macAddress, 0, 6);
                // A result of 0 is logged as success and any other value as failure.
                byte result = data[7];

                string macStr = MacAddressHelper.FormatColonSeparated(macAddress, true);
                string macStrDisplay = string.IsNullOrEmpty(macStr) ? "Invalid MAC" : macStr;
                Log($"BLE: Device CONNECTED\n     " +
                    $"Addr Type={addrType}, MAC={macStrDisplay}, Result={result}{(result == 0 ? " (Success)" : " (Failed)")}");

                // Raised for every result, failed connects included. The second argument is the
                // address type, not the result.
                DeviceConnected?.Invoke(macAddress, addrType);
            }
            else
            {
                Log("BLE: Device CONNECTED (invalid data length)");
            }
        }

        // 연결 해제 이벤트 핸들링 함수
        private void HandleDisconnectEvent(byte[] data)
        {
            // Extract MAC address for logging
            if (data.Length >= 8)
            {
                byte addrType = data[0];
                byte[] macAddress = new byte[6];
                Array.Copy(data, 1, macAddress, 0, 6);
                // Disconnect payload uses the same layout as connect, except that byte 7 is the
                // reason code.
                byte reason = data[7];

                string macStr = MacAddressHelper.FormatColonSeparated(macAddress, true);
                string macStrDisplay = string.IsNullOrEmpty(macStr) ? "Invalid MAC" : macStr;

                Log($"BLE: Device DISCONNECTED\n     " +
                    $"Addr Type={addrType}, MAC={macStrDisplay}, Reason=0x{reason:X2} ({GetDisconnectReasonString(reason)})");

                // The second argument here is the reason byte, even though DeviceConnected passes
                // the address type in the same position.
                DeviceDisconnected?.Invoke(macAddress, reason);
            }
            else
            {
                Log("BLE: Device DISCONNECTED (invalid data length)");
            }
        }

        // 연결 해제 사유 핸들링 함수
        private static string GetDisconnectReasonString(byte reason)
        {
            // Maps reason bytes to Bluetooth HCI error code names; for example 0x13 gives "Remote
            // User Terminated Connection". Codes not listed give "Unknown/Reserved".
            switch (reason)
            {
                case 0x00: return "Success";
                case 0x05: return "Authentication Failure";
                case 0x06: return "PIN or Key Missing";
                case 0x08: return "Connection Timeout";
                case 0x13: return "Remote User Terminated Connection";
                case 0x14: return "Remote Device Terminated (Low Resources)";
                case 0x15: return "Remote Device Terminated (Power Off)";
                case 0x16: return "Connection Terminated By Local Host";
                case 0x1F: return "Unspecified Error";
                case 0x2F: return "Insufficient Security";
                case 0x3D: return "Connection Terminated (MIC Failure)";
                case 0x3E: return "Connection Failed to be Established";
                default: return "Unknown/Reserved";
            }
        }

        // BridgeE 디바이스 스캔 시작 함수
        public Task<bool> StartScanAsync(string deviceInstancePath, uint transmissionId)
        {
            Log($"Starting BridgeE device scan...");

            // Clear previous scan data
            lock (_stateLock)
            {
                // Both collections are cleared before the dongle is asked to scan, so the first
                // reports of the new scan cannot be mixed with the previous scan.
                _state.AdvertiseRawData.Clear();
                _state.UniqueDevices.Clear();
            }

            // The dongle call runs synchronously outside the lock; the returned Task is already
            // completed.
            if (!_apiBase.DongleStartScan(deviceInstancePath, transmissionId))
            {
                Log($"Failed to start scan");
                return Task.FromResult(false);
            }

            Log($"Scan started successfully");
            return Task.FromResult(true);
        }

        // BridgeE 디바이스 스캔 중지 함수
        public Task<bool> StopScanAsync(string deviceInstancePath, uint transmissionId)
        {
            Log($"Stopping BridgeE device scan...");

            if (!_apiBase.DongleStopScan(deviceInstancePath, transmissionId))
            {
                Log($"Failed to stop scan");
                return Task.FromResult(false);
            }

            // After a successful stop, the map built report by report is replaced by one rebuilt
            // from the raw buffer. If the stop call fails, the incremental map stays as it is.
            Log($"Scan stopped successfully");

            // Process collected advertise data
            ProcessAdvertiseData();

            return Task.FromResult(true);
        }

        // 인식된 BLE 디바이스 목록을 반환하는 함수
        public List<DetectedDevice> GetDetectedDevices()
        {
            lock (_stateLock)
            {
                // Returns a new list, so later changes to the dictionary do not disturb the
                // caller's enumeration.
                return new List<DetectedDevice>(_state.UniqueDevices.Values);
            }
        }

        // 디바이스 페어링 시작 함수
        public bool StartPairing(string deviceInstancePath, uint transmissionId, byte[] macAddress, PairingDeviceType deviceType = PairingDeviceType.Mouse)
        {
            // Only a non-null 6-byte address is accepted; anything else returns false before any
            // state is touched.
            if (macAddress == null || macAddress.Length != 6)
            {
                Log($"Invalid MAC address");
                return false;
            }

            // Reset pairing state
            lock (_stateLock)
            {
                // Reset also clears the scan buffer and device map, so GetDetectedDevices returns
                // an empty list from here until the next scan.
                _state.Reset();
                _state.SelectedMacAddress = macAddress;
                // Set after Reset because Reset forces Mouse. GetPinCode later branches on this
                // value.
                _state.DeviceType = deviceType;
            }

            Log($"Device type set to: {deviceType}");

            string macStr = MacAddressHelper.FormatColonSeparated(macAddress, true);
            string macStrDisplay = string.IsNullOrEmpty(macStr) ? "Invalid MAC" : macStr;

            // Debug: Show MAC in little-endian hex format (as shown on disconnect)
            string macHex = BitConverter.ToString(macAddress).Replace("-", " ");
            Log($"Starting pairing process with device: {macStrDisplay}");
            Log($"  MAC (little-endian for API): {macHex}");

            // The pair request is sent outside the lock, so protocol events can be handled while
            // it runs.
            if (!_apiBase.DonglePair(deviceInstancePath, transmissionId, macAddress))
            {
                Log($"Failed to start pairing");
                return false;
            }

            Log($"Pairing request sent");
            return true;
        }

        // PIN_CODE_REQUEST 이벤트 처리 함수
        public bool GetPinCode(string deviceInstancePath, uint transmissionId, byte addrType, byte[] macAddress, out uint pincode)
        {
            // Only the length is checked here, unlike StartPairing, which also rejects null.
            if (macAddress.Length != 6)
            {
                Log($"Invalid MAC address");
                pincode = 0;
                return false;
            }

            // Event monitoring should be running from pairing start
            bool ret = _apiBase.DongleGetPinCode(deviceInstancePath, transmissionId, addrType, macAddress, out uint receivedPinCode);
            // A failed request and a zero PIN both return false with pincode set to 0.
            if (!ret)
            {
                Log($"Failed to request PIN code");
                pincode = 0;
                return false;
            }

            // Device returns PIN value 0 if entered pin code is wrong.
            if (receivedPinCode == 0)
            {
                // Zero is treated as the device's rejection value, never as a real PIN.
                Log($"PIN code received failed.");
                pincode = 0;
                return false;
            }

            // Parse PIN code based on device type
            lock (_stateLock)
            {
                // The PIN is split according to the device type that StartPairing stored.
                if (_state.DeviceType == PairingDeviceType.Keyboard)
                {
                    // 6-digit keyboard PIN code
                    int pinCode6Digit = (int)(receivedPinCode % 1000000);
                    // Only the low six decimal digits are kept; for example, 1234567 becomes
                    // 234567.
                    _state.PinCode6Digit = pinCode6Digit;

                    // Parse individual digits
                    int remainingCode = pinCode6Digit;
                    // Fills digits from the right, so 42 gives {0,0,0,0,4,2} and 123456 gives
                    // {1,2,3,4,5,6}. Index 0 is always the leftmost digit.
                    for (int i = 5; i >= 0; i--)
                    {
                        _state.PinCodeDigits[i] = remainingCode % 10;
                        remainingCode /= 10;
                    }

                    // For keyboards, PinCode is sent as 0 and the six-digit value travels in
                    // PinCode6Digit.
                    var eventData = new PinCodeEventData
                    {
                        PinCode = 0,
                        PinCode6Digit = _state.PinCode6Digit,
                        AddressType = addrType,
                        MacAddress = macAddress,
                        DeviceType = PairingDeviceType.Keyboard
                    };
                    PairingUpdate?.Invoke(PairingEventType.PinCodeReceived, eventData);
                }
                else
                {
                    // 12-bit mouse PIN code
                    _state.PinCode = (ushort)(receivedPinCode & 0xFFF);

                    // Only the low 12 bits are kept, so 0x1ABC becomes 0xABC (2748). PinCode6Digit
                    // is 0 in this event.
                    var eventData = new PinCodeEventData
                    {
                        PinCode = _state.PinCode,
                        PinCode6Digit = 0,
                        AddressType = addrType,
                        MacAddress = macAddress,
                        DeviceType = PairingDeviceType.Mouse
                    };
                    PairingUpdate?.Invoke(PairingEventType.PinCodeReceived, eventData);
                }
            }

            Log($"PIN code received");

            // The out value is the raw value from the dongle, not the reduced value stored in the
            // state.
            pincode = receivedPinCode;
            return true;
        }

        // 특정 자리의 PIN code 숫자 반환 함수
        public int GetPinDigitAt(int digitIndex)
        {
            lock (_stateLock)
            {
                // Any index outside 0–5 returns -1 instead of throwing.
                if (digitIndex < 0 || digitIndex >= 6)
                    return -1;
                return _state.PinCodeDigits[digitIndex];
            }
        }

        // 키보드 6자리 PIN code 한 자리씩 처리 함수
        public async Task<bool> WaitForKeyboardDigitAsync(int digitIndex, int timeoutSeconds = KEYPRESS_TIMEOUT_SEC)
        {
            const int MAX_KEYPRESS = KEYPRESS_COUNT_KEYBOARD;
            TimeSpan timeout = TimeSpan.FromSeconds(timeoutSeconds);
            DateTime startTime = DateTime.Now;
            // Snapshot of the count at entry; the wait succeeds on the first keypress that arrives
            // after this call.
            int previousCount = _state.KeypressCount;

            while (true)
            {
                lock (_stateLock)
                {
                    // Any increase is enough, even if several keypresses arrived at once. Only one
                    // digit step is reported per call.
                    if (_state.KeypressCount > previousCount)
                    {
                        // Calculate entered digits
                        string enteredDigits = "";
                        // With digits {4,0,7,1,9,3} and digitIndex 2, enteredDigits is "407" and
                        // the next digit to show is 1.
                        for (int i = 0; i <= digitIndex; i++)
                        {
                            enteredDigits += _state.PinCodeDigits[i].ToString();
                        }

                        // Next digit to display
                        int nextDigit = (digitIndex < MAX_KEYPRESS - 1) ? _state.PinCodeDigits[digitIndex + 1] : -1;

                        // Send detailed info to UI via dedicated event
                        var eventData = new KeyboardDigitProgressData
                        {
                            CurrentDigit = digitIndex + 1,
                            TotalDigits = MAX_KEYPRESS,
                            NextDisplayDigit = nextDigit,
                            EnteredDigits = enteredDigits
                        };

                        // At the last index (5) the next digit is -1, which is logged as "Enter".
                        Log($"Keyboard digit {digitIndex + 1}/{MAX_KEYPRESS} confirmed. Entered: {enteredDigits}, Next: {(nextDigit >= 0 ? nextDigit.ToString() : "Enter")}");
                        PairingUpdate?.Invoke(PairingEventType.KeyboardDigitProgress, eventData);
                        return true;
                    }

                    // Ends the wait on timeout, on completion (which clear also sets), or on
                    // pairing failure.
                    if (_state.KeypressTimeout || _state.KeypressCompleted || _state.PairingFail)
                    {
                        return false;
                    }
                }

                // Remaining time is computed against the start, so repeated wake-ups never extend
                // the total timeout.
                TimeSpan elapsed = DateTime.Now - startTime;
                TimeSpan remaining = timeout - elapsed;

                if (remaining <= TimeSpan.Zero)
                {
                    lock (_stateLock)
                    {
                        Log($"Keyboard digit {digitIndex + 1} timeout");
                        // A local timeout sets the shared flag, so other keypress waits that check
                        // it return false afterwards.
                        _state.KeypressTimeout = true;
                        return false;
                    }
                }

                // Wait for keypress event or timeout
                try
                {
                    // A signal left pending from an earlier event lets this wait return at once.
                    // The loop then rechecks the state and goes back to waiting if nothing new
                    // arrived.
                    bool signaled = await _keypressSemaphore.WaitAsync(remaining);

                    if (!signaled)
                    {
                        lock (_stateLock)
                        {
                            Log($"Keyboard digit {digitIndex + 1} timeout (semaphore)");
                            _state.KeypressTimeout = true;
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the wait ends this digit step with false and leaves no
                    // flag set.
                    Log($"Keyboard digit wait exception: {ex.Message}");
                    return false;
                }
            }
        }

        // 특정 KeypressCount 이상으로 증가할 때까지 대기 함수
        public async Task<bool> WaitForKeypressAsync(int previousCount, int timeoutSeconds = KEYPRESS_TIMEOUT_SEC)
        {
            TimeSpan timeout = TimeSpan.FromSeconds(timeoutSeconds);
            DateTime startTime = DateTime.Now;

            while (true)
            {
                lock (_stateLock)
                {
                    // The caller supplies the baseline count, unlike the keyboard-digit wait,
                    // which takes its own snapshot.
                    if (_state.KeypressCount > previousCount)
                    {
                        return true;
                    }

                    // PairingFail is not checked here. A failure event only wakes the loop, and
                    // the wait continues until a keypress, completion or timeout ends it.
                    if (_state.KeypressTimeout || _state.KeypressCompleted)
                    {
                        return false;
                    }
                }

                TimeSpan elapsed = DateTime.Now - startTime;
                TimeSpan remaining = timeout - elapsed;

                if (remaining <= TimeSpan.Zero)
                {
                    lock (_stateLock)
                    {
                        Log("Keypress timeout");
                        _state.KeypressTimeout = true;
                        return false;
                    }
                }

                // Wait for keypress event (0x11) or timeout
                try
                {
                    // Semaphore.WaitAsync releases only when a keypress entry, clear, completion,
                    // timeout or pairing failure event releases it
                    bool signaled = await _keypressSemaphore.WaitAsync(remaining);

                    // If the semaphore wait runs out, that is recorded as the same shared timeout
                    // as the elapsed-time check above.
                    if (!signaled)
                    {
                        // Timeout
                        lock (_stateLock)
                        {
                            Log("Keypress timeout (semaphore)");
                            _state.KeypressTimeout = true;
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log($"Keypress wait exception: {ex.Message}");
                    return false;
                }
            }
        }

        // KEYPRESS_COMPLETED(0x13) 이벤트가 올 때까지 대기 함수
        public async Task<bool> WaitForKeypressCompletionAsync(int timeoutSeconds = KEYPRESS_TIMEOUT_SEC)
        {
            TimeSpan timeout = TimeSpan.FromSeconds(timeoutSeconds);
            DateTime startTime = DateTime.Now;

            // Reset completion flag before waiting
            lock (_stateLock)
            {
                // Cleared first, so a completion or clear that arrived before this call does not
                // count; only one that arrives during the wait does.
                _state.KeypressCompleted = false;
            }

            while (true)
            {
                lock (_stateLock)
                {
                    // Both 0x13 and 0x12 set this flag, so both return true.
                    if (_state.KeypressCompleted)
                    {
                        return true;
                    }

                    // A timeout flag left by an earlier wait makes this call return false on its
                    // first pass.
                    if (_state.KeypressTimeout)
                    {
                        return false;
                    }
                }

                TimeSpan elapsed = DateTime.Now - startTime;
                TimeSpan remaining = timeout - elapsed;

                if (remaining <= TimeSpan.Zero)
                {
                    lock (_stateLock)
                    {
                        Log("Keypress completion timeout");
                        _state.KeypressTimeout = true;
                        return false;
                    }
                }

                // Wait for keypress event or timeout
                try
                {
                    // Every keypress entry also signals the semaphore. Those wake-ups simply loop
                    // back to the flag checks.
                    bool signaled = await _keypressSemaphore.WaitAsync(remaining);

                    if (!signaled)
                    {
                        // Timeout
                        lock (_stateLock)
                        {
                            Log("Keypress completion timeout (semaphore)");
                            _state.KeypressTimeout = true;
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log($"Keypress completion wait exception: {ex.Message}");
                    return false;
                }
            }
        }

        // 페어링 결과이벤트가 올 때까지 대기 함수
        public bool WaitForPairingResult(int timeoutSeconds = 10)
        {
            TimeSpan timeout = TimeSpan.FromSeconds(timeoutSeconds);
            DateTime startTime = DateTime.Now;

            lock (_stateLock)
            {
                // Monitor.Wait releases _stateLock while sleeping and takes it back before
                // returning. After any pulse, including those for keypresses, the loop recomputes
                // the remaining time and rechecks the flags.
                while (_state != null && !_state.PairingSuccess && !_state.PairingFail)
                {
                    TimeSpan elapsed = DateTime.Now - startTime;
                    TimeSpan remaining = timeout - elapsed;

                    if (remaining <= TimeSpan.Zero)
                    {
                        Log("Pairing result timeout");
                        return false;
                    }

                    // Blocks the calling thread; this method is synchronous, unlike the keypress
                    // waits.
                    Monitor.Wait(_stateLock, remaining);
                }

                // If PairingFail is set, this returns false; a timeout also returns false but
                // leaves both flags unset.
                return _state.PairingSuccess;
            }
        }

        // SECURITY_DONE(0x0F) 이벤트가 올 때까지 대기 함수
        public bool WaitForSecurityDone(int timeoutSeconds = 5)
        {
            TimeSpan timeout = TimeSpan.FromSeconds(timeoutSeconds);
            DateTime startTime = DateTime.Now;

            lock (_stateLock)
            {
                // Only 0x0F sets SecurityDone, and only StartPairing's Reset clears it, so a later
                // call returns true at once.
                while (!_state.SecurityDone)
                {
                    TimeSpan elapsed = DateTime.Now - startTime;
                    TimeSpan remaining = timeout - elapsed;

                    if (remaining <= TimeSpan.Zero)
                    {
                        // A timeout here is only logged, and no state flag is set.
                        Log("Security process timeout (not critical)");
                        return false;
                    }

                    Monitor.Wait(_stateLock, remaining);
                }

                return true;
            }
        }

        // 동글 드라이버 모니터 시작 함수
        public bool StartMonitoring(string deviceInstancePath, uint transmissionId, byte mode, uint intervalMs = 250)
        {
            // A mode of 0 is logged as FeatureGet and any other value as Interrupt. Both the mode
            // and intervalMs are passed unchanged to the wrapper.
            string modeStr = mode == 0 ? "FeatureGet" : "Interrupt";
            Log($"Starting event monitoring in {modeStr} mode...");

            if (!_apiBase.StartReadMonitoring(deviceInstancePath, transmissionId, mode, intervalMs))
            {
                Log("Failed to start monitoring");
                return false;
            }

            Log($"Event monitoring started");
            return true;
        }

        // 동글 드라이버 모니터 중지 함수
        public bool StopMonitoring(string deviceInstancePath, uint transmissionId)
        {
            Log($"Stopping event monitoring...");

            if (!_apiBase.StopReadMonitoring(deviceInstancePath, transmissionId))
            {
                Log($"Failed to stop monitoring");
                return false;
            }

            Log($"Event monitoring stopped");
            return true;
        }

        // 단일 패킷 처리 함수
        private void ProcessSingleDevice(byte[] packetData)
        {
            // Minimum 6 bytes for MAC address
            if (packetData.Length < 6)
                return;

            // Extract MAC address (first 6 bytes)
            byte[] macAddress = new byte[6];
            // The first six bytes of the report are the address, which becomes the dictionary key.
            Array.Copy(packetData, 0, macAddress, 0, 6);

            string macKey = MacAddressHelper.FormatColonSeparated(macAddress, true);
            // Reports whose address formats to an empty string all share the "Invalid MAC" key and
            // overwrite one another.
            string macKeyDisplay = string.IsNullOrEmpty(macKey) ? "Invalid MAC" : macKey;

            List<DetectedDevice> devicesCopy;
            // 전역 상태에 반영
            lock (_stateLock)
            {
                // 이미 존재하는 디바이스인지 확인
                if (_state.UniqueDevices.ContainsKey(macKeyDisplay))
                {
                    // 업데이트
                    var device = _state.UniqueDevices[macKeyDisplay];
                    // A repeat report from a known address replaces its raw data and parsed
                    // elements and keeps the original MacAddress and AddressType.
                    device.RawData = packetData;
                    device.AdvertisementData = ParseAdvertisementData(packetData);
                    // Writing the entry back keeps the dictionary current whether DetectedDevice
                    // is a class or a struct.
                    _state.UniqueDevices[macKeyDisplay] = device;
                    Log($"Device updated: {macKeyDisplay} (Total: {_state.UniqueDevices.Count})");
                }
                else
                {
                    // 신규 추가
                    var device = new DetectedDevice
                    {
                        MacAddress = macAddress,
                        AddressType = 0,
                        RawData = packetData,
                        AdvertisementData = ParseAdvertisementData(packetData)
                    };
                    _state.UniqueDevices[macKeyDisplay] = device;
                    Log($"New device added: {macKeyDisplay} (Total: {_state.UniqueDevices.Count})");
                }

                // DevicesDetected 이벤트 발생 (매번 발생)
                devicesCopy = new List<DetectedDevice>(_state.UniqueDevices.Values);
                // The event is queued on the thread pool with a snapshot list, so subscribers run
                // outside _stateLock. Snapshots from consecutive reports may reach subscribers in
                // any order.
                Task.Run(() => DevicesDetected?.Invoke(devicesCopy));
            }
        }

        // 최종 데이터 중복 제거 처리 함수
        private void ProcessAdvertiseData()
        {
            lock (_stateLock)
            {
                // The rebuild starts from an empty dictionary, so devices known only from the
                // incremental map do not survive it.
                var newUniqueDevices = new Dictionary<string, DetectedDevice>();

                int i = 0;
                // Taking an array copy lets the loop slice the buffer by index.
                byte[] advertiseData = _state.AdvertiseRawData.ToArray();

                while (i < advertiseData.Length)
                {
                    // 37바이트 패킷 추출
                    if (i + BLE_ADV_PACKET_LEN > advertiseData.Length)
                        break;

                    // Each slice assumes the stored reports were exactly BLE_ADV_PACKET_LEN bytes
                    // long and lay back to back in the buffer.
                    byte[] packet = new byte[BLE_ADV_PACKET_LEN];
                    Array.Copy(advertiseData, i, packet, 0, BLE_ADV_PACKET_LEN);

                    // Extract MAC address (first 6 bytes)
                    byte[] macAddress = new byte[6];
                    Array.Copy(packet, 0, macAddress, 0, 6);
                    string macKey = MacAddressHelper.FormatColonSeparated(macAddress, true);
                    string macKeyDisplay = string.IsNullOrEmpty(macKey) ? "Invalid MAC" : macKey;

                    var device = new DetectedDevice
                    {
                        MacAddress = macAddress,
                        AddressType = 0, // Advertise packets are Public addressing
                        RawData = packet,
                        AdvertisementData = ParseAdvertisementData(packet)
                    };

                    // Later packets from the same address overwrite earlier ones, so the last
                    // report for each address wins.
                    newUniqueDevices[macKeyDisplay] = device;

                    i += BLE_ADV_PACKET_LEN;
                }

                _state.UniqueDevices = newUniqueDevices;
                // The packet count is the integer quotient, so 80 bytes are logged as 2 packets.
                // The event that follows is raised synchronously while the lock is still held,
                // unlike the Task.Run in ProcessSingleDevice.
                Log($"Total packets: {(advertiseData.Length / BLE_ADV_PACKET_LEN)}, Unique devices: {newUniqueDevices.Count}");

                // Send List<DetectedDevice> instead of Dictionary.Values
                DevicesDetected?.Invoke(newUniqueDevices.Values.ToList());
            }
        }

        // 광고 패킷 파싱 (AD Structure 형식)
        private List<AdvertisementElement> ParseAdvertisementData(byte[] packet, int startOffset = 6)
        {
            var adStructure = new List<AdvertisementElement>();

            // startOffset 인덱스부터 파싱 (address data[0:5] 건너뛰기이다)
            int index = startOffset;

            // Walks the AD structures: a length byte, then a type byte, then length-1 data bytes.
            while (index < packet.Length)
            {
                if (index >= packet.Length)
                    break;

                // In a 37-byte packet, length 0x02 at index 6 puts the type at 7, one data byte at
                // 8, and the next structure at 9. A length of 3 at index 34 stops the walk because
                // 34+3 is not below 37.
                byte length = packet[index];

                // 종료 조건: length가 0이거나 유효 범위 밖
                if (length == 0 || index + length >= packet.Length)
                    break;

                if (index + 1 >= packet.Length)
                    break;

                // AD Type은 서드파티 enum으로 처리 (unknown type 값 보존)
                var adType = (BleAdType)packet[index + 1];

                // length는 타입(1바이트)+데이터 합이므로 타입 길이 1을 제외하고 data를 추출한다.
                byte[] data = new byte[length - 1];

                // Validate bounds before copying
                int copyLength = Math.Min(length - 1, packet.Length - index - 2);
                // A length of 1 gives an element with empty data, since nothing is copied.
                if (copyLength > 0)
                {
                    Array.Copy(packet, index + 2, data, 0, copyLength);
                }

                // Length keeps the raw byte, which counts the type byte plus the data. AdType may
                // hold a value that has no named enum member.
                adStructure.Add(new AdvertisementElement
                {
                    Length = length,
                    AdType = adType,
                    Data = data
                });

                // length는 타입+데이터를 포함
                index += length + 1;
            }

            // An empty list results when the byte at startOffset is 0 or runs past the end of the
            // packet.
            return adStructure;
        }

        // 페어링 진행 상태 저장 객체이다
        private class PairingState
        {
            public byte SelectedAddrType { get; set; }

            public ushort PinCode { get; set; }

            public int PinCode6Digit { get; set; }

            public PairingDeviceType DeviceType { get; set; }

            /// <summary>
            /// Only 0x11 increases this counter, and only Reset sets it back to zero.
            /// </summary>
            public int KeypressCount { get; set; }

            /// <summary>
            /// Set by both 0x12 and 0x13, and cleared by Reset and at the start of
            /// WaitForKeypressCompletionAsync.
            /// </summary>
            public bool KeypressCompleted { get; set; }

            public bool KeypressTimeout { get; set; }

            public bool PairingSuccess { get; set; }

            /// <summary>
            /// Set by 0x0E and by 0x12, so a keypress clear counts as a pairing failure in
            /// WaitForPairingResult.
            /// </summary>
            public bool PairingFail { get; set; }

            public bool SecurityDone { get; set; }

            // 상태 초기화 함수이다
            public void Reset()
            {
                // Also empties the scan buffer and device map, so a new pairing discards scan
                // results. A fresh digit array replaces the old one, and its six slots start at
                // zero.
                AdvertiseRawData.Clear();
                UniqueDevices.Clear();
                SelectedMacAddress = Array.Empty<byte>();
                SelectedAddrType = 0;
                PinCode = 0;
                PinCode6Digit = 0;
                PinCodeDigits = new int[6];
                DeviceType = PairingDeviceType.Mouse;
                KeypressCount = 0;
                KeypressCompleted = false;
                KeypressTimeout = false;
                PairingSuccess = false;
                PairingFail = false;
                SecurityDone = false;
            }

            /// <summary>
            /// Raw report bytes appended in arrival order, with no separators. ProcessAdvertiseData
            /// depends on fixed-length reports to split them again.
            /// </summary>
            public List<byte> AdvertiseRawData { get; set; } = new List<byte>();

            /// <summary>
            /// Keyed by the formatted address string, not by the byte array, so equal addresses map
            /// to one entry.
            /// </summary>
            public Dictionary<string, DetectedDevice> UniqueDevices { get; set; } = new Dictionary<string, DetectedDevice>();

            public byte[] SelectedMacAddress { get; set; } = Array.Empty<byte>();

            /// <summary>
            /// Six slots, with index 0 as the leftmost digit of the keyboard PIN. This array is
            /// filled only by GetPinCode's keyboard branch.
            /// </summary>
            public int[] PinCodeDigits { get; set; } = new int[6];
        }
    }
}
