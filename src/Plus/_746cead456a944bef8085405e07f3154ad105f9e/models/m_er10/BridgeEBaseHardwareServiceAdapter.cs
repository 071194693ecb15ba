using System;
using System.Threading.Tasks;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10
{
    /// <summary>
    /// Base service wrapper that implements <see cref="IHidPlusHardwareService"/> without BridgeE features.
    /// </summary>
    internal sealed class BridgeEBaseHardwareServiceAdapter : IBridgeEBaseHardwareService
    {
        /// <summary>
        /// All calls go straight to this service with no BridgeE handling added.
        /// </summary>
        private readonly HardwareService _owner;

        /// <summary>
        /// Initializes a new instance of the <see cref="BridgeEBaseHardwareServiceAdapter"/> class.
        /// </summary>
        /// <param name="owner">Internal hardware service that performs HID operations.</param>
        public BridgeEBaseHardwareServiceAdapter(HardwareService owner)
        {
            // Not checked for null; a null owner fails on the first forwarded call.
            _owner = owner;
        }

        /// <summary>
        /// Gets the wrapped HardwareService instance.
        /// </summary>
        internal HardwareService Owner => _owner;

        /// <inheritdoc />
        public bool Initialize(string deviceInstancePath, byte reportId, NativeApiFunction.ProductCode productCode, out ShortBindInformation bindInfo)
            => _owner.Initialize(deviceInstancePath, reportId, productCode, out bindInfo);

        /// <inheritdoc />
        public bool GetDeviceInformation(string deviceInstancePath, byte reportId, NativeApiFunction.ProductCode productCode, out SytemexPlusDeviceInformation result)
            => _owner.GetDeviceInformation(deviceInstancePath, reportId, productCode, out result);

        /// <inheritdoc />
        public bool Destroy(uint transmissionId)
            => _owner.Destroy(transmissionId);

        /// <inheritdoc />
        public Task<bool> UpdateFw(HidUpdater.UpdateParameters parameters, Action<double> callback)
            => _owner.UpdateFw(parameters, callback);
    }
}
