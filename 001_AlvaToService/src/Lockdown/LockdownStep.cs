using System.Collections.Concurrent;
using System.Text.Json;
using AlvaTo.Common;
using AlvaTo.Common.Diagnostics;
using AlvaTo.Service.Guards;
using AlvaTo.Service.Policy;
using AlvaTo.Service.ScreenShare;

namespace AlvaTo.Service.Lockdown;

public enum LockdownStep
{
    /// <summary>
    /// Values run from 0 to 9 in the order listed, starting at SetStrictPolicy and ending with
    /// ConfirmComplete.
    /// </summary>
    SetStrictPolicy = 0,
    ApplyGuards = 1,
    EnforceOverlay = 2,
    DisableDevTools = 3,
    MaxSamplingSensors = 4,
    EvidenceCollectorStart = 5,
    StartRuleEvaluatorEnrichment = 6,
    NotifyTamperGuard = 7,
    PublishLockdownEntered = 8,
    ConfirmComplete = 9,
}
