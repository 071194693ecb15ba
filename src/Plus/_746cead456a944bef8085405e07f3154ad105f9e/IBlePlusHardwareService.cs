/*
 * Adds BLE entry points to the shared Destroy contract. Initialize outputs the
 * ShortBindInformation for a WinBleEahpDeviceInfo, and GetDeviceInformation outputs a
 * SytemexPlusDeviceInformation; both return a bool.
 */
namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e 
{
    public interface IBlePlusHardwareService : IPlusHardwareServiceBase
    {
        bool Initialize(NativeApiFunction.WinBleEahpDeviceInfo deviceInfo, NativeApiFunction.ProductCode productCode, out ShortBindInformation bindInfo);
        bool GetDeviceInformation(NativeApiFunction.WinBleEahpDeviceInfo deviceInfo, byte reportId, NativeApiFunction.ProductCode productCode, out SytemexPlusDeviceInformation result);
    }
}
