// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
using System.Collections;

namespace Vortice.MediaFoundation;

/// <summary>The activation objects an enumeration returned.</summary>
public sealed class IMFActivateCollection : IEnumerable<IMFActivate>, IDisposable
{
    private readonly IMFActivate[] _items = [];

    /// <inheritdoc />
    public IEnumerator<IMFActivate> GetEnumerator() => ((IEnumerable<IMFActivate>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Releases the objects.</summary>
    public void Dispose()
    {
        foreach (var item in _items) item.Dispose();
    }
}
