namespace AlvaTo.Service.ScreenShare;

/// <summary>
/// Token opaco correlaciona aceitação do comando e evidência de conclusão sem expor conteúdo de
/// tela nem segredos de sessão.
/// </summary>
public sealed record CheckinScreenShareStatus(
    string SessionId,
    string ClientId,
    long SessionGeneration,
    string State,
    string Reason,
    bool SenderStarted,
    bool ReceiverVerified,
    DateTimeOffset ObservedAt);
