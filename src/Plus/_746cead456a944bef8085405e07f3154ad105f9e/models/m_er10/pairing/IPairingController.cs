/*
 * Disposable pairing session contract. IsRunning and IsScanning expose its state and
 * DetectedDevices the current list. Five events push log text, detected devices,
 * PairingEventType-tagged updates, status and errors. The async methods start and stop a session
 * for a device path, and pair or unpair a device given as a MAC address string.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10.pairing 
{
    public interface IPairingController : IDisposable
    {
        bool IsRunning { get; }
        bool IsScanning { get; }
        List<DetectedDevice> DetectedDevices { get; }

        event Action<string> LogMessage;
        event Action<List<DetectedDevice>> DevicesDetected;
        /// <summary>
        /// The payload is a plain object, so handlers must check its runtime type.
        /// </summary>
        event Action<PairingEventType, object> PairingUpdate;
        event Action<string> StatusChanged;
        event Action<string> ErrorOccurred;

        Task<bool> StartPairingAsync(string devicePath, NativeApiFunction.ProductCode productCode);
        Task StopPairingAsync(NativeApiFunction.ProductCode productCode);
        Task<bool> PairWithDeviceAsync(string macAddressString, NativeApiFunction.ProductCode productCode, PairingDeviceType deviceType);
        Task<bool> UnpairDeviceAsync(string macAddressString, NativeApiFunction.ProductCode productCode);
    }
}
