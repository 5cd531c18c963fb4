/*
 * Names four sender stats statuses with fixed values; Available is zero, the default.
 */
using System.Text.Json;

namespace AlvaTo.WebRTC;

public enum RtcSenderStatsStatus
{
    Available = 0,
    Unavailable = 1,
    Invalid = 2,
    Error = 3,
}
