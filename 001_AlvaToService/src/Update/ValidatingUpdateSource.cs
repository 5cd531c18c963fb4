using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace AlvaTo.Service.Update;

/// <summary>
/// Wraps the feed source so only full packages with safe file names are offered, and so a download
/// reaches its final path only after it matched its feed entry and the package expectation. The
/// bytes land in a staging file beside the target first; a failed check deletes it and throws.
/// </summary>
internal sealed class ValidatingUpdateSource : IUpdateSource
{
    /// <summary>Appended to the download path for the file being checked.</summary>
    public const string StagingSuffix = ".validate";

    private readonly IUpdateSource _inner;
    private readonly Func<VelopackAsset, VelopackFullPackageExpectation> _createExpectation;
    private readonly IVelopackPackagePathPolicy _pathPolicy;

    public ValidatingUpdateSource(
        IUpdateSource inner,
        Func<VelopackAsset, VelopackFullPackageExpectation> createExpectation,
        IVelopackPackagePathPolicy pathPolicy)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(createExpectation);
        ArgumentNullException.ThrowIfNull(pathPolicy);
        _inner = inner;
        _createExpectation = createExpectation;
        _pathPolicy = pathPolicy;
    }

    /// <summary>Delta packages and unsafe file names are dropped from the feed.</summary>
    public async Task<VelopackAssetFeed> GetReleaseFeed(
        IVelopackLogger logger, string? appId, string channel, Guid? stagingId = null,
        VelopackAsset? latestLocalRelease = null)
    {
        var feed = await _inner.GetReleaseFeed(logger, appId, channel, stagingId, latestLocalRelease)
            .ConfigureAwait(false);
        return new VelopackAssetFeed
        {
            Assets = (feed?.Assets ?? []).Where(IsSafeFullAsset).ToArray()
        };
    }

    public async Task DownloadReleaseEntry(
        IVelopackLogger logger, VelopackAsset releaseEntry, string localFile, Action<int> progress,
        CancellationToken cancelToken = default)
    {
        ArgumentNullException.ThrowIfNull(releaseEntry);
        ArgumentException.ThrowIfNullOrWhiteSpace(localFile);
        if (!IsSafeFullAsset(releaseEntry))
            throw new InvalidDataException("Velopack feed entry is not a safe full package.");
        var packages = Path.GetDirectoryName(Path.GetFullPath(localFile))
            ?? throw new InvalidDataException("Velopack download path has no directory.");
        var target = _pathPolicy.ValidateDirectChild(packages, localFile, mustExist: false);
        var staging = _pathPolicy.ValidateDirectChild(packages, target + StagingSuffix, mustExist: false);
        if (File.Exists(staging)) File.Delete(staging);
        try
        {
            await _inner.DownloadReleaseEntry(logger, releaseEntry, staging, progress, cancelToken)
                .ConfigureAwait(false);
            _pathPolicy.ValidateDirectChild(packages, staging, mustExist: true);
            VelopackFullPackagePolicy.ValidateFeedBinding(staging, releaseEntry);
            VelopackFullPackagePolicy.Validate(staging, _createExpectation(releaseEntry));
            File.Move(staging, target, overwrite: true);
        }
        catch
        {
            // The staging file is never trusted after a failure; recovery also removes leftovers.
            if (File.Exists(staging)) File.Delete(staging);
            throw;
        }
    }

    /// <summary>A full asset whose file name is a bare leaf ending in -full.nupkg.</summary>
    private static bool IsSafeFullAsset(VelopackAsset asset) =>
        asset is { Type: VelopackAssetType.Full, FileName: { Length: > 0 } name }
        && string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal)
        && name.IndexOfAny(['/', '\\', ':']) < 0
        && name.EndsWith("-full.nupkg", StringComparison.Ordinal);
}
