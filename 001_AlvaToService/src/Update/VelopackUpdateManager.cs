using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace AlvaTo.Service.Update;
/// <summary>
/// Velopack을 IUpdateManager 뒤에 캡슐화.
/// 설치되지 않은 개발 실행에서는 업데이트 체크를 건너뛰고,
/// 패키지 검증/정책 실패는 호출자에게 전파합니다.
/// </summary>
public sealed class VelopackUpdateManager : IUpdateManager, IInterruptedUpdateRecovery
{
    private readonly UpdateManager _manager;
    private readonly IVelopackLocator _locator;
    private readonly IVelopackPackagePathPolicy _pathPolicy;
    private readonly ILogger _logger;
    private readonly IUpdateServiceGate _serviceGate;
    private UpdateInfo? _pending;
    public bool UpdateAvailable => _pending is not null;

    public VelopackUpdateManager(string feedUrl, ILogger logger, IUpdateServiceGate? serviceGate = null)
        : this(new SimpleWebSource(feedUrl), VelopackLocator.Current, logger, serviceGate)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(feedUrl);
    }

    internal VelopackUpdateManager(
        IUpdateSource source,
        IVelopackLocator locator,
        ILogger logger,
        IUpdateServiceGate? serviceGate = null,
        IVelopackPackagePathPolicy? pathPolicy = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(locator);
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<VelopackUpdateManager>();
        _locator = locator;
        _pathPolicy = pathPolicy ?? new WindowsVelopackPackagePathPolicy();
        // Every feed response passes through ValidatingUpdateSource with the package expectation
        // and the path policy.
        var validatedSource = new ValidatingUpdateSource(source, CreateExpectation, _pathPolicy);
        _manager = new UpdateManager(
            validatedSource,
            new UpdateOptions { MaximumDeltasBeforeFallback = -1 },
            locator);
        _serviceGate = serviceGate ?? new ScUpdateServiceGate(logger);
        // This runs on every construction, before any check or apply, so the service failure
        // policy is restored at startup.
        _serviceGate.RestoreFailurePolicy();
    }

    public async Task<bool> CheckForUpdateAsync(CancellationToken ct)
    {
        if (!_manager.IsInstalled)
        {
            // dev run: skip checks (no exception spam)
            _logger.Debug("Velopack not installed (dev run) — skipping update check");
            _pending = null;
            return false;
        }

        UpdateInfo? info = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
        // A null result clears any earlier pending update, and UpdateAvailable follows _pending.
        _pending = info;
        _logger.Information(
            "업데이트 체크 결과: pending={Pending} version={Version}",
            _pending is not null, _pending?.TargetFullRelease.Version.ToString() ?? "-");
        return _pending is not null;
    }

    public async Task<bool> DownloadUpdateAsync(CancellationToken ct)
    {
        if (_pending is null) return false;
        if (!_manager.IsInstalled) return false;
        _logger.Information("업데이트 패키지 다운로드 시작 version={Version}", _pending.TargetFullRelease.Version);
        // The path is resolved and validated before the cached file is touched.
        string targetPath = GetTargetPackagePath(_pending.TargetFullRelease);
        if (File.Exists(targetPath))
        {
            try
            {
                ValidateTargetPackage(targetPath, _pending.TargetFullRelease, verifyFeedBinding: true);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            {
                // Remove a corrupt cache once before downloading again. The replacement
                // is validated below before apply is allowed.
                _logger.Warning(
                    ex,
                    "무효한 Velopack 캐시를 제거하고 다시 다운로드합니다 path={PackagePath}",
                    targetPath);
                // Only InvalidDataException and IOException remove the cache. Other failures
                // propagate and keep the file.
                File.Delete(targetPath);
            }
        }
        // Velopack downloads internally (no progress callback)
        await _manager.DownloadUpdatesAsync(_pending, cancelToken: ct).ConfigureAwait(false);
        // The fresh download is validated again, and a failure here throws to the caller.
        ValidateTargetPackage(targetPath, _pending.TargetFullRelease, verifyFeedBinding: true);
        _logger.Information("업데이트 패키지 다운로드 완료");
        return true;
    }

    public Task ApplyUpdateAndRestartAsync(CancellationToken ct)
    {
        if (_pending is null) return Task.CompletedTask;
        if (!_manager.IsInstalled) return Task.CompletedTask; // dev run: don't replace process
        // Velopack ApplyUpdatesAndRestart replaces this process — no further work after it.
        _logger.Warning("업데이트 적용 후 재시작 (프로세스 교체) version={Version}", _pending.TargetFullRelease.Version);
        // The package is validated again right before apply, since the file on disk may have
        // changed after download.
        ValidateTargetPackage(
            GetTargetPackagePath(_pending.TargetFullRelease), _pending.TargetFullRelease, verifyFeedBinding: true);
        // The service gate is prepared only after validation passes. ApplyUpdatesAndRestart
        // replaces the process, so nothing runs after it.
        _serviceGate.PrepareForUpdate();
        _manager.ApplyUpdatesAndRestart(_pending!, null);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The version comes from the target, the channel from the installed locator, and the runtime
    /// from the process. For example, an Arm64 process expects win-arm64 and manifest architecture
    /// arm64. Other architectures throw.
    /// </summary>
    private VelopackFullPackageExpectation CreateExpectation(VelopackAsset target)
    {
        var channel = _locator.Channel;
        if (string.IsNullOrWhiteSpace(channel))
            throw new InvalidDataException("Installed Velopack channel metadata is unavailable.");
        var (runtimeIdentifier, manifestArchitecture) = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => ("win-x64", "x64"),
            Architecture.Arm64 => ("win-arm64", "arm64"),
            var architecture => throw new PlatformNotSupportedException(
                $"Unsupported OTA process architecture: {architecture}."),
        };
        return new VelopackFullPackageExpectation(
            target.Version.ToString(), channel, runtimeIdentifier, manifestArchitecture);
    }

    private string GetTargetPackagePath(VelopackAsset target)
    {
        string? packages = _locator.PackagesDir;
        if (string.IsNullOrWhiteSpace(packages))
            throw new InvalidDataException("Velopack packages directory is unavailable.");
        // FileName must be a bare leaf ending in -full.nupkg, so delta names and names with
        // directory parts are refused.
        if (string.IsNullOrWhiteSpace(target.FileName) ||
            !string.Equals(Path.GetFileName(target.FileName), target.FileName, StringComparison.Ordinal) ||
            !target.FileName.EndsWith("-full.nupkg", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Velopack target full-package filename is unsafe or unexpected.");
        }
        string directory = Path.GetFullPath(packages)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A trailing separator is appended so the prefix check below cannot match a sibling such
        // as "packages2".
        directory = _pathPolicy.ValidateExistingPackagesDirectory(directory) + Path.DirectorySeparatorChar;
        string path = Path.GetFullPath(Path.Combine(directory, target.FileName));
        if (!path.StartsWith(directory, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Velopack target package escapes the packages directory.");
        return path;
    }

    private void ValidateTargetPackage(string path, VelopackAsset target, bool verifyFeedBinding)
    {
        string packages = _locator.PackagesDir
            ?? throw new InvalidDataException("Velopack packages directory is unavailable.");
        // mustExist: true makes a missing file throw FileNotFoundException.
        _pathPolicy.ValidateDirectChild(packages, path, mustExist: true);
        VelopackFullPackagePolicy.Validate(path, CreateExpectation(target));
        if (verifyFeedBinding) VelopackFullPackagePolicy.ValidateFeedBinding(path, target);
    }

    void IInterruptedUpdateRecovery.RecoverInterruptedApply()
    {
        // Debug/test harnesses with no installed Velopack topology have nothing to
        // recover. An installed node remains fail-closed on ACL/reparse/topology failure.
        if (!_manager.IsInstalled) return;
        string? root = _locator.RootAppDir;
        string? current = _locator.AppContentDir;
        string? packages = _locator.PackagesDir;
        SemanticVersion? installedVersion = _locator.CurrentlyInstalledVersion;
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(current) ||
            string.IsNullOrWhiteSpace(packages) || installedVersion is null)
            throw new InvalidDataException("Installed Velopack topology is incomplete for recovery.");
        try
        {
            // Recovery checks against the manifest of the currently installed version, not of any
            // pending target.
            new VelopackInterruptedApplyRecovery(
                root,
                current,
                packages,
                CreateExpectation(new VelopackAsset { Version = installedVersion })).Recover();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Error(
                ex,
                "Velopack interrupted-apply residue was preserved because topology, ACL, or lock validation failed");
            throw;
        }
    }
}
