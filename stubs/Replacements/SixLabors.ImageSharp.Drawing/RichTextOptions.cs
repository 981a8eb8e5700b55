// Replaces RichTextOptions of SixLabors.ImageSharp.Drawing: text options whose runs may switch fonts.
using SixLabors.Fonts;

namespace SixLabors.ImageSharp.Drawing.Processing;

public class RichTextOptions : TextOptions
{
    public RichTextOptions(Font font)
        : base(font)
    {
    }
}
