using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace AlvaTo.Service.Guards.Network;

/// <summary>
/// 이미 ESTABLISHED 상태가 된 차단 대상 TCP 연결을 강제로 닫는 보조 도구.
/// WFP ALE_AUTH_CONNECT 필터는 새 연결만 차단할 수 있으므로, 잔존 연결은 이 클래스로 정리한다.
///
/// 근거:
/// - GetExtendedTcpTable: https://learn.microsoft.com/en-us/windows/win32/api/iphlpapi/nf-iphlpapi-getexttcptable
/// - SetTcpEntry: https://learn.microsoft.com/en-us/windows/win32/api/iphlpapi/nf-iphlpapi-settcpentry
/// - MIB_TCPROW_OWNER_PID: https://learn.microsoft.com/en-us/windows/win32/api/tcpmib/ns-tcpmib-mib_tcprow_owner_pid
/// </summary>
[SupportedOSPlatform("windows")]
public static class TcpConnectionKiller
{
    /// <summary>
    /// Setting a row to this state asks Windows to drop that connection.
    /// </summary>
    private const uint MIB_TCP_STATE_DELETE_TCB = 12;
    /// <summary>
    /// Only the IPv4 table is read, so IPv6 connections are never touched.
    /// </summary>
    private const uint AF_INET = 2;
    // TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL — owner PID를 포함한 IPv4 전체 연결 테이블
    // https://learn.microsoft.com/en-us/windows/win32/api/iprtrmib/ne-iprtrmib-tcp_table_class
    private const int TCP_TABLE_OWNER_PID_ALL = 5;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        IntPtr pTcpTable,
        ref uint pdwSize,
        [MarshalAs(UnmanagedType.Bool)] bool bOrder,
        uint ulAf,
        int TableClass,
        uint Reserved);

    [DllImport("iphlpapi.dll")]
    private static extern uint SetTcpEntry(ref MIB_TCPROW row);

    /// <summary>
    /// 지정한 IPv4 대상 IP에 대한 활성 TCP 연결을 모두 강제 종료한다.
    /// 반환값은 실제로 SetTcpEntry에 성공한 연결의 개수다.
    /// </summary>
    public static int KillConnectionsTo(IEnumerable<IPAddress> targetIps, Serilog.ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(targetIps);
        ArgumentNullException.ThrowIfNull(logger);

        var targetSet = new HashSet<uint>();
        foreach (IPAddress ip in targetIps)
        {
            // Only IPv4 targets are kept. With none, the table is not read at all.
            if (ip.AddressFamily != AddressFamily.InterNetwork)
            {
                continue;
            }

            byte[] ipBytes = ip.GetAddressBytes();
            targetSet.Add(BitConverter.ToUInt32(ipBytes, 0));
        }

        if (targetSet.Count == 0)
        {
            return 0;
        }

        return KillConnections(row => targetSet.Contains(row.dwRemoteAddr), logger, "ip-match");
    }

    /// <summary>
    /// 브라우저 프로세스 이름(chrome/msedge/firefox/opera/brave/whale/vivaldi/iexplore/webview2)에 해당하는 PID이면서
    /// 원격 포트 443(HTTPS)을 사용하는 활성 TCP 연결을 강제로 종료한다.
    /// 반환값은 실제로 SetTcpEntry에 성공한 연결 수다.
    /// </summary>
    public static int KillBrowserOutboundConnections(Serilog.ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        var browserNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "chrome", "msedge", "firefox", "opera", "brave", "whale", "vivaldi",
            "iexplore", "webview2"
        };

        // PID는 한 번의 호출 동안만 캐싱한다. 프로세스 이미지 이름 조회를
        // 반복하지 않기 위한 최적화다.
        var pidCache = new Dictionary<uint, bool>();

        bool IsBrowserPid(uint pid)
        {
            // PID 0 is never treated as a browser.
            if (pid == 0)
            {
                return false;
            }

            if (pidCache.TryGetValue(pid, out bool cached))
            {
                return cached;
            }

            bool isBrowser;
            try
            {
                // ProcessName has no ".exe" suffix, which matches the entries in browserNames.
                using var proc = System.Diagnostics.Process.GetProcessById((int)pid);
                isBrowser = browserNames.Contains(proc.ProcessName);
            }
            catch (Exception)
            {
                // 조회 실패는 해당 연결 하나의 건너뜀으로 처리한다.
                isBrowser = false;
            }

            // Negative results are cached too, so a PID is looked up at most once per call.
            pidCache[pid] = isBrowser;
            return isBrowser;
        }

        // dwRemotePort는 네트워크 바이트 순서로 저장되므로 443(0x01BB)은 하위 16비트에서 0xBB01로 읽힌다.
        return KillConnections(row => (row.dwRemotePort & 0xFFFFu) == HttpsPortNetworkOrder && IsBrowserPid(row.dwOwningPid), logger, "browser-pid-port443");
    }

    /// <summary>
    /// 원격 포트 443 = 0x01BB를 네트워크 바이트 순서로 저장한 값을 호스트 바이트 순서(x86)로 읽은 상수.
    /// </summary>
    private const uint HttpsPortNetworkOrder = 0xBB01u;

    private static int KillConnections(Func<MIB_TCPROW_OWNER_PID, bool> predicate, Serilog.ILogger logger, string label)
    {
        uint size = 0;
        // This first call only reports the needed size. A size of 0 means there is nothing to
        // read.
        _ = GetExtendedTcpTable(IntPtr.Zero, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
        if (size == 0)
        {
            return 0;
        }

        IntPtr buffer = Marshal.AllocHGlobal((int)size);
        int killed = 0;
        try
        {
            uint ret = GetExtendedTcpTable(buffer, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
            // If the table grew between the two calls, a nonzero code is logged and nothing is
            // killed.
            if (ret != 0)
            {
                logger.Warning("GetExtendedTcpTable failed 0x{Ret:X8} ({Label})", ret, label);
                return 0;
            }

            // The buffer starts with a 4-byte row count. Row i sits at 4 + i * 24, since each row
            // is six uints.
            int count = Marshal.ReadInt32(buffer);
            int rowSize = Marshal.SizeOf<MIB_TCPROW_OWNER_PID>();

            for (int i = 0; i < count; i++)
            {
                IntPtr cursor = IntPtr.Add(buffer, 4 + i * rowSize);
                MIB_TCPROW_OWNER_PID row = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(cursor);

                // Only established and close-wait connections are candidates.
                if (row.dwState is not (5u /*ESTABLISHED*/ or 8u /*CLOSE_WAIT*/))
                {
                    continue;
                }

                if (!predicate(row))
                {
                    continue;
                }

                // MIB_TCPROW has no PID field. The local and remote endpoints identify the
                // connection.
                var toDelete = new MIB_TCPROW
                {
                    dwState = MIB_TCP_STATE_DELETE_TCB,
                    dwLocalAddr = row.dwLocalAddr,
                    dwLocalPort = row.dwLocalPort,
                    dwRemoteAddr = row.dwRemoteAddr,
                    dwRemotePort = row.dwRemotePort
                };
                uint setRet = SetTcpEntry(ref toDelete);
                // Only successful deletions are counted. Failures are skipped without logging.
                if (setRet == 0)
                {
                    killed++;
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        return killed;
    }

    /// <summary>
    /// Field order and size must match the native row layout, since rows are marshalled by
    /// position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_TCPROW
    {
        public uint dwState;
        public uint dwLocalAddr;
        public uint dwLocalPort;
        public uint dwRemoteAddr;
        public uint dwRemotePort;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_TCPROW_OWNER_PID
    {
        public uint dwState;
        public uint dwLocalAddr;
        public uint dwLocalPort;
        public uint dwRemoteAddr;
        public uint dwRemotePort;
        public uint dwOwningPid;
    }
}
