namespace AlvaTo.Service.Backend.Models;

/// <summary>
/// Common base of the classroom broadcasts the media server relays, such as
/// <see cref="FileLinkBroadcast"/>.
/// </summary>
public abstract record ClassroomBroadcastEnvelope;
