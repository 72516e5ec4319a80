/*
 * Resets established IPv4 TCP connections whose remote port is 80 or 443, through the Windows IP
 * Helper API, when the web rules change while filtering is on. Tick builds a fingerprint string of
 * the web settings and does nothing while it matches the previous one. Because the stored
 * fingerprint starts as null, the first call always gets past that check. A missing native library
 * or entry point sets a flag that stops later attempts.
 */
using System.Runtime.InteropServices;
using LorviRio.Core.Contracts;

namespace LorviRio.Service;

/// <summary>Khi rule web đổi trong lúc lọc web bật: cắt các kết nối TCP đang mở tới cổng 80/443,
/// để trình duyệt kết nối lại qua DNS đã lọc thay vì giữ kết nối cũ tới trang vừa bị chặn.</summary>
public sealed class ConnectionKiller
{
    private const int AfInet = 2;
    private const int TcpTableBasicConnections = 1;
    /// <summary>
    /// MIB_TCP_STATE values: 5 is an established connection. SetTcpEntry only accepts 12 (delete
    /// TCB), which resets the connection.
    /// </summary>
    private const uint StateEstablished = 5;
    private const uint StateDeleteTcb = 12;

    [StructLayout(LayoutKind.Sequential)]
    private struct MibTcpRow
    {
        /// <summary>
        /// Field order follows MIB_TCPROW. The ports sit in network byte order in the low 16 bits.
        /// </summary>
        public uint State, LocalAddr, LocalPort, RemoteAddr, RemotePort;
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int af, int tableClass, uint reserved);

    [DllImport("iphlpapi.dll")]
    private static extern uint SetTcpEntry(ref MibTcpRow row);

    private readonly ILogger _log;
    private string? _lastRules;
    private bool _unavailable;

    public ConnectionKiller(ILogger log) { _log = log; }

    public void Tick(EnforcementConfig cfg)
    {
        string rules = string.Join("|", cfg.WebFilterMode, cfg.WebAllowlist,
            string.Join(",", cfg.WebBlockList), string.Join(",", cfg.WebAllowList), string.Join(",", cfg.BlockedCategories));
        if (rules == _lastRules) return;
        // The fingerprint is recorded before the filtering check. A rule change seen while
        // filtering is off therefore causes no cut later when filtering turns on with those same
        // rules.
        _lastRules = rules;
        if (_unavailable || !EnforcementWorker.IsFiltering(cfg)) return;
        try { _log.LogInformation("Đã cắt {N} kết nối web cũ (rule web đổi)", KillWebConnections()); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            _unavailable = true;
            _log.LogWarning("Không cắt được kết nối web cũ: máy không có iphlpapi ({Msg})", ex.Message);
        }
    }

    private static int KillWebConnections()
    {
        int size = 0;
        // With a null buffer this call only writes the required byte count into size.
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, AfInet, TcpTableBasicConnections, 0);
        IntPtr buf = Marshal.AllocHGlobal(size);
        try
        {
            // Any nonzero result, such as a buffer that became too small because the table grew
            // between the two calls, reports zero connections cut.
            if (GetExtendedTcpTable(buf, ref size, false, AfInet, TcpTableBasicConnections, 0) != 0) return 0;
            // The table is a 4-byte row count followed by the rows, hence the offset of 4 on the
            // next line.
            int count = Marshal.ReadInt32(buf), killed = 0, rowSize = Marshal.SizeOf<MibTcpRow>();
            for (int i = 0; i < count; i++)
            {
                var row = Marshal.PtrToStructure<MibTcpRow>(buf + 4 + i * rowSize);
                // Port 443 is 0x01BB, stored as 0xBB01. Swapping the low two bytes gives 0x01BB
                // again.
                int port = (int)(((row.RemotePort & 0xFF) << 8) | ((row.RemotePort >> 8) & 0xFF)); // network byte order
                if (row.State != StateEstablished || (port != 80 && port != 443)) continue;
                row.State = StateDeleteTcb;
                // A nonzero result, for example without administrator rights, is simply not
                // counted.
                if (SetTcpEntry(ref row) == 0) killed++;
            }
            return killed;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }
}
