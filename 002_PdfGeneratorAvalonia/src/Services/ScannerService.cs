/*
 * Lists WIA scanners and scans pages from one of them into numbered PNG files in a temporary
 * folder, then places each PNG on its own PDF page with PDFsharp and deletes the PNGs.
 * ScanToPdfAsync drives the flow: ScanToImagesAsync starts a dedicated STA thread, ScanOnStaThread
 * connects, configures and transfers pages on that thread, and ConvertImagesToPdf builds the file.
 * All WIA access is late-bound through dynamic COM objects created from a ProgID. Property reads
 * and writes go through two helpers that search by ID or name, log failures and never throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PdfGeneratorAvalonia.Services;

/// <summary>
/// Connects to Windows Image Acquisition (WIA) scanners and captures pages.
/// Returns one PNG per page, which we then bundle into a single PDF using PDFsharp.
/// </summary>
public static class ScannerService
{
    // WIA constants
    private const int WIA_DEVICE_TYPE_SCANNER = 1;
    /// <summary>
    /// TrySetWiaProperty matches these IDs against each property's PropertyID. The IPS ones are
    /// applied to the first scan item and the DPS ones to the connected device.
    /// </summary>
    private const int WIA_IPS_XRES = 6147;
    private const int WIA_IPS_YRES = 6148;
    private const int WIA_IPS_CUR_INTENT = 6146;
    private const int WIA_IPS_BRIGHTNESS = 6154;
    private const int WIA_IPS_CONTRAST = 6155;

    // Document Handling
    private const int WIA_DPS_HORIZONTAL_BED_RESOLUTION = 3075;
    private const int WIA_DPS_VERTICAL_BED_RESOLUTION = 3076;
    private const int WIA_DPS_DOCUMENT_HANDLING_SELECT = 3088; // FEEDER / FLATBED bitmask
    private const int WIA_DPS_DOCUMENT_HANDLING_STATUS = 3087;

    // Document handling select bitmask
    private const int FEEDER_FLAG = 0x00000001;
    private const int FLATBED_FLAG = 0x00000002;
    /// <summary>
    /// The flags are OR-ed, and duplex is only combined with the feeder flag: a duplex feeder scan
    /// sends 1 | 4 = 5, while a flatbed scan sends 2 alone.
    /// </summary>
    private const int DUPLEX_FLAG = 0x00000004;

    // Intent (color mode)
    private const int WIA_INTENT_COLOR = 1;
    /// <summary>
    /// Grayscale is also the fallback intent for any colour mode other than Color or BlackWhite.
    /// </summary>
    private const int WIA_INTENT_GRAYSCALE = 2;
    private const int WIA_INTENT_TEXT = 4; // Black and White

    // PNG format GUID string (WIA format IDs are GUID strings)
    private const string PNG_FORMAT = "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}";

    // ---- Device discovery ----
    public static List<ScannerDevice> GetAvailableDevices()
    {
        // The caller always gets a list, empty rather than null, when WIA is missing or
        // enumeration fails.
        var list = new List<ScannerDevice>();
        try
        {
            // Returns null when the WIA automation library is not registered, which yields an
            // empty list here.
            var wiaType = Type.GetTypeFromProgID("WIA.DeviceManager");
            if (wiaType == null) return list;
            dynamic manager = Activator.CreateInstance(wiaType)!;
            // Each device gets its own try block, so one device that fails inspection is skipped
            // without aborting the rest.
            foreach (dynamic info in manager.DeviceInfos)
            {
                try
                {
                    if ((int)info.Type != WIA_DEVICE_TYPE_SCANNER) continue;
                    string id = (string)info.DeviceID;
                    // The device ID becomes the display name when there is no "Name" property or
                    // reading it fails, since the helper returns null in both cases.
                    string name = (string?)GetWiaPropertyValue(info.Properties, "Name") ?? id;
                    list.Add(new ScannerDevice(id, name));
                }
                catch (Exception ex)
                {
                    AppLog.Warning("scanner.device.inspect_failed", "Could not inspect a WIA scanner device.", ex);
                }
            }
        }
        catch (Exception ex)
        {
            // This catch covers creating the manager and walking DeviceInfos, and devices already
            // added are still returned.
            AppLog.Warning("scanner.enumeration_failed", "Could not enumerate WIA scanner devices.", ex);
        }
        return list;
    }

    /// <summary>
    /// Lightweight, non-destructive probe: returns true if the configured WIA scanner device
    /// is currently plugged in and visible to WIA. Does NOT connect or change anything.
    /// </summary>
    public static bool IsDeviceAvailable(string? deviceId)
    {
        // A null or empty ID returns false without touching WIA.
        if (string.IsNullOrEmpty(deviceId)) return false;
        // Every call runs a full enumeration, and IDs must match exactly, including case.
        return GetAvailableDevices().Any(d => d.Id == deviceId);
    }

    // ---- ScanToPdfAsync ----
    /// <summary>
    /// Scans all pages from the given scanner and bundles them into one PDF.
    /// Returns the path to the saved PDF file.
    /// </summary>
    public static async Task<string> ScanToPdfAsync(
        ScannerConfig config,
        string tempDir,
        string outputPdfPath,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // 1. Scan all pages into PNGs
        var imagePaths = await ScanToImagesAsync(config, tempDir, progress, ct);

        // An empty list occurs, for example, when the feeder reports paper empty on the very first
        // transfer.
        if (imagePaths.Count == 0)
            throw new InvalidOperationException("No pages were scanned.");

        progress?.Report("Converting scanned pages to PDF...");

        // 2. Combine images into PDF
        var pdf = ConvertImagesToPdf(imagePaths, outputPdfPath);

        // 3. Clean up temp images
        foreach (var p in imagePaths)
        {
            // Each deletion is separate, and a failure is only logged, because the PDF has already
            // been saved by this point.
            try { File.Delete(p); }
            catch (Exception ex) { AppLog.Warning("scanner.temp_cleanup_failed", "Could not delete a temporary scan image.", ex, new { Path = p }); }
        }

        return pdf;
    }

    // ---- ScanToImagesAsync ----
    /// <summary>
    /// Performs the actual WIA scan operation. Saves each page as a PNG file.
    /// Runs on a real thread (not thread pool) because COM must be in STA.
    /// </summary>
    public static async Task<List<string>> ScanToImagesAsync(
        ScannerConfig config,
        string tempDir,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // RunContinuationsAsynchronously stops the awaiting caller's continuation from running
        // inline on the STA scan thread when the result is set.
        var tcs = new TaskCompletionSource<List<string>>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        var thread = new Thread(() =>
        {
            try
            {
                var paths = ScanOnStaThread(config, tempDir, progress, ct);
                tcs.TrySetResult(paths);
            }
            catch (OperationCanceledException oce)
            {
                // Cancellation completes the task as canceled with the same token, so the awaiting
                // caller sees an OperationCanceledException.
                tcs.TrySetCanceled(oce.CancellationToken);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });

        // The apartment state must be set before Start, and every COM object ScanOnStaThread
        // creates is used only on this thread.
        thread.SetApartmentState(ApartmentState.STA);
        // As a background thread it does not keep the process alive at exit.
        thread.IsBackground = true;
        thread.Start();

        // The caller's thread is not blocked, and ct is observed only inside the page loop, not by
        // this await.
        return await tcs.Task;
    }

    /// <summary>
    /// Runs on a dedicated STA thread. Does all WIA COM work here.
    /// </summary>
    private static List<string> ScanOnStaThread(
        ScannerConfig config,
        string tempDir,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // ---- Connect to the WIA device ----
        var wiaType = Type.GetTypeFromProgID("WIA.DeviceManager");
        // Unlike GetAvailableDevices, a missing WIA library is an error here.
        if (wiaType == null)
            throw new InvalidOperationException("WIA not available on this system.");

        dynamic manager = Activator.CreateInstance(wiaType)!;
        dynamic? deviceInfo = null;
        foreach (dynamic info in manager.DeviceInfos)
        {
            try
            {
                // A device must be a scanner with exactly the configured ID, and the first match
                // wins.
                if ((int)info.Type == WIA_DEVICE_TYPE_SCANNER &&
                    (string)info.DeviceID == config.DeviceId)
                {
                    deviceInfo = info;
                    break;
                }
            }
            catch (Exception ex)
            {
                AppLog.Warning("scanner.device.match_failed", "Could not inspect a WIA device while selecting the scanner.", ex);
            }
        }

        // DeviceName is used only for this message; matching is by ID alone.
        if (deviceInfo == null)
            throw new InvalidOperationException(
                $"Scanner '{config.DeviceName}' not found. Please reconnect the device and try again.");

        dynamic device = deviceInfo.Connect();

        // ---- Configure scan properties ----
        // Document handling: Feeder vs Flatbed
        int handlingPath = config.PaperSource == ScanPaperSource.Feeder
            ? FEEDER_FLAG
            : FLATBED_FLAG;
        // Duplex is ignored for the flatbed.
        if (config.PaperSource == ScanPaperSource.Feeder && config.Duplex)
            handlingPath |= DUPLEX_FLAG;

        // A rejected or absent property is only logged, so the scan goes ahead with the device's
        // current source.
        TrySetWiaProperty(device.Properties, WIA_DPS_DOCUMENT_HANDLING_SELECT, handlingPath);

        // Resolution
        dynamic firstItem = null!;
        // Only the first item is used: every item setting and every transfer below goes through
        // it.
        foreach (dynamic item in device.Items)
        {
            firstItem = item;
            break;
        }

        if (firstItem == null)
            throw new InvalidOperationException("Scanner reported no scan items.");

        // The same DPI goes to both axes, and ConvertImagesToPdf later reads the resolution back
        // from each PNG to size the page.
        TrySetWiaProperty(firstItem.Properties, WIA_IPS_XRES, config.Dpi);
        TrySetWiaProperty(firstItem.Properties, WIA_IPS_YRES, config.Dpi);

        // Color mode (intent)
        int intent = config.ColorMode switch
        {
            ScanColorMode.Color => WIA_INTENT_COLOR,
            ScanColorMode.BlackWhite => WIA_INTENT_TEXT,
            _ => WIA_INTENT_GRAYSCALE
        };
        TrySetWiaProperty(firstItem.Properties, WIA_IPS_CUR_INTENT, intent);

        // Brightness and contrast (optional — not all scanners support them)
        if (config.Brightness != 0)
            TrySetWiaProperty(firstItem.Properties, WIA_IPS_BRIGHTNESS, config.Brightness);
        // Zero means keep the scanner's default, so 0 is never sent. Other values pass unchanged,
        // and their valid range is up to the device.
        if (config.Contrast != 0)
            TrySetWiaProperty(firstItem.Properties, WIA_IPS_CONTRAST, config.Contrast);

        // ---- Scan pages ----
        Directory.CreateDirectory(tempDir);
        var imagePaths = new List<string>();
        int pageNum = 0;

        while (true)
        {
            // The check runs once before each page, so cancelling takes effect between pages and
            // never interrupts a running transfer.
            ct.ThrowIfCancellationRequested();

            try
            {
                // pageNum counts pages already saved, so messages and names are one-based: the
                // third page reports "Scanning page 3..." and is saved as scan_0003.png.
                progress?.Report($"Scanning page {pageNum + 1}...");

                // Transfer to PNG format
                dynamic image = firstItem.Transfer(PNG_FORMAT);

                // Save to file
                string pagePath = Path.Combine(tempDir, $"scan_{pageNum + 1:D4}.png");
                image.SaveFile(pagePath);

                imagePaths.Add(pagePath);
                pageNum++;

                // For a flatbed, only one scan is wise. For feeder, loop until empty.
                if (config.PaperSource == ScanPaperSource.Flatbed)
                    break;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // WIA_ERROR_PAPER_EMPTY — stop cleanly
                // Rethrow for other errors
                if (ex.HResult == unchecked((int)0x80210003)) // WIA_ERROR_PAPER_EMPTY
                    break;
                // Any other COM error, like any non-COM exception, ends the loop and reaches
                // ScanToImagesAsync, which faults the task.
                throw;
            }
        }

        return imagePaths;
    }

    // ---- ConvertImagesToPdf ----
    /// <summary>
    /// Creates a single PDF from a list of JPEG/PNG image files.
    /// Each image becomes one page, sized to match the image dimensions.
    /// </summary>
    public static string ConvertImagesToPdf(List<string> imagePaths, string outputPdfPath)
    {
        // PDF pages are built in memory and written only by the Save call at the end.
        using var document = new PdfDocument();

        foreach (var imgPath in imagePaths)
        {
            // Each image is disposed at the end of its own iteration, after it has been drawn.
            using var img = XImage.FromFile(imgPath);

            var page = document.AddPage();

            // Set page size to match the image (in points = pixels × 72/dpi)
            // Use the image's own DPI, or default 96
            double dpi = img.HorizontalResolution > 0 ? img.HorizontalResolution : 96.0;
            double dpiY = img.VerticalResolution > 0 ? img.VerticalResolution : 96.0;
            // Page size is pixels divided by DPI: 2550 × 3300 px at 300 dpi gives 8.5 × 11 in, or
            // 612 × 792 pt, and a missing DPI falls back to 96.
            page.Width = XUnit.FromInch(img.PixelWidth / dpi);
            page.Height = XUnit.FromInch(img.PixelHeight / dpiY);

            using var gfx = XGraphics.FromPdfPage(page);
            // The image is stretched from the top-left corner to fill the whole page, so the page
            // keeps its proportions.
            gfx.DrawImage(img, 0, 0, page.Width.Point, page.Height.Point);
        }

        // Ensure output directory exists
        string? dir = Path.GetDirectoryName(outputPdfPath);
        // A bare file name has an empty directory part, so nothing is created and the file saves
        // relative to the working directory.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        document.Save(outputPdfPath);
        return outputPdfPath;
    }

    // ---- WIA property helpers ----
    private static void TrySetWiaProperty(dynamic properties, int propertyId, object value)
    {
        // Any exception is logged with the property ID and swallowed, and an ID the device does
        // not list is ignored without logging.
        try
        {
            foreach (dynamic prop in properties)
            {
                if ((int)prop.PropertyID == propertyId)
                {
                    // set_Value is the late-bound setter for the COM property's Value.
                    prop.set_Value(value);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Warning("scanner.property_set_failed", "The scanner rejected an optional WIA property.", ex, new { PropertyId = propertyId });
        }
    }

    private static string? GetWiaPropertyValue(dynamic properties, string name)
    {
        try
        {
            foreach (dynamic prop in properties)
            {
                // Names are compared exactly, and the first match returns its value as a string,
                // or null when the value is null.
                if ((string)prop.Name == name)
                    return prop.get_Value()?.ToString();
            }
        }
        catch (Exception ex)
        {
            AppLog.Warning("scanner.property_read_failed", "Could not read a WIA scanner property.", ex, new { PropertyName = name });
        }
        // Null here means either the name was not found or the read failed.
        return null;
    }
}
