/*
 * Aggregates the driver contracts: the HID and BLE services, three firmware updaters, an EahpApi
 * accessor, and overloads that address a device by instance path, address type and MAC address.
 * The three inherited UpdateFw members differ only in their parameter type (BleUpdateParameters,
 * HidUpdater's UpdateParameters and BridgeEUpdater's), so the argument picks the overload.
 */
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.eahp.v1;
using static FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update.BridgeEUpdater;
using static FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update.BleUpdater;
using static FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update.HidUpdater;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.generic 
{
    public interface IDriverApi : IDriverBaseHardwareService, IHidPlusHardwareService, IBlePlusHardwareService, IHidFwUpdatable, IBleFwUpdatable, IBridgeEChildFwUpdatable
    {
        EahpApi GetEahpApi();

        /// <summary>
        /// Differs from the inherited HID Initialize in its third parameter, byte[] macAddress
        /// instead of ProductCode, and that selects the overload.
        /// </summary>
        bool Initialize(string deviceInstancePath, byte addressType, byte[] macAddress, out ShortBindInformation bindInfo);
        bool GetDeviceInformation(string deviceInstancePath, byte addressType, byte[] macAddress, out SytemexPlusDeviceInformation result);
    }
}
