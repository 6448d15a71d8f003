/*
 * Builds the whole reader page in code rather than markup: a toolbar row, a three-column main area
 * (page list, page preview, page information) and a model-summary status bar. BuildLayout creates
 * every control. Each control that other code must reach by name goes through the local Named
 * helper, which registers it in one NameScope that is attached to the page and completed at the
 * end. Shared button looks come from styles matched by class name (action-pill, green-pill,
 * icon-btn) and added to this control's Styles, while small static factories build the repeated
 * pieces. The constructor builds the layout first and then primes the UI state only outside design
 * mode.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System.IO;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Svg.Skia;
using PdfiumViewer;

namespace PdfGeneratorAvalonia.Controls;

public partial class C12ReaderPage : UserControl
{
    /// <summary>
    /// Layout is built before the design-mode check, so the designer still shows the full page
    /// while the runtime-only priming calls are skipped.
    /// </summary>
    public C12ReaderPage()
    {
        // Build the page layout; skip the PDF wiring at design time.
        BuildLayout();

        if (Design.IsDesignMode)
            return;

        // Prime UI state
        UpdateNavButtons();
        // These run after BuildLayout, so every named control is already registered in the
        // completed scope when they execute.
        UpdateFileDisplay();
        UpdateSidebarState();
    }

    // The named controls that BuildLayout registers, looked up in this page's name scope.
    private Button PrevPageButton => this.FindControl<Button>(nameof(PrevPageButton))!;
    private Button NextPageButton => this.FindControl<Button>(nameof(NextPageButton))!;
    private TextBlock FileNameText => this.FindControl<TextBlock>(nameof(FileNameText))!;
    private ComboBox DpiComboBox => this.FindControl<ComboBox>(nameof(DpiComboBox))!;
    private NumericUpDown ThresholdUpDown => this.FindControl<NumericUpDown>(nameof(ThresholdUpDown))!;
    private TextBlock PagesCountBadge => this.FindControl<TextBlock>(nameof(PagesCountBadge))!;
    private TextBox PageSearchBox => this.FindControl<TextBox>(nameof(PageSearchBox))!;
    private StackPanel PageListPanel => this.FindControl<StackPanel>(nameof(PageListPanel))!;
    private Image PageImage => this.FindControl<Image>(nameof(PageImage))!;
    private TextBlock ZoomLabel => this.FindControl<TextBlock>(nameof(ZoomLabel))!;
    private TextBlock PageLabel => this.FindControl<TextBlock>(nameof(PageLabel))!;
    private TextBlock InfoPageNumber => this.FindControl<TextBlock>(nameof(InfoPageNumber))!;
    private Border InfoTemplateBadge => this.FindControl<Border>(nameof(InfoTemplateBadge))!;
    private TextBlock InfoTemplateText => this.FindControl<TextBlock>(nameof(InfoTemplateText))!;
    private Border InfoConfidenceBadge => this.FindControl<Border>(nameof(InfoConfidenceBadge))!;
    private TextBlock InfoConfidenceText => this.FindControl<TextBlock>(nameof(InfoConfidenceText))!;
    private TextBlock InfoType => this.FindControl<TextBlock>(nameof(InfoType))!;
    private TextBlock InfoDimensions => this.FindControl<TextBlock>(nameof(InfoDimensions))!;
    private TextBlock InfoOrientation => this.FindControl<TextBlock>(nameof(InfoOrientation))!;
    private TextBlock InfoDpi => this.FindControl<TextBlock>(nameof(InfoDpi))!;
    private TextBlock InfoFileSize => this.FindControl<TextBlock>(nameof(InfoFileSize))!;
    private TextBlock UnresolvedCountBadge => this.FindControl<TextBlock>(nameof(UnresolvedCountBadge))!;
    private StackPanel UnresolvedPanel => this.FindControl<StackPanel>(nameof(UnresolvedPanel))!;
    private TextBlock ACountBadge => this.FindControl<TextBlock>(nameof(ACountBadge))!;
    private TextBlock BCountBadge => this.FindControl<TextBlock>(nameof(BCountBadge))!;
    private TextBlock CCountBadge => this.FindControl<TextBlock>(nameof(CCountBadge))!;
    private TextBlock DCountBadge => this.FindControl<TextBlock>(nameof(DCountBadge))!;
    private TextBlock HCountBadge => this.FindControl<TextBlock>(nameof(HCountBadge))!;
    private TextBlock TotalPagesStatusText => this.FindControl<TextBlock>(nameof(TotalPagesStatusText))!;
    private TextBlock AnalysisStatusText => this.FindControl<TextBlock>(nameof(AnalysisStatusText))!;

    /// <summary>
    /// Previous and next are usable only where a page lies in that direction.
    /// </summary>
    private void UpdateNavButtons()
    {
        PrevPageButton.IsEnabled = _pageIndex > 0;
        NextPageButton.IsEnabled = _pageIndex < _pages.Count - 1;
    }

    /// <summary>
    /// With no pages loaded, the toolbar asks for a folder and the preview is empty.
    /// </summary>
    private void UpdateFileDisplay()
    {
        if (_pages.Count > 0) return;
        FileNameText.Text = "Open Folder";
        PageImage.Source = null;
        PageLabel.Text = "No page";
    }

    private void UpdateSidebarState()
    {
        RefreshPageList();
        RefreshInfoPanel(_analyses.TryGetValue(_pageIndex, out var a) ? a : null);
        UpdateSummaryBar();
    }

    private void BuildLayout()
    {
        // One scope collects every named control; it is attached to this control and sealed only
        // at the end of BuildLayout.
        var scope = new NameScope();

        // Sets Name and registers the control under the same key, then returns it so the call can
        // wrap an object initializer inline. Each name must be unique within the scope. After
        // scope.Complete() no further names can be registered.
        T Named<T>(string name, T control) where T : Control
        {
            control.Name = name;
            scope.Register(name, control);
            return control;
        }

        // Colours throughout are 32-bit ARGB with alpha in the high byte, so 0xFF... values are
        // fully opaque.
        Background = Solid(0xFFF7FAFC);

        // These styles live in this control's Styles, so they match any Button below it that
        // carries the class. For example, action-pill gives a 60 minimum width, 10 horizontal
        // padding, white fill and a grey border, and green-pill gives a 90 minimum width with a
        // green fill.
        Styles.Add(PillStyle("action-pill", 60, 10, 0xFFFFFFFF, 0xFFDCE3EA, 0xFF1F2937));
        Styles.Add(IconButtonStyle());
        Styles.Add(PillStyle("green-pill", 90, 12, 0xFFDCFCE7, 0xFF86EFAC, 0xFF16A34A));

        // Rows are a fixed 46-pixel toolbar, a main area that takes the remaining height, and a
        // fixed 28-pixel status bar.
        var root = new Grid { RowDefinitions = new RowDefinitions("46,*,28") };
        Content = root;

        // Toolbar
        var toolbarBorder = new Border
        {
            Background = Solid(0xFFFFFFFF),
            BorderBrush = Solid(0xFFE5E7EB),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(4, 0, 4, 0)
        };
        Grid.SetRow(toolbarBorder, 0);
        root.Children.Add(toolbarBorder);

        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 3
        };
        toolbarBorder.Child = toolbar;

        // The text starts as "Open Folder" and sits inside the open-folder button, so the same
        // label serves as the button caption and as the place where a file name can be shown by
        // name lookup.
        var fileNameText = Named("FileNameText", new TextBlock
        {
            Text = "Open Folder",
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        toolbar.Children.Add(PillButton("action-pill", "Open folder",
            IconLabel("avares://ValsaLin/svg/open.svg", fileNameText), OpenPdfButton_Click));
        toolbar.Children.Add(Divider(new Thickness(1, 0, 1, 0), 0xFFE2E8F0));
        // Glyph buttons use the square icon-btn class; only the text glyph and its font size
        // differ between them.
        toolbar.Children.Add(Named("PrevPageButton", GlyphButton("‹", 14, "Previous page", PrevPageButton_Click)));
        toolbar.Children.Add(Named("NextPageButton", GlyphButton("›", 14, "Next page", NextPageButton_Click)));
        toolbar.Children.Add(Divider(new Thickness(1, 0, 1, 0), 0xFFE2E8F0));
        toolbar.Children.Add(PillButton("green-pill", "Analyze current page",
            IconLabel("avares://ValsaLin/svg/preview.svg", PlainLabel("Analyze")), AnalyzePageButton_Click));
        toolbar.Children.Add(PillButton("action-pill", "Analyze all pages",
            IconLabel("avares://ValsaLin/svg/logs.svg", PlainLabel("All")), AnalyzeAllButton_Click));
        toolbar.Children.Add(Divider(new Thickness(1, 0, 1, 0), 0xFFE2E8F0));
        toolbar.Children.Add(ToolbarLabel("DPI", new Thickness(0, 0, 4, 0)));

        // Starts with no selected item, so the DPI has no value until the user picks one.
        var dpiComboBox = Named("DpiComboBox", new ComboBox
        {
            Width = 80,
            Height = 34,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The handler is attached before the items exist, which is harmless here because adding
        // items does not select any of them.
        dpiComboBox.SelectionChanged += DpiComboBox_SelectionChanged;
        // Items hold the DPI as a string Content on a ComboBoxItem, so reading the selection gives
        // a ComboBoxItem whose text must be parsed into a number.
        foreach (var dpi in new[] { "100", "150", "200", "300" })
            dpiComboBox.Items.Add(new ComboBoxItem { Content = dpi });
        toolbar.Children.Add(dpiComboBox);

        toolbar.Children.Add(ToolbarLabel("Threshold", new Thickness(8, 0, 4, 0)));

        // Range 20–220 in steps of 1, starting at 140. FormatString "0" shows whole numbers
        // without decimals.
        var thresholdUpDown = Named("ThresholdUpDown", new NumericUpDown
        {
            Width = 104,
            Height = 34,
            FontSize = 12,
            Minimum = 20,
            Maximum = 220,
            Increment = 1,
            FormatString = "0",
            Value = 140,
            VerticalAlignment = VerticalAlignment.Center
        });
        thresholdUpDown.Classes.Add("app-numeric");
        // Subscribed after Value = 140 is set in the initializer, so the initial value does not
        // raise ValueChanged.
        thresholdUpDown.ValueChanged += ThresholdUpDown_ValueChanged;
        toolbar.Children.Add(thresholdUpDown);

        toolbar.Children.Add(Divider(new Thickness(4, 0, 4, 0), 0xFFE2E8F0));

        // Main area: page list, preview, page information
        var main = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("200,*,260"),
            Margin = new Thickness(4, 4, 4, 2)
        };
        Grid.SetRow(main, 1);
        root.Children.Add(main);

        // Page list
        var pagesCard = Card(new Thickness(0, 0, 4, 0));
        Grid.SetColumn(pagesCard, 0);
        main.Children.Add(pagesCard);

        // Rows are a 36-pixel header with the count badge, a 32-pixel search row, and the
        // scrolling page list in the rest.
        var pagesGrid = new Grid { RowDefinitions = new RowDefinitions("36,32,*") };
        pagesCard.Child = pagesGrid;

        // Only the top corners are rounded, using 12 to match the card's radius so the header
        // follows the card outline.
        var pagesHeader = new Border
        {
            Background = Solid(0xFFFFFFFF),
            BorderBrush = Solid(0xFFE5E7EB),
            BorderThickness = new Thickness(0, 0, 0, 1),
            CornerRadius = new CornerRadius(12, 12, 0, 0),
            Padding = new Thickness(10, 0, 10, 0)
        };
        Grid.SetRow(pagesHeader, 0);
        pagesGrid.Children.Add(pagesHeader);

        var pagesHeaderPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 6
        };
        pagesHeader.Child = pagesHeaderPanel;
        pagesHeaderPanel.Children.Add(new TextBlock
        {
            Text = "Pages",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = Solid(0xFF1F2937),
            VerticalAlignment = VerticalAlignment.Center
        });
        // The count badge starts at "0" and is reached later through its registered name.
        pagesHeaderPanel.Children.Add(new Border
        {
            Background = Solid(0xFFE6FBF2),
            BorderBrush = Solid(0xFFA7F3D0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(5, 1, 5, 1),
            Child = Named("PagesCountBadge", new TextBlock
            {
                Text = "0",
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                Foreground = Solid(0xFF00C46F)
            })
        });

        var searchBorder = new Border
        {
            Background = Solid(0xFFF8FAFC),
            BorderBrush = Solid(0xFFE5E7EB),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(8, 4, 8, 4)
        };
        Grid.SetRow(searchBorder, 1);
        pagesGrid.Children.Add(searchBorder);

        // Each text edit raises TextChanged, so the handler runs on every keystroke, not only on
        // commit.
        var pageSearchBox = Named("PageSearchBox", new TextBox
        {
            Watermark = "Search page...",
            FontSize = 10,
            Background = Solid(0xFFFFFFFF),
            BorderBrush = Solid(0xFFE2E8F0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Height = 22,
            Padding = new Thickness(6, 0, 6, 0)
        });
        pageSearchBox.TextChanged += PageSearchBox_TextChanged;
        searchBorder.Child = pageSearchBox;

        // The list panel starts empty, and its entries are added later through the registered name
        // PageListPanel.
        var pageListScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Named("PageListPanel", new StackPanel { Spacing = 0 })
        };
        Grid.SetRow(pageListScroll, 2);
        pagesGrid.Children.Add(pageListScroll);

        // Page preview
        var previewCard = Card(new Thickness(0, 0, 4, 0));
        Grid.SetColumn(previewCard, 1);
        main.Children.Add(previewCard);

        var previewGrid = new Grid { RowDefinitions = new RowDefinitions("*,28") };
        previewCard.Child = previewGrid;

        // Stretch.None draws the bitmap at its own pixel size rather than fitting it to the card.
        // When the image is larger than the card, the ScrollViewer scrolls on both axes.
        var previewScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Named("PageImage", new Image
            {
                Stretch = Stretch.None,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8)
            })
        };
        Grid.SetRow(previewScroll, 0);
        previewGrid.Children.Add(previewScroll);

        // Only the bottom corners are rounded, mirroring the page-list header so the zoom bar
        // closes the card outline.
        var zoomBar = new Border
        {
            Background = Solid(0xFFFFFFFF),
            BorderBrush = Solid(0xFFE5E7EB),
            BorderThickness = new Thickness(0, 1, 0, 0),
            CornerRadius = new CornerRadius(0, 0, 12, 12),
            Padding = new Thickness(8, 0, 8, 0)
        };
        Grid.SetRow(zoomBar, 1);
        previewGrid.Children.Add(zoomBar);

        var zoomPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 6
        };
        zoomBar.Child = zoomPanel;
        // These pass null for the tip, so GlyphButton sets no tooltip on them. The minus glyph is
        // the Unicode minus sign, not a hyphen.
        zoomPanel.Children.Add(GlyphButton("+", 10, null, ZoomInButton_Click));
        zoomPanel.Children.Add(GlyphButton("−", 10, null, ZoomOutButton_Click));
        zoomPanel.Children.Add(Named("ZoomLabel", new TextBlock
        {
            Text = "100%",
            FontSize = 10,
            Foreground = Solid(0xFF6B7280),
            VerticalAlignment = VerticalAlignment.Center
        }));
        zoomPanel.Children.Add(new Border { Width = 1, Height = 10, Background = Solid(0xFFE2E8F0) });
        // Starts empty and is filled later through its registered name.
        zoomPanel.Children.Add(Named("PageLabel", new TextBlock
        {
            Text = "",
            FontSize = 10,
            Foreground = Solid(0xFF00C46F),
            VerticalAlignment = VerticalAlignment.Center
        }));

        // Page information
        var infoCard = Card(new Thickness(0));
        Grid.SetColumn(infoCard, 2);
        main.Children.Add(infoCard);

        var infoPanel = new StackPanel { Margin = new Thickness(10, 8, 10, 8), Spacing = 8 };
        infoCard.Child = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = infoPanel
        };

        infoPanel.Children.Add(new TextBlock
        {
            Text = "Page Information",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = Solid(0xFF00C46F)
        });

        // Two equal columns hold labels and values, and the eight Auto rows match the eight
        // label/value pairs added below.
        var infoGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto")
        };
        infoPanel.Children.Add(infoGrid);

        void AddToInfoGrid(Control control, int row, int column)
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, column);
            infoGrid.Children.Add(control);
        }

        // Labels always go in column 0 and are not named, because their text never changes.
        void AddInfoLabel(int row, string text) =>
            AddToInfoGrid(new TextBlock { Text = text, FontSize = 9, Foreground = Solid(0xFF94A3B8) }, row, 0);

        // Values go in column 1 with "--" as a placeholder and are registered, so they can be
        // updated by name.
        void AddInfoValue(int row, string name) =>
            AddToInfoGrid(Named(name, new TextBlock
            {
                Text = "--",
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                Foreground = Solid(0xFF1F2937)
            }), row, 1);

        // Both the Border and its TextBlock are registered, so the badge colours and its text can
        // be changed separately. Each call therefore adds two names to the scope.
        void AddInfoBadge(int row, string badgeName, string textName, uint background, uint border, uint foreground)
        {
            var badge = Named(badgeName, new Border
            {
                Background = Solid(background),
                BorderBrush = Solid(border),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(5, 1, 5, 1),
                HorizontalAlignment = HorizontalAlignment.Left
            });
            badge.Child = Named(textName, new TextBlock
            {
                Text = "--",
                FontSize = 9,
                FontWeight = FontWeight.SemiBold,
                Foreground = Solid(foreground)
            });
            AddToInfoGrid(badge, row, 1);
        }

        // Rows 0–7 must stay within the eight row definitions. A grid clamps a larger row index to
        // the last row, so a ninth entry would overlap row 7 unless a RowDefinition is added.
        AddInfoLabel(0, "Page Number");
        AddInfoValue(0, "InfoPageNumber");
        AddInfoLabel(1, "Model");
        AddInfoBadge(1, "InfoTemplateBadge", "InfoTemplateText", 0xFFCCFBF1, 0xFF5EEAD4, 0xFF0F766E);
        AddInfoLabel(2, "Confidence");
        AddInfoBadge(2, "InfoConfidenceBadge", "InfoConfidenceText", 0xFFF0FDF4, 0xFF86EFAC, 0xFF16A34A);
        AddInfoLabel(3, "Type");
        AddInfoValue(3, "InfoType");
        AddInfoLabel(4, "Dimensions");
        AddInfoValue(4, "InfoDimensions");
        AddInfoLabel(5, "Orientation");
        AddInfoValue(5, "InfoOrientation");
        AddInfoLabel(6, "DPI");
        AddInfoValue(6, "InfoDpi");
        AddInfoLabel(7, "File Size");
        AddInfoValue(7, "InfoFileSize");

        infoPanel.Children.Add(new Border { Height = 1, Background = Solid(0xFFE2E8F0) });

        // The unresolved list is an empty named panel inside a scroller capped at 170 pixels, so a
        // long list scrolls instead of pushing the sidebar buttons down.
        var unresolvedSection = new StackPanel { Spacing = 4 };
        infoPanel.Children.Add(unresolvedSection);

        var unresolvedHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        unresolvedSection.Children.Add(unresolvedHeader);
        unresolvedHeader.Children.Add(new TextBlock
        {
            Text = "Unresolved Pages",
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Foreground = Solid(0xFFDC2626)
        });
        unresolvedHeader.Children.Add(new Border
        {
            Background = Solid(0xFFFEE2E2),
            BorderBrush = Solid(0xFFFCA5A5),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(5, 1, 5, 1),
            Child = Named("UnresolvedCountBadge", new TextBlock
            {
                Text = "0",
                FontSize = 9,
                FontWeight = FontWeight.SemiBold,
                Foreground = Solid(0xFFDC2626)
            })
        });

        unresolvedSection.Children.Add(new Border
        {
            Background = Solid(0xFFFFF7F7),
            BorderBrush = Solid(0xFFFECACA),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6),
            Child = new ScrollViewer
            {
                MaxHeight = 170,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = Named("UnresolvedPanel", new StackPanel { Spacing = 4 })
            }
        });

        infoPanel.Children.Add(new Border { Height = 1, Background = Solid(0xFFE2E8F0) });
        // Sidebar buttons are styled with direct values rather than a class, so only the border
        // and text colours differ between the two.
        infoPanel.Children.Add(SidebarButton("Set template manually", 0xFFA7F3D0, 0xFF00C46F, SetTemplateButton_Click));
        infoPanel.Children.Add(SidebarButton("Mark as invalid", 0xFFFECACA, 0xFFDC2626, MarkInvalidButton_Click));

        // Status bar
        var statusBorder = new Border
        {
            Background = Solid(0xFFFFFFFF),
            BorderBrush = Solid(0xFFE5E7EB),
            BorderThickness = new Thickness(1, 1, 0, 0)
        };
        Grid.SetRow(statusBorder, 2);
        root.Children.Add(statusBorder);

        var statusPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
            Spacing = 0
        };
        statusBorder.Child = statusPanel;

        statusPanel.Children.Add(new TextBlock
        {
            Text = "Model Summary:",
            FontSize = 10,
            Foreground = Solid(0xFF6B7280),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });

        // Builds one summary chip: a fixed label followed by a named count TextBlock that starts
        // at "0". Each chip ends with a 4-pixel right margin that spaces it from the next one.
        Border CountChip(string label, string name, uint background, uint border, uint foreground)
        {
            var chipPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
            chipPanel.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 9,
                Foreground = Solid(foreground),
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            chipPanel.Children.Add(Named(name, new TextBlock
            {
                Text = "0",
                FontSize = 9,
                Foreground = Solid(foreground),
                VerticalAlignment = VerticalAlignment.Center
            }));
            return new Border
            {
                Background = Solid(background),
                BorderBrush = Solid(border),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(0, 0, 4, 0),
                Child = chipPanel
            };
        }

        // Every chip registers its count under its own name (ACountBadge through HCountBadge), and
        // these names must not repeat.
        statusPanel.Children.Add(CountChip("A:", "ACountBadge", 0xFFFEE2E2, 0xFFFCA5A5, 0xFFDC2626));
        statusPanel.Children.Add(CountChip("B:", "BCountBadge", 0xFFDCFCE7, 0xFF86EFAC, 0xFF16A34A));
        statusPanel.Children.Add(CountChip("C:", "CCountBadge", 0xFFD9FBEA, 0xFF86E8BF, 0xFF00C46F));
        statusPanel.Children.Add(CountChip("D:", "DCountBadge", 0xFFFEF3C7, 0xFFFCD34D, 0xFFD97706));
        statusPanel.Children.Add(CountChip("H:", "HCountBadge", 0xFFF7FAFC, 0xFFDCE3EA, 0xFF6B7280));
        statusPanel.Children.Add(Divider(new Thickness(6, 0, 6, 0), 0xFFDCE3EA));
        // Starts as "Total Pages: 0" and is updated by name.
        statusPanel.Children.Add(Named("TotalPagesStatusText", new TextBlock
        {
            Text = "Total Pages: 0",
            FontSize = 10,
            Foreground = Solid(0xFF1F2937),
            VerticalAlignment = VerticalAlignment.Center
        }));
        statusPanel.Children.Add(Divider(new Thickness(6, 0, 6, 0), 0xFFDCE3EA));
        statusPanel.Children.Add(Named("AnalysisStatusText", new TextBlock
        {
            Text = "",
            FontSize = 10,
            Foreground = Solid(0xFF00C46F),
            VerticalAlignment = VerticalAlignment.Center
        }));

        // Attaching the scope makes name lookups starting from this control resolve to the
        // registered controls. Complete seals the scope, so every Named call must happen before
        // this point.
        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Builds an immutable brush from a packed ARGB value. Immutable brushes can be shared,
    /// including between style setters.
    /// </summary>
    private static IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);

    private static Style PillStyle(string className, double minWidth, double horizontalPadding,
        uint background, uint border, uint foreground)
    {
        // Matches only Buttons carrying the given class. Height is fixed at 34 and padding is
        // horizontal only, so callers tune just the width floor, the side padding and the three
        // colours. Style setters apply at style priority, so a value set directly on a button
        // overrides them.
        var style = new Style(x => x.OfType<Button>().Class(className));
        style.Setters.Add(new Setter(Layoutable.HeightProperty, 34d));
        style.Setters.Add(new Setter(Layoutable.MinWidthProperty, minWidth));
        style.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 3, 0)));
        style.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(horizontalPadding, 0, horizontalPadding, 0)));
        style.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)));
        style.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
        style.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 12d));
        style.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Solid(background)));
        style.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Solid(border)));
        style.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Solid(foreground)));
        return style;
    }

    private static Style IconButtonStyle()
    {
        // A fixed 36×36 square with zero padding, so a single glyph or icon fills the whole
        // button.
        var style = new Style(x => x.OfType<Button>().Class("icon-btn"));
        style.Setters.Add(new Setter(Layoutable.WidthProperty, 36d));
        style.Setters.Add(new Setter(Layoutable.HeightProperty, 36d));
        style.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)));
        style.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Solid(0xFFFFFFFF)));
        style.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Solid(0xFFDCE3EA)));
        style.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
        return style;
    }

    /// <summary>
    /// The button's look comes from the class name alone, and the given handler is added to Click.
    /// </summary>
    private static Button PillButton(string className, string tip, Control content, EventHandler<RoutedEventArgs> click)
    {
        var button = new Button { Content = content };
        button.Classes.Add(className);
        ToolTip.SetTip(button, tip);
        button.Click += click;
        return button;
    }

    /// <summary>
    /// The tooltip is set only when tip is non-null, which lets the zoom buttons go without one.
    /// </summary>
    private static Button GlyphButton(string glyph, double fontSize, string? tip, EventHandler<RoutedEventArgs> click)
    {
        var button = new Button();
        button.Classes.Add("icon-btn");
        if (tip != null)
            ToolTip.SetTip(button, tip);
        button.Click += click;
        button.Content = new TextBlock
        {
            FontSize = fontSize,
            Text = glyph,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        return button;
    }

    /// <summary>
    /// Places a 16×16 SVG icon before the label with 6 pixels of spacing. The Svg control is
    /// created with the application's asset base URI, and Path receives the icon path passed in by
    /// the caller.
    /// </summary>
    private static StackPanel IconLabel(string iconPath, Control label)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(new Avalonia.Svg.Skia.Svg(new Uri("avares://ValsaLin/"))
        {
            Path = iconPath,
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(label);
        return panel;
    }

    private static TextBlock PlainLabel(string text) =>
        new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };

    private static TextBlock ToolbarLabel(string text, Thickness margin) =>
        new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = Solid(0xFF6B7280),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = margin
        };

    /// <summary>
    /// With a 1-pixel width and 10-pixel height it draws a short vertical line, and the margin sets
    /// the gap on each side.
    /// </summary>
    private static Border Divider(Thickness margin, uint color) =>
        new Border { Width = 1, Height = 10, Background = Solid(color), Margin = margin };

    /// <summary>
    /// The 12-pixel corner radius here is what the pages header and zoom bar match with their
    /// partial radii.
    /// </summary>
    private static Border Card(Thickness margin) =>
        new Border
        {
            Background = Solid(0xFFFFFFFF),
            BorderBrush = Solid(0xFFE5E7EB),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Margin = margin
        };

    /// <summary>
    /// Stretches to the full width of the information panel, and all visuals are set as local
    /// values rather than through a style class.
    /// </summary>
    private static Button SidebarButton(string text, uint border, uint foreground, EventHandler<RoutedEventArgs> click)
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 30,
            Background = Solid(0xFFFFFFFF),
            BorderBrush = Solid(border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Foreground = Solid(foreground),
            FontSize = 10,
            FontWeight = FontWeight.SemiBold
        };
        button.Click += click;
        button.Content = text;
        return button;
    }
}
