using System.Security.Cryptography;
using System.Text.Json;
using AlvaTo.Common.Diagnostics;
using AlvaTo.Service.Policy;
using AlvaTo.Service.ScreenShare;

namespace AlvaTo.Service.Lockdown;

/// <summary>
/// Disabled is the zero value, so a default result reads as disabled, never as success.
/// </summary>
public enum ValidationResult { Disabled, Success, Invalid, LockedOut }
