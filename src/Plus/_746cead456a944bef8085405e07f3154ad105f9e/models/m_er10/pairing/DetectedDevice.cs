using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10.pairing
{
    /// <summary>
    /// Represents a device detected during BLE advertisement scanning.
    /// </summary>
    public class DetectedDevice
    {
        /// <summary>
        /// Gets or sets the address type.
        /// </summary>
        public byte AddressType { get; set; }

        /// <summary>
        /// Gets or sets the MAC address in big-endian format.
        /// </summary>
        public byte[] MacAddress { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// Gets or sets the advertisement elements.
        /// </summary>
        public List<AdvertisementElement> AdvertisementData { get; set; } = new();

        /// <summary>
        /// Gets the local name from advertisement data (Complete Local Name or Shortened Local Name).
        /// </summary>
        public string? LocalName
        {
            get
            {
                // Complete Local Name, otherwise Shortened Local Name
                var nameElement = AdvertisementData?.FirstOrDefault(e => e.AdType == BleAdType.CompleteLocalName)
                    ?? AdvertisementData?.FirstOrDefault(e => e.AdType == BleAdType.ShortenedLocalName);
                // Parsed advertisement elements are preferred, Complete Local Name before
                // Shortened; trailing NULs are removed.
                if (nameElement?.Data != null && nameElement.Data.Length > 0)
                {
                    return System.Text.Encoding.UTF8.GetString(nameElement.Data).TrimEnd('\0');
                }

                // Fallback to legacy parsing for backward compatibility
                if (RawData == null || RawData.Length <= 6) return null;

                int index = 6;
                while (index < RawData.Length)
                {
                    byte length = RawData[index];
                    // Stops on a zero length, or when the structure would reach or pass the end of
                    // the buffer.
                    if (length == 0 || index + length >= RawData.Length) break;

                    byte type = RawData[index + 1];
                    // Type 0x08 is Shortened Local Name and 0x09 is Complete Local Name; whichever
                    // comes first wins.
                    if (type == 0x08 || type == 0x09)
                    {
                        int dataLen = Math.Max(0, length - 1);
                        if (dataLen > 0)
                        {
                            return System.Text.Encoding.UTF8.GetString(RawData, index + 2, dataLen).TrimEnd('\0');
                        }
                    }
                    // Moves past the length byte and its length bytes, so for length 5 the index
                    // advances by 6.
                    index += length + 1;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets or sets the raw advertisement data.
        /// </summary>
        public byte[] RawData { get; set; } = Array.Empty<byte>();
    }

}
