/*
 * A headless UI test: it builds the main window through App's start-up path, renders one frame,
 * and checks the window icon, a loaded image, the pairing button's text and the colour of a pixel
 * inside that button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using DrataZa.Desktop;
using DrataZa.Desktop.Views;

namespace DrataZa.Tests;

public class AppTests
{
    [AvaloniaFact]
    public void AppOpensMainWindowWithItsLayoutAndArt()
    {
        Assert.IsType<App>(Application.Current);
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        // A fresh desktop lifetime makes OnFrameworkInitializationCompleted take the branch that
        // sets MainWindow.
        new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();

        var window = Assert.IsType<MainWindow>(lifetime.MainWindow);
        window.Show();
        var frame = window.CaptureRenderedFrame()!;

        Assert.NotNull(window.Icon);
        Assert.Contains(window.GetLogicalDescendants().OfType<Image>(), image => image.Source is Bitmap { PixelSize.Width: > 0 });
        var pair = window.FindControl<Button>("PairCieButton")!;
        Assert.Equal("Abbina CIE", pair.Content);

        // The white text of "Abbina CIE" stands on the teal of its class.
        var centre = pair.TranslatePoint(new Point(8, pair.Bounds.Height / 2), window)!.Value;
        // The point lies 8 px in from the button's left edge at mid-height.
        Assert.Equal("0F766E", Rgb(frame, (int)centre.X, (int)centre.Y));
        window.Close();
    }

    private static string Rgb(WriteableBitmap bitmap, int x, int y)
    {
        using var buffer = bitmap.Lock();
        var pixel = new byte[4];
        System.Runtime.InteropServices.Marshal.Copy(buffer.Address + y * buffer.RowBytes + x * 4, pixel, 0, 4);
        // The four bytes at (x, y) are read as RGBA or, otherwise, as BGRA put into RGB order. The
        // BGRA bytes 6E 76 0F FF give "0F766E".
        return Convert.ToHexString(buffer.Format == PixelFormat.Rgba8888 ? pixel[..3] : [pixel[2], pixel[1], pixel[0]]);
    }
}
