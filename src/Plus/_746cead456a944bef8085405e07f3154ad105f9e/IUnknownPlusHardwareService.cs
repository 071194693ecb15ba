/*
 * Combines the HID and BLE service and update contracts, and adds a generic lookup that outputs a
 * service of type T for a transmissionId.
 */
namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e 
{
    public interface IUnknownPlusHardwareService : IHidPlusHardwareService, IBlePlusHardwareService, IHidFwUpdatable, IBleFwUpdatable
    {
        bool TryGetPlusFunctionService<T>(uint transmissionId, out T service);
    }
}
