using AlvaTo.Service.Guards.Network;
using Serilog.Core;

namespace AlvaTo.Service.Tests.Guards;

/// <summary>
/// Each test gets its own hosts file under the temp folder, and Dispose deletes it.
/// </summary>
public sealed class HostsPatcherTests : IDisposable
{
    private readonly string _hosts = Path.Combine(Path.GetTempPath(), "alvato-hosts-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void Apply_WritesOneBlockAfterExistingEntries_ClearRemovesIt()
    {
        File.WriteAllText(_hosts, "127.0.0.1 localhost\n");
        var patcher = new HostsPatcher(_hosts, Logger.None);

        // Padded and blank entries show that names are trimmed and empties dropped. The second
        // Apply must replace the block rather than add another.
        patcher.Apply(["youtube.com", " m.youtube.com ", ""]);
        patcher.Apply(["youtube.com", "m.youtube.com"]);

        string text = File.ReadAllText(_hosts);
        Assert.StartsWith("127.0.0.1 localhost\r\n\r\n" + HostsPatcher.BeginMarker, text);
        // Exactly one piece follows the first marker, so repeated Apply leaves one block.
        Assert.Single(text.Split(HostsPatcher.BeginMarker)[1..]);
        Assert.Contains("127.0.0.1 m.youtube.com", text);
        Assert.Equal(["youtube.com", "m.youtube.com"], patcher.ReadCurrent());
        Assert.True(patcher.IsInSync(["m.youtube.com", "youtube.com"]));
        // Order does not matter, but names are compared case-sensitively.
        Assert.False(patcher.IsInSync(["YouTube.com", "m.youtube.com"]));

        patcher.Clear();

        // Clear keeps the earlier lines but rewrites them with CRLF endings.
        Assert.Equal("127.0.0.1 localhost\r\n", File.ReadAllText(_hosts));
        Assert.Empty(patcher.ReadCurrent());
    }

    [Fact]
    public void Apply_CreatesMissingFile_AndClearOfMissingFileDoesNothing()
    {
        var patcher = new HostsPatcher(_hosts, Logger.None);
        patcher.Clear();
        // Clearing a file that does not exist must not create it.
        Assert.False(File.Exists(_hosts));

        patcher.Apply(["a.example"]);

        Assert.StartsWith(HostsPatcher.BeginMarker, File.ReadAllText(_hosts));
        Assert.Equal(["a.example"], patcher.ReadCurrent());
    }

    public void Dispose() => File.Delete(_hosts);
}
