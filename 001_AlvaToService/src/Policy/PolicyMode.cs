using System.Collections.Concurrent;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Text.Json;
using AlvaTo.Common;
using AlvaTo.Service.Guards;
using AlvaTo.BehaviorAnalysis;
using AlvaTo.BehaviorAnalysis.Dsl;
using AlvaTo.BehaviorAnalysis.Models;
using AlvaTo.Common.Diagnostics;
using AlvaTo.Service.Data;
using AlvaTo.Service.Ipc;
using AlvaTo.Service.ScreenShare;

namespace AlvaTo.Service.Policy;

public enum PolicyMode
{
    /// <summary>
    /// Idle is the zero value. The numbers match ScreenShareMode, so keep the two enums aligned.
    /// </summary>
    Idle = 0,
    FocusTime = 1,
    Proctoring = 2,
}
