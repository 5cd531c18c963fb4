/*
 * Immutable records carrying a desktop guard lease keyed by session and generation, and a sync
 * reply echoing them with applied status and blocked key combinations.
 */
namespace AlvaTo.Common.Ipc;

public sealed record DesktopGuardLease(
    bool Enabled,
    string? SessionId,
    long Generation);

public sealed record DesktopGuardSyncRequest(
    string? SessionId,
    long Generation,
    bool Applied,
    IReadOnlyList<DesktopBlockedShortcut>? Blocked = null);

public sealed record DesktopBlockedShortcut(
    int VirtualKey,
    bool ShiftDown,
    bool CtrlDown,
    bool AltDown,
    bool WinDown,
    DateTimeOffset ObservedAt);
