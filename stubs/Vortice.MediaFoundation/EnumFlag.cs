// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
namespace Vortice.MediaFoundation;

/// <summary>_MFT_ENUM_FLAG.</summary>
[Flags]
public enum EnumFlag
{
    /// <summary>Synchronous transforms.</summary>
    SyncMft = 0x1,
    /// <summary>Hardware transforms.</summary>
    HardwareMft = 0x4,
    /// <summary>Sorted by merit, blocked ones filtered out.</summary>
    SortAndFilter = 0x40,
}
