/*
 * Draws button face images and a text strip with ImageSharp and encodes them as JPEG bytes. Render
 * fills a background chosen by the button state, then draws either an icon or a centred label
 * whose asterisk markup becomes bold runs. RenderLcdStrip draws white text on black and passes the
 * result to EncodeJpeg. Both paths get fonts through GetLabelFont. That method relies on a Roboto
 * family pair loaded once into static fields under a lock and shared by every later call.
 */
using System.Text;

using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Common;

using Microsoft.Extensions.Logging;

using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace JalneTec.RalriTia.Services.StreamDeckNetwork;

public static class StreamDeckKeyImageRenderer
{
    /// <summary>
    /// Guards the one-time font search in EnsureAppRobotoLoaded so concurrent first callers do not
    /// load the fonts twice.
    /// </summary>
    private static readonly object AppFontLock = new();
    private static FontFamily? appRobotoRegularFamily;
    private static FontFamily? appRobotoBoldFamily;
    private static FontCollection? appRegularFontCollection;
    private static FontCollection? appBoldFontCollection;
    /// <summary>
    /// Set in a finally block, so the search runs at most once even when it fails; after a failure
    /// the families stay null and every GetLabelFont call throws.
    /// </summary>
    private static bool appRobotoInitialized;

    /// <summary>
    /// The appearance's own colour wins unless it is null or empty, in which case the bank default
    /// is used; a null appearance or bank yields null for that side instead of throwing.
    /// </summary>
    public static (string? Active, string? Inactive) ResolveBackgroundColors(ButtonAppearance appearance, ControlSurfaceBank bank)
    {
        var active = string.IsNullOrEmpty(appearance?.BackgroundColorActive) ? bank?.DefaultIndicatorColorActive : appearance!.BackgroundColorActive;
        var inactive = string.IsNullOrEmpty(appearance?.BackgroundColorInactive) ? bank?.DefaultIndicatorColorInactive : appearance!.BackgroundColorInactive;
        return (active, inactive);
    }

    public static Image<Rgba32> Render(ILogger log, string imageFolder, ButtonAppearance appearance, string assignmentLabel, int width, int height, bool buttonState)
    {
        // Clamped to at least one pixel so a zero or negative size still produces a valid image.
        var w = Math.Max(1, width);
        var h = Math.Max(1, height);

        // Falls back to black whenever GetColor yields null for the chosen state's colour string.
        var bgColor = ColorHelper.GetColor(buttonState ? appearance.BackgroundColorActive : appearance.BackgroundColorInactive) ?? System.Drawing.Color.Black;
        // The text colour is derived from the background by ColorHelper; the code below reads
        // .Value, so it assumes a colour is always returned.
        var foregroundColor = ColorHelper.GetForegroundColor(bgColor).Color;

        var bgPixel = new Rgba32(bgColor.R, bgColor.G, bgColor.B, bgColor.A);
        var fgPixel = new Rgba32(foregroundColor.Value.R, foregroundColor.Value.G, foregroundColor.Value.B, foregroundColor.Value.A);
        var bgColor32 = Color.FromPixel(bgPixel);
        var fgColor32 = Color.FromPixel(fgPixel);

        var image = new Image<Rgba32>(w, h);
        image.Mutate(ctx => ctx.BackgroundColor(bgColor32));

        // An icon takes precedence: when Icon is set, no label is drawn, even if no icon file or
        // stream is found.
        if (!string.IsNullOrEmpty(appearance.Icon))
        {
            var iconUrl = IconHelper.GetIconPath(log, appearance.Icon, imageFolder, w, h);
            if (!string.IsNullOrEmpty(iconUrl))
            {
                var stream = IconHelper.GetFileStreamFromUri(iconUrl);
                if (stream != null)
                {
                    var logoImage = Image.Load(stream);
                    // The icon is drawn at the top-left without scaling. The expectation is that
                    // GetIconPath picks a file matching w×h.
                    image.Mutate(ctx => ctx.DrawImage(logoImage, 1f));
                }
            }
        }
        else
        {
            // A "||" in the label marks a line break, so "Mic||*On*" becomes "Mic", a newline and
            // a bold "On".
            var label = string.IsNullOrWhiteSpace(assignmentLabel) ? string.Empty : assignmentLabel.Trim();
            label = label.Replace("||", "\n", StringComparison.Ordinal);

            // A FontSize of zero turns the label off.
            if (!string.IsNullOrEmpty(label) && appearance.FontSize != 0)
            {
                // Font sizes are scaled relative to a 72-pixel key; for a 144×96 key the scale is
                // 96/72 ≈ 1.33, so FontSize 12 becomes 16. A negative FontSize keeps its sign here
                // and GetLabelFont makes it bold.
                var bitmapScale = Math.Min(w, h) / 72f;
                var fontSize = (float)appearance.FontSize * bitmapScale;

                var labelFont = GetLabelFont(fontSize);

                var markdownSpans = ParseMarkdownSpans(label);

                string textToDraw;
                List<RichTextRun>? runs = null;

                // A single regular span is drawn as plain text without runs; every other case,
                // including an empty span list, takes the rich-text path.
                if (markdownSpans.Count == 1 && !markdownSpans[0].IsBold)
                {
                    textToDraw = markdownSpans[0].Text;
                }
                else
                {
                    // Math.Abs keeps the bold run's size positive when a negative FontSize was
                    // given.
                    var boldFont = GetLabelFont(Math.Abs(fontSize), FontStyle.Bold);
                    runs = new List<RichTextRun>();
                    var textBuilder = new StringBuilder();

                    foreach (var (spanText, isBold) in markdownSpans)
                    {
                        // Run offsets index the concatenated text with asterisks removed; "*Vol*
                        // up" gives "Vol up" with [0,3) bold and [3,6) regular.
                        var start = textBuilder.Length;
                        textBuilder.Append(spanText);
                        runs.Add(new RichTextRun
                        {
                            Start = start,
                            End = textBuilder.Length,
                            Font = isBold ? boldFont : labelFont
                        });
                    }

                    textToDraw = textBuilder.ToString();
                }

                // Centre alignments around the image centre keep the whole text block centred, and
                // lines wrap at the full image width. w / 2 is integer division, so odd widths
                // shift the origin by half a pixel.
                var richTextOptions = new RichTextOptions(labelFont)
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    WrappingLength = w,
                    Origin = new System.Numerics.Vector2(w / 2, h / 2)
                };

                if (runs != null)
                    richTextOptions.TextRuns = runs;

                using var canvas = image.Frames.RootFrame.CreateCanvas(Configuration.Default, new DrawingOptions());
                canvas.DrawText(richTextOptions, textToDraw.AsSpan(), Brushes.Solid(fgColor32), null);
            }
        }

