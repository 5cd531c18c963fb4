using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using AlvaTo.BehaviorAnalysis;
using AlvaTo.Common.Diagnostics;
using AlvaTo.Service.Auth;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Data;
using AlvaTo.Service.Guards;
using AlvaTo.Service.Guards.Network;
using AlvaTo.Service.Ipc;
using AlvaTo.Service.ScreenShare;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Polly;
using SocketIOClient;

namespace AlvaTo.Service.Policy;

public enum PolicyChangeKind
{
    /// <summary>
    /// Upsert is the zero value, so a default change kind reads as an upsert.
    /// </summary>
    Upsert = 0,
    Remove = 1,
    ReplaceAll = 2,
}

public enum ProctoringInstallMarkerIdentityState
{
    /// <summary>
    /// NotPresent is the zero value, so an unset state reads as no marker.
    /// </summary>
    NotPresent = 0,
    LegacyUnbound = 1,
    MatchingIdentity = 2,
    DifferentIdentity = 3,
}

public enum ProctoringWebPolicyMode
{
    /// <summary>
    /// Allowlist is the zero value, so an unset web policy mode means allowlist.
    /// </summary>
    Allowlist = 0,
    Blocklist = 1,
}
