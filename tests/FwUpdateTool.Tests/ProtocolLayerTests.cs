/*
 * Exercises FirmwareOperationService, HardwareService, BridgeEChildMonitor, BridgeEDriver and
 * EahpApi against the devices in a DevicesFile: the mouse at MousePath and the dongle with one
 * connected child. xunit makes a new instance for each test, so each test gets a fresh lock,
 * service and devices file. Dispose empties the file and deletes the firmware images the test
 * wrote. The tests cover several areas. Reads cover version, battery and MAC. Updates cover HID,
 * Bluetooth and through the dongle, with progress and cancellation. The rest cover reset, the
 * session and filter rules of EahpApi, events after disposal, and power-state decoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.eahp.v1;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.generic;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10.pairing;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update;
using Xunit;

namespace FwUpdateTool.Tests
{
    /// <summary>
    /// The protocol layer as MainForm joins it: one shared lock, FirmwareOperationService and
    /// BridgeEChildMonitor over the stand-in device libraries.
    /// </summary>
    public class ProtocolLayerTests : IDisposable
    {
        private const byte ReportId = 6;
        private const NativeApiFunction.ProductCode MouseProduct = NativeApiFunction.ProductCode.GTech_M_IT10MR;
        private const NativeApiFunction.ProductCode DongleProduct = NativeApiFunction.ProductCode.Telink_M_ER_10;
        // The dongle stores MACs least significant byte first; the protocol addresses children the other way round.
        private static readonly byte[] ChildMacAsStored = { 0x66, 0x44, 0x33, 0x22, 0x11, 0xE4 };
        /// <summary>
        /// Reversing the stored bytes gives E4 11 22 33 44 66, the order in which
        /// DevicesFile.ChildMac is written.
        /// </summary>
        private static readonly byte[] ChildMacAsAddressed = ChildMacAsStored.Reverse().ToArray();

        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        private readonly FirmwareOperationService _service;
        /// <summary>
        /// A field initialiser, so the devices exist before the constructor builds the services.
        /// </summary>
        private readonly DevicesFile _devices = new DevicesFile(DevicesFile.Mouse(), DevicesFile.Dongle(childConnected: true));
        private readonly List<string> _files = new List<string>();

        public ProtocolLayerTests()
        {
            // A plain object is passed where a logger is taken.
            object logger = new object();
            _service = new FirmwareOperationService(new HardwareService(_lock, logger), _lock, logger);
        }

        public void Dispose()
        {
            _devices.Dispose();
            _files.ForEach(File.Delete);
        }

        /// <summary>
        /// The image is an ASCII header naming the version, followed by 2048 zero bytes. After a
        /// successful update the device reports the version from this header, which the update
        /// tests check.
        /// </summary>
        private string Firmware(string version)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, System.Text.Encoding.ASCII.GetBytes("FWIMAGE " + version + "\n").Concat(new byte[2048]).ToArray());
            _files.Add(path);
            return path;
        }

        private async Task<SytemexPlusDeviceInformation> MouseInformation()
        {
            var result = await _service.TryGetDeviceInformationAsync(DevicesFile.MousePath, ReportId, MouseProduct);
            Assert.True(result.IsSuccess);
            return result.Information;
        }

        [Fact]
        public async Task ReadsConnectedMouseVersionAndBattery()
        {
            SytemexPlusDeviceInformation information = await MouseInformation();

            // The default Mouse line gives version 1.0.0 and battery 80.
            Assert.Equal(new ushort[] { 1, 0, 0 }, new[] { information.firmware.major, information.firmware.minor, information.firmware.patch });
            Assert.Equal(1, information.powerState.batteryPresent);
            Assert.Equal(80, information.powerState.batteryLevel);
            // SecondMousePath is not in the devices file, so reading it fails.
            Assert.False((await _service.TryGetDeviceInformationAsync(DevicesFile.SecondMousePath, ReportId, MouseProduct)).IsSuccess);
        }

        [Fact]
        public void ReadsDongleMacAddressAndVersion()
        {
            Assert.True(_service.TryGetBridgeEDongleMacAddress(DevicesFile.DonglePath, ReportId, DongleProduct, out byte[] mac));
            // The bytes are the dongle's "C0:FF:EE:10:FF:01" reversed, least significant first.
            Assert.Equal(new byte[] { 0x01, 0xFF, 0x10, 0xEE, 0xFF, 0xC0 }, mac);
            Assert.True(_service.TryGetBridgeEDongleVersion(DevicesFile.DonglePath, ReportId, out SemanticVersion version));
            Assert.Equal(new ushort[] { 1, 2, 0 }, new[] { version.major, version.minor, version.patch });
        }

        [Fact]
        public void MonitorListsConnectedChildReadsItAndSeesItGoAndCome()
        {
            using var monitor = new BridgeEChildMonitor(_lock, new object());
            int changes = 0;
            // The count is changed with Interlocked, because the monitor raises its event on
            // another thread.
            monitor.ConnectionChanged += () => Interlocked.Increment(ref changes);

            // The last two arguments are the VID and PID that a child must have to count.
            Assert.True(monitor.Start(DevicesFile.DonglePath, ReportId, DongleProduct, 0x056E, 0x01A1));
            Assert.True(monitor.GetConnectedChild(out int count, out byte[] mac, out byte addressType));
            Assert.Equal(1, count);
            // The connected child's MAC comes back in stored order, but TryGetChildInformation
            // takes the addressed order.
            Assert.Equal(ChildMacAsStored, mac);
            Assert.True(monitor.TryGetChildInformation(ChildMacAsAddressed, addressType, out SytemexPlusDeviceInformation child));
            // 70 is the default child battery in DevicesFile.Dongle.
            Assert.Equal(70, child.powerState.batteryLevel);
            Assert.Equal(0x01A1, child.productId);

            // The count is recorded before the change, so only events caused by the next write
            // satisfy the wait.
            int before = changes;
            _devices.Write(DevicesFile.Mouse(), DevicesFile.Dongle(childConnected: false));
            // The wait needs both a change event and no connected child.
            Assert.True(DevicesFile.WaitFor(() => changes > before && !monitor.GetConnectedChild(out _, out _, out _)));
            _devices.Write(DevicesFile.Mouse(), DevicesFile.Dongle(childConnected: true));
            Assert.True(DevicesFile.WaitFor(() => monitor.GetConnectedChild(out _, out _, out _)));
            // With the child back, the service's own lookup finds exactly one.
            Assert.Single(_service.GetConnectedBridgeEChildren(DevicesFile.DonglePath, ReportId, DongleProduct, 0x056E, 0x01A1));
        }

        [Fact]
        public async Task UpdatesDongleOverHid()
        {
            var progress = new List<double>();
            var parameters = new HidUpdater.UpdateParameters { DeviceId = DevicesFile.DonglePath, FirmwarePath = Firmware("1.3.0"), ReportId = ReportId, ProductCode = 1 };

            // Each progress report is appended to the list, and it must run from 0 to 100.
            Assert.True(await _service.UpdateHidAsync(parameters, progress.Add));

            Assert.Equal(0, progress.First());
            Assert.Equal(100, progress.Last());
            Assert.True(_service.TryGetBridgeEDongleVersion(DevicesFile.DonglePath, ReportId, out SemanticVersion version));
            // The dongle now reports the version named in the image.
            Assert.Equal(new ushort[] { 1, 3, 0 }, new[] { version.major, version.minor, version.patch });
        }

        [Fact]
        public async Task UpdatesMouseOverBluetooth()
        {
            var progress = new List<double>();
            // 0xE41122334455 is the default mouse address "E4:11:22:33:44:55" read as one number.
            var parameters = new BleUpdater.BleUpdateParameters { BluetoothAddress = 0xE41122334455, FirmwarePath = Firmware("1.1.0"), ProductCode = 1004 };

            Assert.True(await _service.UpdateBleAsync(parameters, progress.Add));

            Assert.Equal(100, progress.Last());
            // The updated mouse reads back as 1.1.0, so its minor part is now 1.
            Assert.Equal(1, (await MouseInformation()).firmware.minor);
        }

        [Fact]
        public async Task UpdatesChildThroughDongle()
        {
            var progress = new List<double>();
            // The update takes the child MAC in stored order, while the read afterwards uses the
            // addressed order.
            var parameters = new BridgeEUpdater.UpdateParameters { DeviceId = DevicesFile.DonglePath, FirmwarePath = Firmware("1.1.0"), ReportId = ReportId, ProductCode = 2004, MacAddress = ChildMacAsStored };

            Assert.True(await _service.UpdateBridgeEChildAsync(parameters, progress.Add));

            Assert.Equal(100, progress.Last());
            var child = await _service.TryGetBridgeEChildDeviceInformationAsync(DevicesFile.DonglePath, ReportId, DongleProduct, 0, ChildMacAsAddressed);
            Assert.True(child.IsSuccess);
            Assert.Equal(1, child.Information.firmware.minor);
        }

        [Fact]
        public async Task UpdateFailsWithoutFirmwareFileOrWhenTheLinkIsDestroyedMidTransfer()
        {
            var missing = new HidUpdater.UpdateParameters { DeviceId = DevicesFile.DonglePath, FirmwarePath = Firmware("1.3.0") + ".missing", ReportId = ReportId, ProductCode = 1 };
            // A path that does not exist makes the update fail instead of throwing.
            Assert.False(await _service.UpdateHidAsync(missing));

            using var cancellation = new CancellationTokenSource();
            var progress = new List<double>();
            var parameters = new HidUpdater.UpdateParameters { DeviceId = DevicesFile.DonglePath, FirmwarePath = Firmware("1.3.0"), ReportId = ReportId, ProductCode = 1 };
            // Progress is reported off the test thread, so both the callback and the check lock
            // the list.
            Task<bool> update = _service.UpdateHidAsync(parameters, p => { lock (progress) progress.Add(p); }, cancellation.Token);
            // Cancelling only after more than two reports makes sure the transfer is already under
            // way.
            Assert.True(DevicesFile.WaitFor(() => { lock (progress) return progress.Count > 2; }));
            cancellation.Cancel();

            Assert.False(await update);
            // The failed transfer leaves the dongle's firmware at 1.2.x.
            Assert.True(_service.TryGetBridgeEDongleVersion(DevicesFile.DonglePath, ReportId, out SemanticVersion version));
            Assert.Equal(2, version.minor);
        }

        [Fact]
        public async Task ResetsUserDataDirectlyAndThroughDongle()
        {
            Assert.True(await _service.TryExecuteResetData(DevicesFile.MousePath, ReportId, MouseProduct));
            Assert.True(await _service.TryExecuteResetDataViaBridgeE(DevicesFile.DonglePath, ReportId, DongleProduct, 0, ChildMacAsAddressed));
            // A device that is not in the devices file cannot be reset.
            Assert.False(await _service.TryExecuteResetData(DevicesFile.SecondMousePath, ReportId, MouseProduct));
        }
    
        /// <summary>
        /// Initialize opens a link and returns its bind information. Its transmissionId then
        /// selects a function service of the requested type.
        /// </summary>
        private T LinkedService<T>(HardwareService hardware, string path, NativeApiFunction.ProductCode productCode)
        {
            Assert.True(hardware.Initialize(path, ReportId, productCode, out ShortBindInformation bind));
            Assert.True(hardware.TryGetPlusFunctionService(bind.transmissionId, out T service));
            return service;
        }

        [Fact]
        public void WritesNeedTheSessionLastSet()
        {
            var hardware = new HardwareService(_lock, new object());
            EahpApi first = LinkedService<IDriverApi>(hardware, DevicesFile.MousePath, MouseProduct).GetEahpApi();
            // Two services are linked to the same mouse through one HardwareService, so each sees
            // the other's session change.
            EahpApi second = LinkedService<IDriverApi>(hardware, DevicesFile.MousePath, MouseProduct).GetEahpApi();

            // Before any session is set, a write is refused with AppHubInvalidSessionId.
            Assert.Contains(nameof(ElApiErrorCode.AppHubInvalidSessionId), first.ResetData().ErrorMessage);
            Assert.True(first.SetSession(7).IsSuccess);
            Assert.Equal(7u, first.AcquireSession().SessionId);
            Assert.True(first.ResetData().IsSuccess);
            // This call may fail for other reasons, but not for the session.
            Assert.DoesNotContain(nameof(ElApiErrorCode.AppHubInvalidSessionId), first.SetDpiSetting(0, 0, 1).ErrorMessage);
            Assert.True(second.SetSession(8).IsSuccess);
            // Once the second service sets session 8, writes through the first one fail.
            Assert.False(first.ResetData().IsSuccess);
            Assert.False(first.ResetData(0, EahpResetType.Invalid).IsSuccess);
        }

        [Fact]
        public void FilteredCommandsAreNotSentAndDeviceErrorsMapByName()
        {
            var hardware = new HardwareService(_lock, new object());
            EahpApi mouse = LinkedService<IDriverApi>(hardware, DevicesFile.MousePath, MouseProduct).GetEahpApi();
            // The mouse lists the power-status command, and reading it works before any filter is
            // set.
            Assert.Contains((ushort)EahpCommand.CsCPortPowerStatus, mouse.GetAvailableCommands().Commands);
            Assert.True(mouse.GetPowerStatus().Result.IsSuccess);

            mouse.SetFilter(new[] { (ushort)EahpCommand.CLockStatus });
            // With only CLockStatus in the filter, the power-status request is not sent. No status
            // comes back, and the error carries -1.
            Assert.Null(mouse.GetPowerStatus().PowerStatus);
            Assert.Contains("(-1)", mouse.GetPowerStatus().Result.ErrorMessage);

            EahpApi dongle = LinkedService<IDriverApi>(hardware, DevicesFile.DonglePath, DongleProduct).GetEahpApi();
            // Switching to a MAC that no listed child has makes later requests fail with
            // AppHubInvalidIoPort.
            dongle.SwitchBridgeETarget(new byte[] { 1, 2, 3, 4, 5, 6 }, 0);
            Assert.Contains(nameof(ElApiErrorCode.AppHubInvalidIoPort), dongle.GetDeviceIdentifier().Result.ErrorMessage);
        }

        [Fact]
        public void DisposedDongleDriverGetsNoMoreChildEvents()
        {
            // The concrete type is needed for its connection events and for Dispose.
            BridgeEDriver driver = (BridgeEDriver)LinkedService<IBridgeEDriverApi>(new HardwareService(_lock, new object()), DevicesFile.DonglePath, DongleProduct);
            int connected = 0, disconnected = 0;
            driver.DeviceConnected += mac => Interlocked.Increment(ref connected);
            driver.DeviceDisconnected += mac => Interlocked.Increment(ref disconnected);
            Assert.True(driver.StartReadMonitoring(DevicesFile.DonglePath, 1));
            _devices.Write(DevicesFile.Mouse(), DevicesFile.Dongle(childConnected: false));
            // Seeing a disconnect first shows that monitoring works before the driver is disposed.
            Assert.True(DevicesFile.WaitFor(() => disconnected > 0));
            int connectedBefore = connected;

            driver.Dispose();
            _devices.Write(DevicesFile.Mouse(), DevicesFile.Dongle(childConnected: true));
            // The reconnect is confirmed through the service instead. The one-second sleep gives
            // any late event time to arrive before the count is compared.
            Assert.True(DevicesFile.WaitFor(() => _service.GetConnectedBridgeEChildren(DevicesFile.DonglePath, ReportId, DongleProduct, 0x056E, 0x01A1).Count == 1));
            Thread.Sleep(1000);
            Assert.Equal(connectedBefore, connected);
        }

        [Fact]
        public void ObsoleteChildLookupTargetsTheChildItIsGiven()
        {
            // A second child, ending in 77 and at version 1.0.9, is appended to the dongle line.
            _devices.Write(DevicesFile.Mouse(), DevicesFile.Dongle(childConnected: true) + "; child=0,E4:11:22:33:44:77,056E,01A1,1,1.0.9,50");
            BridgeEDriver driver = (BridgeEDriver)LinkedService<IBridgeEDriverApi>(new HardwareService(_lock, new object()), DevicesFile.DonglePath, DongleProduct);
            // Asking for the other child first makes sure the lookup below does not reuse the last
            // requested target.
            driver.GetDriverApi(0, new byte[] { 0xE4, 0x11, 0x22, 0x33, 0x44, 0x77 });
#pragma warning disable CS0618
            Assert.True(driver.TryGetPlusFunctionViaBridgeE(DongleProduct, ChildMacAsAddressed, 0, out IDriverApi child));
#pragma warning restore CS0618
            // A patch of 0 is the 1.0.0 child that was asked for, not the 1.0.9 child (patch 9)
            // requested before.
            Assert.Equal(0, child.GetEahpApi().GetDeviceIdentifier().PortDeviceIdentifier.Value.FwVersionPatch);
        }

        [Fact]
        public async Task KeypressCompletionWakesItsWaiterAtOnce()
        {
            var pairing = new BridgeEPairingState(new BridgeEApiBase());
            Task<bool> waiting = pairing.WaitForKeypressCompletionAsync(timeoutSeconds: 5);
            // This event, with a zero payload, completes the pending wait.
            pairing.HandleProtocolEvent(0, 1, 0x13, new byte[] { 0 });
            // The wait must end within 2 seconds, well before its own 5-second timeout.
            Assert.Same(waiting, await Task.WhenAny(waiting, Task.Delay(2000)));
            Assert.True(await waiting);
        }

        [Fact]
        public void PowerStateDecodesEveryField()
        {
            // For 0x0023 with level 55 the test expects a battery present and a level of 55. It
            // also expects wired connected, wireless disconnected, and the battery charging.
            PowerState state = PowerStateHelper.FromConnectionState(0x0023, 55);
            Assert.Equal(1, state.batteryPresent);
            Assert.Equal(55, state.batteryLevel);
            Assert.Equal(PowerSourceConnectionState.Connected, state.wired);
            Assert.Equal(PowerSourceConnectionState.Disconnected, state.wireless);
            Assert.Equal(ChargeState.Charging, state.batteryChargeState);

            // The value is 0xF000 + 16 + 256 + 2048, which is 0xF910. The test expects no battery,
            // wireless unknown, a critical level, float charging, and three fault reasons
            // together.
            state = PowerStateHelper.FromConnectionState(0xF000 | 2 << 3 | 2 << 7 | 4 << 9, 0);
            Assert.Equal(0, state.batteryPresent);
            Assert.Equal(PowerSourceConnectionState.Unknown, state.wireless);
            Assert.Equal(ChargeLevel.Critical, state.batteryChargeLevel);
            Assert.Equal(ChargingMethod.Float, state.chargingMethod);
            Assert.Equal(ChargingFaultReason.Battery | ChargingFaultReason.ExternalPowerSource | ChargingFaultReason.Other, state.chargingFaultReason);
        }
    }
}
