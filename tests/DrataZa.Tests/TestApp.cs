/*
 * Runs every test on the headless platform using the app's own Avalonia setup, with real drawing
 * rather than the headless drawing stub.
 */
using Avalonia;
using Avalonia.Headless;
using DrataZa.Desktop;

[assembly: AvaloniaTestApplication(typeof(DrataZa.Tests.TestApp))]

namespace DrataZa.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
