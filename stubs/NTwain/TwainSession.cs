/*
 * Stand-in for NTwain's session, data sources, capabilities, event arguments and WPF message hook
 * (namespace NTwain). No TWAIN source manager or scanner exists here: a session opens and lists no
 * data sources, so callers take their "no scanner found" path. Only the members 001's
 * ScannerService uses.
 */
using System.Collections;
using NTwain.Data;

namespace NTwain;

public sealed class PlatformInfo
{
    public static PlatformInfo Current { get; } = new();

    public bool PreferNewDSM { get; set; } = true;
}

/// <summary>
/// Would route TWAIN messages through the given window's message loop; there are none here.
/// </summary>
public sealed class WpfMessageLoopHook
{
    public WpfMessageLoopHook(IntPtr windowHandle)
    {
    }
}

public sealed class TwainSession : IEnumerable<DataSource>
{
    private readonly List<DataSource> _sources = new(); // no source manager, so it stays empty

    public TwainSession(TWIdentity appId)
    {
    }

#pragma warning disable CS0067 // raised by a scanner, and none is present
    public event EventHandler<TransferReadyEventArgs>? TransferReady;
    public event EventHandler<DataTransferredEventArgs>? DataTransferred;
    public event EventHandler<TransferErrorEventArgs>? TransferError;
    public event EventHandler? SourceDisabled;
    public event EventHandler<DeviceEventArgs>? DeviceEvent;
#pragma warning restore CS0067

    /// <summary>
    /// Opens the session; no source manager is installed, so it lists no data sources.
    /// </summary>
    public ReturnCode Open(WpfMessageLoopHook messageLoopHook) => ReturnCode.Success;

    public ReturnCode Close() => ReturnCode.Success;

    public IEnumerator<DataSource> GetEnumerator() => _sources.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class DataSource
{
    internal DataSource(string name)
    {
        Name = name;
    }

    public string Name { get; }
    public Capabilities Capabilities { get; } = new();

    public ReturnCode Open() => ReturnCode.Success;

    public ReturnCode Close() => ReturnCode.Success;

    /// <summary>
    /// A device would start feeding pages here; without one nothing can be enabled.
    /// </summary>
    public ReturnCode Enable(SourceEnableMode mode, bool modal, IntPtr windowHandle) => ReturnCode.Failure;
}

/// <summary>
/// One negotiable capability; keeps the value last set.
/// </summary>
public sealed class CapWrapper<TValue>
{
    public TValue? CurrentValue { get; private set; }

    public ReturnCode SetValue(TValue value)
    {
        CurrentValue = value;
        return ReturnCode.Success;
    }
}

public sealed class Capabilities
{
    public CapWrapper<BoolType> CapFeederEnabled { get; } = new();
    public CapWrapper<BoolType> CapAutoFeed { get; } = new();
    public CapWrapper<BoolType> CapAutoScan { get; } = new();
    public CapWrapper<BoolType> CapIndicators { get; } = new();
    public CapWrapper<BoolType> CapDuplexEnabled { get; } = new();
    public CapWrapper<TWFix32> ICapXResolution { get; } = new();
    public CapWrapper<TWFix32> ICapYResolution { get; } = new();
    public CapWrapper<TWFix32> ICapBrightness { get; } = new();
    public CapWrapper<TWFix32> ICapContrast { get; } = new();
    public CapWrapper<PixelType> ICapPixelType { get; } = new();
    public CapWrapper<XferMech> ICapXferMech { get; } = new();
    public CapWrapper<BoolType> ICapAutomaticBorderDetection { get; } = new();
    public CapWrapper<BoolType> ICapAutomaticDeskew { get; } = new();
    public CapWrapper<BlankPage> ICapAutoDiscardBlankPages { get; } = new();
    public CapWrapper<DoubleFeedDetection> CapDoubleFeedDetection { get; } = new();
}

public sealed class TransferReadyEventArgs : EventArgs
{
}

public sealed class DataTransferredEventArgs : EventArgs
{
    /// <summary>
    /// The transferred page as an image stream; without a scanner no page is ever transferred.
    /// </summary>
    public Stream? GetNativeImageStream() => null;
}

public sealed class TransferErrorEventArgs : EventArgs
{
    public Exception? Exception { get; init; }
    public ReturnCode ReturnCode { get; init; }
}

public sealed class DeviceEventArgs : EventArgs
{
    public TWDeviceEvent DeviceEvent { get; init; }
}
