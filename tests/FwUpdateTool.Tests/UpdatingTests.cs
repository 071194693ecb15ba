/*
 * Drives the Updating page end to end against the devices file, whose lines decide which devices
 * exist and at what versions. It covers one-device and two-device runs, the Continue and Finish
 * buttons, a refused transfer and a device pulled mid-transfer. Start walks the form to Updating
 * and records every text of the percent label, and Transfer is the sequence one device's transfer
 * yields. Rewriting the devices file during a run makes a device disappear or return. The
 * remaining tests call MapProgress, firmware resolution and validation, and the task and
 * updater-parameter builders directly by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FwUpdateTool.Controls;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update;
using Xunit;
using static FwUpdateTool.Tests.MainFormDriver;

namespace FwUpdateTool.Tests
{
    public class UpdatingTests
    {
        /// <summary>The percent label of one device's transfer, as the stand-in reports it in 5 % steps.</summary>
        private static readonly string[] Transfer = Enumerable.Range(1, 20).Select(step => step * 5 + "%").ToArray();

        [Fact]
        public void DongleOverHidIsFlashedWithItsProgressShownThenComplete()
        {
            // With the mouse at 1.1.0 and the dongle at 1.2.0, only slot 2 runs: the label names
            // Device2 at v1.3.0, and exactly one Transfer sequence is recorded.
            using (new DevicesFile(DevicesFile.Mouse("1.1.0"), DevicesFile.Dongle("1.2.0")))
            using (var driver = new MainFormDriver())
            {
                List<string> percents = Start(driver);

                Assert.Equal(Text("Device2Title") + " : v1.3.0", driver.Find<Label>("lblUpdatingDeviceVersion").Text);
                Assert.True(driver.PumpUntil(() => driver.Page == "Complete"));
                Assert.Equal(Transfer, percents);
                Assert.Equal(100, driver.Find<ColorProgressBar>("prgUpdating").Value);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MouseOverBluetoothOrAsBridgeEChildIsFlashedThenComplete(bool throughDongle)
        {
            // Through the dongle, the mouse is reached only as the dongle's connected child;
            // otherwise the mouse line is present itself and reached directly.
            string[] lines = throughDongle
                ? new[] { DevicesFile.Dongle("1.3.0", childConnected: true) }
                : new[] { DevicesFile.Mouse(), DevicesFile.Dongle("1.3.0") };
            using (new DevicesFile(lines))
            using (var driver = new MainFormDriver())
            {
                List<string> percents = Start(driver);

                Assert.Equal(Text("Device1Title") + " : v1.1.0", driver.Find<Label>("lblUpdatingDeviceVersion").Text);
                // Both paths end at Complete within 30 s, with Device1 shown at v1.1.0.
                Assert.True(driver.PumpUntil(() => driver.Page == "Complete", 30000));
                Assert.Equal(Transfer, percents);
            }
        }

        [Fact]
        public void BothSlotsRunMouseAndItsResetRetriedPauseThenDongle()
        {
            using (var devices = new DevicesFile(DevicesFile.Mouse(), DevicesFile.Dongle()))
            using (var driver = new MainFormDriver())
            {
                List<string> percents = Start(driver);
                // The first device is fully transferred once its label reaches 100%; the time is
                // taken from here for the duration check.
                Assert.True(driver.PumpUntil(() => percents.LastOrDefault() == "100%"));
                DateTime transferred = DateTime.UtcNow;

                // The reset waits 3 s, then 5 s before its first attempt: the mouse is away then,
                // and back for the second attempt 5 s later.
                driver.PumpUntil(() => false, 5000);
                // Writing only the dongle line removes the mouse during the reset's first attempt;
                // the next write brings it back before the second attempt.
                devices.Write(DevicesFile.Dongle());
                driver.PumpUntil(() => false, 5500);
                devices.Write(DevicesFile.Mouse(), DevicesFile.Dongle());
                // More texts than one Transfer sequence means the second device's transfer has
                // begun.
                Assert.True(driver.PumpUntil(() => percents.Count > Transfer.Length, 20000));

                // 3 + 5 s, the failed attempt and 5 s, the second attempt's 3 s, the 5 s pause.
                Assert.True(DateTime.UtcNow - transferred > TimeSpan.FromSeconds(18));
                Assert.Equal(Text("Device2Title") + " : v1.3.0", driver.Find<Label>("lblUpdatingDeviceVersion").Text);
                Assert.True(driver.PumpUntil(() => driver.Page == "Complete"));
                // The expected sequence is the mouse's 5% to 100%, one 0% as the bar resets, then
                // the dongle's 5% to 100%.
                Assert.Equal(Transfer.Concat(new[] { "0%" }).Concat(Transfer), percents);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ContinueShowsTheNewVersionAsLatestAndFinishCloses(bool bridgeEChild)
        {
            // Only the dongle is behind, or only the Bridge E child, read once its monitor restarts.
            string[] lines = bridgeEChild
                ? new[] { DevicesFile.Dongle("1.3.0", childConnected: true) }
                : new[] { DevicesFile.Mouse("1.1.0"), DevicesFile.Dongle("1.2.0") };
            using (new DevicesFile(lines))
            using (var driver = new MainFormDriver())
            {
                Start(driver);
                // Back must be enabled on Complete before it is clicked.
                Assert.True(driver.PumpUntil(() => driver.Page == "Complete" && driver.Find<Button>("btnBack").Enabled, 30000));
                // The devices are held busy for a second, so the child monitor restarts late.
                var hardwareLock = (System.Threading.ReaderWriterLockSlim)typeof(MainForm).GetField("_plusHardwareLockSlim", Private).GetValue(driver.Form);
                // The lock is entered and left on the test thread, as ReaderWriterLockSlim
                // requires the thread holding the write lock to release it.
                hardwareLock.EnterWriteLock();
                driver.Click("btnBack");
                driver.PumpUntil(() => false, 1000);
                hardwareLock.ExitWriteLock();

                Assert.Equal("Preparation", driver.Page);
                // The Bridge E case checks card 1 for v1.1.0; otherwise card 2 for v1.3.0; either
                // card must then show the latest-version notice.
                var card = driver.Find<DeviceStatusCard>(bridgeEChild ? "cardDevice1" : "cardDevice2");
                Assert.True(driver.PumpUntil(() => card.VersionText == (bridgeEChild ? "v1.1.0" : "v1.3.0")));
                Assert.Equal(Text("NoticeLatest"), card.NoticeText);

                // A devices file of its own puts the device back for a second run.
                using (new DevicesFile(lines))
                {
                    driver.Click("btnNext");
                    // After the second run, Next on Complete closes the form; IsDisposed is
                    // checked at once, with no pump.
                    Assert.True(driver.PumpUntil(() => driver.Page == "Complete" && driver.Find<Button>("btnNext").Enabled, 30000));
                    driver.Click("btnNext");
                    Assert.True(driver.Form.IsDisposed);
                }
            }
        }

        [Fact]
        public void RefusedTransferShowsUpdateFailedAndReturnsToPreparation()
        {
            // The extra "; refuse=1" on the dongle line makes its transfer be refused; the run
            // shows one failure dialog and returns to Preparation.
            using (new DevicesFile(DevicesFile.Mouse("1.1.0"), DevicesFile.Dongle("1.2.0") + "; refuse=1"))
            using (var driver = new MainFormDriver())
            {
                Start(driver);

                Assert.True(driver.PumpUntil(() => driver.Page == "Preparation"));
                Assert.Equal(new[] { Text("DialogUpdateFailedMessage") }, driver.DialogMessages);
            }
        }

        [Fact]
        public void PullingTheDongleDuringItsTransferShowsUpdateInterrupted()
        {
            using (var devices = new DevicesFile(DevicesFile.Mouse("1.1.0"), DevicesFile.Dongle("1.2.0")))
            using (var driver = new MainFormDriver())
            {
                List<string> percents = Start(driver);
                // At 20%, four of the twenty steps are done, so the dongle is removed mid-transfer
                // by rewriting the file with the mouse alone.
                Assert.True(driver.PumpUntil(() => percents.Contains("20%")));

                devices.Write(DevicesFile.Mouse("1.1.0"));

                Assert.True(driver.PumpUntil(() => driver.Page == "Preparation"));
                Assert.Equal(new[] { Text("DialogUpdateInterruptedMessage") }, driver.DialogMessages);
                // The interrupted transfer never reaches 100%.
                Assert.DoesNotContain("100%", percents);
            }
        }

        [Fact]
        public void ProgressIsClampedAndScaledIntoTheRangeRoundingHalvesUp()
        {
            // Traced cases: 57.5 in 0 to 100 gives 58; 50 in 20 to 60 gives 20 + 40 × 0.5 = 40;
            // 120 and -5 clamp to 100 and 0.
            Assert.Equal(58, Invoke(null, "MapProgress", 0, 100, 57.5));
            Assert.Equal(40, Invoke(null, "MapProgress", 20, 60, 50.0));
            Assert.Equal(100, Invoke(null, "MapProgress", 0, 100, 120.0));
            Assert.Equal(0, Invoke(null, "MapProgress", 0, 100, -5.0));
        }

        [Fact]
        public void FirmwareIsTheExtractedResourceOverOneKilobyteWithTheSlotsSha512()
        {
            // ResolveFirmwarePath writes slot 2's firmware to a file whose bytes must equal the
            // embedded resource; the finally block deletes it.
            string firmware = (string)Invoke(null, "ResolveFirmwarePath", 2);
            string other = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
            try
            {
                Assert.Equal(File.ReadAllBytes(firmware), Resource("device2-firmware.bin"));
                Assert.True((bool)Invoke(null, "ValidateFirmwareFile", 2, firmware));
                // The same file fails for slot 1, so each slot is checked against its own hash.
                Assert.False((bool)Invoke(null, "ValidateFirmwareFile", 1, firmware));

                byte[] bytes = File.ReadAllBytes(firmware);
                // Flipping the lowest bit of the last byte is enough to fail validation.
                bytes[bytes.Length - 1] ^= 1;
                File.WriteAllBytes(other, bytes);
                Assert.False((bool)Invoke(null, "ValidateFirmwareFile", 2, other));

                // A file of exactly 1024 zero bytes fails, and so does a missing file, which
                // yields false instead of throwing.
                File.WriteAllBytes(other, new byte[1024]);
                Assert.False((bool)Invoke(null, "ValidateFirmwareFile", 2, other));
                File.Delete(other);
                Assert.False((bool)Invoke(null, "ValidateFirmwareFile", 2, other));
            }
            finally
            {
                File.Delete(firmware);
                // File.Delete does not throw for a file already removed, so both deletes are
                // harmless after the try block.
                File.Delete(other);
            }
        }

        [Fact]
        public void TasksAreBuiltPerConnectionTypeWithTheirUpdaterParameters()
        {
            using (var devices = new DevicesFile(DevicesFile.Mouse(), DevicesFile.Dongle()))
            using (var driver = new MainFormDriver())
            {
                // From the devices file, slot 1 becomes a Bluetooth task and slot 2 a HID task.
                var bluetooth = (UpdateTask)Invoke(driver.Form, "CreateUpdateTask", 1);
                var hid = (UpdateTask)Invoke(driver.Form, "CreateUpdateTask", 2);

                var ble = (BleUpdater.BleUpdateParameters)Invoke(driver.Form, "BuildBleUpdateParameters", bluetooth);
                Assert.Equal(0xE41122334455UL, ble.BluetoothAddress);
                Assert.Equal((ushort)1004, ble.ProductCode);
                // The reset product code is 4 for the mouse task and 0 for the dongle task.
                Assert.Equal((ushort)4, bluetooth.ResetProductCode);

                // BuildHidUpdateParameters is static, so it is invoked with no target form.
                var usb = (HidUpdater.UpdateParameters)Invoke(null, "BuildHidUpdateParameters", hid);
                Assert.False(hid.IsBluetooth);
                Assert.Equal(DevicesFile.DonglePath, usb.DeviceId);
                Assert.Equal((ushort)1, usb.ProductCode);
                // The dongle's MAC as the dongle gives it, least significant byte first.
                Assert.Equal("01FF10EEFFC0", hid.BridgeEDongleMacAddress);
                Assert.Equal((ushort)0, hid.ResetProductCode);

                // Slot 1 reached through the dongle once only its child is there.
                driver.Click("btnNext");
                driver.Click("btnNext");
                devices.Write(DevicesFile.Dongle(childConnected: true));
                Assert.True(driver.PumpUntil(() => driver.Find<DeviceStatusCard>("cardDevice1").UseWirelessIcon));
                var child = (UpdateTask)Invoke(driver.Form, "CreateUpdateTask", 1);

                var bridgeE = (BridgeEUpdater.UpdateParameters)Invoke(driver.Form, "BuildBridgeEUpdateParameters", child);
                Assert.Equal(DevicesFile.DonglePath, bridgeE.DeviceId);
                // Reversing MacAddress and joining its bytes as uppercase hex with colons must
                // give ChildMac, so the array stores the address least significant byte first.
                Assert.Equal(DevicesFile.ChildMac, string.Join(":", bridgeE.MacAddress.Reverse().Select(b => b.ToString("X2"))));
                Assert.Equal((ushort)2004, bridgeE.ProductCode);
                // No BLE parameters are built for a Bridge E child task.
                Assert.Null(Invoke(driver.Form, "BuildBleUpdateParameters", child));
                Assert.Equal((ushort)4, child.ResetProductCode);
            }
        }

        /// <summary>
        /// Goes from Language to Preparation and starts the update there; returns the percent
        /// label's texts from then on. A dialog the run shows is closed and read.
        /// </summary>
        private static List<string> Start(MainFormDriver driver)
        {
            driver.AnswerNextDialog("btnSecondary");
            var percents = new List<string>();
            Label percent = driver.Find<Label>("lblUpdatingPercent");
            // The handler is attached before any click, so every label change, including a reset
            // to 0%, is recorded in order.
            percent.TextChanged += (sender, e) => percents.Add(percent.Text);
            driver.Click("btnNext");
            driver.Click("btnNext");
            // Next must be enabled on Preparation before the third click starts the update.
            Assert.True(driver.PumpUntil(() => driver.Page == "Preparation" && driver.Find<Button>("btnNext").Enabled));
            driver.Click("btnNext");
            Assert.True(driver.PumpUntil(() => driver.Page == "Updating"));
            return percents;
        }

        /// <summary>
        /// Reads an embedded firmware file under the FwUpdateTool.EmbeddedFiles.Firmware prefix
        /// fully into a byte array.
        /// </summary>
        private static byte[] Resource(string name)
        {
            using (Stream stream = typeof(MainForm).Assembly.GetManifestResourceStream("FwUpdateTool.EmbeddedFiles.Firmware." + name))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
