namespace AlvaTo.Service.Update;

internal interface IVelopackPackagePathPolicy
{
    /// <summary>
    /// Both methods return a path string rather than a bool, so callers should use the returned
    /// path.
    /// </summary>
    string ValidateExistingPackagesDirectory(string packagesDirectory);
    string ValidateDirectChild(string packagesDirectory, string path, bool mustExist);
}

internal interface IInterruptedUpdateRecovery
{
    void RecoverInterruptedApply();
}
