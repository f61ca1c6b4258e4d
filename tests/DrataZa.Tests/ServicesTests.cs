/*
 * Checks the preview renderer and the signature image generator directly, without a window.
 */
using DrataZa.Desktop.Services;
using SkiaSharp;

namespace DrataZa.Tests;

public class PdfPreviewRendererTests
{
    [Fact]
    public async Task EachPageBecomesAPngOfTheSizeItsDpiGives()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var pages = await new PdfPreviewRenderer().RenderAsync(TestPdf.Write(folder, 2), "anteprima-test", default);

        Assert.Equal(2, pages.Count);
        // US Letter is 612 x 792 points. At 120 dpi that is 612 / 72 x 120 = 1020 pixels by 792 /
        // 72 x 120 = 1320 pixels, so every page must decode to that size.
        Assert.All(pages, page => Assert.Equal((1020, 1320), (SKBitmap.DecodeBounds(page).Width, SKBitmap.DecodeBounds(page).Height)));

        var text = Path.Combine(folder, "nota.txt");
        File.WriteAllText(text, "non un PDF");
        // Input that is not a PDF is refused with InvalidOperationException and the same message
        // that the window shows.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => new PdfPreviewRenderer().RenderAsync(text, "anteprima-test", default));
        Assert.StartsWith("Impossibile aprire il PDF per l'anteprima.", refused.Message);
        Directory.Delete(folder, true);
    }
}

public class SignatureImageGeneratorTests
{
    [Fact]
    public void TheGraphicIsA900By280PngAtItsDefaultPath()
    {
        var generator = new SignatureImageGenerator();
        var path = generator.Generate("", DateTimeOffset.Now);

        // Generate writes to DefaultImagePath and returns that path. The file there must decode as
        // a 900 by 280 image.
        Assert.Equal(generator.DefaultImagePath, path);
        var info = SKBitmap.DecodeBounds(path);
        Assert.Equal((900, 280), (info.Width, info.Height));
    }
}
