/*
 * Transport kinds for output events. Description attributes supply display names for three
 * members. The trailing aliases reuse existing numbers, so parsing "TcpClient" or "GPIO" yields
 * TCP or DigitalOutput.
 */
using System.ComponentModel;

namespace JalneTec.RalriTia.BusinessObject
{
    public enum OutputEventTypes
    {
        Unknown,
        UDP,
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
        DigitalOutput,
        Serial,
        HidDevice,
        BluetoothCharacteristic,
        TcpClient = TCP,
        UdpClient = UDP,
        Mqtt = MQTT,
        GPIO = DigitalOutput,
    }
}
