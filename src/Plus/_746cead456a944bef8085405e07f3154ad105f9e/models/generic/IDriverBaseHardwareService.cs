namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.generic
{
    /// <summary>
    /// The link release every driver offers.
    /// </summary>
    public interface IDriverBaseHardwareService : IPlusHardwareServiceBase
    {
    }
}
