/*
 * Settable records describing a device found on the network and how its ports map to universes. A
 * DiscoverDevice holds identity and address details plus a list of PortBinding entries. That list
 * starts empty rather than null, so callers can add bindings straight away. Nothing here checks
 * that the bindings agree with UniverseIds.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace JalneTec.WelvaLio.Contract
{
    public class DiscoverDevice
    {
        public byte[] MacAddress { get; set; }
        public string ShortName { get; set; }
        public string LongName { get; set; }
        public string Manufacturer { get; set; }
        public string ProductName { get; set; }
        public string ModelNumber { get; set; }
        public string ModelName { get; set; }
        public DiscoverDeviceTypes Type { get; set; }
        public IPAddress IPAddress { get; set; }
        public int[] UniverseIds { get; set; }
        public string FirmwareVersion { get; set; }
        public short EstaCode { get; set; }
        public List<PortBinding> PortBindings { get; set; } = new List<PortBinding>();
    }

    public class PortBinding
    {
        public int BindIndex { get; set; }
        public int PortIndex { get; set; }
        public int Universe { get; set; }
        public bool IsOutput { get; set; }
        public byte PortType { get; set; }
        public byte SwOut { get; set; }
        public byte SwIn { get; set; }
    }
}
