using System.Security.Cryptography;
using System.Text;
using AlvaTo.Common.Bridge;

namespace AlvaTo.Service.Lockdown;

/// <summary>
/// Checks a lockdown escape passcode against the SHA-256 digest the device was provisioned with.
/// The passcode itself is never stored. Escape is disabled on the stable channel and when no digest
/// is configured, and five wrong passcodes in a row lock escape for five minutes.
/// </summary>
public sealed class PasscodeValidator
{
    private const int MaximumFailures = 5;
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(5);

    private readonly byte[]? _expectedDigest;
    private readonly bool _disabled;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private int _failures;
    private DateTimeOffset _lockedUntil;

    /// <param name="buildChannel">Release channel of this build; "stable" disables escape.</param>
    /// <param name="expectedPasscodeSha256">Hex SHA-256 of the UTF-8 passcode, or null when none is provisioned.</param>
    public PasscodeValidator(string buildChannel, string? expectedPasscodeSha256, TimeProvider? timeProvider = null)
    {
        _time = timeProvider ?? TimeProvider.System;
        _expectedDigest = TryParseDigest(expectedPasscodeSha256);
        _disabled = string.Equals(buildChannel, BuildChannelId.Stable, StringComparison.OrdinalIgnoreCase)
                    || _expectedDigest is null;
    }

    /// <summary>
    /// Disabled wins over everything. During a lockout the passcode is not checked and the attempt
    /// does not count. A success clears the failure count.
    /// </summary>
    public ValidationResult Validate(string passcode)
    {
        ArgumentNullException.ThrowIfNull(passcode);
        if (_disabled)
            return ValidationResult.Disabled;
        lock (_gate)
        {
            var now = _time.GetUtcNow();
            if (now < _lockedUntil)
                return ValidationResult.LockedOut;
            var digest = SHA256.HashData(Encoding.UTF8.GetBytes(passcode));
            if (CryptographicOperations.FixedTimeEquals(digest, _expectedDigest))
            {
                _failures = 0;
                return ValidationResult.Success;
            }
            if (++_failures >= MaximumFailures)
            {
                _failures = 0;
                _lockedUntil = now + LockoutDuration;
            }
            return ValidationResult.Invalid;
        }
    }

    /// <summary>Only a 64-character hex digest is accepted; anything else leaves escape disabled.</summary>
    private static byte[]? TryParseDigest(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex) || hex.Trim().Length != 64)
            return null;
        try
        {
            return Convert.FromHexString(hex.Trim());
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
