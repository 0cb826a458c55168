/*
 * Lists the ids of processes in one POSIX session. It asks libproc for every process id, then
 * keeps those whose session id, read through PosixProcessSignals, matches.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Taldenix.Agent.Host.Infrastructure;

[SupportedOSPlatform("macos")]
public sealed class MacOsProcessTable : IProcessTable
{
    private const uint AllProcessIds = 1;

    public IReadOnlyList<int> InSession(int sessionId)
    {
        // A null buffer asks only for the number of bytes needed.
        var needed = ListProcessIds(AllProcessIds, 0, null, 0);
        if (needed <= 0) throw new IOException("Could not enumerate owned process session.");
        while (true)
        {
            // needed is in bytes, so it is divided by 4 to count ints, with 128 spare slots; 4000
            // bytes gives 1128 ints.
            var buffer = new int[needed / 4 + 128];
            var found = ListProcessIds(
                AllProcessIds, 0, buffer, buffer.Length * sizeof(int));
            if (found <= 0)
            {
                throw new IOException("Could not enumerate owned process session.");
            }
            // A result that fills the buffer may be truncated, so the loop retries with more room.
            // A full 4512-byte buffer grows to 1256 ints on the next pass.
            if (found < buffer.Length * sizeof(int))
            {
                var processIds = new List<int>();
                foreach (var processId in buffer.AsSpan(0, found / sizeof(int)))
                {
                    if (processId > 0 && PosixProcessSignals.ReadSessionId(processId) == sessionId)
                        processIds.Add(processId);
                }
                return processIds;
            }
            needed = buffer.Length * sizeof(int);
        }
    }

    [DllImport("/usr/lib/libproc.dylib", EntryPoint = "proc_listpids", SetLastError = true)]
    private static extern int ListProcessIds(
        uint type, uint typeInfo, [Out] int[]? buffer, int bufferSize);
}
