/*
 * Decides, from which payloads exist, whether the service runs as a Windows service, and the
 * machine install roots, whether the watchdog may be launched directly and which executable path
 * to expect. A base directory inside any install root is treated as an installed layout by both
 * methods. Path errors fall back to the stricter answer.
 */
namespace AlvaTo.Service.Guards;

/// <summary>
/// 설치 서비스는 신뢰된 SCM 등록만 허용하고, direct process capability는
/// Windows 서비스가 아닌 개발 실행에만 부여한다.
/// </summary>
internal static class WatchdogRuntimeModePolicy
{
    public static bool AllowDirectProcessStart(
        string serviceBaseDirectory,
        bool installedPayloadExists,
        bool developmentPayloadExists,
        bool isWindowsService,
        IReadOnlyCollection<string> machineInstallRoots)
    {
        // Direct start needs all three: no installed payload, a development payload present, and
        // not running as a Windows service; for example installed=false, dev=true, service=false
        // goes on to the root check.
        if ((installedPayloadExists || !developmentPayloadExists) || isWindowsService)
        {
            return false;
        }
        try
        {
            // Even then, a base directory under an install root denies direct start.
            return !IsWithinMachineInstallRoot(
                serviceBaseDirectory, machineInstallRoots);
        }
        catch (Exception ex) when (
            ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A malformed path denies direct start.
            return false;
        }
    }

    public static string SelectExpectedExecutablePath(
        string serviceBaseDirectory,
        string installedExecutablePath,
        bool installedPayloadExists,
        string developmentExecutablePath,
        IReadOnlyCollection<string> machineInstallRoots)
    {
        try
        {
            // The installed path is chosen even without its payload when the base directory sits
            // under an install root.
            var installedMode = installedPayloadExists ||
                IsWithinMachineInstallRoot(serviceBaseDirectory, machineInstallRoots);
            return Path.GetFullPath(
                installedMode ? installedExecutablePath : developmentExecutablePath);
        }
        catch (Exception ex) when (
            ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // On a path error the installed path is returned as given, without GetFullPath.
            return installedExecutablePath;
        }
    }

    private static bool IsWithinMachineInstallRoot(
        string serviceBaseDirectory,
        IReadOnlyCollection<string> machineInstallRoots)
    {
        var candidate = NormalizeDirectory(serviceBaseDirectory);
        foreach (var root in machineInstallRoots)
        {
            // Blank roots are skipped, since GetFullPath rejects empty input.
            if (string.IsNullOrWhiteSpace(root)) continue;
            var normalizedRoot = NormalizeDirectory(root);
            // Matches on equality or on a prefix that ends with a separator, so C:\Apps\X2 is not
            // inside root C:\Apps\X.
            if (!string.Equals(candidate, normalizedRoot, StringComparison.OrdinalIgnoreCase) &&
                !candidate.StartsWith(normalizedRoot + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Trailing separators are trimmed so C:\Apps\X\ and C:\Apps\X compare equal.
    /// </summary>
    private static string NormalizeDirectory(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
