namespace AlvaTo.Service.Update;

/// <summary>
/// What a full package, or the installed manifest, must declare: the release version, the
/// installed channel, the runtime identifier such as "win-x64" and the manifest architecture such
/// as "x64".
/// </summary>
internal sealed record VelopackFullPackageExpectation(
    string Version,
    string Channel,
    string RuntimeIdentifier,
    string ManifestArchitecture);
