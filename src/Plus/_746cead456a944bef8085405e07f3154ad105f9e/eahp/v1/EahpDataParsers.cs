using System.Collections.Generic;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.eahp.v1
{
    public static class EahpDataParsers
    {
        /// <summary>
        /// One physical input (button, wheel, ...) the device reports.
        /// </summary>
        public sealed class PhysicalInputDefinition
        {
            public byte Id { get; set; }
        }

        /// <summary>
        /// The physical input list reply holds one input id per byte.
        /// </summary>
        public static List<PhysicalInputDefinition> ParsePhysicalInputData(byte[] data)
        {
            var definitions = new List<PhysicalInputDefinition>();
            foreach (byte id in data)
            {
                definitions.Add(new PhysicalInputDefinition { Id = id });
            }

            return definitions;
        }
    }
}
