using System.Diagnostics;
using Serilog;

namespace AlvaTo.Service.Guards;

/// <summary>
/// <see cref="IProcessTerminator"/> over <see cref="Process.Kill()"/>. Returns false instead of
/// throwing when the process is gone or may not be killed.
/// </summary>
public sealed class ProcessTerminator : IProcessTerminator
{
    private readonly ILogger _logger;

    public ProcessTerminator(ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<ProcessTerminator>();
    }

    /// <inheritdoc />
    public bool TryKill(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            process.Kill();
            return true;
        }
        catch (ArgumentException)
        {
            // No process with this id is running any more.
            return false;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "ProcessTerminator: pid={Pid} 종료 실패", pid);
            return false;
        }
    }
}
