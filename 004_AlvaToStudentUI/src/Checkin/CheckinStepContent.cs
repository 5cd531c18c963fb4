/*
 * Supplies the title and body the student sees for each check-in step and each display check
 * outcome, along with a list of words meant never to appear on screen. Both switch methods fall
 * back to a generic text for any value they do not list, so an unlisted step shows a waiting
 * message and an unlisted outcome shows the "could not check" text.
 */
namespace AlvaTo.Student.UI.Checkin;

/// <summary>학생 화면에 보일 제목·본문.</summary>
public sealed record CheckinStepText(string Title, string Body);

/// <summary>체크인 절차별 학생 화면 제목·본문.</summary>
public static class CheckinStepContent
{
    /// <summary>
    /// Any outcome other than Ok, Requesting or Blocked gets the text telling the student that the
    /// screen layout could not be checked and to carry on if no extra screen is in use.
    /// </summary>
    public static CheckinStepText ForDisplayCheck(DisplayCheckOutcome outcome) => outcome switch
    {
        DisplayCheckOutcome.Ok => new(
            "화면 확인 완료",
            "사용 중인 화면이 하나입니다.\n다음 단계로 넘어가 주세요."),
        DisplayCheckOutcome.Requesting => new(
            "연결된 화면을 정리해 주세요",
            "노트북이나 모니터가 하나만 연결되어 있어야 시험을 시작할 수 있습니다.\n추가로 연결된 화면의 케이블을 분리한 뒤 '다시 확인' 을 눌러 주세요."),
        DisplayCheckOutcome.Blocked => new(
            "아직 화면이 여러 개예요",
            "추가 화면이 그대로 연결되어 있습니다.\n케이블을 완전히 분리한 뒤 다시 확인해 주세요. 계속 어려우면 감독 선생님께 알려 주세요."),
        _ => new(
            "화면 상태를 확인하지 못했어요",
            "이 기기에서는 화면 구성을 확인할 수 없습니다.\n추가 화면을 쓰고 있지 않다면 그대로 진행해 주세요.")
    };

    /// <summary>화면에 보일 수 없는 단어.</summary>
    public static readonly IReadOnlyList<string> ForbiddenWords =
    [
        "수집", "감지", "모니터링", "baseline", "베이스라인", "감시"
    ];

    /// <summary>
    /// The Seat and ScreenShare bodies tell the student that the seat may be reassigned and that
    /// the screen is shared with the teacher. Edits here change what students are told about those
    /// steps.
    /// </summary>
    public static CheckinStepText For(CheckinStep step) => step switch
    {
        CheckinStep.Display => new("시험 환경을 먼저 확인할게요", "화면 환경을 확인하고 있어요…"),
        CheckinStep.Greeting => new("오늘 시험을 시작하기 전에", "본인 확인을 위해 환하게 한 장 찍어볼게요. 카메라 정면을 바라봐 주세요."),
        CheckinStep.Name => new("시험지에 들어갈 이름을 입력해 주세요", "천천히, 평소처럼 편하게 적어주시면 됩니다."),
        CheckinStep.School => new("학교와 반을 확인해 주세요", "바뀐 부분이 있으면 자유롭게 수정해 주세요."),
        CheckinStep.CameraWait => new("카메라를 연결하는 중이에요", "카메라에 얼굴이 잘 보이는지 확인해 주세요."),
        CheckinStep.Typing => new("타이핑 확인", "아래 문장을 그대로 입력해 주세요."),
        CheckinStep.Gaze => new("별 잡기 놀이 해볼까요", "머리는 가만히, 눈으로만 반짝이는 별을 따라가 주세요."),
        CheckinStep.HeadPose => new("정면 자세 확인", "화면 가운데 원에 얼굴을 맞추고 정면을 바라봐 주세요."),
        CheckinStep.Stylus => new("펜으로 한 번 써볼까요", "여기에 이름이나 아무 글자나 자유롭게 써보세요.\n펜이 없으시면 다음으로 넘어가 주세요."),
        CheckinStep.Voice => new("마이크를 확인할게요", "시작 버튼을 누른 뒤 5초 동안 조용히 있어 주세요."),
        CheckinStep.Seat => new("현재 나의 자리를 선택해 주세요", "여러 명이 같은 자리를 선택한 경우 다른 자리로 배정될 수 있어요."),
        CheckinStep.ScreenShare => new("마지막으로 화면만 공유해 주세요", "시험 중 화면이 선생님께 공유됩니다."),
        CheckinStep.Meditation => new("잠시 마음을 가다듬어요", "곧 시험이 시작됩니다."),
        CheckinStep.Completed => new("준비가 끝났습니다", "시험이 시작될 때까지 잠시 기다려 주세요."),
        _ => new("잠시만 기다려 주세요", "다음 단계를 준비하고 있습니다.")
    };
}
