/*
 * Replaces a text file's contents without leaving a half-written target. The text goes to a hidden
 * temporary file in the same directory, is flushed to disk, and is then swapped in by Replace or
 * Move. The sync and async methods follow the same steps.
 */
using System;
using IOFile = System.IO.File;
using IOPath = System.IO.Path;
using System.Text;
using System.IO;
using System.Threading.Tasks;

namespace PdfGeneratorAvalonia.Services
{
    internal static class AtomicFile
    {
        public static void WriteAllText(string path, string content)
        {
            var targetPath = IOPath.GetFullPath(path);
            var directory = IOPath.GetDirectoryName(targetPath)
                ?? throw new InvalidOperationException("The target file has no directory.");
            Directory.CreateDirectory(directory);
            // A leading dot and a random GUID keep concurrent writers from sharing a temporary
            // name. Staying in the target directory keeps the final rename on one volume.
            var temporaryPath = IOPath.Combine(
                directory,
                $".{IOPath.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
            try
            {
                IOFile.WriteAllText(temporaryPath, content, new UTF8Encoding(false));
                // Reopening the file for writing and flushing with true pushes the operating
                // system's buffers to the storage device before the swap; a stream that cannot
                // write skips that step.
                using (var stream = new FileStream(temporaryPath, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    stream.Flush(true);
                }
                // Replace needs an existing target, so a first write moves the temporary file into
                // place instead. No backup copy is kept.
                if (IOFile.Exists(targetPath))
                {
                    IOFile.Replace(temporaryPath, targetPath, null, true);
                }
                else
                {
                    IOFile.Move(temporaryPath, targetPath);
                }
            }
            finally
            {
                // After a successful swap the temporary file no longer exists, so this only
                // removes the leftover from a write that failed partway.
                if (IOFile.Exists(temporaryPath))
                {
                    IOFile.Delete(temporaryPath);
                }
            }
        }

        public static async Task WriteAllTextAsync(string path, string content)
        {
            var targetPath = IOPath.GetFullPath(path);
            var directory = IOPath.GetDirectoryName(targetPath)
                ?? throw new InvalidOperationException("The target file has no directory.");
            Directory.CreateDirectory(directory);
            var temporaryPath = IOPath.Combine(
                directory,
                $".{IOPath.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
            try
            {
                await IOFile.WriteAllTextAsync(temporaryPath, content, new UTF8Encoding(false));
                await using (var stream = new FileStream(temporaryPath, FileMode.Open, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
                {
                    await stream.FlushAsync();
                    stream.Flush(true);
                }
                if (IOFile.Exists(targetPath))
                {
                    IOFile.Replace(temporaryPath, targetPath, null, true);
                }
                else
                {
                    IOFile.Move(temporaryPath, targetPath);
                }
            }
            finally
            {
                if (IOFile.Exists(temporaryPath))
                {
                    IOFile.Delete(temporaryPath);
                }
            }
        }
    }
}
