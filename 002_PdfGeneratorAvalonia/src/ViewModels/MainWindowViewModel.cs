/*
 * Holds the main window's shared state. Settings are loaded once at construction and handed to the
 * exam profile service, and the print, watcher and preview services are wired up alongside them.
 * Change notifications are raised for the busy, progress and status values the view binds to.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PdfGeneratorAvalonia.Services;

namespace PdfGeneratorAvalonia.ViewModels
{
    public sealed class MainWindowViewModel : INotifyPropertyChanged, IDisposable
    {
        private bool _isBusy;
        private int _progress;
        private int _progressMaximum = 1;
        private string _status = "Ready";
        public MainWindowViewModel()
        {
            Settings = AppSettings.Load();
            Profiles = new ExamProfileService(Settings);
            PrintJobs = new PrintJobService(new PdfMergerService());
            ExchangeWatcher = new ExchangeWatcherService();
            Preview = new PreviewService();
        }
        public AppSettings Settings { get; }
        public ExamProfileService Profiles { get; }
        public PrintJobService PrintJobs { get; }
        public ExchangeWatcherService ExchangeWatcher { get; }
        public PreviewService Preview { get; }
        public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }
        public int Progress { get => _progress; set => Set(ref _progress, value); }
        /// <summary>
        /// Clamped to at least 1, so setting 0 or -5 stores 1 and any progress ratio built on it
        /// has a nonzero divisor.
        /// </summary>
        public int ProgressMaximum { get => _progressMaximum; set => Set(ref _progressMaximum, Math.Max(1, value)); }
        public string Status { get => _status; set => Set(ref _status, value); }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the calling property's name only when the value differs
        /// under the type's default equality, so repeated equal assignments stay silent.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Only the exchange watcher is disposed here.
        /// </summary>
        public void Dispose() => ExchangeWatcher.Dispose();
    }
}
