/*
 * Declares the EAHP v1 operations on one device, grouped into session, port and device
 * information, hardware, pairing, function ID, profile and mouse calls. Each returns an
 * EahpCommandResult. Queries wrap that result in a named tuple with their payload, which is a
 * nullable value, array, list, string or other type. Apart from the two session calls, every
 * method takes tgtPort, first in all but SetDeviceName, and the profile calls add profilePosition.
 */
using System.Collections.Generic;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.eahp.v1
{
    public interface IEahpApi
    {
        // セッション
        (EahpCommandResult Result, uint? SessionId) AcquireSession();
        EahpCommandResult SetSession(uint sessionId);

        // 接続・デバイス情報
        (EahpCommandResult Result, byte? HostCount) GetHostCount(byte tgtPort = 0);
        (EahpCommandResult Result, byte? PortStatus) GetPortStatus(byte tgtPort = 0, byte connectionNo = 0);
        (EahpCommandResult Result, EahpCsCPortDeviceIdentifier? PortDeviceIdentifier) GetDeviceIdentifier(byte tgtPort = 0);
        (EahpCommandResult Result, ushort[] Commands) GetAvailableCommands(byte tgtPort = 0);
        (EahpCommandResult Result, EahpCsCPortPowerStatus? PowerStatus) GetPowerStatus(byte tgtPort = 0);
        (EahpCommandResult Result, byte? DestinationCount) GetRecordMax(byte tgtPort = 0);
        (EahpCommandResult Result, EahpCsCSetRecordTarget? RecordTarget) GetRecordTarget(byte tgtPort = 0);
        (EahpCommandResult Result, string DeviceName) GetDeviceName(byte tgtPort = 0);
        /// <summary>
        /// The only method whose tgtPort comes after its data argument, so a positional call passes
        /// the name first.
        /// </summary>
        EahpCommandResult SetDeviceName(string deviceName, byte tgtPort = 0);
        /// <summary>
        /// No defaults here: the port, index and target byte array are all required.
        /// </summary>
        EahpCommandResult SetRecordTarget(byte tgtPort, byte index, byte[] targetList);
        (EahpCommandResult Result, byte[] RecordIds) GetAvailableRecordIds(byte tgtPort = 0);

        // ハードウェア
        EahpCommandResult Reboot(byte tgtPort = 0);
        (EahpCommandResult Result, List<EahpDataParsers.PhysicalInputDefinition> InputDefinitions) GetPhysicalInputList(byte tgtPort = 0);
        (EahpCommandResult Result, byte? VendorDefined) GetButtonToVendorDefined(byte tgtPort = 0, byte physicalInputId = 0);
        EahpCommandResult SetButtonToVendorDefined(byte tgtPort, byte physicalInputId, byte vendorDefined);
        (EahpCommandResult Result, EahpCsHStorageInfo? StorageInfo) GetStorageInfo(byte tgtPort = 0);
        EahpCommandResult ResetData(byte tgtPort = 0, EahpResetType resetType = EahpResetType.UserData);

        // ペアリング
        (EahpCommandResult Result, EahpCsPListPairedState? PairedState) GetPairedStateList(byte tgtPort = 0);
        (EahpCommandResult Result, byte[] PairedInfo) GetPairedInfo(byte tgtPort = 0, byte connectionNo = 0);
        (EahpCommandResult Result, byte? DonglePairedState) GetDonglePairedState(byte tgtPort = 0, byte connectionNo = 0);
        /// <summary>
        /// StartDiscovery returns only a result code. Discovered devices come back separately, from
        /// GetDiscoveredDeviceList, as a raw byte array.
        /// </summary>
        EahpCommandResult StartDiscovery(byte tgtPort = 0);
        (EahpCommandResult Result, byte[] DiscoveredDeviceList) GetDiscoveredDeviceList(byte tgtPort = 0);
        EahpCommandResult CancelDiscovery(byte tgtPort = 0);
        EahpCommandResult CancelDonglePairingMode(byte tgtPort = 0);
        /// <summary>
        /// addressType defaults to 0. The signature does not fix the length of macAddress, whereas
        /// serialNumber's MAC slot is 6 bytes.
        /// </summary>
        EahpCommandResult StartDonglePairing(byte tgtPort, byte connectionNo, byte[] macAddress, byte addressType = 0);
        EahpCommandResult RemoveDonglePairedDevice(byte tgtPort, byte connectionNo);
        EahpCommandResult StartDonglePairingMode(byte tgtPort, byte connectionNo);
        (EahpCommandResult Result, byte? BluetoothPairedState) GetBluetoothPairedState(byte tgtPort = 0, byte connectionNo = 0);
        EahpCommandResult CancelBluetoothPairingMode(byte tgtPort = 0);
        EahpCommandResult StartBluetoothPairingMode(byte tgtPort, byte connectionNo);
        EahpCommandResult RemoveBluetoothPairedDevice(byte tgtPort, byte connectionNo);
        EahpCommandResult ResetRecordTarget(byte tgtPort = 0);

        // 機能ID
        (EahpCommandResult Result, ushort[] FunctionIds) GetFunctionIdList(byte tgtPort = 0);
        (EahpCommandResult Result, EahpCsFIdInfo FunctionInfo) GetFunctionIdInfo(byte tgtPort, ushort functionId);
        (EahpCommandResult Result, EahpCsFCustomIdStorageInfo? CustomStorageInfo) GetCustomIdStorageInfo(byte tgtPort = 0);
        (EahpCommandResult Result, ushort[] MacroIds) GetMacroIdList(byte tgtPort = 0);
        (EahpCommandResult Result, ushort? FunctionInfo) AddCustomId(byte tgtPort, byte[] data, string name);
        EahpCommandResult EditCustomId(byte tgtPort, ushort functionId, byte[] data, string name);
        EahpCommandResult RemoveCustomId(byte tgtPort, ushort functionId);

        // プロファイル
        (EahpCommandResult Result, EahpCsFpEventOperation[] EventOperations) GetEventOperationList(byte tgtPort, byte profilePosition);
        (EahpCommandResult Result, byte? EventOperationMax) GetEventOperationMax(byte tgtPort = 0);
        EahpCommandResult SetEventOperation(byte tgtPort, byte profilePosition, byte physicalInputId, byte executeMethod, ushort functionId);
        /// <summary>
        /// Overloaded: this form takes physicalInputId and the next one omits it, so a call with
        /// only two byte arguments binds to the next one.
        /// </summary>
        EahpCommandResult ResetEventOperation(byte tgtPort, byte profilePosition, byte physicalInputId);
        EahpCommandResult ResetEventOperation(byte tgtPort, byte profilePosition);
        /// <summary>
        /// The defaults are 53 bytes per packet, 128 bytes of name and 3 retries, all passed on to
        /// the implementation. The 128 also matches GetProfileName's maxReadBytes default.
        /// </summary>
        EahpCommandResult SetProfileName(byte tgtPort, byte profilePosition, string profileName, int maxPacketBytes = 53, int maxNameBytes = 128, int maxRetry = 3);
        (EahpCommandResult Result, string ProfileName) GetProfileName(byte tgtPort, byte profilePosition, int maxReadBytes = 128);

        // マウス
        (EahpCommandResult Result, byte? GeneralMapping) GetButtonToGeneral(byte tgtPort = 0, byte physicalInputId = 0);
        EahpCommandResult SetButtonToGeneral(byte tgtPort, byte physicalInputId, byte generalMapping);
        (EahpCommandResult Result, EahpCmScrollByCursor? Settings) GetScrollByCursor(byte tgtPort = 0);
        /// <summary>
        /// Takes four separate bytes, while GetScrollByCursor returns an EahpCmScrollByCursor?.
        /// </summary>
        EahpCommandResult SetScrollByCursor(byte tgtPort, byte up, byte down, byte left, byte right);
        (EahpCommandResult Result, byte? ReportRate) GetReportRate(byte tgtPort = 0);
        /// <summary>
        /// Same signature as SetReportRate below, so picking the wrong one of the pair still
        /// compiles. GetReportRate has no Dram counterpart.
        /// </summary>
        EahpCommandResult SetReportRateDram(byte tgtPort, byte reportRate);
        (EahpCommandResult Result, EahpStepRange[] AvailableDpiList) GetAvailableDpiList(byte tgtPort = 0);
        (EahpCommandResult Result, ushort? Dpi) GetDpiDram(byte tgtPort = 0);
        /// <summary>
        /// Takes a single ushort DPI, while SetDpiSettings takes a ushort[] for one profile
        /// position and GetAvailableDpiList returns EahpStepRange[].
        /// </summary>
        EahpCommandResult SetDpiDram(byte tgtPort, ushort dpi);
        (EahpCommandResult Result, byte? ProfileSelect) GetProfileSelect(byte tgtPort = 0);
        EahpCommandResult SetProfileSelect(byte tgtPort, byte profileSelect);
        EahpCommandResult SetReportRate(byte tgtPort, byte reportRate);
        (EahpCommandResult Result, byte? VScrollSetting) GetVScrollSettings(byte tgtPort, byte profilePosition);
        EahpCommandResult SetVScrollSettings(byte tgtPort, byte profilePosition, byte vScrollSetting);
        (EahpCommandResult Result, byte? HScrollSetting) GetHScrollSettings(byte tgtPort, byte profilePosition);
        EahpCommandResult SetHScrollSettings(byte tgtPort, byte profilePosition, byte hScrollSetting);
        (EahpCommandResult Result, EahpCmFpDoDpi? DpiSettings) GetDpiSettings(byte tgtPort, byte profilePosition);
        EahpCommandResult SetDpiSettings(byte tgtPort, byte profilePosition, ushort[] dpiList);
    }
}
