namespace AlvaTo.Common.Ipc;

/// <summary>Parameters of a command that takes none; serializes to <c>{}</c>.</summary>
public sealed record EmptyPayload;
