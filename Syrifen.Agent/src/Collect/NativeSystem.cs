using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Syrifen.Agent.Collect;

/// One read is a snapshot, not a rate — there is no second reading to subtract, so anything that was a ratio of two samples becomes
/// a cumulative total, and is labelled as one.
internal sealed class ProcRow
{
    public int Pid;
    public int ParentPid;
    public string Name = string.Empty;
    public int SessionId;
    public int Threads;
    public int Handles;
    public long PrivateWorkingSet;
    public long WorkingSet;
    /// <summary>
    /// Kernel plus user time, in the units the kernel reports. It is a cumulative total since the
    /// process started, not a percentage.
    /// </summary>
    public long CpuTime;
    /// <summary>
    /// Read, write and other transfer bytes added together. The total is cumulative, so for a live
    /// process it only grows.
    /// </summary>
    public long IoBytes;
    /// <summary>
    /// The kernel's creation timestamp. Paired with Pid, it keys the image-path cache.
    /// </summary>
    public long CreateTime;
}

/// <summary>
/// Host facts read directly from Windows APIs. A failed OS call yields null, so the caller reports
/// nothing rather than a wrong figure.
/// </summary>
internal static class NativeSystem
{
    private const int SystemProcessInformation = 5;
    private const int StatusInfoLengthMismatch = unchecked((int)0xC0000004);
    private const int ProcessQueryLimitedInformation = 0x1000;
    /// <summary>
    /// Starting buffer size. It is raised after each successful read and capped at 16 MiB, and it
    /// never shrinks.
    /// </summary>
    private static int _bufferHint = 512 * 1024;

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int infoClass, IntPtr buffer, int length, out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(int access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool GetPerformanceInfo(out PERFORMANCE_INFORMATION info, int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformation(IntPtr buffer, ref uint returnLength);

    [DllImport("powrprof.dll")]
    private static extern uint CallNtPowerInformation(int level, IntPtr input, int inputLength, IntPtr output, int outputLength);

    /// <summary>Every process on the host, or null when the call will not come together within a few doublings.</summary>
    public static List<ProcRow>? Processes()
    {
        var size = _bufferHint;
        // Six tries are allowed because the process list can grow between the size report and the
        // next call.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                var status = NtQuerySystemInformation(SystemProcessInformation, buffer, size, out var needed);
                if (status == StatusInfoLengthMismatch)
                {
                    // Grow to at least double, and to at least 128 KiB past what the kernel asked
                    // for. Example: 512 KiB with 600 KiB needed becomes 1 MiB.
                    size = Math.Max(size * 2, needed + 128 * 1024);
                    continue;
                }

                // Any other failing status gives null rather than a partial list.
                if (status != 0)
                {
                    return null;
                }

                // Remember the size that worked so the next sample is one call instead of three.
                _bufferHint = Math.Max(_bufferHint, Math.Min(size, 16 * 1024 * 1024));
                // Parsing has to finish before the finally frees the buffer, because the image
                // names are copied out of it here.
                return Parse(buffer, size);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        return null;
    }

    private static List<ProcRow> Parse(IntPtr buffer, int size)
    {
        var rows = new List<ProcRow>(512);
        long offset = 0;
        // Offsets come from the buffer itself, so stop if one points outside the allocated bytes.
        while (offset >= 0 && offset < size)
        {
            // Only the fixed header is read. The per-thread entries that follow each record are
            // stepped over by NextEntryOffset.
            var info = Marshal.PtrToStructure<SYSTEM_PROCESS_INFORMATION>(new IntPtr(buffer.ToInt64() + offset));
            var pid = (int)info.UniqueProcessId.ToInt64();
            string name;
            if (pid == 0)
            {
                // PID 0 carries no image name; it is the Idle process, whose CpuTime is Windows' idle counter.
                name = "Idle";
            }
            else if (info.ImageName.Buffer == IntPtr.Zero || info.ImageName.Length == 0)
            {
                // PID 4 with no name is labelled System. Any other nameless entry is named by its
                // PID.
                name = pid == 4 ? "System" : "pid " + pid;
            }
            else
            {
                // Length is in bytes, so it is halved to get UTF-16 characters.
                name = ShortName(Marshal.PtrToStringUni(info.ImageName.Buffer, info.ImageName.Length / 2));
            }

            rows.Add(new ProcRow
            {
                Pid = pid,
                ParentPid = (int)info.InheritedFromUniqueProcessId.ToInt64(),
                Name = name,
                SessionId = (int)info.SessionId,
                Threads = (int)info.NumberOfThreads,
                Handles = (int)info.HandleCount,
                PrivateWorkingSet = info.WorkingSetPrivateSize,
                WorkingSet = (long)info.WorkingSetSize.ToUInt64(),
                CpuTime = info.KernelTime + info.UserTime,
                IoBytes = info.ReadTransferCount + info.WriteTransferCount + info.OtherTransferCount,
                CreateTime = info.CreateTime
            });

            // A zero next offset marks the last entry.
            if (info.NextEntryOffset == 0)
            {
                break;
            }

            offset += info.NextEntryOffset;
        }

        return rows;
    }

    /// <summary>
    /// Keeps the last path segment and drops a trailing .exe, ignoring case. Example:
    /// C:\Tools\Notepad.EXE gives Notepad. Other extensions are kept.
    /// </summary>
    private static string ShortName(string image)
    {
        var slash = image.LastIndexOf('\\');
        if (slash >= 0)
        {
            image = image[(slash + 1)..];
        }

        return image.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? image[..^4] : image;
    }

    /// <summary>The full image path for one process, or null when it has gone or cannot be opened. Paths are kept, keyed by PID and
    /// creation time, because re-opening the same processes a thousand times an hour is how a collector turns itself into the
    /// problem it was installed to find. Cleared as a whole when it passes 4096 entries: this set changes slowly and there is no
    /// point managing an eviction order for it.</summary>
    public static string? ImagePath(int pid, long createTime)
    {
        if (pid <= 4)
        {
            return null; // Idle and the System session have no image, and opening them only earns an access-denied.
        }

        // The lock covers only the lookup and the store. OpenProcess runs outside it, so a slow
        // open does not stall other callers.
        lock (PathGate)
        {
            if (PathCache.TryGetValue((pid, createTime), out var cached))
            {
                return cached;
            }
        }

        string? path = null;
        // Limited-query access is all that is asked for when reading the image name.
        var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process != IntPtr.Zero)
        {
            try
            {
                var buffer = new StringBuilder(1024); // MAX_PATH is 260, but extended-length paths are legal.
                // Goes in as the buffer size in characters and comes back as the number of
                // characters written.
                var length = buffer.Capacity;
                if (QueryFullProcessImageName(process, 0, buffer, ref length))
                {
                    path = buffer.ToString(0, length);
                }
            }
            finally
            {
                CloseHandle(process);
            }
        }

        // A null result is cached too. A process that cannot be opened is not retried until the
        // cache clears or the PID reappears with a new creation time.
        lock (PathGate)
        {
            if (PathCache.Count > 4096)
            {
                PathCache.Clear();
            }

            PathCache[(pid, createTime)] = path;
        }

        return path;
    }

    /// <summary>The product description the file itself carries, or null when there is no file or no description. Reading a PE version
    /// block is a synchronous filesystem and image-section operation and this runs on the collection path, so the result — including
    /// the null — is cached by path.</summary>
    public static string? Description(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        // Both caches are guarded by this one lock.
        lock (PathGate)
        {
            if (DescriptionCache.TryGetValue(path, out var cached))
            {
                return cached;
            }
        }

        string? description = null;
        try
        {
            var text = FileVersionInfo.GetVersionInfo(path).FileDescription?.Trim();
            if (!string.IsNullOrEmpty(text))
            {
                description = text.Length > 120 ? text[..120] : text; // Some installers put a licence sentence here.
            }
        }
        catch
        {
            // A file that cannot be read has no version block the OS will lend us either; null is the honest answer.
        }

        lock (PathGate)
        {
            if (DescriptionCache.Count > 4096)
            {
                DescriptionCache.Clear();
            }

            DescriptionCache[path] = description;
        }

        return description;
    }

    public sealed class PerfInfo
    {
        public long CommitTotal;
        public long CommitLimit;
        public long PhysicalTotal;
        public long PhysicalAvailable;
        public long SystemCache;
        public long KernelPaged;
        public long KernelNonpaged;
        public int Handles;
        public int Processes;
        public int Threads;
    }

    /// <summary>Commit, memory and the host-wide kernel paged and non-paged pools, in bytes, plus the handle/process/thread census the
    /// same call returns. The memory figures arrive in pages and are multiplied by the page size. Null if the call fails.</summary>
    public static PerfInfo? Performance()
    {
        try
        {
            var size = Marshal.SizeOf<PERFORMANCE_INFORMATION>();
            if (!GetPerformanceInfo(out var value, size)) return null;
            // The local function captures page by reference, so the fallback below still applies
            // to every figure it computes.
            var page = (long)value.PageSize.ToUInt64();
            // Pages times page size. Example: 2,097,152 pages at 4096 bytes is 8 GiB.
            long Bytes(nuint v) => (long)v.ToUInt64() * page;
            if (page <= 0) page = 4096;
            return new PerfInfo
            {
                CommitTotal = Bytes(value.CommitTotal), CommitLimit = Bytes(value.CommitLimit),
                PhysicalTotal = Bytes(value.PhysicalTotal), PhysicalAvailable = Bytes(value.PhysicalAvailable), SystemCache = Bytes(value.SystemCache),
                KernelPaged = Bytes(value.KernelPaged), KernelNonpaged = Bytes(value.KernelNonpaged),
                Handles = (int)value.HandleCount, Processes = (int)value.ProcessCount, Threads = (int)value.ThreadCount
            };
        }
        catch { return null; }
    }

    public sealed class Topology
    {
        public int  Sockets;
        public int  Cores;
        public int  Logical;
        public long? L1;
        public long? L2;
        public long? L3;
    }

    /// <summary>Socket, core and logical-processor counts with cache totals, from GetLogicalProcessorInformation. A cache level that
    /// is not reported stays null rather than zero. Null on failure and the caller reports no topology rather than a wrong one.</summary>
    public static Topology? CpuTopology()
    {
        uint size = 0;
        // The first call, with no buffer, only reports the size needed. Zero leaves nothing to
        // allocate.
        GetLogicalProcessorInformation(IntPtr.Zero, ref size);
        if (size == 0) return null;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (!GetLogicalProcessorInformation(buffer, ref size)) return null;
            // Each entry is a pointer-sized mask, then a 32-bit relationship padded to pointer
            // size, then a 16-byte union. That is 32 bytes per entry on 64-bit and 24 on 32-bit.
            var slot = IntPtr.Size == 8 ? 16 : 8;
            var stride = slot + 16;
            var n = (int)size / stride;
            var t = new Topology();
            long l1 = 0, l2 = 0, l3 = 0;
            for (var i = 0; i < n; i++)
            {
                var p = new IntPtr(buffer.ToInt64() + (long)i * stride);
                var mask = IntPtr.Size == 8 ? (ulong)Marshal.ReadInt64(p) : (uint)Marshal.ReadInt32(p);
                var rel = Marshal.ReadInt32(p + IntPtr.Size);
                // Entries with relationship 0 are counted as cores. Each set bit in a core's mask
                // is one logical processor, so a two-thread core adds 2.
                if (rel == 0) { t.Cores++; t.Logical += PopCount(mask); continue; }
                if (rel == 3) { t.Sockets++; continue; }
                if (rel != 2) continue;
                // In a cache entry, the level byte starts the union and the size in bytes sits
                // four bytes in.
                var level = Marshal.ReadByte(p + slot);
                var bytes = (uint)Marshal.ReadInt32(p + slot + 4);
                // Sizes are summed over every entry of a level. Eight cores with 1 MiB of L2 each
                // report 8 MiB, and L1 data and instruction caches both add to L1.
                if (level == 1) l1 += bytes; else if (level == 2) l2 += bytes; else if (level == 3) l3 += bytes;
            }
            // If no core entries were counted, fall back to the runtime's processor count.
            if (t.Logical == 0) t.Logical = Environment.ProcessorCount;
            t.L1 = l1 > 0 ? l1 : null; t.L2 = l2 > 0 ? l2 : null; t.L3 = l3 > 0 ? l3 : null;
            return t;
        }
        catch { return null; }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private static int PopCount(ulong v)
    {
        var c = 0;
        // Each pass clears the lowest set bit, so the loop runs once per set bit. Example: 0b1011
        // takes three passes.
        while (v != 0) { v &= v - 1; c++; }
        return c;
    }

    /// <summary>Rated clock and current clock, in MHz, averaged over the logical processors, from CallNtPowerInformation. Null on
    /// any failure and the caller reports no clock rather than a wrong one.</summary>
    public static (int? maxMhz, int? currentMhz) CpuClock()
    {
        // The buffer holds one 24-byte record per logical processor. The count is at least one so
        // the allocation is never empty.
        var count = Math.Max(1, Environment.ProcessorCount);
        var entry = 6 * 4; // six 32-bit fields per PROCESSOR_POWER_INFORMATION
        var buffer = Marshal.AllocHGlobal(entry * count);
        try
        {
            if (CallNtPowerInformation(11, IntPtr.Zero, 0, buffer, entry * count) != 0) return (null, null);
            long maxSum = 0, curSum = 0;
            for (var i = 0; i < count; i++)
            {
                // The field at offset 8 is read as the current clock and the field at offset 4 as
                // the rated clock.
                curSum += (uint)Marshal.ReadInt32(buffer, i * entry + 8);
                maxSum += (uint)Marshal.ReadInt32(buffer, i * entry + 4);
            }
            // Integer average. A zero sum gives null, not 0 MHz. Example: rated 3000, 3000, 3200
            // and 3200 averages to 3100.
            return (maxSum > 0 ? (int)(maxSum / count) : null, curSum > 0 ? (int)(curSum / count) : null);
        }
        catch { return (null, null); }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>Registry-exact processor name, or null.</summary>
    public static string? CpuName()
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
            using var key = hklm.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0");
            return (key?.GetValue("ProcessorNameString") as string)?.Trim();
        }
        catch { return null; }
    }

