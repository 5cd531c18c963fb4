/*
 * Immutable record carrying a timer change's session, kind, value and reason.
 */
namespace AlvaTo.Service.Backend;

using System.Diagnostics.CodeAnalysis;

internal sealed record ProctoringTimerChangedPayloadFields(
    string SessionId,
    string Kind,
    int Value,
    string Reason);
