/*
 * Sets up the Avalonia application with the Fluent theme and four button classes, each a fill
 * colour with a text brush, then opens MainWindow when running under a classic desktop lifetime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using DrataZa.Desktop.Views;

namespace DrataZa.Desktop;

public sealed class App : Application
{
    public override void Initialize()
    {
        // The theme goes in first: among styles that match the same button, later ones win, so the
        // class colours added after it override the theme's defaults.
        Styles.Add(new FluentTheme());
        Styles.Add(ButtonClass("primary", 0xFF0F766E, Brushes.White));
        Styles.Add(ButtonClass("danger", 0xFFB91C1C, Brushes.White));
        Styles.Add(ButtonClass("blue", 0xFF0F67D7, Brushes.White));
        Styles.Add(ButtonClass("secondary", 0xFFDCEDE9, new ImmutableSolidColorBrush(0xFF102033)));
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime no window is created here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }

    // The class colours the button, and keeps its colours while the pointer is over it or presses it.
    private static Styles ButtonClass(string name, uint background, IBrush foreground)
    {
        var brush = new ImmutableSolidColorBrush(background);
        // One brush serves both styles, so the normal and hovered backgrounds are the same colour.
        // The theme's hover look paints the ContentPresenter inside the button's template, not the
        // button itself, so the second style sets the colours on that presenter. Foreground is set
        // only there; outside hover, the text colour comes from other styles.
        return
        [
            new Style(x => x.OfType<Button>().Class(name))
            {
                Setters = { new Setter(Button.BackgroundProperty, brush) }
            },
            new Style(x => x.OfType<Button>().Class(name).Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, brush),
                    new Setter(ContentPresenter.ForegroundProperty, foreground)
                }
            }
        ];
    }
}
