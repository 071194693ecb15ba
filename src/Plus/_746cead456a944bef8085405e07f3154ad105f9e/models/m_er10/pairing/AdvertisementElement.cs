using System;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10.pairing
{
    /// <summary>
    /// Represents a single element of the advertisement data.
    /// </summary>
    public class AdvertisementElement
    {
        /// <summary>
        /// Gets or sets the length of the data (including header byte).
        /// </summary>
        public byte Length { get; set; }

        /// <summary>
        /// Gets or sets the AD type.
        /// </summary>
        public BleAdType AdType { get; set; }

        /// <summary>
        /// Gets or sets the raw data bytes (excluding length and AD type).
        /// </summary>
        public byte[] Data { get; set; } = Array.Empty<byte>();
    }
}
