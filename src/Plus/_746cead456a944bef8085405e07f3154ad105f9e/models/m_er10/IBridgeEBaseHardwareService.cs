namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10
{
    /// <summary>
    /// The plain HID service and HID firmware update a Bridge E driver is built on.
    /// </summary>
    public interface IBridgeEBaseHardwareService : IHidPlusHardwareService, IHidFwUpdatable
    {
    }
}
