/*
 * Scans sheets from a Windows Image Acquisition document feeder into in-memory bitmaps.
 * ScanFromFeeder picks a device with ConnectToPreferredDevice, sets feeder or duplex handling on
 * the device, sets resolution and intent on its first item, and picks TIFF or BMP for transfer. It
 * then calls Transfer again and again, splitting each returned image into pages with
 * AddImageFrames, until a transfer throws or 500 pages are held. All WIA objects are reached
 * through late binding, and TrySetProperty drops any write the device rejects, so the settings are
 * requests rather than guarantees.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using StudentExamStudio.Models;

namespace StudentExamStudio.Services;

public static class WiaScannerService
{
    private const string WiaFormatBmp = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}";
    private const string WiaFormatTiff = "{B96B3CB1-0728-11D3-9D7B-0000F81EF32E}";
    private const int WiaPropertyHorizontalResolution = 6147;
    private const int WiaPropertyVerticalResolution = 6148;
    private const int WiaPropertyCurrentIntent = 6146;
    private const int WiaPropertyDocumentHandlingSelect = 3088;
    private const int WiaDocumentHandlingFeeder = 1;
    private const int WiaDocumentHandlingDuplex = 4;

    /// <summary>
    /// Returns a new list of Bitmaps that are never disposed here, so the caller must dispose each
    /// one. Throws when no device is found or when the very first transfer fails in both formats.
    /// </summary>
    public static IReadOnlyList<Bitmap> ScanFromFeeder(
        ScannerHardwareSettings settings,
        Action<string>? log = null)
    {
        dynamic? device = ConnectToPreferredDevice(settings.PreferredScannerName, log);
        if (device is null)
            throw new InvalidOperationException("No WIA scanner was found. Make sure Canon DR-M160II is visible in Windows Scanners.");

        ConfigureDevice(device, settings, log);

        // WIA automation collections are 1-based, so index 1 is the device's first item.
        dynamic item = device.Items[1];
        ConfigureItem(item, settings);
        string transferFormat = SelectTransferFormat(item, log);

        List<Bitmap> pages = [];
        const int safetyLimit = 500;

        log?.Invoke("Starting WIA scan from feeder...");

        // Only an exception ends the loop. Once pages exist, a failed transfer is taken as an
        // empty feeder, and the cap stops a device that never throws.
        while (pages.Count < safetyLimit)
        {
            try
            {
                object imageObject = item.Transfer(transferFormat);
                byte[] bytes = (byte[])((dynamic)imageObject).FileData.BinaryData;
                int added = AddImageFrames(bytes, pages);
                log?.Invoke(added == 1
                    ? $"  WIA: page {pages.Count}"
                    : $"  WIA: received {added} pages, total {pages.Count}");
            }
            catch (Exception ex)
            {
                // A failure before any page arrives gets one retry in BMP. If the retry also
                // fails, the original exception becomes the inner exception, so its message is
                // what gets reported.
                if (pages.Count == 0)
                {
                    try
                    {
                        object imageObject = item.Transfer(WiaFormatBmp);
                        byte[] bytes = (byte[])((dynamic)imageObject).FileData.BinaryData;
                        int added = AddImageFrames(bytes, pages);
                        log?.Invoke($"  WIA BMP fallback: received {added} page(s), total {pages.Count}");
                        // The rest of the stack is transferred in the format that worked.
                        transferFormat = WiaFormatBmp;
                        continue;
                    }
                    catch
                    {
                        throw new InvalidOperationException("WIA scan could not start: " + ex.Message, ex);
                    }
                }

                log?.Invoke("WIA feeder finished.");
                break;
            }
        }

        return pages;
    }

    /// <summary>
    /// Chooses a device in priority order. The first device whose name contains the preferred text
    /// wins and stops the search. Otherwise the first device matching IsCanonDrM160 is used, and
    /// otherwise the first device of type 1. For example, with a preferred name of "dr" and devices
    /// "A" and "B DR", "B DR" is used. Returns null if no device of type 1 exists.
    /// </summary>
    private static dynamic? ConnectToPreferredDevice(string preferredName, Action<string>? log)
    {
        Type? type = Type.GetTypeFromProgID("WIA.DeviceManager");
        if (type is null)
            throw new InvalidOperationException("WIA is not available on this system.");

        dynamic manager = Activator.CreateInstance(type)!;

        dynamic? preferredDevice = null;
        dynamic? canonOther = null;
        dynamic? firstDevice = null;

        // A null preferred name becomes empty, and a blank one turns off the name match entirely.
        string preferred = (preferredName ?? string.Empty).Trim();

        foreach (dynamic info in manager.DeviceInfos)
        {
            if ((int)info.Type != 1)
                continue;

            dynamic? nameProp = GetPropertyValue(info.Properties, "Name");
            string name = nameProp?.ToString() ?? string.Empty;
            log?.Invoke($"WIA device: {name}");

            firstDevice ??= info;

            if (!string.IsNullOrWhiteSpace(preferred)
                && name.Contains(preferred, StringComparison.OrdinalIgnoreCase))
            {
                preferredDevice = info;
                break;
            }

            if (IsCanonDrM160(name))
                canonOther ??= info;
        }

        dynamic? selectedInfo = preferredDevice ?? canonOther ?? firstDevice;
        if (selectedInfo is null)
            return null;

        dynamic? nameValue = GetPropertyValue(selectedInfo.Properties, "Name");
        string selectedName = nameValue?.ToString() ?? "WIA scanner";
        log?.Invoke($"Using WIA: {selectedName}");

        return selectedInfo.Connect();
    }

    private static void ConfigureDevice(dynamic device, ScannerHardwareSettings settings, Action<string>? log)
    {
        // The handling values are flags. With duplex, 1 | 4 gives 5.
        int handling = WiaDocumentHandlingFeeder;
        if (settings.Duplex)
            handling |= WiaDocumentHandlingDuplex;

        TrySetProperty(device.Properties, WiaPropertyDocumentHandlingSelect, handling);
        log?.Invoke(settings.Duplex ? "WIA source: feeder duplex" : "WIA source: feeder");
    }

    private static void ConfigureItem(dynamic item, ScannerHardwareSettings settings)
    {
        // A Dpi of zero or less falls back to 300, and the same value is used for both axes.
        int dpi = settings.Dpi > 0 ? settings.Dpi : 300;

        TrySetProperty(item.Properties, WiaPropertyHorizontalResolution, dpi);
        TrySetProperty(item.Properties, WiaPropertyVerticalResolution, dpi);

        // A null or unrecognised ColorMode falls to the default arm, 2.
        int intent = settings.ColorMode switch
        {
            "Color" => 1,
            "BlackWhite" => 4,
            _ => 2
        };

        TrySetProperty(item.Properties, WiaPropertyCurrentIntent, intent);
    }

    private static string SelectTransferFormat(dynamic item, Action<string>? log)
    {
        // TIFF is chosen only when the item lists that exact format ID, compared
        // case-insensitively. An empty list or any exception while reading the formats falls
        // through to BMP.
        try
        {
            var formats = new List<string>();
            foreach (dynamic format in item.Formats)
                formats.Add(format.ToString());

            if (formats.Count > 0)
                log?.Invoke("WIA formats: " + string.Join(", ", formats));

            if (formats.Any(x => string.Equals(x, WiaFormatTiff, StringComparison.OrdinalIgnoreCase)))
            {
                log?.Invoke("WIA transfer format: TIFF");
                return WiaFormatTiff;
            }
        }
        catch
        {
        }

        log?.Invoke("WIA transfer format: BMP");
        return WiaFormatBmp;
    }

    /// <summary>
    /// A multi-page image such as TIFF gives one Bitmap per frame, and a BMP gives 1. Each new
    /// Bitmap copies the active frame, so the pages outlive the stream and image disposed here.
    /// </summary>
    private static int AddImageFrames(byte[] bytes, List<Bitmap> pages)
    {
        using MemoryStream stream = new(bytes);
        using Image image = Image.FromStream(stream);
        int frameCount = image.GetFrameCount(FrameDimension.Page);
        for (int i = 0; i < frameCount; i++)
        {
            image.SelectActiveFrame(FrameDimension.Page, i);
            pages.Add(new Bitmap(image));
        }

        return frameCount;
    }

    /// <summary>
    /// Any one substring is enough, case-insensitive, so this matches broadly. A name containing
    /// only the maker's name, or just "M160", qualifies.
    /// </summary>
    private static bool IsCanonDrM160(string name)
    {
        return name.Contains("Canon", StringComparison.OrdinalIgnoreCase)
            || name.Contains("DR-M160", StringComparison.OrdinalIgnoreCase)
            || name.Contains("DR M160", StringComparison.OrdinalIgnoreCase)
            || name.Contains("M160", StringComparison.OrdinalIgnoreCase)
            || name.Contains("imageFORMULA", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the value of the first property whose Name matches case-insensitively, or null if
    /// none matches.
    /// </summary>
    private static dynamic? GetPropertyValue(dynamic properties, string name)
    {
        foreach (dynamic prop in properties)
        {
            if (string.Equals((string)prop.Name, name, StringComparison.OrdinalIgnoreCase))
                return prop.Value;
        }

        return null;
    }

    /// <summary>
    /// Properties are matched by numeric PropertyID. If no property matches, nothing is written. If
    /// the device rejects the value, the exception is swallowed, and the caller gets no signal
    /// either way.
    /// </summary>
    private static void TrySetProperty(dynamic properties, int id, object value)
    {
        try
        {
            foreach (dynamic prop in properties)
            {
                if ((int)prop.PropertyID == id)
                {
                    prop.Value = value;
                    return;
                }
            }
        }
        catch
        {
        }
    }
}
