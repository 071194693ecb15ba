/*
 * Shared base whose one member, Destroy, takes a transmissionId and returns a bool.
 */
namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e 
{
    public interface IPlusHardwareServiceBase 
    {
        bool Destroy(uint transmissionId);
    }
}
