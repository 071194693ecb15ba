/*
 * HID counterpart of the BLE service: a device is addressed by instance path, report ID and
 * product code. Initialize outputs its ShortBindInformation and GetDeviceInformation its
 * SytemexPlusDeviceInformation.
 */
namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e 
{
    public interface IHidPlusHardwareService : IPlusHardwareServiceBase
    {
        bool Initialize(string deviceInstancePath, byte reportId, NativeApiFunction.ProductCode productCode, out ShortBindInformation bindInfo);
        bool GetDeviceInformation(string deviceInstancePath, byte reportId, NativeApiFunction.ProductCode productCode, out SytemexPlusDeviceInformation result);
    }
}
