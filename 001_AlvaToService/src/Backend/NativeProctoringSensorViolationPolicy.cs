/*
 * Turns a native sensor notification, given as a method name and a JSON payload, into a violation
 * record. TryCreate dispatches on the method name to one factory per guard. Each factory reads the
 * payload fields it needs and builds an anonymous detail object holding a message code, message
 * parameters, an English message and the guard source, then pairs that detail with a detection
 * type. Unknown methods and unmapped hotkeys yield null, which callers receive as no violation.
 */
using System.Text.Json;

namespace AlvaTo.Service.Backend;

internal static class NativeProctoringSensorViolationPolicy
{
    /// <summary>
    /// Detection type and guard source constants come in pairs per guard; the hotkey and input
    /// guards take their detection types from MapHotkeyDetectionType and a literal instead.
    /// </summary>
    private const string DisplayDetectionType = "DUAL_MONITOR_DETECTED";
    private const string DisplayGuardSource = "windows_native.display_guard";
    private const string UsbDetectionType = "USB_CONNECTED";
    private const string UsbGuardSource = "windows_native.usb_guard";
    private const string ClipboardDetectionType = "CLIPBOARD_BLOCKED";
    private const string ClipboardGuardSource = "windows_native.clipboard_guard";
    private const string RemoteControlDetectionType = "REMOTE_DESKTOP_DETECTED";
    private const string RemoteControlGuardSource = "windows_native.remote_control_guard";
    private const string VirtualCameraDetectionType = "VIRTUAL_CAMERA_DETECTED";
    private const string VirtualCameraGuardSource = "windows_native.virtual_camera_guard";
    private const string HotkeyGuardSource = "windows_native.hotkey_guard";
    private const string InputGuardSource = "windows_native.input_guard";

    /// <summary>
    /// Null comes back for any method not listed here and also when the hotkey factory declines the
    /// event; the USB, remote-control and virtual-camera cases never read the payload.
    /// </summary>
    public static NativeProctoringSensorViolation? TryCreate(string method, JsonElement payload)
    {
        return method switch
        {
            "display.multiMonitorBlocked" => CreateDisplayViolation(payload),
            "usb.deviceInsertedBlocked" => CreateUsbViolation(),
            "clipboard.blockedInStrict" => CreateClipboardViolation(payload),
            "block.remoteControlDetected" => CreateRemoteControlViolation(),
            "block.virtualCameraDetected" => CreateVirtualCameraViolation(),
            "hotkey.observed" => CreateHotkeyViolation(payload),
            "input.keyBlocked" => CreateInputKeyBlockedViolation(payload),
            _ => null
        };
    }

    private static NativeProctoringSensorViolation CreateDisplayViolation(JsonElement payload)
    {
        // A missing monitorCount becomes 0 and selects the generic multiple-displays wording, as
        // do negative counts; a count of 3 gives code native.display.active_count and "Detected 3
        // active displays during proctoring."
        var monitorCount = JsonPayloadFieldReader.TryGetInt32(payload, "monitorCount") ?? 0;
        var detail = new
        {
            code = monitorCount > 0 ? "native.display.active_count" : "native.display.multiple_connected",
            messageParams = new { monitorCount },
            message = monitorCount > 0
                ? $"Detected {monitorCount} active displays during proctoring."
                : "Detected multiple displays during proctoring.",
            monitorCount,
            source = DisplayGuardSource
        };
        return new NativeProctoringSensorViolation(DisplayDetectionType, DisplayGuardSource, detail);
    }

    private static NativeProctoringSensorViolation CreateUsbViolation()
    {
        // The payload is not read, so the label is always this fixed text, placed both in
        // messageParams and as a top-level field.
        var deviceLabel = "USB device";
        var detail = new
        {
            code = "native.usb.connected",
            messageParams = new { deviceLabel },
            message = "USB device insertion was observed during proctoring.",
            deviceLabel,
            source = UsbGuardSource
        };
        return new NativeProctoringSensorViolation(UsbDetectionType, UsbGuardSource, detail);
    }

    private static NativeProctoringSensorViolation CreateClipboardViolation(JsonElement payload)
    {
        // contentLength stays null when absent and is passed through unchanged; kind falls back to
        // "Unknown" through the normalizer.
        var contentLength = JsonPayloadFieldReader.TryGetInt32(payload, "contentLength");
        var kind = ProctoringOperatorFacingTextPolicy.NormalizeNativeSensorDetailText(
            JsonPayloadFieldReader.TryGetScalarString(payload, "kind"),
            "Unknown");
        var detail = new
        {
            code = "native.clipboard.updated",
            messageParams = new { kind },
            message = "Clipboard update was observed during strict proctoring.",
            kind,
            contentLength,
            source = ClipboardGuardSource
        };
        return new NativeProctoringSensorViolation(ClipboardDetectionType, ClipboardGuardSource, detail);
    }

    private static NativeProctoringSensorViolation CreateRemoteControlViolation()
    {
        // The same label is exposed as kind in messageParams but as target in the detail itself.
        const string targetLabel = "remote control session";
        var detail = new
        {
            code = "native.remote_control.observed",
            messageParams = new { kind = targetLabel },
            message = "Remote-control signal was observed during proctoring.",
            target = targetLabel,
            source = RemoteControlGuardSource
        };
        return new NativeProctoringSensorViolation(RemoteControlDetectionType, RemoteControlGuardSource, detail);
    }

