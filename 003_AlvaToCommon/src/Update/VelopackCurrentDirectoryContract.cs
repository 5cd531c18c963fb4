/*
 * Fixes the expected set of relative install directories and checks at type initialization that
 * the list still hashes to a stored SHA-256 fingerprint. Callers get the list read-only and can
 * test single relative paths against it.
 */
using System.Security.Cryptography;
using System.Text;

namespace AlvaTo.Common.Update;

public static class VelopackCurrentDirectoryContract
{
    /// <summary>
    /// Must be updated together with the list below; the hash covers order, case and spelling of
    /// every entry.
    /// </summary>
    public const string DirectorySetSha256 =
        "05D3FC0B2D6A0B1D446FDAA4F6FF23FA405EEACF881C6EBD726F470774473158";

    private static readonly string[] BaselineDirectories =
    [
        ".",
        "Assets",
        @"Assets\Media",
        "cs",
        "de",
        "es",
        "fr",
        "it",
        "ja",
        "ko",
        "models",
        "pl",
        "policy",
        @"policy\rules",
        "pt-BR",
        "ru",
        "runtimes",
        @"runtimes\win-x64",
        @"runtimes\win-x64\native",
        "tr",
        "Watchdog",
        "Worker",
        @"Worker\cs",
        @"Worker\de",
        @"Worker\es",
        @"Worker\fr",
        @"Worker\it",
        @"Worker\ja",
        @"Worker\ko",
        @"Worker\models",
        @"Worker\pl",
        @"Worker\pt-BR",
        @"Worker\ru",
        @"Worker\tr",
        @"Worker\zh-Hans",
        @"Worker\zh-Hant",
        "zh-Hans",
        "zh-Hant"
    ];

    /// <summary>
    /// Lookup is ordinal and uses backslash separators, so "assets" or "Assets/Media" are not
    /// recognized.
    /// </summary>
    private static readonly HashSet<string> BaselineDirectoryLookup =
        new(BaselineDirectories, StringComparer.Ordinal);

    /// <summary>
    /// Callers receive a read-only wrapper, so they cannot alter the array that the hash check and
    /// lookup were built from.
    /// </summary>
    private static readonly IReadOnlyList<string> ReadOnlyBaselineDirectories =
        Array.AsReadOnly(BaselineDirectories);

    static VelopackCurrentDirectoryContract()
    {
        // Entries are joined with '\n' and hashed as UTF-8; a mismatch throws here, so the first
        // use of the type fails with a TypeInitializationException.
        var canonicalManifest = string.Join('\n', BaselineDirectories);
        var fingerprint = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(canonicalManifest)));
        if (!string.Equals(fingerprint, DirectorySetSha256, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Immutable Velopack current-directory topology hash changed.");
        }
    }

    public static IReadOnlyList<string> DirectorySet => ReadOnlyBaselineDirectories;

    public static bool IsBaselineDirectory(string relativeDirectory) =>
        !string.IsNullOrWhiteSpace(relativeDirectory)
        && BaselineDirectoryLookup.Contains(relativeDirectory);
}
