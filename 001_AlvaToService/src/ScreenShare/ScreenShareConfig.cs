using System.Globalization;

namespace AlvaTo.Service.ScreenShare;

/// <summary>
/// <c>departments.screen_share_enabled</c> define se a transmissão do Service<->Monitor roda no
/// device. O backend resolve o saneamento da configuração do portal e entrega a política ao
/// runner apenas por estas variáveis de ambiente.
///
/// <list type="bullet">
/// <item><c>ALVATO_SCREENSHARE_ENABLED=1</c> (também aceitamos <c>true</c>) ativa o pipeline
/// nativo, independente do <c>ALVATO_ENGINE_MODE</c>.</item>
/// <item><c>ALVATO_SCREENSHARE_MAX_HEIGHT=NNN</c> (inteiros positivos) limita a altura do
/// frame — importante para notebooks modestos, replicando a nota de configuração
/// "<c>maxHeight: 720</c>" do handoff técnico.</item>
/// <item><c>ALVATO_SCREENSHARE_FORCE_SW_ENCODER=1</c> força o caminho OpenH264 mesmo com
/// hardware MF disponível, para depuração de regressões.</item>
/// </list>
///
/// Nada aqui dispara allocations pesadas: leituras de variável de ambiente são baratas e
/// acontecem uma vez por runner, já com o handshake do backend em mãos.
/// </summary>
public sealed record ScreenShareConfig(
    bool Enabled,
    int? MaxHeight,
    bool ForceSoftwareEncoder
)
{
    public const string EnabledEnvVar = "ALVATO_SCREENSHARE_ENABLED";
    public const string MaxHeightEnvVar = "ALVATO_SCREENSHARE_MAX_HEIGHT";
    public const string ForceSoftwareEncoderEnvVar = "ALVATO_SCREENSHARE_FORCE_SW_ENCODER";

    /// <summary>
    /// Everything off with no height cap.
    /// </summary>
    public static ScreenShareConfig Disabled { get; } = new(false, null, false);

    /// <summary>
    /// A caller may pass its own reader in place of the process environment; each variable is read
    /// exactly once.
    /// </summary>
    public static ScreenShareConfig FromEnvironment(Func<string, string?>? reader = null)
    {
        reader ??= System.Environment.GetEnvironmentVariable;
        var enabled = ParseBool(reader(EnabledEnvVar));
        var maxHeight = ParseMaxHeight(reader(MaxHeightEnvVar));
        var forceSoftware = ParseBool(reader(ForceSoftwareEncoderEnvVar));
        return new ScreenShareConfig(enabled, maxHeight, forceSoftware);
    }

    /// <summary>
    /// After trimming, only "1" or a case-insensitive "true", "yes" or "on" counts as on. Null,
    /// blank, "0", "false" and any other text all read as off.
    /// </summary>
    internal static bool ParseBool(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }
        var normalized = raw.Trim();
        return normalized.Equals("1", StringComparison.Ordinal)
               || normalized.Equals("true", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("yes", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("on", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only positive integers survive. " 720 " gives 720, while "0", "-5", "720p" or a value past
    /// int range all give null.
    /// </summary>
    internal static int? ParseMaxHeight(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        // Invariant culture keeps parsing the same whatever locale the machine uses.
        if (!int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return null;
        }
        return parsed > 0 ? parsed : null;
    }
}
