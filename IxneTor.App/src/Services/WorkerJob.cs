/*
 * Ties the scan worker's lifetime to this app by placing the worker process in an unnamed Win32
 * job set to kill on close. When the handle held here is disposed, or the app exits and the kernel
 * closes it, the system ends every process in the job. TryCreate returns null on any failure, so
 * the caller can carry on without containment.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace IxneTor.App.Services;

/// <summary>
/// Owns a Win32 kill-on-close Job for the scan worker. This is lifecycle containment, not a
/// security sandbox.
/// </summary>
internal sealed class WorkerJob : IDisposable
{
    private readonly SafeFileHandle _handle;
    public WorkerJob(SafeFileHandle handle) => _handle = handle;

    public static WorkerJob? TryCreate(Process process)
    {
        var handle = CreateJobObject(IntPtr.Zero, null);
        var limits = new ExtendedLimits { Basic = new BasicLimits { LimitFlags = 0x2000 /* KILL_ON_JOB_CLOSE */ } };
        // The three steps run in order and stop at the first failure; the size of the whole
        // extended structure is passed so the kernel can match it against the information class
        // requested.
        if (!handle.IsInvalid && SetInformationJobObject(handle, 9, ref limits, (uint)Marshal.SizeOf<ExtendedLimits>()) &&
            AssignProcessToJobObject(handle, process.Handle))
            return new WorkerJob(handle);
        // Closing the handle on failure keeps an unused job object from being left open.
        handle.Dispose();
        return null;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern SafeFileHandle CreateJobObject(IntPtr attributes, string? name);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetInformationJobObject(SafeFileHandle job, int infoClass, ref ExtendedLimits info, uint size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AssignProcessToJobObject(SafeFileHandle job, IntPtr process);

    // Interop mirrors only the documented fixed-layout limit structures.
    private struct BasicLimits { public long ProcessTime; public long JobTime; public uint LimitFlags; public nuint MinWorkingSet; public nuint MaxWorkingSet; public uint ActiveProcessLimit; public nuint Affinity; public uint PriorityClass; public uint SchedulingClass; }
    /// <summary>
    /// Field order and widths must match the native layout exactly; nuint stands in for
    /// pointer-sized fields, so the structure is correct in both 32- and 64-bit processes.
    /// </summary>
    private struct IoCounters { public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes; }
    private struct ExtendedLimits { public BasicLimits Basic; public IoCounters Io; public nuint ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory; }

    public void Dispose() => _handle.Dispose();
}
