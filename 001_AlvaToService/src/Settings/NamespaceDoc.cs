namespace AlvaTo.Service.Settings;

/// <summary>Marks the service settings namespace, which the native sensor reporter imports.</summary>
internal static class NamespaceDoc
{
}
