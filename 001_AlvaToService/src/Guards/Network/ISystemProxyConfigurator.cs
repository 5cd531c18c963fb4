namespace AlvaTo.Service.Guards.Network;

public interface ISystemProxyConfigurator
{
    /// <summary>
    /// DisablePac takes no URL, so turning it off does not depend on which PAC address was set.
    /// </summary>
    void EnablePac(string pacUrl);
    void DisablePac();
}
