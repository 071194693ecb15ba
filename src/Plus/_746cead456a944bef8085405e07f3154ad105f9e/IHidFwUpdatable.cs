/*
 * Update contract that takes HidUpdater.UpdateParameters, pushes progress as doubles through
 * callback and completes with a bool.
 */
using static FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update.HidUpdater;
using System;
using System.Threading.Tasks;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e 
{
    public interface IHidFwUpdatable 
    {
        Task<bool> UpdateFw(UpdateParameters parameters, Action<double> callback);
    }
}
