namespace AlvaTo.Service.Backend;

/// <summary>
/// Result of a live Media Server endpoint-set update.
/// </summary>
public sealed record MediaServerEndpointUpdateResult(
    bool Changed,
    IReadOnlyList<Uri> BaseUrls);