    // CreateTime disambiguates a PID the kernel has issued twice; without it Notepad opened one morning and Notepad opened after lunch would resolve to the same path cache entry.
    private static readonly object PathGate = new();
    private static readonly Dictionary<(int Pid, long CreateTime), string?> PathCache = new();
    /// <summary>
    /// Descriptions are keyed by path, ignoring case.
    /// </summary>
    private static readonly Dictionary<string, string?> DescriptionCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Sequential layout must match the native field order and widths. The nuint and IntPtr fields
    /// follow the process's pointer size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_PROCESS_INFORMATION
    {
        public uint NextEntryOffset;
        public uint NumberOfThreads;
        public long WorkingSetPrivateSize;
        public uint HardFaultCount;
        public uint NumberOfThreadsHighWatermark;
        public ulong CycleTime;
        public long CreateTime;
        public long UserTime;
        public long KernelTime;
        public UNICODE_STRING ImageName;
        public int BasePriority;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
        public uint HandleCount;
        public uint SessionId;
        public nuint UniqueProcessKey;
        public nuint PeakVirtualSize;
        public nuint VirtualSize;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize;
        public nuint WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage;
        public nuint QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage;
        public nuint QuotaNonPagedPoolUsage;
        public nuint PagefileUsage;
        public nuint PeakPagefileUsage;
        public nuint PrivatePageCount;
        public long ReadOperationCount;
        public long WriteOperationCount;
        public long OtherOperationCount;
        public long ReadTransferCount;
        public long WriteTransferCount;
        public long OtherTransferCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct UNICODE_STRING
    {
        /// <summary>
        /// Both lengths are byte counts, not characters.
        /// </summary>
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PERFORMANCE_INFORMATION
    {
        public uint cb;
        /// <summary>
        /// Every figure from here through KernelNonpaged is a count of pages.
        /// </summary>
        public nuint CommitTotal;
        public nuint CommitLimit;
        public nuint CommitPeak;
        public nuint PhysicalTotal;
        public nuint PhysicalAvailable;
        public nuint SystemCache;
        public nuint KernelTotal;
        public nuint KernelPaged;
        public nuint KernelNonpaged;
        public nuint PageSize;
        public uint HandleCount;
        public uint ProcessCount;
        public uint ThreadCount;
    }
}
