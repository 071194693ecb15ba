using System;
using System.IO;
using System.Threading;
using Xunit;

// The simulated devices are one process-wide state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FwUpdateTool.Tests
{
    /// <summary>
    /// A devices file for the stand-in library (stubs/native/devices.c), pointed at through
    /// FWSTUB_DEVICES. Lines match the product values in src/Properties/UpdateProduct.resx.
    /// </summary>
    internal sealed class DevicesFile : IDisposable
    {
        public const string MousePath = @"\\?\HID#{00001812-0000-1000-8000-00805f9b34fb}_Dev_VID&02056e_PID&01a1_REV&0100_e41122334455&Col03#9&2b1d8a5c&0&0002#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        public const string SecondMousePath = @"\\?\HID#{00001812-0000-1000-8000-00805f9b34fb}_Dev_VID&02056e_PID&01a1_REV&0100_e41122334477&Col03#9&1f0c6e2a&0&0002#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        public const string DonglePath = @"\\?\HID#VID_056E&PID_10FF&MI_02#8&3f1a27b&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        public const string ChildMac = "E4:11:22:33:44:66";

        private readonly string _path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fwstub-devices-" + Guid.NewGuid().ToString("N") + ".txt");

        public DevicesFile(params string[] lines)
        {
            Write(lines);
            Environment.SetEnvironmentVariable("FWSTUB_DEVICES", _path);
        }

        public static string Mouse(string version = "1.0.0", string battery = "80", string path = MousePath, string bt = "E4:11:22:33:44:55")
        {
            return $"path={path}; vid=056E; pid=01A1; rev=0100; page=FF00; usage=0001; name=Wireless Mouse; bt={bt}; version={version}; battery={battery}";
        }

        public static string Dongle(string version = "1.2.0", bool childConnected = false, string childVersion = "1.0.0", string childBattery = "70")
        {
            return $"path={DonglePath}; vid=056E; pid=10FF; rev=0120; page=FF00; usage=0001; name=Bridge E Receiver; version={version}; battery=none; " +
                   $"mac=C0:FF:EE:10:FF:01; child=0,{ChildMac},056E,01A1,{(childConnected ? 1 : 0)},{childVersion},{childBattery}";
        }

        /// <summary>Replaces the file in one step, as plugging or unplugging would change the world.</summary>
        public void Write(params string[] lines)
        {
            string temporary = _path + ".new";
            File.WriteAllLines(temporary, lines);
            if (File.Exists(_path))
            {
                File.Replace(temporary, _path, null);
            }
            else
            {
                File.Move(temporary, _path);
            }
        }

        /// <summary>Waits until a condition holds, as events from the stand-in arrive on its own thread.</summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                {
                    return false;
                }

                Thread.Sleep(50);
            }

            return true;
        }

        public void Dispose()
        {
            Write();
            File.Delete(_path);
        }
    }
}
