/*
 * Checks the watchdog service registration in three steps. The registry key decides Missing or
 * Untrusted, the SCM reports status, and the process is found by comparing each candidate's main
 * module path with the expected executable. Trust needs an ImagePath that passes
 * WatchdogServiceIdentityPolicy and an ObjectName of LocalSystem. StartRegisteredService queries
 * again before starting, so it starts only a service that is still registered, trusted and
 * stopped. Direct start launches the executable without the shell and returns its id.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;

namespace AlvaTo.Service.Guards;

/// <summary>
/// 등록된 Watchdog 서비스의 소유권과 실제 프로세스 이미지를 함께 검증한다.
/// </summary>
[global::System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsWatchdogRecoveryRuntime : IWatchdogRecoveryRuntime
{
    /// <summary>
    /// The Win32 ERROR_SERVICE_DOES_NOT_EXIST code, carried inside the exception ServiceController
    /// throws for an unknown service.
    /// </summary>
    private const int ErrorServiceDoesNotExist = 1060;

    public WatchdogServiceSnapshot QueryRegisteredService(
        string serviceName, string expectedExecutablePath)
    {
        // Opened read-only; a missing key means the service is Missing.
        using var serviceKey = Registry.LocalMachine.OpenSubKey(
            $@"SYSTEM\CurrentControlSet\Services\{serviceName}");
        if (serviceKey is null)
        {
            return new WatchdogServiceSnapshot(WatchdogServiceState.Missing, null);
        }
        if (!HasExpectedIdentity(serviceKey, expectedExecutablePath))
        {
            return new WatchdogServiceSnapshot(WatchdogServiceState.Untrusted, null);
        }

        try
        {
            using var service = new ServiceController(serviceName);
            service.Refresh();
            // Only Stopped maps to Stopped; any other status, including pending ones, counts as
            // Active.
            if (service.Status == ServiceControllerStatus.Stopped)
            {
                return new WatchdogServiceSnapshot(
                    WatchdogServiceState.Stopped, null);
            }
            return new WatchdogServiceSnapshot(
                WatchdogServiceState.Active,
                FindExactProcessId(expectedExecutablePath));
        }
        catch (InvalidOperationException ex) when (
            ex.InnerException is Win32Exception native &&
            native.NativeErrorCode == ErrorServiceDoesNotExist)
        {
            // The key exists but the SCM does not know the service, so it is reported Untrusted
            // rather than Missing, which keeps the supervisor from starting the executable
            // directly.
            return new WatchdogServiceSnapshot(WatchdogServiceState.Untrusted, null);
        }
    }

    public int? FindExactProcessId(string executablePath)
    {
        var exact = Path.GetFullPath(executablePath);
        var baseName = Path.GetFileNameWithoutExtension(exact);
        // The name search drops the extension and can match unrelated processes, so each
        // candidate's main module path must also match exactly.
        var candidates = Process.GetProcessesByName(baseName);
        try
        {
            foreach (var candidate in candidates)
            {
                try
                {
                    var image = candidate.MainModule?.FileName;
                    if (image is not null && PathsEqual(image, exact))
                    {
                        // The first candidate whose image matches wins; its Id is read before the
                        // finally block disposes it.
                        return candidate.Id;
                    }
                }
                catch (Exception ex) when (
                    ex is Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // 접근 권한이 없거나 종료된 프로세스는 정확 이미지 일치로 인정하지 않는다.
                }
            }
            return null;
        }
        finally
        {
            // Every candidate is disposed, including the one whose id is returned.
            foreach (var candidate in candidates)
            {
                candidate.Dispose();
            }
        }
    }

    public int? StartRegisteredService(
        string serviceName, string expectedExecutablePath)
    {
        // Checked again here, so a registration that changed since the caller's snapshot is
        // neither trusted nor started.
        var snapshot = QueryRegisteredService(serviceName, expectedExecutablePath);
        if (snapshot.State == WatchdogServiceState.Active)
        {
            return snapshot.ProcessId;
        }
        if (snapshot.State != WatchdogServiceState.Stopped)
        {
            return null;
        }
        using var service = new ServiceController(serviceName);
        // Start does not wait for Running, so the lookup that follows may return null if the
        // process has not appeared yet.
        service.Start();
        return FindExactProcessId(expectedExecutablePath);
    }

    public int? StartDirectProcess(string executablePath)
    {
        var info = new ProcessStartInfo
        {
            FileName = executablePath,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var process = Process.Start(info);
        // Disposing the Process object releases only the handle; the launched watchdog keeps
        // running.
        return process?.Id;
    }

    private static bool HasExpectedIdentity(
        RegistryKey serviceKey, string expectedExecutablePath)
    {
        var kind = serviceKey.GetValueKind("ImagePath");
        if (kind is not (RegistryValueKind.String or RegistryValueKind.ExpandString) ||
            serviceKey.GetValueKind("ObjectName") != RegistryValueKind.String)
        {
            return false;
        }

        // Read without expanding variables, so an ImagePath using %SystemRoot% stays unexpanded
        // and fails the fully qualified check.
        var imagePath = serviceKey.GetValue(
            "ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        var objectName = serviceKey.GetValue(
            "ObjectName", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;

        // Both the image path and the LocalSystem account must match for the service to be
        // trusted.
        return WatchdogServiceIdentityPolicy.ImagePathPointsTo(
                imagePath, expectedExecutablePath) &&
               string.Equals(
                objectName, "LocalSystem", StringComparison.OrdinalIgnoreCase);
    }

    private static bool PathsEqual(string left, string right)
    {
        try
        {
            return string.Equals(
                Path.GetFullPath(left), Path.GetFullPath(right),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (
            ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A malformed path counts as no match instead of throwing.
            return false;
        }
    }
}
