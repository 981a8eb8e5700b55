/*
 * Nests UniverseInfo, the state an output processor can keep per universe: its last data, its
 * source and when it was last updated.
 */
using System;
using System.Net;

namespace JalneTec.WelvaLio.Contract
{
    public interface IOutputProcessor
    {
        public class UniverseInfo
        {
            public byte[] Data { get; set; }

            public DateTime Timestamp { get; set; }

            public IPAddressType DestinationAddressType { get; set; }

            public string SourceName { get; set; }

            public IPAddress SourceIP { get; set; }

            public RawDmxData.SubscribeModes SubscribeMode { get; set; }

            public void Update(RawDmxData dmxData)
            {
                Timestamp = DateTime.Now;
                var address = dmxData.Destination?.Address;
                if (address == null)
                    DestinationAddressType = IPAddressType.Unknown;
                else if (address.Equals(IPAddress.Broadcast))
                    DestinationAddressType = IPAddressType.Broadcast;
                else
                    DestinationAddressType = (address.GetAddressBytes()[0] & 0xF0) == 0xE0 ? IPAddressType.Multicast : IPAddressType.Unicast;
            }
        }
    }
}
