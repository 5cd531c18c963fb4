using System.Reflection;
using System.Text.RegularExpressions;

namespace AlvaTo.Common.Bridge;

/// <summary>
/// Single Windows-process source for the native client identity exposed to
/// React. Sidecar helpers run out of process, so they must use plain transport
/// values rather than referencing the app-owned identity record.
/// </summary>
public sealed partial record NativeClientIdentity(
    string AppVersion,
    string BuildChannel)
{
    /// <summary>
    /// Exposes AppVersion without the channel label, so "1.4.2-beta.3" gives
    /// "AlvaTo_Windows_App/1.4.2-beta.3" because core keeps the prerelease suffix.
    /// </summary>
    public string UserAgentMarker => $"AlvaTo_Windows_App/{AppVersion}";

    /// <summary>
    /// Throws when the assembly carries no informational version rather than falling back to a
    /// default identity.
    /// </summary>
    public static NativeClientIdentity FromAssembly(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        var informationalVersion = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(informationalVersion))
        {
            throw new InvalidOperationException(
                $"Assembly '{assembly.GetName().Name}' has no informational release version.");
        }

        return FromInformationalVersion(informationalVersion);
    }

    public static NativeClientIdentity FromInformationalVersion(
        string informationalVersion)
    {
        if (string.IsNullOrWhiteSpace(informationalVersion))
        {
            throw new ArgumentException(
                "A release informational version is required.",
                nameof(informationalVersion));
        }

        // Trimming happens only for matching, so the error message still shows the caller's
        // untrimmed text.
        var match = SupportedVersionRegex().Match(informationalVersion.Trim());
        // A core of exactly "0.0.0" is rejected even though the pattern accepts it, while
        // "0.0.0-beta.1" passes.
        if (!match.Success || match.Groups["core"].Value == "0.0.0")
        {
            throw new ArgumentException(
                $"Unsupported native client release version: '{informationalVersion}'.",
                nameof(informationalVersion));
        }

        // Core holds major.minor.patch plus any "-alpha.N" or "-beta.N" suffix; build metadata
        // after "+" is dropped, so "2.1.0+abc" becomes "2.1.0".
        var core = match.Groups["core"].Value;
        // An absent label maps to Stable; Debug is never produced here.
        var buildChannel = match.Groups["label"].Value switch
        {
            "alpha" => BuildChannelId.Alpha,
            "beta" => BuildChannelId.Beta,
            _ => BuildChannelId.Stable,
        };
        return new NativeClientIdentity(core, buildChannel);
    }

    /// <summary>
    /// Numeric parts forbid leading zeros, so "01.2.3" fails; only alpha and beta labels with a
    /// numeric counter are accepted.
    /// </summary>
    [GeneratedRegex(
        @"^(?<core>(?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*)(?:-(?<label>alpha|beta)\.(?:0|[1-9][0-9]*))?)(?:\+[0-9A-Za-z.-]+)?$",
        RegexOptions.CultureInvariant)]
    private static partial Regex SupportedVersionRegex();
}
