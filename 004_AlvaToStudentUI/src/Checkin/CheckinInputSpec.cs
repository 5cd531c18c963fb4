namespace AlvaTo.Student.UI.Checkin;

/// <summary>
/// 단계별 질문 UI가 사용하는 입력칸 구성.
/// </summary>
public sealed record CheckinInputSpec(
    bool ShowPrimary,
    string PrimaryPlaceholder,
    bool ShowSecondary,
    string SecondaryPlaceholder);
