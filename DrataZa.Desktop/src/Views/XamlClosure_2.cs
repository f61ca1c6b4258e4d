using Avalonia.Controls;
using Avalonia.Media.Immutable;

namespace DrataZa.Desktop.Views;

// The brushes that MainWindow.BuildLayout defers into its resources, in the window's palette.
internal static class XamlClosure_2
{
    public static object Build_1(IServiceProvider serviceProvider) => new ImmutableSolidColorBrush(0xFF102033);

    public static object Build_2(IServiceProvider serviceProvider) => new ImmutableSolidColorBrush(0xFF334155);

    public static object Build_3(IServiceProvider serviceProvider) => new ImmutableSolidColorBrush(0xFFC7E5DF);

    public static object Build_4(IServiceProvider serviceProvider) => new ImmutableSolidColorBrush(0xFFFFFFFF);

    public static object Build_5(IServiceProvider serviceProvider) => new ImmutableSolidColorBrush(0xFF0F766E);

    public static object Build_6(IServiceProvider serviceProvider) => new ImmutableSolidColorBrush(0xFFB45309);

    public static object Build_7(IServiceProvider serviceProvider) => new ImmutableSolidColorBrush(0xFFB91C1C);
}

internal static class ResourceDictionaryExtensions
{
    public static void AddDeferred(this IResourceDictionary resources, object key, Func<IServiceProvider?, object?> factory) =>
        ((ResourceDictionary)resources).AddDeferred(key, factory);
}
