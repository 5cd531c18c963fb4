// 책임: Windows Named Pipe 클라이언트가 Interactive SID 멤버인지 검사.
//   - 서버 DACL: SYSTEM(Full) + Interactive SID(Read|Write) — Administrator 제거.
//   - 연결 후: NamedPipeServerStream.RunAsClient 로 impersonation context 획득해
//     WindowsIdentity.GetCurrent() 로 클라이언트 User SID 를 조회 → Interactive SID 멤버십 검사.
//   - 로컬 개발: ALVATO_IPC_DEV_BYPASS=1 환경에서 SID 검사 건너뜀.

using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace AlvaTo.Service.Ipc;

/// <summary>
/// Named Pipe 보안 정책 — 로컬 로그온 세션(Interactive SID) 검사.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsLogonSidSecurityPolicy : ILocalIpcSecurityPolicy
{
    /// <inheritdoc />
    public PipeSecurity BuildServerSecurity()
    {
        // Only two allow entries are added, so a caller matching neither SID gets no access from
        // this DACL.
        var pipeSecurity = new PipeSecurity();

        // SYSTEM: Service 프로세스 본인 — 파이프 소유자. Full Control.
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        // Interactive SID (S-1-5-4): 로컬 로그온 세션 — Administrator SID 대신(역할 대신 SID 단위).
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadData
                | PipeAccessRights.WriteData
                | PipeAccessRights.ReadExtendedAttributes
                | PipeAccessRights.WriteExtendedAttributes
                | PipeAccessRights.ReadAttributes
                | PipeAccessRights.WriteAttributes
                | PipeAccessRights.ReadPermissions,
            AccessControlType.Allow));

        return pipeSecurity;
    }

    /// <inheritdoc />
    public Task<bool> AuthorizeClientAsync(NamedPipeServerStream serverEnd, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(serverEnd);

        // 로컬 개발 바이패스 — ALVATO_IPC_DEV_BYPASS=1
        var bypass = Environment.GetEnvironmentVariable("ALVATO_IPC_DEV_BYPASS");
        // Only the exact value "1" enables the bypass; "true" or " 1" do not.
        if (string.Equals(bypass, "1", StringComparison.Ordinal))
            return Task.FromResult(true);

        // Starts false so that every path that does not reach the final assignment denies.
        bool allowed = false;

        try
        {
            // Impersonation context 에서 클라이언트 SID 조회.
            serverEnd.RunAsClient(() =>
            {
                // Inside RunAsClient this is the impersonated client's identity, not the service
                // account.
                using var identity = WindowsIdentity.GetCurrent();
                if (identity.User is null)
                {
                    // SID 조회 실패 → 거부
                    return;
                }

                var callerSid = identity.User;
                // Interactive SID (S-1-5-4) 멤버십 검사.
                var interactiveSid = new SecurityIdentifier(WellKnownSidType.InteractiveSid, null);
                var localSystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

                // SYSTEM(Service 자체)은 항상 허용; 그 외에는 Interactive 멤버십 필수.
                var isLocalSystem = callerSid.Equals(localSystemSid);
                // SYSTEM passes on its own SID. Any other caller needs the Interactive group in
                // its token, and a null group list denies.
                var isInteractiveMember = isLocalSystem
                    || (identity.Groups?.Contains(interactiveSid) ?? false);

                allowed = isInteractiveMember;
            });
        }
        catch (Exception)
        {
            // RunAsClient 실패 — 인증 실패 시 거부(fail-closed).
            allowed = false;
        }

        return Task.FromResult(allowed);
    }
}