        return image;
    }

    /// <summary>
    /// Writes the image into memory and returns the bytes; the caller still owns the image and must
    /// dispose it.
    /// </summary>
    public static byte[] EncodeJpeg(Image<Rgba32> image, int quality = 90)
    {
        using var ms = new MemoryStream();
        var enc = new JpegEncoder { Quality = quality };
        image.Save(ms, enc);
        return ms.ToArray();
    }

    public static byte[] RenderLcdStrip(string text, int width, int height, string? leftText = null)
    {
        // This image is created and disposed here, so only the encoded bytes leave the method.
        using var image = new Image<Rgba32>(Math.Max(1, width), Math.Max(1, height));
        image.Mutate(ctx => ctx.BackgroundColor(Color.Black));

        using (var canvas = image.Frames.RootFrame.CreateCanvas(Configuration.Default, new DrawingOptions()))
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                // The main text is bold at 55% of the strip height, so a 100-pixel strip uses a
                // 55-unit font.
                var font = GetLabelFont(height * 0.55f, FontStyle.Bold);
                var options = new RichTextOptions(font)
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    WrappingLength = width,
                    Origin = new System.Numerics.Vector2(width / 2f, height / 2f)
                };
                canvas.DrawText(options, text.AsSpan(), Brushes.Solid(Color.White), null);
            }

            if (!string.IsNullOrWhiteSpace(leftText))
            {
                // The left text uses 22% of the height, is inset by 15% of the height and wraps at
                // half the width. It is drawn after the centred text, so it paints over it where
                // they overlap.
                var smallFont = GetLabelFont(height * 0.22f, FontStyle.Bold);
                var padX = height * 0.15f;
                var leftOptions = new RichTextOptions(smallFont)
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Start,
                    WrappingLength = width / 2f,
                    Origin = new System.Numerics.Vector2(padX, height / 2f)
                };
                canvas.DrawText(leftOptions, leftText.AsSpan(), Brushes.Solid(Color.White), null);
            }
        }

        return EncodeJpeg(image, 90);
    }

    /// <summary>
    /// A negative size forces bold regardless of the requested style.
    /// </summary>
    private static Font GetLabelFont(float size, FontStyle style = FontStyle.Regular)
    {
        var absSize = Math.Abs(size);
        var effectiveStyle = size < 0 ? FontStyle.Bold : style;
        return TryGetAppRobotoFont(absSize, effectiveStyle)
            ?? throw new InvalidOperationException("Bundled Roboto font could not be loaded from application assets.");
    }

    private static Font? TryGetAppRobotoFont(float fontSize, FontStyle fontStyle)
    {
        EnsureAppRobotoLoaded();
        // If the requested weight's family is missing, the other family is used, so one weight
        // found is enough to avoid the exception.
        var wantsBold = (fontStyle & FontStyle.Bold) == FontStyle.Bold;
        var family = wantsBold ? appRobotoBoldFamily : appRobotoRegularFamily;
        family ??= wantsBold ? appRobotoRegularFamily : appRobotoBoldFamily;
        if (!family.HasValue) return null;
        // The style is always Regular because the chosen family already comes from a file of the
        // wanted weight. Any construction error returns null, which GetLabelFont turns into an
        // exception.
        try { return new Font(family.Value, fontSize, FontStyle.Regular); }
        catch { return null; }
    }

    private static void EnsureAppRobotoLoaded()
    {
        // Double-checked: the unlocked read skips the lock once loading has finished, and the
        // locked read stops a second loader.
        if (appRobotoInitialized) return;
        lock (AppFontLock)
        {
            if (appRobotoInitialized) return;
            try
            {
                // Both possible base folders are searched, with blanks and duplicates dropped, so
                // the same folder is never scanned twice.
                var candidateRoots = new[]
                {
                    AppContext.BaseDirectory,
                    ApplicationPaths.BaseApplicationFolder
                }.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToArray();

                string? regularPath = null;
                string? boldPath = null;
                foreach (var root in candidateRoots)
                {
                    // Candidates are tried in order and the first existing file wins; the null
                    // check keeps an earlier root's match over later roots. The thin face is the
                    // last resort for the regular weight.
                    var candidates = new[]
                    {
                        Path.Combine(root, "Assets", "Fonts", "Roboto", "Roboto-Regular.ttf"),
                        Path.Combine(root, "Uno.Fonts.Roboto", "Fonts", "Roboto-Regular.ttf"),
                        Path.Combine(root, "Assets", "Fonts", "Roboto", "Roboto-Thin.ttf"),
                    };

                    foreach (var candidate in candidates)
                    {
                        if (regularPath == null && File.Exists(candidate)) regularPath = candidate;
                        if (regularPath != null) break;
                    }

                    var boldCandidates = new[]
                    {
                        Path.Combine(root, "Assets", "Fonts", "Roboto", "Roboto-Bold.ttf")
                    };

                    foreach (var candidate in boldCandidates)
                    {
                        if (boldPath == null && File.Exists(candidate)) boldPath = candidate;
                        if (boldPath != null) break;
                    }
                }

                if (regularPath != null)
                {
                    appRegularFontCollection = new FontCollection();
                    appRegularFontCollection.Add(regularPath);
                    // Casting to nullable makes FirstOrDefault return null, not a default struct,
                    // when the collection has no families.
                    appRobotoRegularFamily = appRegularFontCollection.Families.Cast<FontFamily?>().FirstOrDefault();
                }

                if (boldPath != null)
                {
                    appBoldFontCollection = new FontCollection();
                    appBoldFontCollection.Add(boldPath);
                    appRobotoBoldFamily = appBoldFontCollection.Families.Cast<FontFamily?>().FirstOrDefault();
                }
            }
            catch
            {
                // Any failure discards both weights so that no half-loaded state remains.
                appRobotoRegularFamily = null;
                appRobotoBoldFamily = null;
                appRegularFontCollection = null;
                appBoldFontCollection = null;
            }
            finally { appRobotoInitialized = true; }
        }
    }

    /// <summary>
    /// Each '*' toggles bold and there is no escape. "**" toggles twice and has no visible effect,
    /// though it still splits the text: "a**b" gives two regular spans. An unclosed "*abc" makes
    /// "abc" bold. An empty label, or one made only of asterisks, returns an empty list.
    /// </summary>
    internal static List<(string Text, bool IsBold)> ParseMarkdownSpans(string label)
    {
        var spans = new List<(string Text, bool IsBold)>();
        var buffer = new StringBuilder();
        var inBold = false;

        foreach (var c in label)
        {
            if (c == '*')
            {
                if (buffer.Length > 0)
                {
                    spans.Add((buffer.ToString(), inBold));
                    buffer.Clear();
                }
                inBold = !inBold;
            }
            else
            {
                buffer.Append(c);
            }
        }

        if (buffer.Length > 0)
            spans.Add((buffer.ToString(), inBold));

        return spans;
    }
}
