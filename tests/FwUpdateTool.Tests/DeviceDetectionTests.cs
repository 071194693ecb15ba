/*
 * Checks that HidConnection builds its device list from the lines of a DevicesFile and sorts them
 * into filter slots. Slot 1 takes devices with the mouse's values and slot 2 takes the dongle.
 * Each test writes the devices it needs, and InitDeviceList takes the starting state. Later
 * changes arrive either as calls to HandleArrival and HandleRemoval, or as device-change messages.
 * Those messages pass from HookedForm's WndProc through the hook that HidConnectionEvent
 * registers. The tests also cover non-matching paths and how filter values are compared.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using FwUpdateTool.DeviceDetector;
using FwUpdateTool.HidTransaction;
using Xunit;

namespace FwUpdateTool.Tests
{
    public class DeviceDetectionTests
    {
        /// <summary>
        /// This path has the mouse's VID and PID, but it is a USB path, not an HID one. The devices
        /// file gives it the mouse's values, yet it must never appear in the list.
        /// </summary>
        private const string NotHidPath = @"\\?\USB#VID_056E&PID_01A1#5&2c1b4e0a&0&1#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";

        /// <summary>
        /// A device line like the slot-1 mouse, with one value replaced.
        /// </summary>
        private static string MouseWith(string path, string vid = "056E", string rev = "0100", string usage = "0001")
        {
            // Unlike DevicesFile.Mouse, this line has no bt, version or battery fields, so a
            // matching device gets no Bluetooth address.
            return $"path={path}; vid={vid}; pid=01A1; rev={rev}; page=FF00; usage={usage}; name=Wireless Mouse";
        }

        /// <summary>
        /// Builds distinct HID paths for devices that must not collide with the DevicesFile
        /// constants: n = 1 ends the instance part in "0001", and n = 9 in "0009".
        /// </summary>
        private static string OtherPath(int n)
        {
            // The doubled braces escape the literal braces of the interface part inside the
            // interpolated verbatim string.
            return $@"\\?\HID#VID_056E&PID_01A1#7&1a2b3c4d&0&000{n}#{{4d1e55b2-f16f-11cf-88cb-001111000030}}";
        }

        [Fact]
        public void DevicesPresentAtStartAreListedPerFilterSlot()
        {
            // Two mice share slot 1's filter and differ only in path and Bluetooth address, so
            // slot 1 should count 2.
            using (new DevicesFile(DevicesFile.Mouse(), DevicesFile.Dongle(), DevicesFile.Mouse(path: DevicesFile.SecondMousePath, bt: "E4:11:22:33:44:77")))
            {
                var connection = new HidConnection();
                connection.InitDeviceList();

                Assert.Equal(2, connection.GetDeviceCountByFilterSlot(1));
                // Even with two matches, the single-device getters are expected to return the
                // MousePath device.
                Assert.Equal(DevicesFile.MousePath, connection.GetDeviceInstancePathByFilterSlot(1));
                // The address is stored without colons: "E4:11:22:33:44:55" in the file becomes
                // "E41122334455".
                Assert.Equal("E41122334455", connection.GetDeviceByFilterSlot(1).BluetoothAddress);
                Assert.Equal("E41122334477", connection.CurrentDeviceList[DevicesFile.SecondMousePath].BluetoothAddress);

                Assert.Equal(1, connection.GetDeviceCountByFilterSlot(2));
                Assert.Equal(DevicesFile.DonglePath, connection.GetDeviceInstancePathByFilterSlot(2));
                // The pid field "10FF" is read as hex, giving 0x10FF.
                Assert.Equal(0x10FF, connection.GetDeviceByFilterSlot(2).ProductId);
                // The dongle line has no bt field, so its address stays null.
                Assert.Null(connection.GetDeviceByFilterSlot(2).BluetoothAddress);
            }
        }

        [Fact]
        public void PluggingAndUnpluggingReachTheListThroughTheWindowHook()
        {
            using (var devices = new DevicesFile(DevicesFile.Dongle()))
            using (var form = new HookedForm())
            {
                var connection = new HidConnection();
                connection.InitDeviceList();
                var arrivals = new List<string>();
                var removals = new List<string>();
                // The watch receives the window handle plus add and remove callbacks, so it can
                // attach itself to the form's hook and later detach.
                var watch = new HidConnectionEvent(form.Handle, hook => form.Hook += hook, hook => form.Hook -= hook);
                // Each handler records the path and then forwards it to the connection, which is
                // the only way the list changes during this test.
                watch.Arrival += e =>
                {
                    arrivals.Add(e.InstancePath);
                    connection.HandleArrival(e.InstancePath);
                };
                watch.Removal += e =>
                {
                    removals.Add(e.InstancePath);
                    connection.HandleRemoval(e.InstancePath);
                };
                // The watch is registered for the HID interface class that HidD_GetHidGuid
                // returns.
                NativeMethods.HidD_GetHidGuid(out var hidGuid);
                Assert.True(watch.EnableDeviceChangeWatch(hidGuid));
                try
                {
                    // Writing the dongle plus a mouse makes the mouse arrive, while the dongle
                    // stays as it was.
                    devices.Write(DevicesFile.Dongle(), DevicesFile.Mouse());
                    // Device-change messages reach HookedForm.WndProc only while this thread pumps
                    // messages, so the test polls with DoEvents instead of sleeping.
                    Assert.True(PumpUntil(() => connection.GetDeviceCountByFilterSlot(1) == 1));
                    Assert.Contains(DevicesFile.MousePath, arrivals);
                    Assert.Equal(DevicesFile.MousePath, connection.GetDeviceInstancePathByFilterSlot(1));

                    // Dropping the dongle line makes it a removal, and the mouse stays in slot 1.
                    devices.Write(DevicesFile.Mouse());
                    Assert.True(PumpUntil(() => connection.GetDeviceCountByFilterSlot(2) == 0));
                    Assert.Contains(DevicesFile.DonglePath, removals);
                    Assert.Equal(1, connection.GetDeviceCountByFilterSlot(1));
                }
                finally
                {
                    // This runs in finally, so the registration is undone even when an assertion
                    // above throws.
                    watch.DisableDeviceChangeWatch();
                }

                // Disabling the watch must remove its delegate through the remove callback, which
                // leaves the field null.
                Assert.Null(form.Hook);
            }
        }

        [Fact]
        public void PathsThatAreNotTargetHidDevicesLeaveTheListAlone()
        {
            // The file lists the mouse plus a line for NotHidPath with the mouse's values, and
            // InitDeviceList must list only the mouse.
            using (new DevicesFile(DevicesFile.Mouse(), MouseWith(NotHidPath)))
            {
                var connection = new HidConnection();
                connection.InitDeviceList();

                // A path nothing answers to, a device that has the mouse's values but is not HID, and
                // the removal of a path never listed.
                connection.HandleArrival(OtherPath(9));
                connection.HandleArrival(NotHidPath);
                connection.HandleRemoval(OtherPath(9));

                // Only MousePath remains: no arrival added a key, and the removal of an unlisted
                // path removed nothing.
                Assert.Equal(new[] { DevicesFile.MousePath }, connection.CurrentDeviceList.Keys);
            }
        }

        [Fact]
        public void FilterValuesAreHexAndTheZeroRevisionIsAWildcard()
        {
            // Slot 1's filter: VendorId 0x056E, ProductId 0x01A1, Revision 0x0000, UsagePage 0xFF00,
            // Usage 0x0001 (src/Properties/UpdateProduct.resx).
            using (new DevicesFile(
                MouseWith(OtherPath(1), rev: "0200"),
                MouseWith(OtherPath(2), vid: "0022"),
                MouseWith(OtherPath(3), usage: "0000")))
            {
                var connection = new HidConnection();
                connection.InitDeviceList();

                // Of the three lines, only the one with revision "0200" matches, because a filter
                // revision of 0 accepts any revision. Vid "0022" is read as 0x22, which is not
                // 0x056E. Usage 0x0000 is not 0x0001.
                Assert.Equal(1, connection.GetDeviceCountByFilterSlot(1));
                Assert.Equal(OtherPath(1), connection.GetDeviceInstancePathByFilterSlot(1));
            }
        }

        /// <summary>
        /// Each poll pumps messages before testing the condition. The condition is retried every 50
        /// ms for up to WaitFor's 5 seconds.
        /// </summary>
        private static bool PumpUntil(Func<bool> condition)
        {
            return DevicesFile.WaitFor(() =>
            {
                Application.DoEvents();
                return condition();
            });
        }

        /// <summary>
        /// Passes its messages to the device-change hook first, as MainForm does.
        /// </summary>
        private sealed class HookedForm : Form
        {
            /// <summary>
            /// This field is null while no hook is attached, and HidConnectionEvent adds or removes
            /// delegates through += and -=.
            /// </summary>
            public HidConnectionEvent.DeviceChangeHook Hook;

            protected override void WndProc(ref Message m)
            {
                if (Hook != null)
                {
                    // The hook must set handled itself. If it does not, the message falls through
                    // to the form's default handling.
                    bool handled = false;
                    IntPtr result = Hook(m.HWnd, m.Msg, m.WParam, m.LParam, ref handled);
                    if (handled)
                    {
                        // A handled message takes the hook's return value as its result and skips
                        // base processing.
                        m.Result = result;
                        return;
                    }
                }

                base.WndProc(ref m);
            }
        }
    }
}
