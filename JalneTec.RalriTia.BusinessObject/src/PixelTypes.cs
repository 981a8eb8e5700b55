/*
 * Pixel channel layouts: a single dimmer, RGB or RGBW.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum PixelTypes
    {
        Dimmer,
        RGB,
        RGBW,
    }
}
