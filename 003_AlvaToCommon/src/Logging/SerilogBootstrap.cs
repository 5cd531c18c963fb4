using Serilog;
using Serilog.Core;

namespace AlvaTo.Common.Logging;

/// <summary>
/// Creates the one Serilog logger of a process: the console plus one daily log file named after
/// the process.
/// </summary>
public static class SerilogBootstrap
{
    /// <summary>
    /// Builds the logger. Without <paramref name="logFolderPath"/> the files go to
    /// <c>%ProgramData%/AlvaTo/logs</c>, or the temp folder where that cannot be written.
    /// </summary>
    public static Logger Configure(string processName, string? logFolderPath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(processName);
        var folder = logFolderPath ?? DefaultLogFolder();

        return new LoggerConfiguration()
            .MinimumLevel.Debug()
            .Enrich.WithProperty("Process", processName)
            .WriteTo.Console()
            .WriteTo.File(
                Path.Combine(folder, $"{processName}-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                shared: true)
            .CreateLogger();
    }

    private static string DefaultLogFolder()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlvaTo", "logs");
        try
        {
            Directory.CreateDirectory(folder);
            var probe = Path.Combine(folder, $".probe-{Environment.ProcessId}");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return folder;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Path.Combine(Path.GetTempPath(), "AlvaTo", "logs");
        }
    }
}
