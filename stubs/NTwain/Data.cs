/*
 * Stand-in for NTwain's data types (namespace NTwain.Data): the identity, return codes, fixed-point
 * number and capability values that 001's ScannerService uses. Only the members it names.
 */
using System.Reflection;

namespace NTwain.Data;

public enum ReturnCode
{
    Success,
    Failure,
    Cancel
}

public enum DataGroups
{
    Control = 1,
    Image = 2
}

public enum BoolType
{
    False,
    True
}

public enum PixelType
{
    BlackWhite,
    Gray,
    RGB
}

public enum XferMech
{
    Native,
    File,
    Memory
}

public enum BlankPage
{
    Disable,
    Auto
}

public enum DoubleFeedDetection
{
    Ultrasonic,
    ByLength,
    Infrared
}

public enum SourceEnableMode
{
    NoUI,
    ShowUI
}

public enum DeviceEvent
{
    DeviceAdded,
    DeviceOffline,
    DeviceReady,
    DeviceRemoved,
    PaperDoubleFeed,
    PaperJam
}

/// <summary>
/// TWAIN's fixed-point number: a whole part and a fraction in 1/65536.
/// </summary>
public struct TWFix32
{
    public short Whole { get; set; }
    public ushort Fraction { get; set; }
}

public struct TWDeviceEvent
{
    public DeviceEvent Event { get; set; }
    public string DeviceName { get; set; }
}

/// <summary>
/// The application's identity as TWAIN hands it to the source manager.
/// </summary>
public sealed class TWIdentity
{
    public string ProductName { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public DataGroups DataGroup { get; set; }

    public static TWIdentity CreateFromAssembly(DataGroups supportedGroups, Assembly assembly)
    {
        var name = assembly.GetName();
        return new TWIdentity
        {
            ProductName = name.Name ?? string.Empty,
            Manufacturer = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? string.Empty,
            Version = name.Version?.ToString() ?? string.Empty,
            DataGroup = supportedGroups
        };
    }
}
