namespace AlvaTo.Student.UI.Install;

/// <summary>
/// An uninstall worker tree outlived its budget and could not be confirmed gone after it was
/// terminated, so rollback must not start while it may still be changing the machine.
/// </summary>
internal sealed class UninstallWorkerTerminationUnconfirmedException(Exception? innerException)
    : Exception(
        "Machine uninstall worker process tree could not be confirmed terminated.",
        innerException);
