namespace AlvaTo.Service.Ipc.Handlers;

/// <summary>Marks the IPC handlers namespace, which the update files import.</summary>
internal static class NamespaceDoc
{
}
