/*
 * Watches the exam exchange folder that StudentExamStudio publishes its exam packages into, and
 * raises PackagesChanged when a package folder appears, is replaced or goes, or when a manifest
 * changes. Staging folders, whose names start with a dot, are ignored. Events arrive on a
 * thread-pool thread.
 */
using System;
using System.IO;

namespace PdfGeneratorAvalonia.Services
{
    public sealed class ExchangeWatcherService : IDisposable
    {
        /// <summary>
        /// The same folder as StudentExamStudio's ExamExchangeService.ExchangeRoot.
        /// </summary>
        public static string ExchangeRoot { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Corvus", "ExamExchange");

        private FileSystemWatcher? _watcher;

        public event Action? PackagesChanged;

        public void Start()
        {
            Directory.CreateDirectory(ExchangeRoot);
            _watcher?.Dispose();
            _watcher = new FileSystemWatcher(ExchangeRoot)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite
            };
            _watcher.Created += OnChanged;
            _watcher.Changed += OnChanged;
            _watcher.Deleted += OnChanged;
            _watcher.Renamed += OnChanged;
            _watcher.EnableRaisingEvents = true;
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            var name = e.Name ?? string.Empty;
            var isPackageFolder = !name.Contains(Path.DirectorySeparatorChar) && !name.StartsWith('.');
            if (isPackageFolder || Path.GetFileName(name) == "manifest.json" && !name.StartsWith('.'))
            {
                PackagesChanged?.Invoke();
            }
        }

        public void Dispose()
        {
            _watcher?.Dispose();
            _watcher = null;
        }
    }
}
