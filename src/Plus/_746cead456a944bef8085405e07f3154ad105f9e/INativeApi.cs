/*
 * Native link layer. InitializeLink returns the ShortBindInformation for a device handle, and its
 * transmissionId is the value that OperateCmd and DestroyLink take. ReadAvailableCmd passes its
 * buffer length by ref.
 */
namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e
{
    public interface INativeApi
    {
        ShortBindInformation InitializeLink(nint device, byte reportId, ushort vendor);
        ElApiErrorCode ReadAvailableCmd(int type, nint functionData, ref uint functionDataLength);
        ElApiErrorCode OperateCmd(nint device, uint transmissionId, ushort functionId, nint data, uint dataLength);
        bool DestroyLink(uint transmissionId);
    }
}
