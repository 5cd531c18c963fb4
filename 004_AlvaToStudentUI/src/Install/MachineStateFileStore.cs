namespace AlvaTo.Student.UI.Install;

/// <summary>
/// One durable state file of the installer: a rollback journal or the legacy removal receipt.
/// Every write is flushed to disk before it returns; a replacement goes through a side file that
/// is moved over the old one, so a crash leaves either the old or the new contents.
/// </summary>
internal sealed class MachineStateFileStore(string path)
    : IMachineServiceRollbackFileStore, IMachineUninstallRollbackFileStore
{
    private readonly string _path = Path.GetFullPath(path);

    /// <summary>Null when the file does not exist; a file larger than maximumBytes is refused.</summary>
    public byte[]? ReadIfPresent(int maximumBytes)
    {
        try
        {
            using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > maximumBytes)
            {
                throw new InvalidDataException($"State file '{_path}' exceeds {maximumBytes} bytes.");
            }

            var contents = new byte[stream.Length];
            stream.ReadExactly(contents);
            return contents;
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Fails when the file already exists, so an earlier state is never overwritten by accident.</summary>
    public void WriteNew(ReadOnlySpan<byte> contents)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        using var stream = new FileStream(_path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(contents);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>Fails when there is no file to replace.</summary>
    public void ReplaceExisting(ReadOnlySpan<byte> contents)
    {
        if (!File.Exists(_path))
        {
            throw new FileNotFoundException("State file to replace is missing.", _path);
        }

        var sidePath = _path + ".new";
        using (var stream = new FileStream(sidePath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(contents);
            stream.Flush(flushToDisk: true);
        }

        File.Move(sidePath, _path, overwrite: true);
    }

    public void DeleteIfPresent() => File.Delete(_path);
}
