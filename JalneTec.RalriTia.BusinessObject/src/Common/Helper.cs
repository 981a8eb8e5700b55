/*
 * Builds the netmask choices: the prefix lengths on offer and a dotted label for each one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace JalneTec.RalriTia.Common
{
    public static class Helper
    {
        /// <summary>
        /// Range(8, 23) yields 8 through 30 inclusive.
        /// </summary>
        public static IEnumerable<int> NetmaskPrefixLengths => Enumerable.Range(8, 23);

        /// <summary>
        /// For example 24 gives "255.255.255.0 (/24)".
        /// </summary>
        public static string NetmaskOptionLabel(int prefixLength)
        {
            // C# masks uint shift counts to 5 bits, so a shift by 32 would leave all ones. Prefix
            // 0 is therefore handled apart and gives 0.0.0.0.
            uint mask = prefixLength == 0 ? 0 : uint.MaxValue << (32 - prefixLength);
            var bytes = new[] { (byte)(mask >> 24), (byte)(mask >> 16), (byte)(mask >> 8), (byte)mask };
            return $"{new IPAddress(bytes)} (/{prefixLength})";
        }
    }
}
