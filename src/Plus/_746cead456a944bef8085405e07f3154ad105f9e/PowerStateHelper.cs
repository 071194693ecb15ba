/*
 * Unpacks a 16-bit connection-state word from the native power query into a PowerState. Bit 0 is
 * battery presence, bits 1-2 the wired state, 3-4 wireless, 5-6 charge state, 7-8 charge level,
 * 9-11 charging method, and bits 12-14 the fault flags. Bit 15 is ignored.
 */
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.eahp.v1;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e
{
    /// <summary>
    /// Helper class for PowerState operations.
    /// </summary>
    public static class PowerStateHelper
    {
        /// <summary>
        /// Creates a PowerState from raw connection state and battery level values.
        /// </summary>
        /// <param name="connectionState">Raw connection state value from native function</param>
        /// <param name="batteryLevel">Battery level percentage (0-100)</param>
        /// <returns>PowerState struct with all decoded values</returns>
        public static PowerState FromConnectionState(ushort connectionState, byte batteryLevel)
        {
            // For example, 0x0023 gives battery present, wired 1, wireless 0, charge state 1,
            // charge level 0 and method 0.
            bool batteryPresent = (connectionState & 0x01) != 0;
            int wiredIndex = (connectionState >> 1) & 0x03;
            int wirelessIndex = (connectionState >> 3) & 0x03;
            int chargeStateIndex = (connectionState >> 5) & 0x03;
            int chargeLevelIndex = (connectionState >> 7) & 0x03;
            // This field is three bits wide, so its index ranges from 0 to 7; the other state
            // fields range from 0 to 3.
            int chargingMethodIndex = (connectionState >> 9) & 0x07;
            bool chargingFaultBattery = (connectionState & (1 << 12)) != 0;
            bool chargingFaultExternalPowerSource = (connectionState & (1 << 13)) != 0;
            bool chargingFaultOther = (connectionState & (1 << 14)) != 0;

            // The faults combine as flags. For example, 0x5000 sets bits 12 and 14, giving Battery
            // | Other.
            ChargingFaultReason chargingFaultReason = ChargingFaultReason.None;
            if (chargingFaultBattery) chargingFaultReason |= ChargingFaultReason.Battery;
            if (chargingFaultExternalPowerSource) chargingFaultReason |= ChargingFaultReason.ExternalPowerSource;
            if (chargingFaultOther) chargingFaultReason |= ChargingFaultReason.Other;

            // The enum casts do not validate their values, so an index with no named member keeps
            // its raw number. The battery level is copied without any range check.
            return new PowerState
            {
                batteryLevel = batteryLevel,
                batteryPresent = (byte)(batteryPresent ? 0x01 : 0x00),
                wired = (PowerSourceConnectionState)wiredIndex,
                wireless = (PowerSourceConnectionState)wirelessIndex,
                batteryChargeState = (ChargeState)chargeStateIndex,
                batteryChargeLevel = (ChargeLevel)chargeLevelIndex,
                chargingMethod = (ChargingMethod)chargingMethodIndex,
                chargingFaultReason = chargingFaultReason,
            };
        }
    }
}
