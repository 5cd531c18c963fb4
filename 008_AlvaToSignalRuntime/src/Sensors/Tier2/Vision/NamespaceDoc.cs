namespace AlvaTo.SignalRuntime.Sensors.Tier2.Vision;

/// <summary>Marks the tier-2 vision sensor namespace, which the native sensor reporter imports.</summary>
internal static class NamespaceDoc
{
}
