using Avalonia.Controls;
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

    internal static T Get<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    internal static void Click(Window window, string name) => Get<Button>(window, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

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
