/*
 * Describes the native host as an immutable record with nested OS and capability records, and
 * builds placeholder values for when the real ones are unknown. The parameterless CreateDefault
 * gives a windows-native-v2 host with zeroed versions, no sensors or enforcement and six false
 * consent arguments. The identity overload keeps that default and overrides only the app version
 * and build channel.
 */
namespace AlvaTo.Common.Bridge;

public sealed record FpHostInfo(
    string Platform,
    string? LegacyId,
    string AppVersion,
    string BuildChannel,
    string Arch,
    int CompatProtocol,
    string DeviceModel,
    OsInfo Os,
    Capabilities Capabilities,
    Consent Consent)
{
    public const string PlatformWindowsNativeV2 = "windows-native-v2";
    public const string LegacyIdWindowsWinformsV1 = "windows-winforms-v1";
    public const int CurrentCompatProtocol = 1;

    public static FpHostInfo CreateDefault() => new(
        Platform: PlatformWindowsNativeV2,
        LegacyId: null,
        AppVersion: "0.0.0",
        BuildChannel: "debug",
        Arch: "x64",
        CompatProtocol: CurrentCompatProtocol,
        DeviceModel: "unknown",
        Os: new OsInfo("Windows", "0.0.0", 0),
        Capabilities: new Capabilities(
            StrictProctoring: false,
            Sensors: Array.Empty<string>(),
            Enforcement: Array.Empty<string>(),
            BehaviorRulesVersion: 0),
        Consent: new Consent(false, false, false, false, false, false));

    public static FpHostInfo CreateDefault(NativeClientIdentity identity)
    {
        // A null identity throws here rather than at the property reads below.
        ArgumentNullException.ThrowIfNull(identity);

        // The with expression copies the default and replaces just these two fields, so platform,
        // protocol and capabilities stay at their defaults.
        return CreateDefault() with
        {
            AppVersion = identity.AppVersion,
            BuildChannel = identity.BuildChannel,
        };
    }
}

public sealed record OsInfo(string Name, string Version, int Build);

public sealed record Capabilities(
    bool StrictProctoring,
    string[] Sensors,
    string[] Enforcement,
    int BehaviorRulesVersion);
