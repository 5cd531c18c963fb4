/*
 * Keeps the PAC proxy state in memory only: EnablePac stores a non-empty URL and sets Enabled, and
 * DisablePac clears both.
 */
namespace AlvaTo.Service.Guards.Network;

public sealed class InMemorySystemProxyConfigurator : ISystemProxyConfigurator
{
    public string? CurrentPacUrl { get; private set; }

    public bool Enabled { get; private set; }

    public void EnablePac(string pacUrl)
    {
        ArgumentException.ThrowIfNullOrEmpty(pacUrl);
        CurrentPacUrl = pacUrl;
        Enabled = true;
    }

    public void DisablePac()
    {
        Enabled = false;
        CurrentPacUrl = null;
    }
}
