namespace AlvaTo.BehaviorAnalysis.Dsl;

/// <summary>
/// Response 觸發時要額外撈取的歷史上下文範圍；Frames=過去幀數、SecondsBack=回溯秒數、IncludeProcessTree=是否拉 process tree。
/// </summary>
public sealed record ContextSnapshotSpec(int Frames, int SecondsBack, bool IncludeProcessTree);
