/*
 * Appends each log event as one camelCase JSON object per line to a file under the user's local
 * application data. The three public methods only fix the level name and pass through to Write,
 * which serializes outside the lock and appends inside it.
 */
using System;
using System.IO;
using System.Text.Json;

namespace PdfGeneratorAvalonia.Services
{
    public static class AppLog
    {
        private static readonly object Gate = new();
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        public static string LogPath { get; } = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Contoso",
            "CFlow",
            "logs",
            "cflow.jsonl");

        public static void Information(string eventName, string message, object data = null)
        {
            Write("Information", eventName, message, null, data);
        }

        public static void Warning(string eventName, string message, Exception exception = null, object data = null)
        {
            Write("Warning", eventName, message, exception, data);
        }

        public static void Error(string eventName, string message, Exception exception, object data = null)
        {
            Write("Error", eventName, message, exception, data);
        }

        private static void Write(string level, string eventName, string message, Exception exception, object data)
        {
            try
            {
                // Exceptions are stored as their full ToString text, stack trace included, and
                // data is serialized by its runtime type because it is typed as object.
                var entry = new
                {
                    timestampUtc = DateTimeOffset.UtcNow,
                    level,
                    eventName,
                    message,
                    exception = exception == null ? null : exception.ToString(),
                    data
                };
                // Called on every write, so a deleted log folder is recreated by the next entry.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LogPath));
                var json = JsonSerializer.Serialize(entry, JsonOptions) + Environment.NewLine;
                // The lock keeps appends from threads in this process from interleaving lines.
                // Other processes writing the same file are not covered by it.
                lock (Gate)
                {
                    File.AppendAllText(LogPath, json);
                }
            }
            catch
            {
                // Logging must never make the printing workflow fail.
            }
        }
    }
}
