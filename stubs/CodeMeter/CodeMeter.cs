/*
 * Stand-in for the CodeMeter runtime .NET API (namespace CodeMeter), holding only what the
 * licensing code calls. No CodeMeter runtime is reachable through it: access yields no handle, and
 * box and licence queries yield nothing, so no licence check can pass through it.
 */
namespace CodeMeter;

public enum CmAccessOption { }

public enum CmGetBoxesOption { cmGDirect = 1 }

public enum CmGetBoxContentsOption { cmGPartitionData = 1 }

/// <summary>Access settings handed to Api.CmAccess.</summary>
public class CmAccess
{
    [Flags]
    public enum Option { UseProgServer = 1, UseTimeOut = 2 }

    public Option Ctrl { get; set; }
}

/// <summary>An access handle; the stand-in never hands one out.</summary>
public class HCMSysEntry
{
    public uint handle;
}

/// <summary>One container (box), known by its mask and serial number.</summary>
public class CmBoxInfo
{
    public uint BoxMask { get; set; }
    public uint SerialNumber { get; set; }
}

/// <summary>A point in time of a licence entry.</summary>
public struct CmTime
{
    public DateTime Value;

    public DateTime GetDateTime() => Value;
}

/// <summary>One licence entry of a box.</summary>
public class CmBoxEntry2
{
    public uint FirmCode { get; set; }
    public uint ProductCode { get; set; }
    public uint FeatureMap { get; set; }
    public string FirmItemText { get; set; } = string.Empty;
    public CmTime ActivationTime { get; set; }
    public CmTime ExpirationTime { get; set; }
    public CmTime MaintenancePeriodStart { get; set; }
    public CmTime MaintenancePeriodEnd { get; set; }
    public uint FirmAccessCounter { get; set; }
}

/// <summary>One session the runtime holds on a licence, with the process that opened it.</summary>
public class CmSessionInfo
{
    public uint FirmCode { get; set; }
    public uint ProductCode { get; set; }
    public uint ProcessId { get; set; }
}

/// <summary>The runtime calls. With no runtime reachable, every call refuses.</summary>
public class Api
{
    /// <summary>No runtime answers, so no handle is opened.</summary>
    public HCMSysEntry? CmAccess(CmAccessOption option, CmAccess access) => null;

    /// <summary>No runtime, so no boxes, with or without a handle.</summary>
    public CmBoxInfo[] CmGetBoxes(HCMSysEntry? entry, CmGetBoxesOption option = default) => [];

    /// <summary>No runtime, so no licence entries in any box.</summary>
    public CmBoxEntry2[] CmGetBoxContents2(HCMSysEntry? entry, CmGetBoxContentsOption option, uint firmCode, CmBoxInfo? box) => [];

    /// <summary>No runtime, so no sessions on any licence.</summary>
    public CmSessionInfo[] CmGetSessions(HCMSysEntry? entry) => [];

    /// <summary>Marks a handle closed; the stand-in never opens one.</summary>
    public void CmRelease(HCMSysEntry? entry)
    {
        if (entry != null)
            entry.handle = 0;
    }
}
