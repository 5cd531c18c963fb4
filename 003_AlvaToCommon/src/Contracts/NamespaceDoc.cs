namespace AlvaTo.Common.Contracts;

/// <summary>Marks the shared contracts namespace, which the other parts import.</summary>
internal static class NamespaceDoc
{
}
