/*
 * Lists where an alignment profile may be found: the per-user application data file first, then a
 * fixed legacy path.
 */
using IOPath = System.IO.Path;
using System;

namespace PdfGeneratorAvalonia.Services
{
    public static class AlignmentProfileStore
    {
        public static readonly string ProfilePath = IOPath.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PdfMerger",
            "alignment.json");

        public static readonly string LegacyPath = @"D:\pdf Merger\bubble_calibration.json";

        /// <summary>
        /// A new array is built on each read.
        /// </summary>
        public static string[] CandidatePaths => new[] { ProfilePath, LegacyPath };
    }
}
