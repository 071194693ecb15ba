using System;
using System.Runtime.InteropServices;

namespace FwUpdateTool.DeviceDetector
{
    /// <summary>
    /// A device property key (devpropdef.h): the property set and the property within it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DEVPROPKEY
    {
        public Guid fmtid;
        public uint pid;

        public DEVPROPKEY(Guid fmtid, uint pid)
        {
            this.fmtid = fmtid;
            this.pid = pid;
        }
    }
}
