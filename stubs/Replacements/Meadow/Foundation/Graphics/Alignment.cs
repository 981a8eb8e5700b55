// Replaces Meadow's text scale and alignment enums.
namespace Meadow.Foundation.Graphics
{
    public enum ScaleFactor
    {
        X1 = 1,
    }

    public enum HorizontalAlignment
    {
        Left,
        Center,
    }

    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom,
    }
}
