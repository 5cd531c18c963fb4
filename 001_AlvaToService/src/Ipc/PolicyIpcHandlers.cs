using System.Text.Json;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Policy;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Ipc;

/// <summary>
/// Applies the policy notifications the UI's cAPI sends to <see cref="PolicyEngine"/>: program
/// and programconfig lists arrive as JSON text in the module-facing shapes of
/// <see cref="Policy.Program"/> (<c>{ id, alias, web, pc }</c>) and <see cref="Programconfig"/>
/// (<c>{ id, program_id, exe_name, webpage_name, is_allowed, day_max }</c>), and setMode carries
/// <c>{ mode, why }</c>. Each request is answered; input that does not read gets bad_request.
/// </summary>
public sealed class PolicyIpcHandlers : IHostedService
{
    /// <summary>
    /// The module-facing JSON names are snake_case; names are matched ignoring case.
    /// </summary>
    private static readonly JsonSerializerOptions s_moduleOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    private readonly ILocalIpcServer _ipc;
    private readonly PolicyEngine _policy;
    private readonly ILogger _logger;

    /// <summary>Creates the handlers over the shared IPC server and policy engine.</summary>
    public PolicyIpcHandlers(ILocalIpcServer ipc, PolicyEngine policy, ILogger logger)
    {
        _ipc = ipc ?? throw new ArgumentNullException(nameof(ipc));
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _logger = logger?.ForContext<PolicyIpcHandlers>() ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _ipc.Register("policy.replaceProgramconfigs", HandleReplaceProgramconfigsAsync);
        _ipc.Register("policy.replacePrograms", HandleReplaceProgramsAsync);
        _ipc.Register("policy.upsertProgram", HandleUpsertProgramAsync);
        _ipc.Register("policy.upsertProgramconfig", HandleUpsertProgramconfigAsync);
        _ipc.Register("policy.setMode", HandleSetModeAsync);
        _logger.Information("PolicyIpcHandlers: policy.replaceProgramconfigs / replacePrograms / upsertProgram / upsertProgramconfig / setMode registered");
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private Task<RpcEnvelope> HandleReplaceProgramconfigsAsync(RpcEnvelope req, CancellationToken ct)
    {
        if (!TryReadList<Programconfig>(req.Params, "programconfigsJson", out var configs))
            return Task.FromResult(BuildError(req.Id, req.Method, "bad_request", "programconfigsJson (JSON array text) required."));
        return Apply(req, () => _policy.ReplaceProgramconfigs(configs), configs.Count);
    }

    private Task<RpcEnvelope> HandleReplaceProgramsAsync(RpcEnvelope req, CancellationToken ct)
    {
        if (!TryReadList<Policy.Program>(req.Params, "programsJson", out var programs))
            return Task.FromResult(BuildError(req.Id, req.Method, "bad_request", "programsJson (JSON array text) required."));
        return Apply(req, () => _policy.ReplacePrograms(programs), programs.Count);
    }

    private Task<RpcEnvelope> HandleUpsertProgramAsync(RpcEnvelope req, CancellationToken ct)
    {
        if (!TryReadOne<Policy.Program>(req.Params, "programJson", out var program))
            return Task.FromResult(BuildError(req.Id, req.Method, "bad_request", "programJson (JSON object text) required."));
        return Apply(req, () => _policy.UpsertProgram(program), 1);
    }

    private Task<RpcEnvelope> HandleUpsertProgramconfigAsync(RpcEnvelope req, CancellationToken ct)
    {
        if (!TryReadOne<Programconfig>(req.Params, "programconfigJson", out var config))
            return Task.FromResult(BuildError(req.Id, req.Method, "bad_request", "programconfigJson (JSON object text) required."));
        return Apply(req, () => _policy.UpsertProgramconfigs([config]), 1);
    }

    /// <summary>
    /// Only the interactive modes are set from the UI; the engine refuses Proctoring here and any
    /// change while Proctoring holds.
    /// </summary>
    private Task<RpcEnvelope> HandleSetModeAsync(RpcEnvelope req, CancellationToken ct)
    {
        var text = Text(req.Params, "mode");
        // Numbers are not mode names, so "1" is refused rather than read as FocusTime.
        if (text is null || int.TryParse(text, out _) || !Enum.TryParse<PolicyMode>(text, ignoreCase: true, out var mode))
            return Task.FromResult(BuildError(req.Id, req.Method, "bad_request", "mode (Idle or FocusTime) required."));
        var why = Text(req.Params, "why") ?? req.Method;
        if (!_policy.TrySetInteractiveMode(mode, why))
        {
            _logger.Warning("policy.setMode 거부 mode={Mode} current={Current} why={Why}", mode, _policy.Mode, why);
            return Task.FromResult(BuildError(req.Id, req.Method, "forbidden", "interactive mode change refused"));
        }
        return Task.FromResult(BuildOk(req.Id, req.Method, new { accepted = true, mode = mode.ToString() }));
    }

    /// <summary>
    /// Duplicate ids make the engine's replace throw ArgumentException before anything is stored;
    /// that is answered as bad_request.
    /// </summary>
    private Task<RpcEnvelope> Apply(RpcEnvelope req, Action apply, int count)
    {
        try
        {
            apply();
        }
        catch (ArgumentException ex)
        {
            _logger.Warning(ex, "{Method} rejected", req.Method);
            return Task.FromResult(BuildError(req.Id, req.Method, "bad_request", "duplicate id"));
        }
        return Task.FromResult(BuildOk(req.Id, req.Method, new { accepted = true, count }));
    }

    private static bool TryReadList<T>(JsonElement payload, string name, out List<T> items) where T : class
    {
        items = [];
        var json = Text(payload, name);
        if (json is null)
            return false;
        try
        {
            var read = JsonSerializer.Deserialize<List<T?>>(json, s_moduleOptions);
            if (read is null || read.Any(item => item is null))
                return false;
            items = read!;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool TryReadOne<T>(JsonElement payload, string name, out T item) where T : class
    {
        item = null!;
        var json = Text(payload, name);
        if (json is null)
            return false;
        try
        {
            var read = JsonSerializer.Deserialize<T>(json, s_moduleOptions);
            if (read is null)
                return false;
            item = read;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string? Text(JsonElement payload, string name) =>
        payload.ValueKind == JsonValueKind.Object
        && payload.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
        && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()
            : null;

    private static RpcEnvelope BuildOk(string id, string method, object payload) =>
        RpcEnvelopeExtensions.WithParams<object?>(id, "response", method, payload, RpcEnvelopeExtensions.CamelCaseOptions);

    private static RpcEnvelope BuildError(string id, string method, string code, string message) =>
        RpcEnvelopeExtensions.WithParams(id, "error", method, new { code, message }, RpcEnvelopeExtensions.CamelCaseOptions);
}
