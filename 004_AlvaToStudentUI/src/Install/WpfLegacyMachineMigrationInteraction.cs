/*
 * Handles the interactive side of removing a machine-wide legacy install in WPF: probing, asking
 * the user for consent, delegating elevated removal, cleaning current-user leftovers and showing
 * the outcome. Probe must run before RunCurrentUserCleanup, because the stored probe state selects
 * the cleanup path.
 */
using System;
using System.IO;
using System.Windows;

#nullable enable

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// When probe is omitted, WindowsLegacyMachineMigrationRuntime.ProbeInteractive is used.
/// </summary>
internal sealed class WpfLegacyMachineMigrationInteraction(Action existingUserInstallCleanup, Func<bool> nsisUserMetadataCleanup, Func<LegacyMachineProbe>? probe = null) : ILegacyMachineMigrationInteraction
{
    private readonly Action _existingUserInstallCleanup = existingUserInstallCleanup;
    private readonly Func<bool> _nsisUserMetadataCleanup = nsisUserMetadataCleanup;
    private readonly Func<LegacyMachineProbe>? _probe = probe;
    /// <summary>
    /// The result of the latest Probe call; RunCurrentUserCleanup throws while it is null.
    /// </summary>
    private LegacyMachineProbe? _lastProbe;

    public LegacyMachineProbe Probe()
    {
        _lastProbe = (_probe ?? WindowsLegacyMachineMigrationRuntime.ProbeInteractive)();
        return _lastProbe;
    }

    public bool ConfirmRemoval(LegacyMachineProbe candidate)
    {
        // No is the default answer, and only an explicit Yes returns true.
        return MessageBox.Show(ConfirmationText(candidate.IsRecovery), "포커스팡 구버전 정리", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    public LegacyMachineMigrationResult RunElevated() => LegacyMachineMigrationCoordinator.RunElevated();

    /// <summary>
    /// Only the Absent path runs the existing user-install cleanup; other states run just the
    /// metadata cleanup.
    /// </summary>
    public void RunCurrentUserCleanup()
    {
        if (_lastProbe is null)
        {
            throw new InvalidOperationException("Legacy detection is required before user cleanup.");
        }

        // If no machine legacy install is present (Absent), a failed metadata cleanup is only logged
        // and deferred. In any other state the same failure throws.
        if (_lastProbe.State == LegacyMachineProbeState.Absent)
        {
            // The existing user install is cleaned before the metadata cleanup runs.
            _existingUserInstallCleanup();
            if (!_nsisUserMetadataCleanup())
            {
                InstallHookLog.Write("legacy user metadata cleanup deferred; no machine legacy install is present");
            }
            return;
        }

        if (!_nsisUserMetadataCleanup())
        {
            throw new IOException("Some current-user legacy shortcuts or startup entries could not be cleaned.");
        }
    }

    public void Notify(LegacyMachineMigrationResult result)
    {
        // The outcome and detail are logged before the dialog shows; the icon is a warning
        // whenever the result is not Succeeded.
        InstallHookLog.Write($"legacy machine interactive result: {result.Outcome}: {result.Detail}");
        MessageBox.Show(ResultText(result.Outcome), "포커스팡 구버전 정리", MessageBoxButton.OK, result.Succeeded ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// The recovery flag only chooses the opening sentence; the rest of the text is fixed.
    /// </summary>
    internal static string ConfirmationText(bool recovery)
    {
        var lead = recovery
            ? "이전에 중단된 구버전 정리를 다시 시도할 수 있습니다."
            : "이 PC에 이전 포커스팡 학생앱(1.1.0.0)이 남아 있습니다.";
        return lead + "\n\n"
            + "구버전 앱을 먼저 닫아 주세요. 새 버전 설치가 확인된 경우에만 구버전 프로그램 파일과 설치 등록을 정리합니다.\n"
            + "구버전 설치 폴더의 알 수 없는 추가 파일·변경 파일과 공용 CEF 캐시는 보존합니다.\n\n"
            + "지금 정리할까요? 관리자 권한 승인이 필요할 수 있습니다.\n"
            + "아니요를 선택해도 새 포커스팡을 사용할 수 있으며, 다음 실행 때 다시 시도합니다.";
    }

    /// <summary>
    /// Removed and AlreadyAbsent both count as confirmed removal. Any outcome not listed falls through
    /// to the generic "partly left or unconfirmed" text.
    /// </summary>
    internal static string ResultText(LegacyMachineMigrationOutcome outcome) => outcome switch
    {
        LegacyMachineMigrationOutcome.Removed or LegacyMachineMigrationOutcome.AlreadyAbsent =>
            "구버전 프로그램 파일과 설치 등록의 제거를 확인했습니다.\n새 포커스팡을 실행합니다.",
        LegacyMachineMigrationOutcome.Deferred =>
            "구버전 정리를 보류했습니다.\n구버전 앱을 닫고 다른 설치·업데이트 또는 시험이 끝난 뒤 다시 실행해 주세요.\n관리자 승인을 취소했거나 재부팅이 필요한 경우에도 나중에 다시 시도할 수 있습니다.\n새 포커스팡은 계속 실행합니다.",
        LegacyMachineMigrationOutcome.Refused =>
            "구버전 설치 정보 또는 파일을 안전하게 확인하지 못해 자동 제거하지 않았습니다.\n지원 담당자에게 구버전 정리를 요청해 주세요.\n새 포커스팡은 계속 실행합니다.",
        _ => "구버전 흔적이 일부 남았거나 정리 완료를 확인하지 못했습니다.\n진행 중인 작업이 끝난 뒤 다시 실행해 주세요. 추가·변경 파일은 자동 삭제하지 않습니다.\n새 포커스팡은 계속 실행합니다."
    };
}
