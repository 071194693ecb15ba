/*
 * Top-level Bridge-E driver surface that combines the HID service and update contracts, pairing
 * control and child updates. It mirrors the read-monitoring and OTA calls of IBridgeEApiBase, but
 * keyed by instance path alone with no transmissionId. Child devices are named by MAC address and
 * address type in SwitchBridgeETarget, GetChildDeviceInformation, UnpairChildDevice, GetDriverApi
 * and GetDeviceStatus. DeviceConnected and DeviceDisconnected deliver raw byte arrays.
 */
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.generic;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10.pairing;
using static FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update.BridgeEUpdater;
using System;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10 
{
    // v1.1.0 にてペアリングコントローラー機能とUSB監視機能を追加
    public interface IBridgeEDriverApi : IBridgeEBaseHardwareService, IHidPlusHardwareService, IHidFwUpdatable, IPairingController, IBridgeEChildFwUpdatable
    {
        event Action<byte[]> DeviceConnected;
        event Action<byte[]> DeviceDisconnected;

        // v1.1.0 新規追加 - USB監視機能
        bool SetReadEventCallback(string deviceInstancePath, IntPtr callback, uint callbackSize);
        /// <summary>
        /// intervalMs defaults to 250, as in IBridgeEApiBase.
        /// </summary>
        bool StartReadMonitoring(string deviceInstancePath, byte mode, uint intervalMs = 250);
        bool StopReadMonitoring(string deviceInstancePath);
        bool GetReadMonitoringStatus(string deviceInstancePath, out bool isMonitoring, out byte mode);

        // v1.2.0 新機能: 直結機器のドングルMACアドレス取得
        bool GetDongleMacAddress(string deviceInstancePath, out byte[] macAddress);

        // v1.3.0 新機能: ペアリング済みデバイスの問い合わせ機能
        bool GetPairedDeviceCount(string deviceInstancePath, out byte count);
        /// <summary>
        /// GetPairedDeviceCount outputs a byte, so at most 255 devices can be reported, while this
        /// index is an int.
        /// </summary>
        bool GetPairedDeviceInfo(string deviceInstancePath, int deviceIndex, out NativeApiFunction.TelinkPairedDeviceInfo deviceInfo);

        // v1.4.0 新機能: 子機ペアリング解除
        bool UnpairChildDevice(string deviceInstancePath, byte addrType, byte[] macAddress);

        // v1.4.0 新機能: アップデート対象機器を指定するためのアドレス管理
        void SwitchBridgeETarget(byte[] macAddress, byte addressType);

        /// <summary>
        /// Overload of the inherited HID GetDeviceInformation that leaves out the ProductCode
        /// argument.
        /// </summary>
        bool GetDeviceInformation(string deviceInstancePath, byte reportId, out SytemexPlusDeviceInformation result);

        bool GetChildDeviceInformation(byte[] macAddress, byte addressType, out SytemexPlusDeviceInformation deviceInfo);

        /// <summary>
        /// Address type and MAC order varies: addressType comes first here and in UnpairChildDevice
        /// and GetDeviceStatus, and second in SwitchBridgeETarget and GetChildDeviceInformation.
        /// The types differ (byte vs byte[]), so a swap does not compile.
        /// </summary>
        IDriverApi GetDriverApi(byte addressType, byte[] macAddress);

        // v1.4.0 LDRL静的メソッド廃止に対応: Bridge-Eインスタンスメソッドとして公開
        System.Threading.Tasks.Task<bool> GetChildDeviceOtaVersion(UpdateParameters parameters);

        // 子機接続状態の問い合わせ機能
        bool GetDeviceStatus(string deviceInstancePath, byte addressType, byte[] macAddress, out PowerSourceConnectionState connectionState);
    }
}
