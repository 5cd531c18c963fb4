/*
 * Applies three proctoring policy payloads in a fixed order through the host channel, and after
 * each one asks a single shared permission policy for camera and microphone decisions on the
 * trusted origin. Each decision is recorded next to its expected value rather than checked with an
 * exception, so the report lists all six outcomes. A failed apply throws instead, which ends the
 * run with no report. The resulting report can be serialized to JSON with the same options used
 * for the requests.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AlvaTo.Common.Bridge;
using Serilog;

namespace AlvaTo.Student.UI.Bridge;

internal static class PermissionPolicySmokeProbe
{
    /// <summary>
    /// These options are shared by the outgoing requests and the report output. The anonymous
    /// payload members are already lower camel case, so the naming policy leaves them unchanged,
    /// and enums are written as camel-case strings, for example Allow becomes "allow".
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
        }
    };

    public static async Task<PermissionPolicySmokeReport> RunAsync(
        FpHostChannel channel,
        Func<FpHostInfo> hostInfoProvider,
        ILogger logger,
        Uri trustedOrigin,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(hostInfoProvider);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(trustedOrigin);

        var cases = new List<PermissionPolicySmokeCase>();
        // A single instance is queried in all three phases, so each pair of decisions is taken
        // only after the preceding apply has completed.
        var policy = new PermissionPolicy(hostInfoProvider, logger);

        // The first phase uses teacher-controlled mode with browser camera and microphone off, and
        // expects both to be denied.
        await ApplyAsync(
                channel,
                "smoke-override-off",
                new
                {
                    mode = "k12_teacher_controlled",
                    blockAllWeb = false,
                    blockAllApps = false,
                    browserCamera = false,
                    browserMicrophone = false
                },
                ct)
            .ConfigureAwait(false);
        cases.Add(Decide(
            policy,
            trustedOrigin,
            "overrideOff.camera",
            PermissionKind.Camera,
            PermissionDecision.Deny));
        cases.Add(Decide(
            policy,
            trustedOrigin,
            "overrideOff.microphone",
            PermissionKind.Microphone,
            PermissionDecision.Deny));

        // The second phase uses the same mode with both flags on, and expects both to be allowed.
        await ApplyAsync(
                channel,
                "smoke-override-on",
                new
                {
                    mode = "k12_teacher_controlled",
                    blockAllWeb = false,
                    blockAllApps = false,
                    browserCamera = true,
                    browserMicrophone = true
                },
                ct)
            .ConfigureAwait(false);
        cases.Add(Decide(
            policy,
            trustedOrigin,
            "teacherOverride.camera",
            PermissionKind.Camera,
            PermissionDecision.Allow));
        cases.Add(Decide(
            policy,
            trustedOrigin,
            "teacherOverride.microphone",
            PermissionKind.Microphone,
            PermissionDecision.Allow));

        // In student self-control mode, the test expects Allow even though both device flags are
        // off and all web and app blocking is on.
        await ApplyAsync(
                channel,
                "smoke-university-self",
                new
                {
                    mode = "university_student_self_control",
                    blockAllWeb = true,
                    blockAllApps = true,
                    browserCamera = false,
                    browserMicrophone = false
                },
                ct)
            .ConfigureAwait(false);
        cases.Add(Decide(
            policy,
            trustedOrigin,
            "universitySelf.camera",
            PermissionKind.Camera,
            PermissionDecision.Allow));
        cases.Add(Decide(
            policy,
            trustedOrigin,
            "universitySelf.microphone",
            PermissionKind.Microphone,
            PermissionDecision.Allow));

        // Ok is true only when all six cases pass.
        return new PermissionPolicySmokeReport(
            cases.All(c => c.Pass),
            trustedOrigin.ToString(),
            cases);
    }

    public static string ToJson(PermissionPolicySmokeReport report) =>
        JsonSerializer.Serialize(report, s_jsonOptions);

    private static PermissionPolicySmokeCase Decide(
        PermissionPolicy policy,
        Uri trustedOrigin,
        string name,
        PermissionKind kind,
        PermissionDecision expected)
    {
        var actual = policy.Decide(kind, trustedOrigin);
        // A mismatch is stored with Pass set to false instead of throwing, so the later phases
        // still run.
        return new PermissionPolicySmokeCase(name, kind, expected, actual, actual == expected);
    }

    private static async Task ApplyAsync(
        FpHostChannel channel,
        string id,
        object policy,
        CancellationToken ct)
    {
        // The verbatim identifier @params is serialized under the name "params".
        var request = JsonSerializer.Serialize(new
        {
            kind = "req",
            id,
            method = "fpHost.setProctoringPolicyControl",
            @params = policy
        }, s_jsonOptions);
        var response = await channel.DispatchAsync(request, ct).ConfigureAwait(false);
        // The parsed document is disposed when the method returns.
        using var doc = JsonDocument.Parse(response);
        var failure = PermissionPolicySmokeApplyResponsePolicy.GetFailure(doc.RootElement);
        // Any failure stops RunAsync at this point, and the message includes the request id.
        if (failure is not null)
            throw new InvalidOperationException($"policy smoke apply failed ({id}): {failure.Code} {failure.Message}");
    }
}

internal sealed record PermissionPolicySmokeReport(
    bool Ok,
    string Origin,
    IReadOnlyList<PermissionPolicySmokeCase> Cases);

internal sealed record PermissionPolicySmokeCase(
    string Name,
    PermissionKind Kind,
    PermissionDecision Expected,
    PermissionDecision Actual,
    bool Pass);
