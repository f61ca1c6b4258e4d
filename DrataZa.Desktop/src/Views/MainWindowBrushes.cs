/*
 * Supplies the window's palette as factory methods that each return a new solid brush, plus an
 * extension that lets AddDeferred be called through the resource-dictionary interface. The
 * factories fit AddDeferred's Func<IServiceProvider?, object?> and ignore the service provider.
 */
using Avalonia.Controls;
using Avalonia.Media.Immutable;

namespace DrataZa.Desktop.Views;

// The brushes that MainWindow.BuildLayout defers into its resources, in the window's palette.
internal static class MainWindowBrushes
{
    public static object BuildInkBrush(IServiceProvider serviceProvider) => new ImmutableSolidColorBrush(0xFF102033);

    public static object BuildMutedBrush(IServiceProvider serviceProvider) => new ImmutableSolidColorBrush(0xFF334155);

    public static object BuildLineBrush(IServiceProvider serviceProvider) => new ImmutableSolidColorBrush(0xFFC7E5DF);

    public static object BuildPanelBrush(IServiceProvider serviceProvider) => new ImmutableSolidColorBrush(0xFFFFFFFF);

    /// <summary>
    /// The same teal as the "primary" button class in App.
    /// </summary>
    public static object BuildGoodBrush(IServiceProvider serviceProvider) => new ImmutableSolidColorBrush(0xFF0F766E);

    public static object BuildWarnBrush(IServiceProvider serviceProvider) => new ImmutableSolidColorBrush(0xFFB45309);

    /// <summary>
    /// The same red as the "danger" button class in App.
    /// </summary>
    public static object BuildBadBrush(IServiceProvider serviceProvider) => new ImmutableSolidColorBrush(0xFFB91C1C);
}

internal static class ResourceDictionaryExtensions
{
    /// <summary>
    /// The cast throws InvalidCastException for any IResourceDictionary that is not a
    /// ResourceDictionary.
    /// </summary>
    public static void AddDeferred(this IResourceDictionary resources, object key, Func<IServiceProvider?, object?> factory) =>
        ((ResourceDictionary)resources).AddDeferred(key, factory);
}
