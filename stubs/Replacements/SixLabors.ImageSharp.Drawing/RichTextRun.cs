// Replaces RichTextRun of SixLabors.ImageSharp.Drawing: a span of the text drawn in its own font.
using SixLabors.Fonts;

namespace SixLabors.ImageSharp.Drawing.Processing;

public class RichTextRun : TextRun
{
}
