/*
 * Shows a titled input row whose text box holds a file or folder path and whose status label
 * reports whether that path exists on disk. Every change to the box's text, whether typed, browsed
 * or assigned through Path, runs the same Text property handler. That handler refreshes the status
 * and raises PathChanged. DialogType picks both the picker the Browse button opens and whether the
 * status check looks for a file or a directory.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Svg.Skia;
using System;
using System.IO;

namespace PdfGeneratorAvalonia.Controls;

public partial class InputCard : UserControl
{
    /// <summary>
    /// Raised after the status has been refreshed, once per text change, so listeners can read Path
    /// and see the matching status.
    /// </summary>
    public event EventHandler? PathChanged;
    public enum BrowseDialogType { File, Folder }

    public InputCard()
    {
        InitializeComponent();

        // The Text property's change is followed at once; TextChanged is raised later, on the
        // dispatcher, after a loading caller has cleared its guard.
        PathTextBox.PropertyChanged += (_, e) =>
        {
            if (e.Property != TextBox.TextProperty) return;
            UpdateStatus();
            PathChanged?.Invoke(this, EventArgs.Empty);
        };
    }

    public string Title
    {
        get => TitleLabel.Text ?? string.Empty;
        set => TitleLabel.Text = value;
    }

    public string Description
    {
        get => DescriptionLabel.Text ?? string.Empty;
        set
        {
            DescriptionLabel.Text = value;
            // A null, empty or whitespace-only description hides the label, so it takes no space
            // in the layout.
            DescriptionLabel.IsVisible = !string.IsNullOrWhiteSpace(value);
        }
    }

    public string Path
    {
        get => PathTextBox.Text ?? string.Empty;
        set
        {
            PathTextBox.Text = value;
            UpdateStatus();
        }
    }

    public string CardIconChar
    {
        get => IconLabel.Text ?? string.Empty;
        set
        {
            IconLabel.Text = value;
            IconLabel.IsVisible = !string.IsNullOrWhiteSpace(value);
            // Showing a character icon hides the SVG image; CardIconSource does the reverse, so
            // whichever of the two is set last decides the icon.
            IconImage.IsVisible = false;
        }
    }

    public string CardIconSource
    {
        // The getter always returns an empty string, so the loaded source cannot be read back.
        get => string.Empty;
        set
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                IconImage.Source = null;
                IconImage.IsVisible = false;
                return;
            }

            IconImage.Source = new SvgImage
            {
                Source = SvgSource.Load(value)
            };

            IconImage.IsVisible = true;
            IconLabel.IsVisible = false;
        }
    }
    /// <summary>
    /// Changing this does not recheck the current text, so set it before Path for the status to use
    /// the right check.
    /// </summary>
    public BrowseDialogType DialogType { get; set; } = BrowseDialogType.File;

    private void UpdateStatus()
    {
        // Whitespace is trimmed before the check, so " C:\a.pdf " counts as loaded if C:\a.pdf
        // exists; an empty box always shows "Not selected".
        var value = PathTextBox.Text?.Trim() ?? string.Empty;
        var isLoaded = DialogType == BrowseDialogType.Folder
            ? Directory.Exists(value)
            : File.Exists(value);

        StatusLabel.Text = isLoaded ? "\u2713 Loaded" : "Not selected";
        StatusLabel.Foreground = isLoaded
            ? new SolidColorBrush(Avalonia.Media.Color.Parse("#2563EB"))
            : new SolidColorBrush(Avalonia.Media.Color.Parse("#94A3B8"));
    }
    private async void BrowseButton_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        if (DialogType == BrowseDialogType.File)
        {
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select PDF File",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("PDF files") { Patterns = ["*.pdf"] },
                    new FilePickerFileType("All files") { Patterns = ["*.*"] }
                ]
            });

            // A cancelled picker returns no items and leaves the text unchanged; a pick goes
            // through TextChanged, which updates the status and raises PathChanged.
            if (files.Count > 0)
            {
                PathTextBox.Text = files[0].Path.LocalPath;
            }
        }
        else
        {
            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select Folder",
                AllowMultiple = false
            });

            if (folders.Count > 0)
            {
                PathTextBox.Text = folders[0].Path.LocalPath;
            }
        }
    }
}
