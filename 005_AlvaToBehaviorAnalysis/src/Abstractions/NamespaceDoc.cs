namespace AlvaTo.BehaviorAnalysis.Abstractions;

/// <summary>Marks the abstractions namespace, which the DSL files import.</summary>
internal static class NamespaceDoc
{
}
