// Replaces Meadow's pixel display interface: callers only name the type.
namespace Meadow.Peripherals.Displays
{
    public interface IPixelDisplay
    {
    }
}
