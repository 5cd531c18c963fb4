namespace AlvaTo.Service.Storage;

/// <summary>Marks the storage namespace, which the update files import.</summary>
internal static class NamespaceDoc
{
}
