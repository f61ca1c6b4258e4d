/*
 * Draws a fixed 900 x 280 signature stamp on a transparent background and writes it as a PNG to
 * one file under the user's local application data folder, returning that path. Generate sets up
 * the surface, DrawAppIcon places the logo in a right-hand square with two text lines on the left
 * and a caption under the logo, and DrawBelveRix360Icon draws the logo from SVG path strings in
 * its own 320-unit design space. The text helpers shrink paint sizes to fit a width and then
 * restore them, leaving the paints as they were. Each call overwrites the same file.
 */
using SkiaSharp;

namespace DrataZa.Desktop.Services;

internal sealed class SignatureImageGenerator
{
    /// <summary>
    /// Computed on every access from GetOutputDirectory, so it names the same file Generate writes.
    /// </summary>
    public string DefaultImagePath => Path.Combine(GetOutputDirectory(), "firma-grafica-v2.png");

    public string Generate(string signerName, DateTimeOffset signedAt)
    {
        // The folder must exist before File.Open, since FileMode.Create creates or truncates the
        // file but not its directories.
        Directory.CreateDirectory(GetOutputDirectory());
        var outputPath = DefaultImagePath;

        using var surface = SKSurface.Create(new SKImageInfo(900, 280, SKColorType.Rgba8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;

        canvas.Clear(SKColors.Transparent);
        // A 230 x 230 square from x 560 to 790, leaving the left side for text and the 40 pixels
        // below y 240 for the caption.
        DrawAppIcon(canvas, new SKRect(560, 10, 790, 240));

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var output = File.Open(outputPath, FileMode.Create, FileAccess.Write);
        data.SaveTo(output);

        return outputPath;
    }

    private static void DrawAppIcon(SKCanvas canvas, SKRect target)
    {
        DrawBelveRix360Icon(canvas, target);

        using var firmatoConPaint = new SKPaint
        {
            Color = SKColors.Black,
            Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Normal),
            TextSize = 24,
            IsAntialias = true
        };
        using var brandPaint = new SKPaint
        {
            Color = new SKColor(15, 118, 110),
            Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold),
            TextSize = 24,
            IsAntialias = true
        };
        using var subtitlePaint = new SKPaint
        {
            Color = new SKColor(51, 65, 85),
            Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Normal),
            TextSize = 22,
            IsAntialias = true
        };
        using var centeredPaint = new SKPaint
        {
            Color = new SKColor(51, 65, 85),
            Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Normal),
            TextSize = 22,
            IsAntialias = true,
            TextAlign = SKTextAlign.Center
        };

        // Title baseline at y 240 and subtitle at y 270, both starting at x 38 and capped at 430
        // pixels wide, so they end at x 468, before the logo at 560.
        DrawBrandTitleFit(canvas, "Firmato con ", "CytaBex", 38f, 240f, 430f, firmatoConPaint, brandPaint);
        DrawTextFit(canvas, "Firma digitale CIE valida", 38f, 270f, 430f, subtitlePaint);
        // Centered under the logo: x 675 is the square's midpoint, and the baseline at 268 is 28
        // below its bottom edge at 240.
        canvas.DrawText("CytaBex", target.MidX, target.Bottom + 28f, centeredPaint);
    }

    private static void DrawBelveRix360Icon(SKCanvas canvas, SKRect target)
    {
        // Save and Restore bracket the translate and scale, so later drawing on the canvas is back
        // in pixel coordinates.
        canvas.Save();
        canvas.Translate(target.Left, target.Top);
        // Maps the 320-unit design box onto the target; for the 230-unit square both factors are
        // 230 / 320 = 0.71875.
        canvas.Scale(target.Width / 320f, target.Height / 320f);

        using var whitePaint = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill, IsAntialias = true };

        const float ringStroke = 17f;
        using var bluePaint = new SKPaint { Color = new SKColor(15, 103, 215), Style = SKPaintStyle.Stroke, StrokeWidth = ringStroke, StrokeCap = SKStrokeCap.Round, IsAntialias = true };
        using var greenPaint = new SKPaint { Color = new SKColor(67, 185, 53), Style = SKPaintStyle.Stroke, StrokeWidth = ringStroke, StrokeCap = SKStrokeCap.Round, IsAntialias = true };
        using var orangePaint = new SKPaint { Color = new SKColor(255, 138, 0), Style = SKPaintStyle.Stroke, StrokeWidth = ringStroke, StrokeCap = SKStrokeCap.Round, IsAntialias = true };
        using var netPaint = new SKPaint { Color = new SKColor(8, 36, 90), Style = SKPaintStyle.Stroke, StrokeWidth = 7f, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round, IsAntialias = true };
        using var nodeStrokePaint = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.StrokeAndFill, StrokeWidth = 4f, IsAntialias = true };
        using var nodeFillPaint = new SKPaint { Color = new SKColor(8, 36, 90), Style = SKPaintStyle.Fill, IsAntialias = true };

        // Shifts the artwork's origin 32 units into the 320-unit box, so its center point (128,
        // 124) lands at (160, 156).
        canvas.Translate(32f, 32f);

        // Three separate radius-96 arcs with round caps; their endpoints do not meet, so they stay
        // distinct segments instead of one closed ring.
        DrawSvgPath(canvas, "M41 164a96 96 0 0 1 87-132", bluePaint);
        DrawSvgPath(canvas, "M151 32a96 96 0 0 1 64 132", greenPaint);
        DrawSvgPath(canvas, "M57 190a96 96 0 0 0 142 0", orangePaint);

        DrawSvgPath(canvas, "M82 124 128 78l46 46-46 46z", netPaint);
        DrawSvgPath(canvas, "M128 78 128 124 82 124", netPaint);
        DrawSvgPath(canvas, "M128 124 174 124", netPaint);
        DrawSvgPath(canvas, "M128 124 128 170", netPaint);

        // Nodes sit on the diamond's corners and are drawn after the lines, so each circle covers
        // the line ends beneath it.
        DrawNode(canvas, 128, 78, 14, new SKColor(15, 103, 215), nodeStrokePaint);
        DrawNode(canvas, 82, 124, 13, new SKColor(8, 36, 90), nodeStrokePaint);
        DrawNode(canvas, 174, 124, 13, new SKColor(67, 185, 53), nodeStrokePaint);
        DrawNode(canvas, 128, 170, 13, new SKColor(255, 138, 0), nodeStrokePaint);

        // Order matters: the white radius-11 disc goes first and the dark radius-5 disc on top,
        // leaving a white ring around the center dot.
        canvas.DrawCircle(128f, 124f, 11f, whitePaint);
        canvas.DrawCircle(128f, 124f, 5f, nodeFillPaint);

        canvas.Restore();
    }

    private static void DrawSvgPath(SKCanvas canvas, string pathData, SKPaint paint)
    {
        using var path = SKPath.ParseSvgPathData(pathData);
        canvas.DrawPath(path, paint);
    }

    private static void DrawNode(SKCanvas canvas, float x, float y, float radius, SKColor color, SKPaint strokePaint)
    {
        // Created per call from the given color and disposed on return; the caller owns the stroke
        // paint, which is drawn second on the same circle.
        using var fillPaint = new SKPaint { Color = color, Style = SKPaintStyle.Fill, IsAntialias = true };
        canvas.DrawCircle(x, y, radius, fillPaint);
        canvas.DrawCircle(x, y, radius, strokePaint);
    }

    private static void DrawTextFit(SKCanvas canvas, string text, float x, float y, float maxWidth, SKPaint paint)
    {
        var originalSize = paint.TextSize;

        // Shrinks one point per step until the text fits or the size reaches the floor of 18; text
        // still too wide at 18 is drawn anyway. Example: a line measuring 450 at size 22 would
        // measure about 430 at 21 and stop there.
        while (paint.TextSize > 18f && paint.MeasureText(text) > maxWidth)
            paint.TextSize -= 1f;

        canvas.DrawText(text, x, y, paint);
        // Restoring keeps the caller's paint at its configured size for later use.
        paint.TextSize = originalSize;
    }

    private static void DrawBrandTitleFit(SKCanvas canvas, string prefix, string brand, float x, float y, float maxWidth, SKPaint prefixPaint, SKPaint brandPaint)
    {
        var prefixOriginalSize = prefixPaint.TextSize;
        var brandOriginalSize = brandPaint.TextSize;

        // Only the prefix size is tested against the floor, and both paints drop together, so two
        // parts that start at the same size stay equal, as the two 24-point paints passed here do.
        while (prefixPaint.TextSize > 18f && prefixPaint.MeasureText(prefix) + brandPaint.MeasureText(brand) > maxWidth)
        {
            prefixPaint.TextSize -= 1f;
            brandPaint.TextSize -= 1f;
        }

        canvas.DrawText(prefix, x, y, prefixPaint);
        // The brand starts where the prefix ends, measured at the shrunk size so the two parts sit
        // directly next to each other.
        canvas.DrawText(brand, x + prefixPaint.MeasureText(prefix), y, brandPaint);
        prefixPaint.TextSize = prefixOriginalSize;
        brandPaint.TextSize = brandOriginalSize;
    }

    private static string GetOutputDirectory()
    {
        // Per-user local application data rather than the temp folder used for previews.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CytaBex",
            "signature-images");
    }
}
