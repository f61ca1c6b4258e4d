/*
 * Builds the main window's entire visual tree in code, with no markup file. It sets the window's
 * size and chrome, registers deferred brush resources, and then assembles the header, the device
 * and status area, the signature-graphic panel, the document-signing panel and a hidden preview
 * and details area. Each piece is built inside object initializers and placed in a two-column grid
 * within a vertical scroll viewer. Controls that need to be reached later are passed through the
 * local `Named` helper, which registers them in one `NameScope`. That scope is attached to the
 * window and completed only after every element exists. The brush resources must be added before
 * any `Resource` call runs.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Path = Avalonia.Controls.Shapes.Path;

namespace DrataZa.Desktop.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the layout in one pass and assigns it to `Content`. Because the local helpers at the
    /// end of the method capture `nameScope`, that scope has to be created first, and it must stay
    /// open until every `Named` call has run.
    /// </summary>
    private void BuildLayout()
    {
        // Collects every element registered through `Named`. It is attached to the window and
        // completed only at the end of the method, after the whole tree has been built.
        var nameScope = new NameScope();

        // The starting size of 760×430 is only slightly above the 640×400 minimum. Content taller
        // than the window therefore depends on the vertical scroll viewer built further down.
        Width = 760;
        Height = 430;
        MinWidth = 640;
        MinHeight = 400;
        WindowState = WindowState.Normal;
        // With `Manual`, the window opens at its `Position` property instead of being centred by
        // the platform.
        WindowStartupLocation = WindowStartupLocation.Manual;
        SystemDecorations = SystemDecorations.Full;
        CanResize = true;
        // The colour is packed as ARGB in one `uint`, and the high byte 0xFF makes it fully
        // opaque. The same packing is used for every `ImmutableSolidColorBrush` literal in this
        // method.
        Background = new ImmutableSolidColorBrush(0xFFF4F7FB);
        // The icon is opened from an embedded application asset, so it is read while the window is
        // being built rather than being loaded later.
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://CytaBex/Assets/belverix-sign.ico")));
        Title = "CytaBex";

        // Deferred resources run their factory only when a lookup first asks for the key. These
        // registrations must come before any `Resource(...)` call below, or those lookups would
        // have nothing to find under these keys. The `!` only tells the compiler that the provider
        // is non-null and adds no runtime check.
        Resources.AddDeferred("InkBrush", serviceProvider => MainWindowBrushes.BuildInkBrush(serviceProvider!));
        Resources.AddDeferred("MutedBrush", serviceProvider => MainWindowBrushes.BuildMutedBrush(serviceProvider!));
        Resources.AddDeferred("LineBrush", serviceProvider => MainWindowBrushes.BuildLineBrush(serviceProvider!));
        Resources.AddDeferred("PanelBrush", serviceProvider => MainWindowBrushes.BuildPanelBrush(serviceProvider!));
        Resources.AddDeferred("GoodBrush", serviceProvider => MainWindowBrushes.BuildGoodBrush(serviceProvider!));
        Resources.AddDeferred("WarnBrush", serviceProvider => MainWindowBrushes.BuildWarnBrush(serviceProvider!));
        Resources.AddDeferred("BadBrush", serviceProvider => MainWindowBrushes.BuildBadBrush(serviceProvider!));

        // The header grid has a `*` column holding the name, the version badge and the subtitle,
        // and an `Auto` column holding the logo. `OverallStatusText` shares the logo's cell, but
        // it starts hidden. A hidden element takes no layout space, so it does not push the logo
        // aside until it is shown.
        var header = new Border
        {
            [Grid.RowProperty] = 0,
            Background = new ImmutableSolidColorBrush(0xFFEAF6F4),
            BorderBrush = new ImmutableSolidColorBrush(0xFFC7E5DF),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(9),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 10,
                Children =
                {
                    new StackPanel
                    {
                        // The title row stacks above the subtitle, four pixels apart.
                        Spacing = 4,
                        Children =
                        {
                            new StackPanel
                            {
                                // The horizontal row puts the bold title and the rounded badge
                                // side by side. The badge's text is empty here and is reached
                                // through the `VersionText` name.
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    new TextBlock { Text = "CytaBex", FontSize = 23, FontWeight = FontWeight.Bold, Foreground = Resource("InkBrush") },
                                    new Border
                                    {
                                        Background = new ImmutableSolidColorBrush(0xFFDCEDE9),
                                        CornerRadius = new CornerRadius(6),
                                        Padding = new Thickness(6, 2, 6, 2),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Child = Named(new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Resource("GoodBrush") }, "VersionText")
                                    }
                                }
                            },
                            new TextBlock { Text = "Firma locale con CIE e lettore NFC", FontSize = 14, Foreground = Resource("MutedBrush") }
                        }
                    },
                    new Image
                    {
                        [Grid.ColumnProperty] = 1,
                        Width = 250,
                        Height = 58,
                        Source = new Bitmap(AssetLoader.Open(new Uri("avares://CytaBex/Assets/belverix360-logo-horizontal.png"))),
                        Stretch = Stretch.Uniform,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    Named(new TextBlock { [Grid.ColumnProperty] = 1, Text = "Controllo in corso", IsVisible = false }, "OverallStatusText")
                }
            }
        };

        // The device panel sits in row 0 and spans both columns of the main content grid. It
        // shares that cell with `statusCardsPanel`, which is drawn over its top row. Its inner
        // grid fixes the first row at 50 px so that the overlaid cards have a known band to sit
        // in. The action buttons go in the `Auto` row below it.
        var devicePanel = Named(new Border
        {
            [Grid.RowProperty] = 0,
            [Grid.ColumnSpanProperty] = 2,
            Background = Resource("PanelBrush"),
            BorderBrush = Resource("LineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(9),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("50,Auto"),
                RowSpacing = 7,
                Children =
                {
                    new StackPanel
                    {
                        // The provider text under the heading starts empty and is filled through
                        // its registered name.
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock { Text = "Stato dispositivo", FontSize = 14, FontWeight = FontWeight.Bold, Foreground = Resource("InkBrush") },
                            Named(new TextBlock { FontSize = 12, Foreground = Resource("MutedBrush") }, "ProviderText")
                        }
                    },
                    new StackPanel
                    {
                        [Grid.RowProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        Spacing = 7,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            Named(new Button
                            {
                                Classes = { "primary", "stable" },
                                Content = "Abbina CIE",
                                MinWidth = 96,
                                Height = 34,
                                Padding = new Thickness(12, 4, 12, 4),
                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                VerticalContentAlignment = VerticalAlignment.Center,
                                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
                            }, "PairCieButton"),
                            Named(new Button
                            {
                                Classes = { "danger", "stable" },
                                Content = "Rimuovi",
                                MinWidth = 82,
                                Height = 34,
                                Padding = new Thickness(12, 4, 12, 4),
                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                VerticalContentAlignment = VerticalAlignment.Center,
                                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
                            }, "UnpairCieButton"),
                            Named(new Button
                            {
                                Classes = { "secondary" },
                                Content = "Aggiorna",
                                MinWidth = 82,
                                Height = 34,
                                Padding = new Thickness(12, 4, 12, 4),
                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                VerticalContentAlignment = VerticalAlignment.Center
                            }, "RefreshButton"),
                            Named(new Button
                            {
                                Classes = { "secondary" },
                                Content = "Dettagli",
                                MinWidth = 78,
                                Height = 34,
                                Padding = new Thickness(12, 4, 12, 4),
                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                VerticalContentAlignment = VerticalAlignment.Center
                            }, "TechnicalDetailsButton")
                        }
                    }
                }
            }
        }, "DevicePanel");

        // This grid occupies the same cell as `devicePanel` and is added after it in the parent's
        // children, so it is drawn on top. Its 230 px left margin moves the cards to the right of
        // the panel's heading. For the vertical fit: the device panel's fixed row ends at 1 border
        // + 9 padding + 50 = 60 px. The 7 px row spacing puts the buttons at 67 px. The cards run
        // from their 8 px top margin to 8 + 54 = 62 px, so they end before the buttons begin. Each
        // card's column is `Auto`, so a card takes its `minWidth` or more.
        var statusCardsPanel = Named(new Grid
        {
            [Grid.RowProperty] = 0,
            [Grid.ColumnSpanProperty] = 2,
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(230, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Children =
            {
                StatusCard(0, "MiddlewareCard", 158, 0xFFE2F4EF, "Middleware CIE", 18, 0xFF0F766E, 1.7,
                    "M7,2 L17,2 L17,5 L20,5 L20,7 L17,7 L17,11 L20,11 L20,13 L17,13 L17,17 L20,17 L20,19 L17,19 L17,22 L7,22 L7,19 L4,19 L4,17 L7,17 L7,13 L4,13 L4,11 L7,11 L7,7 L4,7 L4,5 L7,5 Z M10,6 L10,18 L14,18 L14,6 Z",
                    "Middleware", "MiddlewareStatusText"),
                StatusCard(1, "ReaderCard", 142, 0xFFFFF4E5, "Lettore NFC", 19, 0xFFB45309, 2,
                    "M5,8 C9,12 9,12 5,16 M9,5 C16,12 16,12 9,19 M13,2 C23,12 23,12 13,22 M3,10 L3,14",
                    "Lettore", "ReaderStatusText"),
                StatusCard(2, "CardCard", 142, 0xFFF1F5F9, "Carta CIE", 19, 0xFF102033, 1.7,
                    "M3,5 L21,5 L21,19 L3,19 Z M7,9 A2,2 0 1 0 11,9 A2,2 0 1 0 7,9 M6,16 C6,13 12,13 12,16 M14,9 L19,9 M14,13 L19,13 M14,16 L18,16",
                    "Carta", "CardStatusText")
            }
        }, "StatusCardsPanel");

        // This panel goes in row 1, column 0 of the main content grid, next to the document panel.
        // Both of its action buttons start hidden.
        var signatureImagePanel = Named(new Border
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 0,
            Background = Resource("PanelBrush"),
            BorderBrush = Resource("LineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                RowSpacing = 6,
                VerticalAlignment = VerticalAlignment.Top,
                Children =
                {
                    new Grid
                    {
                        // The `*` column lets the heading take all the width the button column
                        // does not need.
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        ColumnSpacing = 10,
                        Children =
                        {
                            new TextBlock { Text = "Grafica firma visibile", FontSize = 17, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, Foreground = Resource("InkBrush") },
                            Named(new Button
                            {
                                [Grid.ColumnProperty] = 1,
                                Classes = { "primary" },
                                Content = "Genera grafica",
                                IsVisible = false,
                                MinWidth = 132,
                                Height = 34,
                                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                FontWeight = FontWeight.SemiBold
                            }, "GenerateSignatureImageButton"),
                            Named(new Button
                            {
                                [Grid.ColumnProperty] = 2,
                                Classes = { "secondary" },
                                Content = "Scegli PNG",
                                IsVisible = false,
                                MinWidth = 116,
                                Height = 34
                            }, "SelectSignatureImageButton")
                        }
                    },
                    new Grid
                    {
                        [Grid.RowProperty] = 1,
                        ColumnDefinitions = new ColumnDefinitions("0,0,*"),
                        Children =
                        {
                            new StackPanel
                            {
                                // The two inner columns are 0 px wide and their stacks start
                                // hidden, so the name box and status texts take no space. They
                                // still exist and are registered by name, and the preview border
                                // fills the remaining `*` column. `SignatureImageText` is hidden
                                // as well, and its `MaxHeight` of 22 caps how tall its wrapped
                                // text can grow.
                                Spacing = 5,
                                IsVisible = false,
                                Children =
                                {
                                    new TextBlock { Text = "Cognome e nome", Foreground = Resource("MutedBrush") },
                                    Named(new TextBox { Watermark = "nome e cognome", Height = 32 }, "SignerNameTextBox")
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Spacing = 3,
                                IsVisible = false,
                                Children =
                                {
                                    new TextBlock { Text = "Grafica", Foreground = Resource("MutedBrush") },
                                    Named(new TextBlock
                                    {
                                        Text = "Nessuna immagine selezionata",
                                        TextWrapping = TextWrapping.Wrap,
                                        MaxHeight = 22,
                                        IsVisible = false,
                                        Foreground = Resource("MutedBrush")
                                    }, "SignatureImageText"),
                                    Named(new TextBlock
                                    {
                                        Text = "Puoi generare una grafica standard oppure selezionare un PNG gia preparato.",
                                        TextWrapping = TextWrapping.Wrap,
                                        Foreground = Resource("MutedBrush")
                                    }, "SignatureImageStatusText")
                                }
                            },
                            new Border
                            {
                                [Grid.ColumnProperty] = 2,
                                Height = 76,
                                MaxWidth = 520,
                                Background = new ImmutableSolidColorBrush(0xFFF8FAFC),
                                BorderBrush = Resource("LineBrush"),
                                BorderThickness = new Thickness(1),
                                CornerRadius = new CornerRadius(8),
                                ClipToBounds = true,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Child = Named(new Image { Stretch = Stretch.Uniform }, "SignatureImagePreview")
                            }
                        }
                    }
                }
            }
        }, "SignatureImagePanel");

        // The document panel goes in row 1, column 1 of the main content grid. Its five `Auto`
        // rows hold, in order: the title and buttons, the selected-file line, the inputs, the
        // hidden visible-signature options and the hidden result. Each row is only as tall as its
        // content, and hidden rows collapse to nothing.
        var documentSignPanel = Named(new Border
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 1,
            Background = Resource("PanelBrush"),
            BorderBrush = Resource("LineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
                RowSpacing = 5,
                Children =
                {
                    new Grid
                    {
                        // Only columns 0 and 1 are filled. The third `Auto` column is empty and
                        // adds no width apart from spacing. `SignPdfButton` starts both hidden and
                        // disabled, so it needs both flags changed before it can be used.
                        ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                        ColumnSpacing = 10,
                        Children =
                        {
                            new TextBlock { Text = "Firma documento", FontSize = 17, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, Foreground = Resource("InkBrush") },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Orientation = Orientation.Horizontal,
                                HorizontalAlignment = HorizontalAlignment.Right,
                                Spacing = 8,
                                Children =
                                {
                                    Named(new Button
                                    {
                                        Classes = { "blue", "stable" },
                                        Content = "Scegli file",
                                        MinWidth = 180,
                                        Height = 34,
                                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
                                    }, "SelectPdfButton"),
                                    Named(new Button
                                    {
                                        Classes = { "primary" },
                                        Content = "Firma e salva",
                                        MinWidth = 154,
                                        Height = 34,
                                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                        FontWeight = FontWeight.SemiBold,
                                        IsVisible = false,
                                        IsEnabled = false
                                    }, "SignPdfButton")
                                }
                            }
                        }
                    },
                    new Grid
                    {
                        [Grid.RowProperty] = 1,
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        ColumnSpacing = 10,
                        Children =
                        {
                            new TextBlock { Text = "File", FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, Foreground = Resource("InkBrush") },
                            Named(new TextBlock
                            {
                                [Grid.ColumnProperty] = 1,
                                Text = "Nessun file selezionato",
                                TextWrapping = TextWrapping.Wrap,
                                VerticalAlignment = VerticalAlignment.Center,
                                Foreground = Resource("MutedBrush")
                            }, "SelectedPdfText")
                        }
                    },
                    Named(new Grid
                    {
                        [Grid.RowProperty] = 2,
                        ColumnDefinitions = new ColumnDefinitions("1.2*,*,90"),
                        ColumnSpacing = 10,
                        Children =
                        {
                            new StackPanel
                            {
                                // The input grid gives 90 px to the format box and splits the rest
                                // 1.2:1. For example, at a grid width of 500, subtracting 90 and
                                // the two 10 px spacings leaves 390. The card field then gets 390
                                // × 1.2 / 2.2 ≈ 212.7 and the PIN field ≈ 177.3. The PIN box masks
                                // input with `*` and stops typing after 8 characters, but it does
                                // not limit which characters can be typed. The format combo's
                                // `SelectedIndex` is set after its two items are added, so index 0
                                // refers to the first entry.
                                Spacing = 5,
                                Children =
                                {
                                    new TextBlock { Text = "IdServizi CIE stampato sulla carta", FontSize = 12, Foreground = Resource("MutedBrush") },
                                    Named(new TextBox { Watermark = "es. CA00000AA", Height = 28 }, "CardPanTextBox")
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Spacing = 5,
                                Children =
                                {
                                    Named(new TextBlock { Text = "PIN CIE completo", FontSize = 12, Foreground = Resource("MutedBrush") }, "PinLabel"),
                                    Named(new TextBox { Watermark = "8 cifre", PasswordChar = '*', MaxLength = 8, Height = 28 }, "PinTextBox")
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 2,
                                Spacing = 5,
                                Children =
                                {
                                    new TextBlock { Text = "Formato", FontSize = 12, Foreground = Resource("MutedBrush") },
                                    Named(new ComboBox
                                    {
                                        Height = 28,
                                        Items =
                                        {
                                            new ComboBoxItem { Content = "PAdES" },
                                            new ComboBoxItem { Content = "CAdES" }
                                        },
                                        SelectedIndex = 0
                                    }, "SignatureFormatComboBox")
                                }
                            }
                        }
                    }, "SignInputGrid"),
                    Named(new Grid
                    {
                        [Grid.RowProperty] = 3,
                        IsVisible = false,
                        RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                        RowSpacing = 5,
                        Children =
                        {
                            new StackPanel
                            {
                                // The options grid starts hidden. Inside it, the two check boxes
                                // sit side by side, 18 px apart.
                                Orientation = Orientation.Horizontal,
                                Spacing = 18,
                                Children =
                                {
                                    Named(new CheckBox { Content = "Firma visibile sul PDF", Foreground = Resource("InkBrush") }, "VisibleSignatureCheckBox"),
                                    Named(new CheckBox { Content = "Firma aggiuntiva su PDF gia' firmato", Foreground = Resource("InkBrush") }, "AdditionalPdfSignatureCheckBox")
                                }
                            },
                            new Grid
                            {
                                [Grid.RowProperty] = 1,
                                ColumnDefinitions = new ColumnDefinitions("160,78,78,78,78,78"),
                                ColumnSpacing = 7,
                                Children =
                                {
                                    new StackPanel
                                    {
                                        // The placement row uses fixed columns, so its width does
                                        // not follow the panel: 160 + 5 × 78 + 5 × 7 spacing = 585
                                        // px. The five `PlacementField` calls fill columns 1 to 5
                                        // with text boxes that start with the values shown. They
                                        // are plain strings, and nothing here checks them.
                                        Spacing = 2,
                                        Children =
                                        {
                                            new TextBlock { Text = "Grafica selezionata", FontSize = 12, Foreground = Resource("MutedBrush") },
                                            new TextBlock { Text = "Usa la grafica preparata nel pannello sopra", TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Resource("MutedBrush") }
                                        }
                                    },
                                    PlacementField(1, "Pag.", "SignPageTextBox", "1"),
                                    PlacementField(2, "X", "SignXTextBox", "0.10"),
                                    PlacementField(3, "Y", "SignYTextBox", "0.10"),
                                    PlacementField(4, "Larg.", "SignWidthTextBox", "0.35"),
                                    PlacementField(5, "Alt.", "SignHeightTextBox", "0.08")
                                }
                            }
                        }
                    }, "VisibleSignatureOptionsPanel"),
                    Named(new Border
                    {
                        [Grid.RowProperty] = 4,
                        Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                        BorderThickness = new Thickness(0),
                        Padding = new Thickness(0),
                        MinHeight = 0,
                        IsVisible = false,
                        Child = Named(new TextBlock
                        {
                            TextWrapping = TextWrapping.Wrap,
                            VerticalAlignment = VerticalAlignment.Center,
                            Foreground = Resource("MutedBrush")
                        }, "SignResultText")
                    }, "SignResultPanel")
                }
            }
        }, "DocumentSignPanel");

        // The whole preview-and-details area is in row 2, spans both columns and starts hidden, so
        // the main grid's third `Auto` row stays empty until it is shown.
        var previewAndDetailsPanel = Named(new Grid
        {
            [Grid.RowProperty] = 2,
            [Grid.ColumnSpanProperty] = 2,
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            RowSpacing = 7,
            IsVisible = false,
            Children =
            {
                new Border
                {
                    // The preview card has a header row of navigation controls over a `*` row that
                    // holds the rendering surface.
                    Background = Resource("PanelBrush"),
                    BorderBrush = Resource("LineBrush"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10),
                    Child = new Grid
                    {
                        RowDefinitions = new RowDefinitions("Auto,*"),
                        RowSpacing = 6,
                        Children =
                        {
                            new Grid
                            {
                                // The page label sits between the previous and next buttons, with
                                // a `MinWidth` of 72 so that short labels do not make the buttons
                                // shift.
                                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                                ColumnSpacing = 12,
                                Children =
                                {
                                    new TextBlock { Text = "Anteprima PDF", FontSize = 17, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, Foreground = Resource("InkBrush") },
                                    Named(new Button
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Classes = { "blue", "stable" },
                                        Content = "Pagina precedente",
                                        Height = 38,
                                        MinWidth = 174,
                                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                        FontWeight = FontWeight.SemiBold
                                    }, "PreviewPreviousButton"),
                                    Named(new TextBlock
                                    {
                                        [Grid.ColumnProperty] = 2,
                                        Text = "Nessuna pagina",
                                        MinWidth = 72,
                                        TextAlignment = TextAlignment.Center,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Foreground = Resource("MutedBrush")
                                    }, "PreviewPageText"),
                                    Named(new Button
                                    {
                                        [Grid.ColumnProperty] = 3,
                                        Classes = { "primary", "stable" },
                                        Content = "Pagina successiva",
                                        Height = 38,
                                        MinWidth = 174,
                                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                        FontWeight = FontWeight.SemiBold
                                    }, "PreviewNextButton")
                                }
                            },
                            new Border
                            {
                                [Grid.RowProperty] = 1,
                                Background = new ImmutableSolidColorBrush(0xFFF8FAFC),
                                BorderBrush = Resource("LineBrush"),
                                BorderThickness = new Thickness(1),
                                CornerRadius = new CornerRadius(8),
                                ClipToBounds = true,
                                MinHeight = 620,
                                Child = new Grid
                                {
                                    Background = new ImmutableSolidColorBrush(0xFFEEF2F6),
                                    Children =
                                    {
                                        Named(new Canvas
                                        {
                                            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                                            MinHeight = 620,
                                            Children =
                                            {
                                                Named(new Image { Stretch = Stretch.Uniform }, "PdfPreviewImage"),
                                                Named(new Border
                                                {
                                                    Width = 180,
                                                    Height = 58,
                                                    CornerRadius = new CornerRadius(6),
                                                    Background = new ImmutableSolidColorBrush(0x220F766E),
                                                    BorderBrush = new ImmutableSolidColorBrush(0xFF0F766E),
                                                    BorderThickness = new Thickness(2),
                                                    IsVisible = false
                                                }, "SignatureMarker")
                                            }
                                        }, "PreviewCanvas"),
                                        Named(new Border
                                        {
                                            HorizontalAlignment = HorizontalAlignment.Center,
                                            VerticalAlignment = VerticalAlignment.Center,
                                            Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                            BorderBrush = Resource("LineBrush"),
                                            BorderThickness = new Thickness(1),
                                            CornerRadius = new CornerRadius(8),
                                            Padding = new Thickness(22, 16, 22, 16),
                                            IsVisible = false,
                                            Child = new StackPanel
                                            {
                                                Width = 250,
                                                Spacing = 10,
                                                Children =
                                                {
                                                    new TextBlock
                                                    {
                                                        // The loading overlay is a later child of the same
                                                        // grid cell as `PreviewCanvas`, so it is centred on
                                                        // top of the canvas. It starts hidden. The canvas
                                                        // uses a transparent but non-null background, which
                                                        // lets it receive pointer input over its whole area.
                                                        // `Canvas` places its children by
                                                        // `Canvas.Left`/`Canvas.Top`, which default to 0, so
                                                        // the image and the hidden marker both start at the
                                                        // top-left corner. The marker's fill has an alpha of
                                                        // 0x22, so content shows through under its solid
                                                        // border.
                                                        Text = "Apertura documento in corso...",
                                                        FontSize = 15,
                                                        FontWeight = FontWeight.SemiBold,
                                                        TextAlignment = TextAlignment.Center,
                                                        Foreground = Resource("InkBrush")
                                                    },
                                                    new ProgressBar { IsIndeterminate = true, Height = 5 },
                                                    new TextBlock
                                                    {
                                                        Text = "Attendi mentre preparo l'anteprima PDF",
                                                        FontSize = 11,
                                                        TextAlignment = TextAlignment.Center,
                                                        Foreground = Resource("MutedBrush")
                                                    }
                                                }
                                            }
                                        }, "PreviewLoadingPanel")
                                    }
                                }
                            }
                        }
                    }
                },
                Named(new Border
                {
                    [Grid.RowProperty] = 1,
                    Background = Resource("PanelBrush"),
                    BorderBrush = Resource("LineBrush"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10),
                    Child = new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock { Text = "Connessione BelveRix", FontSize = 17, FontWeight = FontWeight.Bold, Foreground = Resource("InkBrush") },
                            new TextBlock { Text = "Servizio locale", Foreground = Resource("MutedBrush") },
                            Named(new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold, Foreground = Resource("InkBrush") }, "ApiText"),
                            new TextBlock { Text = "Lascia questa finestra aperta durante la firma dei documenti.", TextWrapping = TextWrapping.Wrap, Foreground = Resource("MutedBrush") },
                            new TextBlock { Text = "Dettagli", FontSize = 17, FontWeight = FontWeight.Bold, Foreground = Resource("InkBrush") },
                            Named(new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Resource("MutedBrush") }, "DetailText")
                        }
                    }
                }, "LocalApiPanel")
            }
        }, "PreviewAndDetailsPanel");

        // The root grid keeps the header in a fixed `Auto` row above a `*` row. That row holds a
        // scroll viewer, so only the body scrolls. The horizontal scroll bar is disabled, which
        // limits the body to the viewport width so that wrapping text wraps instead of
        // overflowing. On wide screens, `MaxWidth` 1450 with centring leaves margins on both
        // sides. The content grid splits its width 0.85:1.15. For example, 700 px minus the 6 px
        // column spacing leaves 694, giving about 295 and 399. The order of the five children
        // matters only where they share a cell, as the device panel and the status cards do.
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(12),
            MaxWidth = 1450,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                header,
                new ScrollViewer
                {
                    [Grid.RowProperty] = 1,
                    Margin = new Thickness(0, 8, 0, 0),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = Named(new Grid
                    {
                        RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                        ColumnDefinitions = new ColumnDefinitions("0.85*,1.15*"),
                        RowSpacing = 6,
                        ColumnSpacing = 6,
                        Children =
                        {
                            devicePanel,
                            statusCardsPanel,
                            signatureImagePanel,
                            documentSignPanel,
                            previewAndDetailsPanel
                        }
                    }, "MainContentGrid")
                }
            }
        };

        // Attaching the scope makes the names registered above resolvable from the window.
        // Completing it marks registration as finished, so it has to come after the last `Named`
        // call.
        NameScope.SetNameScope(this, nameScope);
        // Every `Named` call, including those inside `StatusCard` and `PlacementField`, runs while
        // the tree is built above, so the scope is complete only after all of them.
        nameScope.Complete();

        // Sets the element's `Name` and registers it in the shared scope in one step. It returns
        // the same instance so it can be used inline in initializers. Each name must be unique,
        // because the scope rejects a second, different element under a name it already holds.
        T Named<T>(T element, string name) where T : StyledElement
        {
            // Setting `Name` on the element keeps it matched to the key it is registered under in
            // the scope.
            element.Name = name;
            // Registers the element in the local `nameScope`. The window can resolve the name only
            // after that scope is attached at the end of the method.
            nameScope.Register(name, element);
            return element;
        }

        // Looks up a brush by key from the window's resources, which runs the deferred factory on
        // first use. It returns null when the key is not found or the value is not an `IBrush`,
        // and the property being set then receives null.
        IBrush? Resource(string key) => this.FindResource(key) as IBrush;

        // Builds one 54 px status card for the given column. It has a round icon badge: a 32 px
        // square with a corner radius of 16, which makes a circle. Next to it are a title and a
        // status text that starts as "In attesa". Both the card and its status text are
        // registered, under `name` and `statusName`.
        Border StatusCard(int column, string name, double minWidth, uint iconBackground, string tip, double iconSize,
            uint stroke, double strokeThickness, string data, string title, string statusName) =>
            Named(new Border
            {
                [Grid.ColumnProperty] = column,
                Background = Resource("PanelBrush"),
                BorderBrush = Resource("LineBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(8),
                MinWidth = minWidth,
                Height = 54,
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    ColumnSpacing = 6,
                    Children =
                    {
                        new Border
                        {
                            // The icon's path data is parsed with `Geometry.Parse` while the
                            // window is built, so a malformed string would fail here.
                            // `Stretch.Uniform` scales the shape to fit an `iconSize` square
                            // without distortion. The transparent fill means only the stroke is
                            // drawn, and round caps soften the line ends. The tooltip is attached
                            // to the badge rather than to the whole card.
                            Width = 32,
                            Height = 32,
                            CornerRadius = new CornerRadius(16),
                            Background = new ImmutableSolidColorBrush(iconBackground),
                            VerticalAlignment = VerticalAlignment.Center,
                            [ToolTip.TipProperty] = tip,
                            Child = new Path
                            {
                                Width = iconSize,
                                Height = iconSize,
                                Stroke = new ImmutableSolidColorBrush(stroke),
                                StrokeThickness = strokeThickness,
                                StrokeLineCap = PenLineCap.Round,
                                Fill = new ImmutableSolidColorBrush(0x00FFFFFF),
                                Stretch = Stretch.Uniform,
                                Data = Geometry.Parse(data)
                            }
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Spacing = 0,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new TextBlock { Text = title, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Resource("InkBrush") },
                                Named(new TextBlock { Text = "In attesa", FontSize = 12, FontWeight = FontWeight.Bold }, statusName)
                            }
                        }
                    }
                }
            }, name);

        // Builds a labelled text box for one placement column. Only the text box is registered by
        // name; its stack and label are not.
        StackPanel PlacementField(int column, string label, string name, string text) =>
            new StackPanel
            {
                [Grid.ColumnProperty] = column,
                Spacing = 4,
                Children =
                {
                    new TextBlock { Text = label, FontSize = 12, Foreground = Resource("MutedBrush") },
                    Named(new TextBox { Text = text, Height = 28 }, name)
                }
            };
    }
}
