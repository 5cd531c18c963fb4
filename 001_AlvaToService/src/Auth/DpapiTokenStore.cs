using System.Security.Cryptography;
using System.Text;
using Serilog;

namespace AlvaTo.Service.Auth;

/// <summary>
/// ITokenStore 의 Windows DPAPI (CurrentUser scope) 구현.
/// 백서 5.18: DPAPI는 '다른 사용자 접근' 위협만 방어; 동일 계정 안에서는 명시적
/// 저장·조회 시 평문 직접 접근 가능. 현재 활성 로그인 토큰은 CurrentUser 스코프로 보호한다.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiTokenStore : ITokenStore, IDisposable
{
    private readonly string _path;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private bool _disposed;

    public DpapiTokenStore(ILogger logger, string? pathOverride = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _path = pathOverride ?? DefaultPath();
    }

    public static string DefaultPath()
    {
        // Service runs as LocalSystem; LOCALAPPDATA for LocalSystem resolves to
        // C:\Windows\System32\config\systemprofile\AppData\Local. To land in a user-readable
        // location we use the machine-wide ProgramData path. Token is still DPAPI
        // CurrentUser-bound, so ProgramData is safe.
        var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var dir = Path.Combine(baseDir, "AlvaTo");
        DpapiValvaNorAuthContextStore.EnsureSecureDirectory(dir);
        return Path.Combine(dir, "token.bin");
    }

    public async Task SetAsync(string? token, CancellationToken ct)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A null or empty token deletes the file instead of storing it; ClearAsync relies on
            // this.
            if (string.IsNullOrEmpty(token))
            {
                if (File.Exists(_path)) File.Delete(_path);
                return;
            }

            var plain = Encoding.UTF8.GetBytes(token);
            // No entropy is used, so adding some later would make existing files unreadable.
            var cipher = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);

            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // Written in place without a temp file. A partially written file fails decryption on
            // the next read and is deleted there.
            await File.WriteAllBytesAsync(_path, cipher, ct).ConfigureAwait(false);
            _logger.Information("토큰 저장됨 ({Bytes} bytes 암호문, path={Path})", cipher.Length, _path);
        }
        finally { _lock.Release(); }
    }

    public async Task<string?> GetAsync(CancellationToken ct)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!File.Exists(_path)) return null;

            byte[] cipher = await File.ReadAllBytesAsync(_path, ct).ConfigureAwait(false);

            try
            {
                var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch (CryptographicException ex)
            {
                // 다른 사용자/플랫폼이 만든 파일이거나 손상 → 폐기하고 null 반환 → 재로그인 유도
                _logger.Warning(ex, "토큰 복호화 실패 — 파일 삭제 후 재로그인 필요");
                // Only an IOException from the delete is swallowed; null is returned either way.
                try { File.Delete(_path); } catch (IOException) { }
                return null;
            }
        }
        finally { _lock.Release(); }
    }

    public Task ClearAsync(CancellationToken ct) => SetAsync(null, ct);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _lock.Dispose();
    }
}
