using RenleVel.Core.Ai;
using RenleVel.Core.Logging;
using RenleVel.Core.Planning;
using RenleVel.Core.Security;

namespace RenleVel.Core.Workflow;

/// <summary>
/// 사용자의 승인을 받기 위해 확인 화면에 보여 줄 계획(PlanView).
/// </summary>
public sealed record PlanView
{
    /// <summary>요구에 대한 평가(종류).</summary>
    public PlanKind Kind { get; init; }

    /// <summary>수행할 작업 요약.</summary>
    public string Summary { get; init; } = "";

    /// <summary>파일 Backup·추가 미리보기.</summary>
    public IReadOnlyList<FilePreview> Files { get; init; } = Array.Empty<FilePreview>();

    /// <summary>Project 구성 Change 요약(예: "Overlay 경로 추가").</summary>
    public IReadOnlyList<string> ProjectChanges { get; init; } = Array.Empty<string>();

    /// <summary>참고 문서(서적 페이지·공식 문서).</summary>
    public IReadOnlyList<string> Citations { get; init; } = Array.Empty<string>();

    /// <summary>후속 확인 사항(예: "Local I/F Emulation 신호 확인").</summary>
    public string Verification { get; init; } = "";

    /// <summary>실패했을 때의 안전 단계.</summary>
    public string SafetyStep { get; init; } = "";

    /// <summary>경고(경계 위반 가능성 등).</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>계획의 개정 번호(최초 작성 1).</summary>
    public int Revision { get; init; } = 1;

    /// <summary>초안 검증 후 수정을 반복한 번호. 0은 재수정 없이 바로 확정되었다는 뜻.</summary>
    public int RepairAttempt { get; init; }

    /// <summary>수정 요청으로 재생성된 경우, 이전 개정에서 바뀐 부분의 한 줄씩 사람용 설명.</summary>
    public IReadOnlyList<string> ChangedSinceLast { get; init; } = Array.Empty<string>();

    /// <summary>이 작업으로 실제로 이루어지는 효과를 한 줄로 묶은 문장.</summary>
    public string EffectSentence { get; init; } = "";
}

/// <summary>계획에 대해 사용자가 고르는 결정(승인/거부/수정 요청).</summary>
public sealed record PlanDecision(PlanDecisionKind Kind, string? Text = null)
{
    public static PlanDecision Approve { get; } = new(PlanDecisionKind.Approve);
    public static PlanDecision Reject { get; } = new(PlanDecisionKind.Reject);

    public static PlanDecision RequestChanges(string text) => new(PlanDecisionKind.RequestChanges, text);
}

/// <summary>오류가 난 Backend 대신 고를 수 있는 다른 Backend 하나.</summary>
public sealed record BackendAlternative(
    string Id,
    string DisplayName,
    string Model,
    bool Usable,
    string Reason);

/// <summary>사용자에게 보일 Backend 오류 정보.</summary>
public sealed record BackendErrorInfo(
    string BackendId,
    string DisplayName,
    AiErrorKind Kind,
    string Message,
    bool IsLimit,
    IReadOnlyList<BackendAlternative> Alternatives)
{
    /// <summary>오류가 난 현재 Backend의 Model(없으면 빈 문자열).</summary>
    public string Model { get; init; } = "";

    /// <summary>이 오류 화면에서 현재와 다른 Model을 고를 수 있으면 true.</summary>
    public bool CanChangeModel { get; init; }

    /// <summary>현재가 아닌 다른 Model(CanChangeModel일 때만).</summary>
    public IReadOnlyList<string> OtherModels { get; init; } = Array.Empty<string>();
}

/// <summary>Backend 실패 시 계획서 결정과는 별도로, Backend 전환/Model 변경/다시 시도/취소만 고를 수 있는 선택.</summary>
public sealed record BackendErrorChoice(BackendErrorChoiceKind Kind, string? BackendId = null, string? Model = null)
{
    public static BackendErrorChoice Retry { get; } = new(BackendErrorChoiceKind.Retry);
    public static BackendErrorChoice Cancel { get; } = new(BackendErrorChoiceKind.Cancel);

    public static BackendErrorChoice Switch(string backendId) => new(BackendErrorChoiceKind.Switch, backendId);
    public static BackendErrorChoice ChangeModel(string model) => new(BackendErrorChoiceKind.ChangeModel, Model: model);
}

internal sealed class SessionContext
{
    public SessionContext(SessionLog log, SecretRedactor redactor, VendorCodeScrubber scrubber)
    {
        Log = log;
        Redactor = redactor;
        Scrubber = scrubber;
    }

    public SessionLog Log { get; }
    public SecretRedactor Redactor { get; }
    public VendorCodeScrubber Scrubber { get; }
}
