/*
 * Lets the user pick printer queues through combo-box rows in PrintersPanel, each row with its own
 * Delete button. The constructor loads the queue names before it builds the first row, so that row
 * starts with those names as its items. Every row lists the names held in _availablePrinters.
 * Adding a row, removing a row or changing any selection raises SettingsChanged, and
 * SelectedPrinterNames reads the rows back in on-screen order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Win32;

namespace PdfGeneratorAvalonia.Controls;

public partial class PrintingCard : UserControl
{
    private readonly List<ComboBox> _printerBoxes = new();
    /// <summary>
    /// LoadPrinters replaces this list rather than changing it, so it must also reassign each box's
    /// ItemsSource.
    /// </summary>
    private List<string> _availablePrinters = new();

    public event EventHandler? SettingsChanged;

    public PrintingCard()
    {
        InitializeComponent();
        LoadPrinters();
        AddPrinterRow();
    }

    /// <summary>
    /// Rows with no selection give null and are dropped, while duplicate picks are kept.
    /// </summary>
    public IReadOnlyList<string> SelectedPrinterNames =>
        _printerBoxes.Select(b => b.SelectedItem as string)
                     .Where(s => !string.IsNullOrWhiteSpace(s))
                     .Cast<string>()
                     .ToList();

    public IReadOnlyList<string> InstalledPrinterNames => _availablePrinters.AsReadOnly();

    public void SetSelectedPrinterNames(IEnumerable<string> printerNames)
    {
        var normalized = printerNames.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        // Rows are only ever added here and at least one always remains, so any row beyond the
        // given names is cleared, e.g. two names on a three-row card leave the third row empty.
        EnsureRowCount(Math.Max(1, normalized.Count));
        for (var i = 0; i < _printerBoxes.Count; i++)
            _printerBoxes[i].SelectedItem = i < normalized.Count ? normalized[i] : null;
    }

    public void AddPrinter() => AddPrinterRow();

    public void Refresh() => LoadPrinters();

    private void LoadPrinters()
    {
        try
        {
            _availablePrinters = GetInstalledPrinterNames();
            foreach (var box in _printerBoxes)
            {
                box.ItemsSource = _availablePrinters;
                // Only empty boxes fall back to the first queue, so choices already made stay in
                // place after a refresh.
                if (box.SelectedItem == null && _availablePrinters.Count > 0)
                    box.SelectedIndex = 0;
            }
            DetectedPrintersLabel.Text = _availablePrinters.Count > 0
                ? $"{_availablePrinters.Count} printer queue(s) detected."
                : "No printer queues detected.";
        }
        catch
        {
            DetectedPrintersLabel.Text = "Could not read installed printers.";
        }
    }

    private void AddPrinterRow(string? selected = null)
    {
        var combo = new ComboBox
        {
            Height                = 32,
            PlaceholderText       = "Select printer queue",
            FontSize              = 12,
            ItemsSource           = _availablePrinters,
            HorizontalAlignment   = HorizontalAlignment.Stretch
        };

        // A non-blank name given by the caller takes the place of the default first queue.
        if (!string.IsNullOrWhiteSpace(selected)) combo.SelectedItem = selected;
        else if (_availablePrinters.Count > 0)    combo.SelectedIndex = 0;

        combo.SelectionChanged += (_, _) => SettingsChanged?.Invoke(this, EventArgs.Empty);
        _printerBoxes.Add(combo);

        var remove = new Button
        {
            Theme   = (Avalonia.Styling.ControlTheme)Avalonia.Application.Current!.Resources!["SecondaryButtonTheme"]!,
            Content = "Delete",
            Height  = 32,
            Padding = new Avalonia.Thickness(10, 0)
        };

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        combo.Margin = new Avalonia.Thickness(0, 0, 8, 0);
        row.Children.Add(combo);
        Grid.SetColumn(remove, 1);
        row.Children.Add(remove);

        remove.Click += (_, _) =>
        {
            // The last remaining row is cleared instead of removed, so the card never shows zero
            // rows.
            if (_printerBoxes.Count <= 1)
            {
                combo.SelectedItem = null;
                SettingsChanged?.Invoke(this, EventArgs.Empty);
                return;
            }
            _printerBoxes.Remove(combo);
            PrintersPanel.Children.Remove(row);
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        };

        PrintersPanel.Children.Add(row);
        // During construction no handler is attached yet, so this raise has no effect there.
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void EnsureRowCount(int count)
    {
        while (_printerBoxes.Count < count) AddPrinterRow();
    }

    private static List<string> GetInstalledPrinterNames()
    {
        try
        {
            // Each subkey name is taken as one queue name, and the names are sorted
            // case-insensitively. A missing key or any exception gives an empty list.
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers");
            return key?.GetSubKeyNames()
                      .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                      .ToList() ?? new List<string>();
        }
        catch { return new List<string>(); }
    }
}
