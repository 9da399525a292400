/*
 * Reads the IPv4 TCP table with owning process ids in two calls: the first, with no buffer, learns
 * the needed size and the second fills the buffer. Any unexpected status, size or row count yields
 * false.
 */
using System.Runtime.InteropServices;

namespace IxneTor.App.Services;

/// <summary>Checks whether a process owns an IPv4 loopback TCP listener on a port.</summary>
internal static class LoopbackOwner
{
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family,
        int tableClass, uint reserved);

    public static bool IsOwned(int port, int processId)
    {
        if (port is < 1 or > 65535 || processId <= 0) return false;
        int size = 0;
        if (GetExtendedTcpTable(IntPtr.Zero, ref size, false, 2, 3, 0) != 122 || size < 4 || size > 16_000_000)
            return false;
        IntPtr buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedTcpTable(buffer, ref size, false, 2, 3, 0) != 0) return false;
            int rows = Marshal.ReadInt32(buffer);
            // Rows are 24 bytes each after a 4-byte count; this check keeps every read inside the
            // buffer.
            if (rows < 0 || 4L + rows * 24L > size) return false;
            for (int index = 0; index < rows; index++)
            {
                IntPtr row = buffer + 4 + index * 24;
                int raw = Marshal.ReadInt32(row, 8);
                // The port sits in network byte order in the low two bytes: for port 8080
                // (0x1F90), the raw low byte is 0x1F and the next is 0x90, and the swap rebuilds
                // 0x1F90.
                int rowPort = ((raw & 0xff) << 8) | ((raw >> 8) & 0xff);
                if (rowPort == port && Marshal.ReadInt32(row, 20) == processId
                    && Marshal.ReadInt32(row) == 2 && Marshal.ReadInt32(row, 4) == 0x0100007F)
                    return true;
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
        return false;
    }
}
