/*
 * Update contract for BLE targets: UpdateFw takes BleUpdateParameters, reports progress as doubles
 * through callback and completes with a bool.
 */
using static FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update.BleUpdater;
using System;
using System.Threading.Tasks;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e 
{
    public interface IBleFwUpdatable 
    {
        Task<bool> UpdateFw(BleUpdateParameters parameters, Action<double> callback);
    }
}