    private static NativeProctoringSensorViolation CreateVirtualCameraViolation()
    {
        const string deviceLabel = "virtual camera";
        var detail = new
        {
            code = "native.virtual_camera.observed",
            messageParams = new { device = deviceLabel },
            message = "Virtual camera driver was observed during proctoring.",
            device = deviceLabel,
            source = VirtualCameraGuardSource
        };
        return new NativeProctoringSensorViolation(VirtualCameraDetectionType, VirtualCameraGuardSource, detail);
    }

    private static NativeProctoringSensorViolation? CreateHotkeyViolation(JsonElement payload)
    {
        // Normalization runs before mapping, so MapHotkeyDetectionType compares against the
        // normalized text; a missing hotkey becomes "Unknown", which maps to nothing.
        var hotkey = ProctoringOperatorFacingTextPolicy.NormalizeNativeSensorDetailText(
            JsonPayloadFieldReader.TryGetScalarString(payload, "hotkey"),
            "Unknown");
        var totalCount = JsonPayloadFieldReader.TryGetInt32(payload, "totalCount");
        var detectionType = MapHotkeyDetectionType(hotkey);
        // Any hotkey outside the mapping produces no violation at all, even though totalCount has
        // already been read.
        if (detectionType == null) return null;

        var detail = new
        {
            code = "native.hotkey.observed",
            messageParams = new { hotkey },
            message = $"Keyboard shortcut was observed during proctoring: {hotkey}.",
            hotkey,
            totalCount,
            source = HotkeyGuardSource
        };
        return new NativeProctoringSensorViolation(detectionType, HotkeyGuardSource, detail);
    }

    private static NativeProctoringSensorViolation CreateInputKeyBlockedViolation(JsonElement payload)
    {
        var virtualKey = JsonPayloadFieldReader.TryGetInt32(payload, "virtualKey");
        // Comparing with true treats a missing or unreadable flag as not pressed.
        var shiftDown = JsonPayloadFieldReader.TryGetBoolean(payload, "shiftDown") == true;
        var ctrlDown = JsonPayloadFieldReader.TryGetBoolean(payload, "ctrlDown") == true;
        var altDown = JsonPayloadFieldReader.TryGetBoolean(payload, "altDown") == true;
        var winDown = JsonPayloadFieldReader.TryGetBoolean(payload, "winDown") == true;
        var keyChord = FormatBlockedKeyChord(virtualKey, shiftDown, ctrlDown, altDown, winDown);
        var detail = new
        {
            code = "native.key_input.blocked",
            messageParams = new { keyChord },
            message = $"Blocked native key input during strict proctoring: {keyChord}.",
            keyChord,
            source = InputGuardSource
        };
        // Unlike the hotkey path, every blocked key yields a violation, always with this fixed
        // detection type.
        return new NativeProctoringSensorViolation("KEYBOARD_SHORTCUT_BLOCKED", InputGuardSource, detail);
    }

    /// <summary>
    /// Three screenshot shortcuts collapse into one detection type; matching is exact on the
    /// normalized name.
    /// </summary>
    private static string? MapHotkeyDetectionType(string hotkey)
    {
        return hotkey switch
        {
            "PrintScreen" or "WinPrintScreen" or "WinShiftS" => "SCREENSHOT_ATTEMPT",
            "CtrlC" => "CLIPBOARD_COPY",
            "CtrlV" => "CLIPBOARD_PASTE",
            "AltF4" => "EXIT_ATTEMPT",
            _ => null
        };
    }

    /// <summary>
    /// Modifiers are emitted in the fixed order Ctrl, Alt, Shift, Win, and the key name always
    /// comes last; with ctrlDown, shiftDown and virtualKey 0x53 the result is "Ctrl+Shift+S", and
    /// with no modifiers and no key it is just "Unknown".
    /// </summary>
    private static string FormatBlockedKeyChord(
        int? virtualKey,
        bool shiftDown,
        bool ctrlDown,
        bool altDown,
        bool winDown)
    {
        // The capacity covers at most four modifiers plus the key.
        var parts = new List<string>(5);
        if (ctrlDown) parts.Add("Ctrl");
        if (altDown) parts.Add("Alt");
        if (shiftDown) parts.Add("Shift");
        if (winDown) parts.Add("Win");
        parts.Add(FormatVirtualKey(virtualKey));
        return string.Join("+", parts);
    }

    private static string FormatVirtualKey(int? virtualKey)
    {
        // A missing virtual key is reported as "Unknown" rather than failing the chord.
        if (virtualKey is not { } value) return "Unknown";

        // Only the listed codes get names; any other value is shown as uppercase hex padded to two
        // digits, so 0x41 becomes "VK_0x41", and values above 0xFF print more digits.
        return value switch
        {
            0x09 => "Tab",
            0x1B => "Esc",
            0x25 => "Left",
            0x27 => "Right",
            0x2C => "PrintScreen",
            0x44 => "D",
            0x45 => "E",
            0x49 => "I",
            0x4C => "L",
            0x52 => "R",
            0x53 => "S",
            0x73 => "F4",
            0x78 => "F9",
            0x5B => "LWin",
            0x5C => "RWin",
            _ => $"VK_0x{value:X2}"
        };
    }
}

/// <summary>
/// Detail is typed as object so each factory can attach its own anonymous shape; every factory sets
/// its source field equal to Source.
/// </summary>
internal sealed record NativeProctoringSensorViolation(
    string DetectionType,
    string Source,
    object Detail);
