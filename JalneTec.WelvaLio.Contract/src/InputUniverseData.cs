/*
 * Universe input data whose Data buffer is fixed at 512 bytes. The converting constructor copies
 * fields from IOutputProcessor.UniverseInfo and copies the bytes into this buffer, rather than
 * sharing the input array.
 */
using System;
using static JalneTec.WelvaLio.Contract.RawDmxData;

namespace JalneTec.WelvaLio.Contract
{
    public class InputUniverseData
    {
        public DateTime Timestamp { get; set; }

        public IPAddressType AddressType { get; set; }

        /// <summary>
        /// Preallocated so that the constructor can copy into it, and unused bytes stay zero.
        /// </summary>
        public byte[] Data { get; set; } = new byte[512];

        public string SourceName { get; set; }

        public System.Net.IPAddress SourceIP { get; set; }
        public RawDmxData.SubscribeModes SubscribeMode { get; set; }

        public InputUniverseData()
        {
        }

        /// <summary>Convert a IOutputProcessor.UniverseInfo to a InputUniverseData - copy data.</summary>
        public InputUniverseData(IOutputProcessor.UniverseInfo input)
        {
            this.Timestamp = input.Timestamp;
            this.AddressType = input.DestinationAddressType;
            if (input.Data != null)
            {
                // The copy is clamped to 512 bytes. A 600-byte input keeps only its first 512
                // bytes, a 100-byte input leaves bytes 100 to 511 at zero, and null input Data
                // leaves all bytes at zero.
                int count = Math.Min(input.Data.Length, this.Data.Length);
                Array.Copy(input.Data, this.Data, count);
            }
            this.SourceName = input.SourceName;
            this.SourceIP = input.SourceIP;
            this.SubscribeMode = input.SubscribeMode;
        }
    }
}
