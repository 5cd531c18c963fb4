/*
 * Builds a JavaScript expression that returns the page URL, title and truncated body text as a
 * JSON string.
 */
namespace AlvaTo.Student.UI;

internal static class StudentWebViewDomSnapshotScript
{
    public static string Build(int bodyTextLimit)
    {
        // A negative limit throws; zero yields an empty bodyText.
        ArgumentOutOfRangeException.ThrowIfNegative(bodyTextLimit);

        return $$"""
JSON.stringify({
  href: location.href,
  title: document.title,
  bodyText: (document.body && document.body.innerText || "").slice(0, {{bodyTextLimit}})
})
""";
    }
}
