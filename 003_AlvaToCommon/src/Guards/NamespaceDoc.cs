namespace AlvaTo.Common.Guards;

/// <summary>Marks the shared guards namespace, which the service imports.</summary>
internal static class NamespaceDoc
{
}
