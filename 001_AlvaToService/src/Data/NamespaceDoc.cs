namespace AlvaTo.Service.Data;

/// <summary>Marks the data namespace, which the policy files import.</summary>
internal static class NamespaceDoc
{
}
