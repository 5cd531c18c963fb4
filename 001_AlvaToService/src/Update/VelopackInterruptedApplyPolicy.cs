using AlvaTo.Common.Update;

namespace AlvaTo.Service.Update;

/// <summary>
/// Names that interrupted-apply recovery may treat as residue. Velopack stages an apply in
/// packages\VelopackTemp\tmp_ followed by 16 letters or digits, and
/// <see cref="ValidatingUpdateSource"/> downloads into "{package}-full.nupkg.partial.validate"
/// before moving a checked package into place.
/// </summary>
internal static class VelopackInterruptedApplyPolicy
{
    private const string TemporaryPrefix = "tmp_";
    private const int TemporarySuffixLength = 16;
    private const string ValidationResidueSuffix = "-full.nupkg.partial" + ValidatingUpdateSource.StagingSuffix;

    /// <summary>Only the folders of the installed baseline; "." is the tree root itself.</summary>
    public static bool IsBaselineRelativeDirectory(string relativeDirectory) =>
        VelopackCurrentDirectoryContract.IsBaselineDirectory(relativeDirectory);

    public static bool IsTemporaryDirectoryName(string name) =>
        name is not null
        && name.Length == TemporaryPrefix.Length + TemporarySuffixLength
        && name.StartsWith(TemporaryPrefix, StringComparison.Ordinal)
        && name[TemporaryPrefix.Length..].All(char.IsAsciiLetterOrDigit);

    /// <summary>A bare file name with a package stem in front of the staging suffix.</summary>
    public static bool IsValidationResidueName(string name) =>
        !string.IsNullOrEmpty(name)
        && name.Length > ValidationResidueSuffix.Length
        && name.EndsWith(ValidationResidueSuffix, StringComparison.Ordinal)
        && name.IndexOfAny(['/', '\\', ':']) < 0
        && string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal);
}
