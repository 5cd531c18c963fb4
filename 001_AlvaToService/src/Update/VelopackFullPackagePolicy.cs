using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using Velopack;

namespace AlvaTo.Service.Update;

/// <summary>
/// Validates Velopack full packages and the installed manifest. A package must be exactly the file
/// the feed announced (size and checksum) and its nuspec must name the expected version, channel,
/// runtime and architecture. Every failure throws <see cref="InvalidDataException"/>.
/// </summary>
internal static class VelopackFullPackagePolicy
{
    /// <summary>A nuspec is a few kilobytes; anything larger is refused before it is read.</summary>
    private const long MaximumManifestBytes = 1024 * 1024;

    /// <summary>Reads the single root-level nuspec of the package and checks it.</summary>
    public static void Validate(string packagePath, VelopackFullPackageExpectation expected)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
        ArgumentNullException.ThrowIfNull(expected);
        using var archive = ZipFile.OpenRead(packagePath);
        var manifests = archive.Entries
            .Where(e => !e.FullName.Contains('/') && !e.FullName.Contains('\\')
                        && e.FullName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (manifests.Length != 1)
            throw new InvalidDataException("Velopack package must hold exactly one root nuspec.");
        if (manifests[0].Length > MaximumManifestBytes)
            throw new InvalidDataException("Velopack package nuspec is too large.");
        using var stream = manifests[0].Open();
        CheckManifest(stream, expected, "package");
    }

    /// <summary>Checks the sq.version manifest of the installed current directory.</summary>
    public static void ValidateInstalledManifest(string manifestPath, VelopackFullPackageExpectation expected)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestPath);
        ArgumentNullException.ThrowIfNull(expected);
        using var stream = new FileStream(manifestPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaximumManifestBytes)
            throw new InvalidDataException("Installed Velopack manifest is too large.");
        CheckManifest(stream, expected, "installed");
    }

    /// <summary>
    /// Binds the file to its feed entry: it must be a full asset, have the announced size and match
    /// the SHA-256 checksum, or SHA-1 when the feed gives no SHA-256.
    /// </summary>
    public static void ValidateFeedBinding(string packagePath, VelopackAsset target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
        ArgumentNullException.ThrowIfNull(target);
        if (target.Type != VelopackAssetType.Full)
            throw new InvalidDataException("Velopack feed entry is not a full package.");
        using var stream = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length != target.Size)
            throw new InvalidDataException("Velopack package size does not match the feed.");
        string actual;
        string? announced;
        if (!string.IsNullOrWhiteSpace(target.SHA256))
        {
            actual = Convert.ToHexString(SHA256.HashData(stream));
            announced = target.SHA256;
        }
        else
        {
            actual = Convert.ToHexString(SHA1.HashData(stream));
            announced = target.SHA1;
        }
        if (string.IsNullOrWhiteSpace(announced) ||
            !string.Equals(actual, announced.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Velopack package checksum does not match the feed.");
    }

    private static void CheckManifest(Stream stream, VelopackFullPackageExpectation expected, string source)
    {
        XDocument document;
        try
        {
            // No DTDs and no external resolution: the manifest comes from a download.
            using var reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            });
            document = XDocument.Load(reader);
        }
        catch (XmlException ex)
        {
            throw new InvalidDataException($"Velopack {source} manifest is not valid XML.", ex);
        }

        var metadata = document.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "metadata")
            ?? throw new InvalidDataException($"Velopack {source} manifest has no metadata.");
        var version = Read(metadata, "version", source);
        if (!SemanticVersion.TryParse(version, out var declared) ||
            !SemanticVersion.TryParse(expected.Version, out var wanted) || declared != wanted)
            throw new InvalidDataException($"Velopack {source} manifest version does not match.");
        Require(metadata, "channel", expected.Channel, source);
        Require(metadata, "rid", expected.RuntimeIdentifier, source);
        Require(metadata, "machineArchitecture", expected.ManifestArchitecture, source);
    }

    private static void Require(XElement metadata, string name, string expected, string source)
    {
        if (!string.Equals(Read(metadata, name, source), expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Velopack {source} manifest {name} does not match.");
    }

    private static string Read(XElement metadata, string name, string source)
    {
        var values = metadata.Elements().Where(e => e.Name.LocalName == name).ToArray();
        // A repeated element could let two readers see different values, so it is refused.
        if (values.Length != 1 || string.IsNullOrWhiteSpace(values[0].Value))
            throw new InvalidDataException($"Velopack {source} manifest must declare one {name}.");
        return values[0].Value.Trim();
    }
}
