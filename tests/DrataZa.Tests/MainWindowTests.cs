/*
 * Drives the main window on the headless test platform, where no signing provider is available. It
 * also holds the helpers that the local API tests import statically. Get finds controls by name,
 * and Click raises a button's Click event directly. WaitUntil pumps the UI dispatcher so that
 * asynchronous work started by the window can finish on the test thread. The tests cover the
 * device status view, preview paging, placing the signature by clicking the page, and how the
 * placement fields move the marker.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DrataZa.Desktop.Views;

namespace DrataZa.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public void OpeningShowsTheProviderStatusAndTheDeviceButtonsTheirOutcome()
    {
        var window = new MainWindow();
        window.Show();

        Assert.Equal("Provider: Unsupported", Get<TextBlock>(window, "ProviderText").Text);
        // With no provider, each device line reads as absent, and the middleware line uses the
        // window's BadBrush resource.
        Assert.All(["MiddlewareStatusText", "ReaderStatusText", "CardStatusText"], name => Assert.Equal("Assente", Get<TextBlock>(window, name).Text));
        Assert.Equal(window.FindResource("BadBrush"), Get<TextBlock>(window, "MiddlewareStatusText").Foreground);
        Assert.Contains("Sistema operativo non supportato.", Get<TextBlock>(window, "DetailText").Text);

        Click(window, "PairCieButton");
        Assert.Equal("BelveRixSign supporta Windows e macOS.", Get<TextBlock>(window, "SignResultText").Text);
        Assert.False(Get<Grid>(window, "PreviewAndDetailsPanel").IsVisible);
        Click(window, "TechnicalDetailsButton");
        Assert.True(Get<Grid>(window, "PreviewAndDetailsPanel").IsVisible && Get<Border>(window, "LocalApiPanel").IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ADocumentIsPreviewedPlacedAndSigned()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var window = new MainWindow { Height = 1200 };
        window.Show();
        Assert.NotNull(Get<Image>(window, "SignatureImagePreview").Source);

        await window.LoadDocumentAsync(TestPdf.Write(folder, 2));
        Assert.Equal("1 / 2", Get<TextBlock>(window, "PreviewPageText").Text);
        Click(window, "PreviewNextButton");
        Assert.Equal("2 / 2", Get<TextBlock>(window, "PreviewPageText").Text);

        window.UpdateLayout();
        var canvas = Get<Canvas>(window, "PreviewCanvas");
        // Clicking the canvas centre puts the marker's top-left corner at the click point. It also
        // fills the fields with the current page and normalized coordinates, so the centre of page
        // 2 gives 2, 0.5 and 0.5.
        var centre = new Point(canvas.Bounds.Width / 2, canvas.Bounds.Height / 2);
        window.MouseDown(canvas.TranslatePoint(centre, window)!.Value, MouseButton.Left);
        window.MouseUp(canvas.TranslatePoint(centre, window)!.Value, MouseButton.Left);
        Assert.True(Get<CheckBox>(window, "VisibleSignatureCheckBox").IsChecked);
        var marker = Get<Border>(window, "SignatureMarker");
        Assert.True(marker.IsVisible);
        Assert.Equal(centre, new Point(Canvas.GetLeft(marker), Canvas.GetTop(marker)));
        Assert.Equal(["2", "0.5", "0.5"], new[] { "SignPageTextBox", "SignXTextBox", "SignYTextBox" }.Select(name => Get<TextBox>(window, name).Text));

        Click(window, "SignPdfButton");
        WaitUntil(() => Get<TextBlock>(window, "SignResultText").Text == "BelveRixSign supporta Windows e macOS.");

        var text = Path.Combine(folder, "nota.txt");
        File.WriteAllText(text, "non un PDF");
        await window.LoadDocumentAsync(text);
        // A file that is not a PDF leaves an error message in the result text but leaves the sign
        // button enabled.
        Assert.StartsWith("Impossibile aprire il PDF per l'anteprima.", Get<TextBlock>(window, "SignResultText").Text);
        Assert.True(Get<Button>(window, "SignPdfButton").IsEnabled);
        window.Close();
        Directory.Delete(folder, true);
    }

    [AvaloniaFact]
    public async Task ThePlacementOptionsShowWithADocumentAndMoveTheMarker()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var window = new MainWindow { Height = 1200 };
        window.Show();
        await window.LoadDocumentAsync(TestPdf.Write(folder, 1));
        window.UpdateLayout();
        var options = Get<Grid>(window, "VisibleSignatureOptionsPanel");
        Assert.True(options.IsVisible);

        var marker = Get<Border>(window, "SignatureMarker");
        Get<CheckBox>(window, "VisibleSignatureCheckBox").IsChecked = true;
        Assert.True(marker.IsVisible);
        var left = Canvas.GetLeft(marker);
        Get<TextBox>(window, "SignXTextBox").Text = "0.6";
        // Changes to the X field reach the marker through the dispatcher, so the test waits until
        // the marker has moved right of its earlier position.
        WaitUntil(() => Canvas.GetLeft(marker) > left);
        // A malformed value and a negative width are entered and the queued work is run. The next
        // steps then require the checkbox to still hide the marker.
        Get<TextBox>(window, "SignXTextBox").Text = "0.6x";
        Get<TextBox>(window, "SignWidthTextBox").Text = "-0.1";
        Dispatcher.UIThread.RunJobs();
        Get<CheckBox>(window, "VisibleSignatureCheckBox").IsChecked = false;
        Assert.False(marker.IsVisible);

        Click(window, "SignPdfButton");
        WaitUntil(() => Get<Border>(window, "SignResultPanel").IsVisible);
        window.UpdateLayout();
        // The result panel must appear below the placement options, not over them.
        Assert.True(Get<Border>(window, "SignResultPanel").Bounds.Top >= options.Bounds.Bottom);
        window.Close();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// FindControl returns null for an unknown name, and the null-forgiving result means a misspelt
    /// name fails later with a null reference.
    /// </summary>
    internal static T Get<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    internal static void Click(Window window, string name) => Get<Button>(window, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Headless tests run on the UI thread, so awaited work inside the window moves forward only
    /// when RunJobs is called. The loop polls every 10 ms and fails the test after 30 seconds.
    /// </summary>
    internal static void WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "La finestra non ha risposto in tempo.");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }
}
