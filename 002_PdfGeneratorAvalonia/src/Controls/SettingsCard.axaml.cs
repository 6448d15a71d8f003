/*
 * Holds four clamped integer settings and two checkbox flags for exam printing, all read straight
 * from the named XAML controls, so the text boxes and checkboxes are the only state. Getters parse
 * and clamp the current text on every read, and setters write the clamped value back as text. The
 * arrow buttons step through those same properties, and the constructor relays every text or check
 * change as SettingsChanged. A help window explains the two checkboxes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;

namespace PdfGeneratorAvalonia.Controls
{
    public partial class SettingsCard : UserControl
    {
        /// <summary>
        /// Carries no payload, so listeners re-read the properties they need when it is raised.
        /// </summary>
        public event EventHandler? SettingsChanged;

        /// <summary>
        /// Reading clamps the value but leaves the text alone, so typing "250" reads as 100 while
        /// "250" stays visible until a setter rewrites it.
        /// </summary>
        public int ModelsCount
        {
            get => ReadInt(ModelsTextBox, 4, 1, 100);
            set => ModelsTextBox.Text = Clamp(value, 1, 100).ToString();
        }

        public int PagesPerStudent
        {
            get => ReadInt(PagesTextBox, 2, 1, 50);
            set => PagesTextBox.Text = Clamp(value, 1, 50).ToString();
        }

        public int BackupCopies
        {
            get => ReadInt(BackupCopiesTextBox, 0, 0, 100);
            set => BackupCopiesTextBox.Text = Clamp(value, 0, 100).ToString();
        }

        public int EmptyBubbleCopies
        {
            get => ReadInt(EmptyBubbleCopiesTextBox, 0, 0, 1000);
            set => EmptyBubbleCopiesTextBox.Text = Clamp(value, 0, 1000).ToString();
        }

        public bool BlankAfterQuestions
        {
            // IsChecked is bool?, so an indeterminate null reads as false.
            get => BlankAfterQuestionsCheck.IsChecked == true;
            set => BlankAfterQuestionsCheck.IsChecked = value;
        }

        public bool UseModelDetection
        {
            get => UseModelDetectionCheck.IsChecked == true;
            set => UseModelDetectionCheck.IsChecked = value;
        }

        public SettingsCard()
        {
            InitializeComponent();
            ModelsTextBox.TextChanged += (_, _) => SettingsChanged?.Invoke(this, EventArgs.Empty);
            PagesTextBox.TextChanged += (_, _) => SettingsChanged?.Invoke(this, EventArgs.Empty);
            BackupCopiesTextBox.TextChanged += (_, _) => SettingsChanged?.Invoke(this, EventArgs.Empty);
            EmptyBubbleCopiesTextBox.TextChanged += (_, _) => SettingsChanged?.Invoke(this, EventArgs.Empty);
            BlankAfterQuestionsCheck.IsCheckedChanged += (_, _) => SettingsChanged?.Invoke(this, EventArgs.Empty);
            UseModelDetectionCheck.IsCheckedChanged += (_, _) => SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each step reads through ReadInt before adding, so unparsable text under Models steps
        /// from the fallback: "abc" plus one gives 5. At a bound the setter clamps the result, so
        /// 100 plus one writes "100".
        /// </summary>
        private void ModelsUp_Click(object? sender, RoutedEventArgs e) => ModelsCount += 1;
        private void ModelsDown_Click(object? sender, RoutedEventArgs e) => ModelsCount -= 1;
        private void PagesUp_Click(object? sender, RoutedEventArgs e) => PagesPerStudent += 1;
        private void PagesDown_Click(object? sender, RoutedEventArgs e) => PagesPerStudent -= 1;
        private void BackupCopiesUp_Click(object? sender, RoutedEventArgs e) => BackupCopies += 1;
        private void BackupCopiesDown_Click(object? sender, RoutedEventArgs e) => BackupCopies -= 1;
        private void EmptyBubbleCopiesUp_Click(object? sender, RoutedEventArgs e) => EmptyBubbleCopies += 1;
        private void EmptyBubbleCopiesDown_Click(object? sender, RoutedEventArgs e) => EmptyBubbleCopies -= 1;
        private void NumericTextBox_TextChanged(object? sender, TextChangedEventArgs e) => SettingsChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// The window is built fresh on each click, and the text explains how the two checkbox
        /// options work.
        /// </summary>
        private async void InfoButton_Click(object? sender, RoutedEventArgs e)
        {
            var window = new Window
            {
                Title = "Setup options",
                Width = 420,
                Height = 220,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Brushes.White,
                Content = new TextBlock
                {
                    Text = "Blank after questions adds a blank page after each question packet.\n\nDetect models from alignment uses the alignment page to identify A, B, C, D, or H.\nWhen disabled, the app assigns models sequentially by page order.",
                    Margin = new Thickness(20),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };

            // Opens as a modal dialog over the owning window when hosted in one, and as a
            // free-standing window otherwise.
            if (TopLevel.GetTopLevel(this) is Window owner)
                await window.ShowDialog(owner);
            else
                window.Show();
        }

        /// <summary>
        /// Empty, null or non-numeric text falls back to the default, and so does an out-of-range
        /// number such as "99999999999", because TryParse fails on overflow. That text yields the
        /// fallback, not the maximum.
        /// </summary>
        private static int ReadInt(TextBox box, int fallback, int min, int max)
        {
            if (!int.TryParse(box.Text, out var value)) value = fallback;
            return Clamp(value, min, max);
        }

        /// <summary>
        /// Inner Min caps at max, then outer Max lifts to min: Clamp(-3, 0, 100) gives 0, and
        /// Clamp(150, 1, 100) gives 100.
        /// </summary>
        private static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
    }
}
