/*
 * Lower-level Bridge-E dongle operations. Each synchronous member takes the dongle's instance path
 * plus a transmissionId, returns a bool, and hands back results such as the PIN code, monitoring
 * state or connection state through out parameters. The OTA version query and child update are
 * asynchronous and take BridgeEUpdater.UpdateParameters instead.
 */
using static FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update.BridgeEUpdater;
using System;
using System.Threading.Tasks;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10 
{
    public interface IBridgeEApiBase 
    {
        bool DongleStartScan(string deviceInstancePath, uint transmissionId);
        bool DongleStopScan(string deviceInstancePath, uint transmissionId);
        bool DonglePair(string deviceInstancePath, uint transmissionId, byte[] macAddress);
        /// <summary>
        /// addrType and macAddress are passed along with the path and transmissionId, and the PIN
        /// code is output as a uint.
        /// </summary>
        bool DongleGetPinCode(string deviceInstancePath, uint transmissionId, byte addrType, byte[] macAddress, out uint pinCode);
        bool DongleUnpair(string deviceInstancePath, uint transmissionId, byte[] unpairData);
        bool SetReadEventCallback(string deviceInstancePath, uint transmissionId, IntPtr callback, uint callbackSize);
        /// <summary>
        /// intervalMs defaults to 250, the same default as IBridgeEDriverApi.StartReadMonitoring.
        /// mode is a raw byte, the same type GetReadMonitoringStatus outputs.
        /// </summary>
        bool StartReadMonitoring(string deviceInstancePath, uint transmissionId, byte mode, uint intervalMs = 250);
        bool StopReadMonitoring(string deviceInstancePath, uint transmissionId);
        bool GetReadMonitoringStatus(string deviceInstancePath, uint transmissionId, out bool isMonitoring, out byte mode);
        // v1.2.0 新機能: 子機OTAバージョン取得とパスワード変更要求
        Task<bool> GetChildDeviceOtaVersion(UpdateParameters parameters);

        // v1.4.0 新機能: USBドングルを使用した子機ファームウェア更新（タスクベース完了通知付き）
        Task<bool> UpdateChildDeviceFw(UpdateParameters parameters, Action<double> callback);

        // v1.4.0 新機能: ドングルの接続状態を取得
        bool DongleGetDeviceStatus(string deviceInstancePath, uint transmissionId, byte statusType, byte[] macAddress, out PowerSourceConnectionState connectionState);
    }
}
