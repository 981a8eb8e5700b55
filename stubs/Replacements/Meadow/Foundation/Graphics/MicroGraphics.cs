// Replaces Meadow's drawing surface: a plain stand-in (the external display isn't rebuilt), keeps the calls and draws nothing.
using Meadow.Peripherals.Displays;

namespace Meadow.Foundation.Graphics
{
    public class MicroGraphics
    {
        public MicroGraphics(IPixelDisplay display)
        {
            Display = display;
        }

        public IPixelDisplay Display { get; }

        public IFont? CurrentFont { get; set; }

        public void Clear(bool updateDisplay = false)
        {
        }

        public void DrawText(int x, int y, string text, Color? color = null, ScaleFactor scaleFactor = ScaleFactor.X1,
            HorizontalAlignment horizontalAlignment = HorizontalAlignment.Left, VerticalAlignment verticalAlignment = VerticalAlignment.Top)
        {
        }

        public void DrawImage(Image image)
        {
        }

        public void Show()
        {
        }
    }
}
