/*
 * Decides which of a student's media streams a teacher may start monitoring. FromPayload merges a
 * settings object, or the payload itself, into an existing policy, and keeps the current value of
 * any field that is missing or unparseable. The two Allows properties combine the mode with the
 * self-control and override flags. FilterTeacherRequestedStreams uses those properties to drop
 * camera or microphone entries from a teacher's request after splitting and canonicalizing it.
 */
using System.Text.Json;
using AlvaTo.Service;

namespace AlvaTo.Service.Backend;

/// <summary>
/// How much autonomy students have over their own monitored streams.
/// K-12 keeps teacher-controlled monitoring. University mode can keep camera/mic
/// self-controlled unless a teacher explicitly overrides that student's stream.
/// </summary>
public sealed record ProctoringMediaControlPolicy(
    string PolicyMode,
    bool StudentCameraSelfControl,
    bool StudentMicrophoneSelfControl,
    bool TeacherOverrideCamera,
    bool TeacherOverrideMicrophone)
{
    /// <summary>
    /// FromPayload only ever writes one of these two values or keeps the current mode.
    /// </summary>
    public const string K12TeacherControlled = "k12_teacher_controlled";
    public const string UniversityStudentSelfControl = "university_student_self_control";

    /// <summary>
    /// Starting policy in K-12 mode, in which both Allows properties are true whatever the other
    /// flags hold.
    /// </summary>
    public static ProctoringMediaControlPolicy Default { get; } = new(
        K12TeacherControlled,
        StudentCameraSelfControl: false,
        StudentMicrophoneSelfControl: false,
        TeacherOverrideCamera: true,
        TeacherOverrideMicrophone: true);

    /// <summary>
    /// Separators for free-text stream lists, so "screen, camera;mic" and "screen camera\tmic" both
    /// split into three entries.
    /// </summary>
    private static readonly char[] s_streamListSeparators =
    [
        ',',
        '\n',
        '\r',
        ';',
        '|',
        ' ',
        '\t',
    ];

    /// <summary>
    /// Camera is blocked only when all three hold: university mode, student camera self-control on,
    /// and no teacher override. Example: university mode with self-control true and override false
    /// gives false, and setting override to true gives true.
    /// </summary>
    public bool AllowsTeacherCamera =>
        PolicyMode != UniversityStudentSelfControl || !StudentCameraSelfControl || TeacherOverrideCamera;

    public bool AllowsTeacherMicrophone =>
        PolicyMode != UniversityStudentSelfControl || !StudentMicrophoneSelfControl || TeacherOverrideMicrophone;

    public static ProctoringMediaControlPolicy FromPayload(JsonElement payload, ProctoringMediaControlPolicy current)
    {
        // Set only when settings had to be parsed from a JSON-encoded string. It is disposed in
        // finally after every field has been read from root, because root may point into it.
        JsonDocument? settingsDocument = null;
        JsonElement root = MediaServerPayloadSourcePolicy.TryGetObjectOrJsonEncodedObject(
                payload,
                "settings",
                out JsonElement settings,
                out settingsDocument)
            ? settings
            : payload;

        try
        {
            // A missing or unrecognised mode keeps the current mode rather than reverting to a
            // default.
            string? mode = TryGetString(root, "policyMode");
            var normalizedMode = NormalizePolicyMode(mode, current.PolicyMode);

            // A flag keeps its current value when its property is absent or not a recognised
            // boolean, so a partial payload updates only the fields it carries.
            return current with
            {
                PolicyMode = normalizedMode,
                StudentCameraSelfControl = TryGetBool(root, "studentCameraSelfControl") ?? current.StudentCameraSelfControl,
                StudentMicrophoneSelfControl = TryGetBool(root, "studentMicrophoneSelfControl") ?? current.StudentMicrophoneSelfControl,
                TeacherOverrideCamera = TryGetBool(root, "teacherOverrideCamera") ?? current.TeacherOverrideCamera,
                TeacherOverrideMicrophone = TryGetBool(root, "teacherOverrideMicrophone") ?? current.TeacherOverrideMicrophone,
            };
        }
        finally
        {
            settingsDocument?.Dispose();
        }
    }

    public string[] FilterTeacherRequestedStreams(IReadOnlyList<string> streams)
    {
        // An empty request means screen plus microphone, and that microphone default still goes
        // through the policy check below.
        string[] requested = streams.Count == 0
            ? ["screen", "mic"]
            : streams.SelectMany(SplitStreamList).ToArray();

        var filtered = new List<string>(requested.Length);
        foreach (var stream in requested)
        {
            // Aliases are canonicalized before the checks, so "webcam" and "audio" are filtered as
            // camera and mic.
            var canonical = CanonicalizeStream(stream);
            if (IsCameraStream(canonical) && !AllowsTeacherCamera)
                continue;
            if (IsMicrophoneStream(canonical) && !AllowsTeacherMicrophone)
                continue;

            filtered.Add(canonical);
        }

        // Screen is prepended when missing, so the result is never empty. Example: ["webcam,
        // audio"] in university mode with camera self-control on and no override yields ["screen",
        // "mic"].
        if (!filtered.Any(stream => string.Equals(stream, "screen", StringComparison.OrdinalIgnoreCase)))
            filtered.Insert(0, "screen");

        // Distinct keeps the first spelling of each case-insensitive duplicate.
        return filtered.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static IEnumerable<string> SplitStreamList(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            yield break;

        var trimmed = raw.Trim();
        // A JSON array string is unpacked and each item is split again, so ["screen,camera"]
        // yields two entries.
        if (TryReadJsonStreamArray(trimmed, out var jsonStreams))
        {
            foreach (var jsonStream in jsonStreams.SelectMany(SplitStreamList))
                yield return jsonStream;
            yield break;
        }

        foreach (var part in trimmed.Split(
                     s_streamListSeparators,
                     StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            yield return part;
        }
    }

    /// <summary>
    /// The bracket check skips parsing for plain lists. Non-string items and blank strings are
    /// dropped. Malformed JSON returns false, and the caller then splits on separators, where
    /// "[screen]" stays one token because brackets are not separators.
    /// </summary>
    private static bool TryReadJsonStreamArray(string raw, out string[] streams)
    {
        streams = [];
        if (raw.Length < 2 || raw[0] != '[' || raw[^1] != ']')
            return false;

        try
        {
            using var document = JsonDocument.Parse(raw);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
                return false;

            streams = document.RootElement
                .EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item!)
                .ToArray();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool IsCameraStream(string stream) =>
        string.Equals(stream, "camera", StringComparison.OrdinalIgnoreCase)
        || string.Equals(stream, "webcam", StringComparison.OrdinalIgnoreCase);

    private static bool IsMicrophoneStream(string stream) =>
        string.Equals(stream, "mic", StringComparison.OrdinalIgnoreCase)
        || string.Equals(stream, "microphone", StringComparison.OrdinalIgnoreCase)
        || string.Equals(stream, "audio", StringComparison.OrdinalIgnoreCase);

    private static string CanonicalizeStream(string stream)
    {
        var trimmed = stream.Trim();
        if (IsCameraStream(trimmed)) return "camera";
        if (IsMicrophoneStream(trimmed)) return "mic";
        return trimmed;
    }

    private static string? TryGetString(JsonElement el, string name)
    {
        if (!TryGetProperty(el, name, out var v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString()?.Trim() : null;
    }

    private static bool? TryGetBool(JsonElement el, string name)
    {
        if (!TryGetProperty(el, name, out var v)) return null;
        // Accepts JSON booleans, "true" or "false" in any case, and 0 or 1 as a number or a
        // string. Anything else, such as 2 or "yes", gives null, so the caller keeps its current
        // value.
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(v.GetString(), out var b) => b,
            JsonValueKind.String when int.TryParse(v.GetString(), out var i) && i is >= 0 and <= 1 => i == 1,
            JsonValueKind.Number when v.TryGetInt32(out var i) && i is >= 0 and <= 1 => i == 1,
            _ => null,
        };
    }

    private static string NormalizePolicyMode(string? raw, string fallback)
    {
        if (string.IsNullOrWhiteSpace(raw)) return fallback;

        // Only letters and digits survive, lower-cased, so "University-Student Self Control" and
        // "UNIVERSITY_STUDENT_SELF_CONTROL" both become "universitystudentselfcontrol".
        var normalized = new string(raw.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return normalized switch
        {
            "universitystudentselfcontrol" => UniversityStudentSelfControl,
            "k12teachercontrolled" => K12TeacherControlled,
            _ => fallback,
        };
    }

    private static bool TryGetProperty(JsonElement el, string name, out JsonElement value)
    {
        if (el.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }

        // The exact-name lookup runs first. The scan below then takes the first property, in
        // document order, whose name matches ignoring case.
        if (el.TryGetProperty(name, out value))
            return true;

        foreach (var property in el.EnumerateObject())
        {
            if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                continue;

            value = property.Value;
            return true;
        }

        value = default;
        return false;
    }
}
