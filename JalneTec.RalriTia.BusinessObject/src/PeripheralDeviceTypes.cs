/*
 * Categories of peripheral device, with Unknown as the zero default.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum PeripheralDeviceTypes
    {
        Unknown,
        JalneTecExtension,
        StreamDeck,
        ArtNet,
        sACN,
        UsbAudio,
        Advatek,
        DMXking,
    }
}
