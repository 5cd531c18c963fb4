using AlvaTo.Common.Checkin;

namespace AlvaTo.Student.UI.Checkin;

/// <summary>
/// CheckinWindow의 IPC 체크인 포트 필드.
/// </summary>
public partial class CheckinWindow
{
    // 서비스 pipe로 체크인 명령을 보낸다 — BindCheckin에서 만들어진다.
    private IpcCheckinPort? _checkinPort;
}
