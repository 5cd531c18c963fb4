using AlvaTo.Common.Logging;
using Serilog;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// The log of the install and uninstall steps, which run before the app's own logger exists:
/// the "install" file beside the other AlvaTo logs.
/// </summary>
internal static class InstallHookLog
{
    private static readonly Lazy<ILogger> Logger = new(() => SerilogBootstrap.Configure("install"));

    /// <summary>
    /// Never throws: a log that cannot be written must not turn a finished step into a failure.
    /// </summary>
    public static void Write(string message)
    {
        try
        {
            Logger.Value.Information("{Message}", message);
        }
        catch (Exception)
        {
            // Nowhere left to report it.
        }
    }
}
