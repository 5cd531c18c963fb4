namespace AlvaTo.Student.UI.Bridge;

/// <summary>What to do with the session token.</summary>
public enum SessionTokenAction
{
    /// <summary>
    /// None means the session token is left unchanged.
    /// </summary>
    None,

    Push,

    Clear,
}
