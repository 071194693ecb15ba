using System;
using System.Globalization;
using System.Text;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10.pairing
{
    /// <summary>
    /// Provides helper methods for formatting and parsing MAC addresses.
    /// </summary>
    public static class MacAddressHelper
    {
        /// <summary>
        /// Formats a MAC address byte array into colon-separated string format (XX:XX:XX:XX:XX:XX).
        /// </summary>
        /// <param name="macAddress">MAC address byte array in big-endian format.</param>
        /// <param name="reverse">If true, reverses byte order before formatting (little-endian to big-endian).</param>
        /// <returns>Colon-separated MAC address string (e.g., "DA:58:29:18:F3:E1"), or empty string if invalid.</returns>
        public static string FormatColonSeparated(byte[] macAddress, bool reverse = false)
        {
            if (macAddress == null || macAddress.Length != 6)
            {
                return string.Empty;
            }

            // Input must be exactly 6 bytes; anything else gives an empty string and not an
            // exception.
            var bytes = reverse ? ReverseBytes(macAddress) : macAddress;
            return FormatMacAddress(bytes, ":");
        }

        /// <summary>
        /// Formats a MAC address byte array into hexadecimal string format.
        /// </summary>
        /// <param name="macAddress">MAC address byte array in little-endian format (FwUpdateTool standard).</param>
        /// <param name="reverse">If true, reverses byte order before formatting (for display in big-endian).</param>
        /// <param name="separator">Separator inserted between MAC address bytes. Use an empty string for no separator.</param>
        /// <returns>Formatted MAC address string (e.g., "DA:58:29:18:3E:10"), or empty string if invalid.</returns>
        public static string FormatMacAddress(byte[] macAddress, bool reverse = false, string separator = ":")
        {
            if (macAddress == null || macAddress.Length != 6)
            {
                return string.Empty;
            }

            // The input array is never changed; reversing works on a copy.
            var bytes = reverse ? ReverseBytes(macAddress) : macAddress;
            // Goes to the private overload with two arguments; the unnamed string argument chooses
            // it over this public one.
            return FormatMacAddress(bytes, separator);
        }

        /// <summary>
        /// Reverses the byte order of a MAC address (little-endian ↔ big-endian).
        /// </summary>
        private static byte[] ReverseBytes(byte[] macAddress)
        {
            var reversed = new byte[macAddress.Length];
            Array.Copy(macAddress, reversed, macAddress.Length);
            Array.Reverse(reversed);
            return reversed;
        }

        /// <summary>
        /// Joins the bytes as two-digit hexadecimal values with the given separator.
        /// </summary>
        private static string FormatMacAddress(byte[] bytes, string separator)
        {
            var sb = new StringBuilder();
            // No length check here; callers check that there are 6 bytes, and the output has the
            // form "0A:1B:...".
            for (int i = 0; i < bytes.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(separator);
                }
                sb.Append(bytes[i].ToString("X2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Parses a MAC address string into a byte array.
        /// </summary>
        /// <param name="macAddress">MAC address string (e.g., "DA58291830CA" or "DA:58:29:18:30:CA").</param>
        /// <param name="bytes">The parsed byte array in big-endian format (output).</param>
        /// <param name="reverse">If true, reverses byte order (big-endian ↔ little-endian).</param>
        /// <returns>True if parsing succeeds, false otherwise.</returns>
        public static bool TryParse(string macAddress, out byte[] bytes, bool reverse = false)
        {
            bytes = Array.Empty<byte>();

            if (string.IsNullOrWhiteSpace(macAddress))
            {
                return false;
            }

            // Remove all separators
            var cleanAddress = macAddress.Replace(":", "").Replace("-", "").Replace(" ", "");

            // After stripping, exactly 12 hex digits are required; any other length or a non-hex
            // pair fails, and bytes stays empty.
            if (cleanAddress.Length != 12)
            {
                return false;
            }

            var result = new byte[6];

            for (int i = 0; i < 6; i++)
            {
                // HexNumber accepts upper and lower case, so "da" and "DA" both give 0xDA.
                if (!byte.TryParse(cleanAddress.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result[i]))
                {
                    return false;
                }
            }

            // Reverse if needed (convert between big-endian and little-endian)
            if (reverse)
            {
                Array.Reverse(result);
            }

            bytes = result;
            return true;
        }
    }
}
