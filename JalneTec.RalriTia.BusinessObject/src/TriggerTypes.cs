/*
 * Input sources that can fire a trigger. Several members carry display names, and the aliases at
 * the end map alternate names onto existing values, for example Dmx onto ArtNet.
 */
using JalneTec.RalriTia.BusinessObject.Interfaces;
using System.ComponentModel;

namespace JalneTec.RalriTia.BusinessObject
{
    public enum TriggerTypes
    {
        Unknown,
        [Description("UDP Listener")]
        UDP,
        [Description("TCP Listener")]
        TCP,
        OSC,
        [Description("Art-Net")]
        ArtNet,
        [Description("sACN")]
        sACN,
        HTTP,
        [Description("DMX Serial")]
        DmxSerial,
        MQTT,
        [Description("TCP Connector")]
        TcpClient,
        DigitalInput,
        Osc = OSC,
        RestApi = HTTP,
        Mqtt = MQTT,
        Udp = UDP,
        Tcp = TCP,
        Dmx = ArtNet,
        Sacn = sACN,
        ENTTEC = DmxSerial,
    }
}
