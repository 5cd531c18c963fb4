/*
 * Looks for the bundled meditation video under a base directory, by default the app's own, and
 * returns its full path only if the file exists, otherwise null.
 */
namespace AlvaTo.Student.UI.Checkin.Meditation;

public static class MeditationAsset
{
    public const string RelativePath = @"Assets\Media\proctoring_meditation.mp4";

    public static string? Resolve(string? baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(baseDirectory)) { return null; }
        try
        {
            var path = Path.Combine(baseDirectory, RelativePath);
            return File.Exists(path) ? path : null;
        }
        catch (Exception) { return null; }
    }

    public static string? Resolve() => Resolve(AppContext.BaseDirectory);
}
