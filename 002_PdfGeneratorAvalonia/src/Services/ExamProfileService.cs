/*
 * Keeps the saved exam profiles in the settings. Local profiles are added or replaced by display
 * name. External profiles mirror the exam packages that StudentExamStudio publishes into the
 * exchange folder: each package folder with a manifest becomes one "[CMark]" profile pointing at
 * its questions.pdf, bubbles and output folders, marked unavailable while a part is missing.
 * SavedExams is updated in place, because the window indexes it by the combo box's index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using StudentExamStudio.Services;

namespace PdfGeneratorAvalonia.Services
{
    /// <summary>
    /// Holds the one AppSettings instance it is given, so its SavedExams changes are seen by anyone
    /// else holding that instance; each public method ends by saving the whole settings.
    /// </summary>
    public sealed class ExamProfileService
    {
        /// <summary>
        /// Manifest property names are matched ignoring case.
        /// </summary>
        private static readonly JsonSerializerOptions ManifestOptions = new() { PropertyNameCaseInsensitive = true };
        private readonly AppSettings _settings;

        public ExamProfileService(AppSettings settings)
        {
            _settings = settings;
        }

        public void SaveLocalProfile(ExamProfile profile)
        {
            // Only local profiles are matched, by display name ignoring case, so a local profile
            // never replaces an external one of the same name and is added beside it instead.
            var index = _settings.SavedExams.FindIndex(p => !p.IsExternal &&
                string.Equals(p.DisplayName, profile.DisplayName, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                // Replacing at the found index keeps the profile's position in the list.
                _settings.SavedExams[index] = profile;
            }
            else
            {
                _settings.SavedExams.Add(profile);
            }
            _settings.Save();
        }

        public void RefreshExternalProfiles()
        {
            var packages = new List<ExamProfile>();
            // If the exchange folder is absent, no packages are read, and the removal below still
            // clears every external profile.
            if (Directory.Exists(ExchangeWatcherService.ExchangeRoot))
            {
                // Folders are read in case-insensitive name order, so external profiles are always
                // appended in the same order.
                foreach (var directory in Directory.GetDirectories(ExchangeWatcherService.ExchangeRoot).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    var name = Path.GetFileName(directory);
                    // Folders whose names start with a dot, or end in ".old", are skipped and
                    // never become profiles.
                    if (name.StartsWith('.') || name.EndsWith(".old", StringComparison.OrdinalIgnoreCase)) continue;
                    var profile = ReadPackage(directory);
                    if (profile != null) packages.Add(profile);
                }
            }

            // External profiles are removed and re-added at the end, so local profiles keep their
            // positions and a package that can no longer be read drops out.
            _settings.SavedExams.RemoveAll(p => p.IsExternal);
            _settings.SavedExams.AddRange(packages);
            _settings.Save();
        }

        private static ExamProfile? ReadPackage(string directory)
        {
            var manifestPath = Path.Combine(directory, "manifest.json");
            // A folder without manifest.json is not a package.
            if (!File.Exists(manifestPath)) return null;
            ExamExchangeManifest? manifest;
            try
            {
                manifest = JsonSerializer.Deserialize<ExamExchangeManifest>(File.ReadAllText(manifestPath), ManifestOptions);
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                AppLog.Warning("exchange.manifest.read_failed", "Could not read a CMark exam package manifest.", ex, new { manifestPath });
                return null;
            }
            // A manifest holding the JSON literal null deserializes to null and is skipped too.
            if (manifest == null) return null;

            var bubblesFolder = Path.Combine(directory, "bubbles");
            var questionsPdf = Path.Combine(directory, "questions.pdf");
            // Each hall's bubble sheet is expected under bubbles as its file name with the
            // extension replaced by .pdf: a hall file "h1.xlsx" needs bubbles/h1.pdf.
            var hallNames = manifest.Halls.Select(h => Path.GetFileNameWithoutExtension(h.FileName)).ToList();
            // Only the first missing part is reported: questions.pdf is checked first, then the
            // halls in manifest order.
            var missing = !File.Exists(questionsPdf) ? "questions.pdf"
                : hallNames.FirstOrDefault(h => !File.Exists(Path.Combine(bubblesFolder, h + ".pdf"))) is { } hall ? "bubbles/" + hall + ".pdf"
                : null;
            // An incomplete package still yields a profile, marked unavailable with its message,
            // rather than being dropped.
            return new ExamProfile
            {
                StageName = manifest.StageName,
                ExamName = manifest.ExamName,
                BubblesFolder = bubblesFolder,
                QuestionsPdf = questionsPdf,
                OutputFolder = Path.Combine(directory, "output"),
                SelectedHallNames = hallNames,
                HallSelectionConfigured = true,
                ModelsCount = manifest.ModelsCount,
                PagesPerModel = manifest.PagesPerModel,
                ExchangeExamId = manifest.ExamId,
                ExchangeManifestPath = manifestPath,
                IsExternal = true,
                ExternalUpdatedAtUtc = manifest.UpdatedAtUtc,
                IsAvailable = missing == null,
                AvailabilityMessage = missing == null ? string.Empty : $"The CMark exam package '{manifest.ExamName}' is missing {missing}."
            };
        }
    }
}
