namespace AlvaTo.Service.ScreenShare;

/// <summary>
/// Typed, secret-free service media result plus pure reducer intent.
/// </summary>
public sealed record FocusTimeMediaResult(string MicrophoneStatus, string? MicrophoneProducerId = null, bool RetryScreen = false);

/// <summary>
/// Carries the joined session together with whether camera and microphone are wanted.
/// </summary>
public sealed record FocusTimeMediaIntent(AlvaTo.Service.Backend.JoinedMediaSession Session, bool Camera, bool Microphone);
