/*
 * Drives a TWAIN scanner through NTwain for the marking app. Connect opens a data source manager
 * session, picks a source, negotiates settings from HardwareSettings and enables the source with
 * its own UI. From then on the session's events drive everything. Each transferred page is decoded
 * to a Bitmap, dropped if it looks blank, and kept in a shared batch. When the source disables
 * itself, the batch goes out through ScanComplete and the source is re-configured and re-enabled
 * for the next stack, with progress and problems reported as text through Log.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using NTwain;
using NTwain.Data;
using StudentExamStudio.Models;

namespace StudentExamStudio.Services;

/// <summary>
/// Handles TWAIN scanner communication (Canon DR-M160II).
/// Resolution, color mode and paper source come from the hardware settings.
/// </summary>
public sealed class ScannerService : System.IDisposable
{
    /// <summary>
    /// Session and source are both null when not connected; every failure path and CleanupSession
    /// reset them together.
    /// </summary>
    private TwainSession? _session;
    private DataSource? _source;
    /// <summary>
    /// Window handle kept from Connect so OnSourceDisabled can re-enable the source against the
    /// same window.
    /// </summary>
    private nint _hwnd;
    private bool _disposed;
    /// <summary>
    /// Set while OnSourceDisabled re-arms the source, so a SourceDisabled raised during that work
    /// does not start a second re-arm.
    /// </summary>
    private bool _reenabling;

    public bool IsConnected { get; private set; }
    public string ScannerName { get; private set; } = string.Empty;
    /// <summary>
    /// Text of the latest source-detection outcome, kept for display after Connect returns.
    /// </summary>
    public string LastDiagnostic { get; private set; } = string.Empty;
    /// <summary>
    /// Assigned by the caller; most reads below go through null checks and fall back to built-in
    /// defaults (300 dpi, grayscale, feeder, simplex, cleanup options on).
    /// </summary>
    public ScannerHardwareSettings HardwareSettings { get; set; } = null!;
    public event System.Action<string>? Log;
    /// <summary>
    /// Raised with a fresh list of pages; the service keeps no reference to those bitmaps
    /// afterwards, so disposing them is up to the handler.
    /// </summary>
    public event System.Action<IReadOnlyList<Bitmap>>? ScanComplete;
    /// <summary>
    /// Raised only when re-enabling after a scan fails; IsConnected is already false by then.
    /// </summary>
    public event System.Action? ConnectionLost;

    /// <summary>
    /// Returns true only after the source is open, configured and enabled; any earlier failure
    /// closes what was opened, records or logs the cause and returns false. Calling it while
    /// connected first tears down the existing connection.
    /// </summary>
    public bool Connect(nint windowHandle)
    {
        try
        {
            if (IsConnected)
                Disconnect();

            _hwnd = windowHandle;

            if (!OpenSession(windowHandle))
                return false;

            // An opened manager can still list no sources; the session is closed so the next
            // attempt starts clean.
            if (_session == null || !_session.Any())
            {
                LastDiagnostic = "TWAIN DSM is ready, but no Canon TWAIN Data Source is registered. Install the Canon DR-M160II x64 TWAIN driver. The scanner may remain disconnected during installation.";
                Log?.Invoke(LastDiagnostic);
                _session?.Close();
                _session = null;
                return false;
            }
            _source = FindCanonSource();
            if (_source == null)
            {
                LastDiagnostic = "No TWAIN scanner source was found. If Windows only sees the scanner through WIA, install the Canon DR-M160II x64 TWAIN driver.";
                Log?.Invoke(LastDiagnostic);
                _session?.Close();
                _session = null;
                return false;
            }

            // TWAIN allows capability negotiation only on an open source that is not yet enabled,
            // so ApplyCapabilities runs between Open and Enable.
            var openResult = _source.Open();
            if (openResult != ReturnCode.Success)
            {
                Log?.Invoke($"Could not open scanner source: {openResult}");
                _session?.Close();
                _session = null;
                return false;
            }

            ScannerName = _source.Name;
            LastDiagnostic = "Canon TWAIN source detected: " + ScannerName;
            ApplyCapabilities();

            // ShowUI with modal false lets the driver's own interface run and this call return;
            // scanning then proceeds through the session events.
            var enableResult = _source.Enable(SourceEnableMode.ShowUI, false, windowHandle);
            if (enableResult != ReturnCode.Success)
            {
                Log?.Invoke($"Could not enable scanner source: {enableResult}");
                _source.Close();
                _session?.Close();
                _source = null;
                _session = null;
                return false;
            }

            IsConnected = true;
            Log?.Invoke($"Connected to {ScannerName}. Put papers in the feeder and press Start/Job to scan.");
            return true;
        }
        catch (System.Exception ex)
        {
            Log?.Invoke($"Scanner connection error: {ex.Message}");
            // CleanupSession swallows its own errors, so this path always ends with no session or
            // source.
            CleanupSession();
            return false;
        }
    }

    /// <summary>
    /// Clears the connection state and logs it, so another Connect can follow.
    /// </summary>
    public void Disconnect()
    {
        CleanupSession();
        IsConnected = false;
        ScannerName = string.Empty;
        Log?.Invoke("Scanner disconnected.");
    }

    /// <summary>
    /// Leaves _session set only when a manager opened successfully, with all event handlers already
    /// attached.
    /// </summary>
    private bool OpenSession(nint windowHandle)
    {
        var appBitness = System.Environment.Is64BitProcess ? "64-bit" : "32-bit";
        var twain64 = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System), "twaindsm.dll");
        var twain32 = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "twain_32.dll");
        Log?.Invoke($"TWAIN diagnostic: application={appBitness}, DSM={twain64}");

        // A 64-bit process can load only the 64-bit manager, so without that file there is nothing
        // to try.
        if (System.Environment.Is64BitProcess && !File.Exists(twain64))
        {
            Log?.Invoke("TWAIN 64-bit is not installed. Install the Canon DR-M160II TWAIN x64 driver and TWAIN DSM x64, then restart Windows. A 32-bit driver cannot be loaded by this x64 application.");
            return false;
        }

        // Attempt order: a 64-bit process tries only the new manager; a 32-bit process tries the
        // new one and then, if twain_32.dll exists, the legacy one. Each failed attempt is cleaned
        // up before the next, so only one session is alive at a time.
        foreach (var preferNewDsm in System.Environment.Is64BitProcess ? new[] { true } : File.Exists(twain32) ? new[] { true, false } : new[] { true })
        {
            try
            {
                // PreferNewDSM is process-wide NTwain state, so it is set before the session is
                // created.
                PlatformInfo.Current.PreferNewDSM = preferNewDsm;

                var appId = TWIdentity.CreateFromAssembly(DataGroups.Image, Assembly.GetExecutingAssembly());
                _session = new TwainSession(appId);

                // Handlers are attached before opening so the session is fully wired by the time
                // it becomes usable.
                _session.TransferReady += OnTransferReady;
                _session.DataTransferred += OnDataTransferred;
                _session.TransferError += OnTransferError;
                _session.SourceDisabled += OnSourceDisabled;
                _session.DeviceEvent += OnDeviceEvent;

                // The message loop hook ties TWAIN message processing to the WPF window identified
                // by windowHandle.
                var openResult = _session.Open(new WpfMessageLoopHook(windowHandle));

                if (openResult == ReturnCode.Success)
                {
                    Log?.Invoke(preferNewDsm ? "Opened the new TWAIN DSM successfully." : "Opened the legacy TWAIN DSM successfully.");
                    LogAvailableSources();
                    return true;
                }

                Log?.Invoke(preferNewDsm ? $"Could not open the new TWAIN DSM: {openResult}" : $"Could not open the legacy TWAIN DSM: {openResult}");
                CleanupSession();
            }
            catch (System.Exception ex)
            {
                Log?.Invoke(preferNewDsm ? $"New TWAIN DSM error: {ex.Message}" : $"Legacy TWAIN DSM error: {ex.Message}");
                CleanupSession();
            }
        }

        Log?.Invoke("Could not open a TWAIN DSM. Make sure the Canon TWAIN driver is installed.");
        return false;
    }

    /// <summary>
    /// Diagnostic only: lists every source name the session reports.
    /// </summary>
    private void LogAvailableSources()
    {
        if (_session == null) return;

        var names = _session.Select(s => s.Name).ToList();
        if (names.Count == 0)
        {
            Log?.Invoke("No TWAIN sources are visible in the current session.");
            return;
        }

        Log?.Invoke("Detected TWAIN sources:");
        foreach (var name in names)
            Log?.Invoke($"  - {name}");
    }

    /// <summary>
    /// Picks in order: the first source whose name contains PreferredScannerName (trimmed,
    /// case-insensitive), then one matching ContainsScannerName, then one containing the vendor
    /// word, then simply the first source. For example a preferred name of " m160 " matches a
    /// source containing M160. Returns null only when there is no session or it lists no sources.
    /// </summary>
    private DataSource? FindCanonSource()
    {
        if (_session == null) return null;

        var preferred = HardwareSettings?.PreferredScannerName?.Trim();
        if (!string.IsNullOrEmpty(preferred))
        {
            var preferredSource = _session.FirstOrDefault(s =>
                s.Name.Contains(preferred, System.StringComparison.OrdinalIgnoreCase));
            if (preferredSource != null) return preferredSource;
        }

        return _session.FirstOrDefault(s => ContainsScannerName(s.Name)) ??
               _session.FirstOrDefault(s => s.Name.Contains("Canon", System.StringComparison.OrdinalIgnoreCase)) ??
               _session.FirstOrDefault();
    }

    /// <summary>
    /// Case-insensitive substring test covering spacing and hyphen variants of the model name; the
    /// shorter patterns also match everything the longer ones do.
    /// </summary>
    private static bool ContainsScannerName(string name)
    {
        return name.Contains("DR-M160II", System.StringComparison.OrdinalIgnoreCase) ||
               name.Contains("DR M160II", System.StringComparison.OrdinalIgnoreCase) ||
               name.Contains("DR-M160 II", System.StringComparison.OrdinalIgnoreCase) ||
               name.Contains("DR M160 II", System.StringComparison.OrdinalIgnoreCase) ||
               name.Contains("M160II", System.StringComparison.OrdinalIgnoreCase) ||
               name.Contains("M160 II", System.StringComparison.OrdinalIgnoreCase) ||
               name.Contains("DR-M160", System.StringComparison.OrdinalIgnoreCase) ||
               name.Contains("DR M160", System.StringComparison.OrdinalIgnoreCase) ||
               name.Contains("DRM160", System.StringComparison.OrdinalIgnoreCase) ||
               name.Contains("imageFORMULA", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Pages of the scan in progress; filled by OnDataTransferred, emptied by OnSourceDisabled and
    /// CleanupSession.
    /// </summary>
    private readonly List<Bitmap> _batch = new();

    /// <summary>
    /// Turns HardwareSettings into TWAIN capability values and sets each one on its own, so a
    /// capability the driver rejects does not stop the rest. Runs on connect and again before every
    /// re-arm, so settings changed between scans apply to the next stack.
    /// </summary>
    private void ApplyCapabilities()
    {
        if (_source == null) return;

        var cfg = HardwareSettings;
        // Non-positive or missing Dpi falls back to 300; the value fills the whole part of a TWAIN
        // fixed-point number used for both axes.
        int dpi = cfg?.Dpi is > 0 ? cfg.Dpi : 300;
        var dpi32 = new TWFix32 { Whole = (short)dpi, Fraction = 0 };
        // Any mode other than the exact strings Color and BlackWhite, including none, becomes
        // grayscale.
        PixelType pixelType = (cfg?.ColorMode ?? "Grayscale") switch
        {
            "Color" => PixelType.RGB,
            "BlackWhite" => PixelType.BlackWhite,
            _ => PixelType.Gray
        };
        // Only the exact value Flatbed turns the feeder off; auto feed and auto scan follow the
        // same switch.
        bool useFeeder = (cfg?.PaperSource ?? "Feeder") != "Flatbed";
        bool duplex = cfg?.Duplex ?? false;

        Try(() => _source.Capabilities.CapFeederEnabled.SetValue(useFeeder ? BoolType.True : BoolType.False));
        Try(() => _source.Capabilities.CapAutoFeed.SetValue(useFeeder ? BoolType.True : BoolType.False));
        Try(() => _source.Capabilities.CapAutoScan.SetValue(useFeeder ? BoolType.True : BoolType.False));
        Try(() => _source.Capabilities.CapIndicators.SetValue(BoolType.True));
        Try(() => _source.Capabilities.ICapXResolution.SetValue(dpi32));
        Try(() => _source.Capabilities.ICapYResolution.SetValue(dpi32));
        Try(() => _source.Capabilities.ICapPixelType.SetValue(pixelType));
        // Native transfer is what lets OnDataTransferred read each page through
        // GetNativeImageStream.
        Try(() => _source.Capabilities.ICapXferMech.SetValue(XferMech.Native));
        if (duplex)
            Try(() => _source.Capabilities.CapDuplexEnabled.SetValue(BoolType.True));
        else
            Try(() => _source.Capabilities.CapDuplexEnabled.SetValue(BoolType.False));
        Try(() => _source.Capabilities.ICapAutomaticBorderDetection.SetValue((cfg?.AutoCrop ?? true) ? BoolType.True : BoolType.False));
        Try(() => _source.Capabilities.ICapAutomaticDeskew.SetValue((cfg?.AutoDeskew ?? true) ? BoolType.True : BoolType.False));
        // With blank detection on, pages may be dropped both by the driver here and by IsBlankPage
        // after transfer; with it off, neither happens.
        if (cfg?.DetectBlankPages ?? true)
            Try(() => _source.Capabilities.ICapAutoDiscardBlankPages.SetValue(BlankPage.Auto));
        else
            Try(() => _source.Capabilities.ICapAutoDiscardBlankPages.SetValue(BlankPage.Disable));
        if (cfg?.DoubleFeedDetection ?? true)
            Try(() => _source.Capabilities.CapDoubleFeedDetection.SetValue(DoubleFeedDetection.Ultrasonic));
        // Zero leaves the driver's own brightness and contrast untouched; other values are sent as
        // whole numbers.
        if (cfg?.Brightness != 0)
        {
            var bri = new TWFix32 { Whole = (short)cfg!.Brightness, Fraction = 0 };
            Try(() => _source.Capabilities.ICapBrightness.SetValue(bri));
        }
        if (cfg?.Contrast != 0)
        {
            var con = new TWFix32 { Whole = (short)cfg!.Contrast, Fraction = 0 };
            Try(() => _source.Capabilities.ICapContrast.SetValue(con));
        }

        Log?.Invoke($"OMR profile: DPI={dpi}, Color={pixelType}, Source={(useFeeder ? "ADF" : "Flatbed")}, " +
                    $"Duplex={duplex}, AutoCrop={cfg?.AutoCrop ?? true}, Deskew={cfg?.AutoDeskew ?? true}, " +
                    $"BlankRemoval={cfg?.DetectBlankPages ?? true}, DoubleFeed={cfg?.DoubleFeedDetection ?? true}");
    }

    /// <summary>
    /// Runs one capability call and ignores any exception it throws.
    /// </summary>
    private static void Try(System.Action action)
    {
        try { action(); } catch { /* Optional hardware feature not present */ }
    }

    /// <summary>
    /// Raised before every page of a stack, so the batch is left alone here; it is emptied when the
    /// stack completes.
    /// </summary>
    private void OnTransferReady(object? sender, TransferReadyEventArgs e)
    {
        Log?.Invoke("Scanner is ready; feeding pages...");
    }

    private void OnDeviceEvent(object? sender, DeviceEventArgs e)
    {
        var ev = e.DeviceEvent;
        Log?.Invoke($"TWAIN device event: {ev.Event}, device={ev.DeviceName}");
    }

    /// <summary>
    /// Pages that fail to arrive, decode or pass the blank check are logged and skipped, and no
    /// exception escapes back into the session. Logged page numbers are positions in the kept
    /// batch, so a discarded page shares its number with the next kept page.
    /// </summary>
    private void OnDataTransferred(object? sender, DataTransferredEventArgs e)
    {
        try
        {
            using var stream = e.GetNativeImageStream();
            if (stream == null)
            {
                Log?.Invoke($"  Page {_batch.Count + 1}: no image data.");
                return;
            }

            // GDI+ reads a stream-backed bitmap lazily, so the page is copied, with its resolution,
            // off the stream before the stream is disposed.
            using var decoded = new Bitmap(stream);
            var bitmap = new Bitmap(decoded);
            bitmap.SetResolution(decoded.HorizontalResolution, decoded.VerticalResolution);
            // A page judged blank is disposed here and never enters the batch.
            if ((HardwareSettings?.DetectBlankPages ?? true) && IsBlankPage(bitmap))
            {
                bitmap.Dispose();
                Log?.Invoke($"  Blank page {_batch.Count + 1} discarded.");
                return;
            }
            _batch.Add(bitmap);
            Log?.Invoke($"  Page {_batch.Count}");
        }
        catch (System.Exception ex)
        {
            Log?.Invoke($"Image transfer error: {ex.Message}");
        }
    }

    /// <summary>
    /// Samples a 32 by 32 grid of 1024 points at cell centres and counts points whose luma, with
    /// 299/587/114 weighting, is at least 242 of 255. The page is blank when at least 99.2 percent
    /// are bright: 1016 bright points gives 0.9922 and counts, 1015 gives 0.9912 and does not.
    /// </summary>
    private static bool IsBlankPage(Bitmap bitmap)
    {
        int bright = 0, total = 0;
        for (int y = 0; y < 32; y++)
        {
            // Cell-centre row clamped to the last row; on a 100-pixel-tall page y = 0 maps to row
            // 1 and y = 31 to row 98.
            int py = System.Math.Min(bitmap.Height - 1, (int)((y + .5) * bitmap.Height / 32));
            for (int x = 0; x < 32; x++)
            {
                int px = System.Math.Min(bitmap.Width - 1, (int)((x + .5) * bitmap.Width / 32));
                var c = bitmap.GetPixel(px, py);
                int luma = (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
                if (luma >= 242) bright++;
                total++;
            }
        }
        return total > 0 && bright / (double)total >= .992;
    }

    /// <summary>
    /// Logs the exception message when there is one, otherwise the TWAIN return code.
    /// </summary>
    private void OnTransferError(object? sender, TransferErrorEventArgs e)
    {
        Log?.Invoke($"Scan error: {e.Exception?.Message ?? $"code {e.ReturnCode}"}");
    }

    /// <summary>
    /// The source disables itself when a stack finishes, so this completes the batch: pages are
    /// copied out, the batch emptied and the copy handed to ScanComplete, with nothing raised for
    /// an empty or all-blank scan. Then, unless disconnected or already re-arming, settings are
    /// re-applied and the source re-enabled for the next stack.
    /// </summary>
    private void OnSourceDisabled(object? sender, System.EventArgs e)
    {
        if (_batch.Count > 0)
        {
            var pages = _batch.ToList();
            _batch.Clear();
            Log?.Invoke($"Scan complete - {pages.Count} page(s).");
            ScanComplete?.Invoke(pages);
        }
        if (!IsConnected || _reenabling) return;
        _reenabling = true;
        try
        {
            ApplyCapabilities();
            var result = _source?.Enable(SourceEnableMode.ShowUI, false, _hwnd);
            // Result is null when _source is gone, which also counts as failure and ends the
            // connection.
            if (result != ReturnCode.Success)
            {
                CleanupSession();
                IsConnected = false;
                Log?.Invoke($"Could not re-arm scanner source: {result}.");
                ConnectionLost?.Invoke();
            }
        }
        catch (System.Exception ex)
        {
            // An exception here leaves IsConnected unchanged and raises no ConnectionLost.
            Log?.Invoke($"Scanner re-arm error: {ex.Message}");
        }
        finally
        {
            _reenabling = false;
        }
    }

    /// <summary>
    /// Disposes pages still held, then closes source before session, each step ignoring errors so
    /// cleanup always completes; pages already handed to ScanComplete are not touched.
    /// </summary>
    private void CleanupSession()
    {
        foreach (var image in _batch)
        {
            try { image.Dispose(); } catch { }
        }
        _batch.Clear();
        try { _source?.Close(); } catch { }
        try { _session?.Close(); } catch { }
        _source = null;
        _session = null;
    }

    /// <summary>
    /// Repeated calls do nothing after the first cleanup.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CleanupSession();
    }
}
