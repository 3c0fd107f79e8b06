using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace CompatShield
{
    /// <summary>
    /// Windows memory readings for the lag tracer, behind one rule: none of
    /// these calls goes on the game's frame thread to wait on the OS. A call
    /// that waits (disk on a stage transition, the kernel's process scan) can
    /// hold a frame open, which turns the tracer into the thing it traces. The
    /// page-fault counter and the free-RAM counter come free from the
    /// already-open process handle, so Read() serves them every line; the
    /// page-fault count Windows paged back from disk is refreshed by a
    /// background thread, and Read() uses the last refresh if it is under
    /// six seconds old.
    /// </summary>
    internal static class MemReader
    {
        internal const int SampleMs = 2000;
        internal const int StaleSeconds = 6;
        /// <summary>
        /// The pseudo-handle -1 stands for the current process, so it needs no opening and no
        /// closing.
        /// </summary>
        private static readonly IntPtr Self = new IntPtr(-1);
        private const int PerformanceClass = 2; // SystemPerformanceInformation
        private const int ProcessListClass = 5; // SystemProcessInformation
        private const int PerformanceSize = 1024; // the kernel's structure fits well inside
        private const int PageReadCountAt = 80; // "PageReadCount"
        private const int HardFaultCountAt = 16; // HardFaultCount: the faults that read the page from disk
        private const int ProcessIdAt = 80;
        /// <summary>
        /// A record must hold this many bytes before the 8-byte pid at 80 can be read: 80 + 8 = 88.
        /// </summary>
        private const int EntryHeadSize = 88;
        private static readonly AutoResetEvent wake = new AutoResetEvent(false);
        private static bool cheapBroken; // page faults or free RAM unavailable: drop both lines only
        private static bool diskBroken; // swap count unavailable: drop just that from every line
        private static string cheapProblem;
        /// <summary>
        /// Allocated on the first disk reading and then reused by every later Read.
        /// </summary>
        private static IntPtr performanceBuffer;
        private static Thread worker;
        /// <summary>
        /// Written by the game thread and read by the worker; volatile so the loop sees a run start
        /// or end.
        /// </summary>
        private static volatile bool wanted;
        /// <summary>
        /// Set by the worker, then taken and cleared by TakeProblem on the game thread.
        /// </summary>
        private static volatile string hardProblem;
        private static int hardValue;
        /// <summary>
        /// A stamp of 0 means no sample yet, and Read treats that as no value.
        /// </summary>
        private static long hardStamp;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MemoryStatus
        {
            public int Length;
            public int Load;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessCounters
        {
            public int Size;
            public uint PageFaultCount;
            public UIntPtr PeakWorkingSet;
            public UIntPtr WorkingSet;
            public UIntPtr PeakPagedPool;
            public UIntPtr PagedPool;
            public UIntPtr PeakNonPagedPool;
            public UIntPtr NonPagedPool;
            public UIntPtr PagefileUsage;
            public UIntPtr PeakPagefileUsage;
            public UIntPtr PrivateUsage;
        }

        [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
        [DllImport("kernel32.dll", EntryPoint = "K32GetProcessMemoryInfo", SetLastError = true)]
        private static extern bool K32GetProcessMemoryInfo(IntPtr process, out ProcessCounters counters, int size);
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcessId")]
        private static extern uint GetCurrentProcessId();
        [DllImport("ntdll.dll", EntryPoint = "NtQuerySystemInformation")]
        private static extern int NtQuerySystemInformation(int infoClass, IntPtr buffer, int length, out int written);

        /// <summary>
        /// This process and the machine as Windows reports them. Ok is false
        /// when the two cheap queries failed, so the line drops the numbers
        /// instead of printing zeroes; DiskOk says the same of the machine's
        /// page-read count, and HardOk of the background thread's hard-fault
        /// count, which is used only while it is under StaleSeconds old.
        /// </summary>
        internal static LagTracer.Mem Read()
        {
            LagTracer.Mem m = new LagTracer.Mem();
            // Once a cheap query has failed it is not tried again; every later line goes without
            // those numbers, but keeps the disk and hard-fault counts.
            if (!cheapBroken)
            try
            {
                MemoryStatus ms = new MemoryStatus();
                // The API reads Length to know which structure it was handed, and fails if it is
                // not set.
                ms.Length = Marshal.SizeOf(typeof(MemoryStatus));
                if (!GlobalMemoryStatusEx(ref ms))
                    throw new InvalidOperationException(
                        "GlobalMemoryStatusEx failed, Windows error " + Marshal.GetLastWin32Error());
                ProcessCounters pc;
                if (!K32GetProcessMemoryInfo(Self, out pc,
                        Marshal.SizeOf(typeof(ProcessCounters))))
                    throw new InvalidOperationException(
                        "GetProcessMemoryInfo failed, Windows error " + Marshal.GetLastWin32Error());
                // Bytes to MiB: shifting by 20 divides by 1,048,576, so 8,589,934,592 bytes gives
                // 8192.
                m.FreeMb = (long)ms.AvailPhys >>> 20;
                m.TotalMb = (long)ms.TotalPhys >>> 20;
                m.GameMb = (long)pc.WorkingSet.ToUInt64() >>> 20;
                m.GamePrivateMb = (long)pc.PrivateUsage.ToUInt64() >>> 20;
                // Cumulative since the process began, and it counts soft faults as well as hard
                // ones.
                m.Faults = pc.PageFaultCount;
                m.Ok = true;
            }
            catch (Exception e)
            {
                // One failed query marks both broken, so neither reading is printed alone.
                Broke(e);
            }
            if (!diskBroken)
            {
                try
                {
                    if (performanceBuffer == IntPtr.Zero)
                        performanceBuffer = Marshal.AllocHGlobal(PerformanceSize);
                    int returned;
                    // Status 0 is success; a reply shorter than the offset plus four bytes lacks
                    // the field, so the reading is dropped for good rather than read past the
                    // reply.
                    if (NtQuerySystemInformation(PerformanceClass, performanceBuffer, PerformanceSize,
                                out returned) == 0 && returned >= PageReadCountAt + 4)
                    {
                        m.DiskPages = (uint)Marshal.ReadInt32(performanceBuffer, PageReadCountAt);
                        m.DiskOk = true;
                    }
                    else
                        diskBroken = true;
                }
                catch // an OS or API the kernel doesn't expose this from
                {
                    diskBroken = true;
                }
            }
            // The background thread's hard-fault count, when it is fresh.
            long stamp = Volatile.Read(ref hardStamp);
            // With StaleSeconds 6 and a 10 MHz Stopwatch, a stamp over 60,000,000 ticks old is
            // ignored, so a stopped worker shows n/a, not an old count.
            if (stamp != 0
                    && Stopwatch.GetTimestamp() - stamp < Stopwatch.Frequency * StaleSeconds)
            {
                // Read after the stamp: the worker writes the value before the stamp, so a fresh
                // stamp has a value at least as new.
                m.Hard = (uint)Volatile.Read(ref hardValue);
                m.HardOk = true;
            }
            return m;
        }

        /// <summary>The page-fault count alone, or -1 when it is unavailable.</summary>
        internal static long Faults()
        {
            // -1 rather than 0, so a caller can tell "unavailable" from a real count.
            if (cheapBroken) return -1;
            try
            {
                ProcessCounters pc;
                return K32GetProcessMemoryInfo(Self, out pc,
                            Marshal.SizeOf(typeof(ProcessCounters)))
                        ? (long)pc.PageFaultCount : -1;
            }
            catch (Exception e)
            {
                Broke(e);
                return -1;
            }
        }

        /// <summary>
        /// After this, Read skips the cheap queries and Faults returns early, so the message is
        /// written once and TakeProblem hands it out once.
        /// </summary>
        private static void Broke(Exception e)
        {
            cheapBroken = true;
            cheapProblem = "free RAM and page-fault readings are unavailable ("
                    + e.GetType().Name + ": " + e.Message + "), so the lag lines leave them out";
        }

        /// <summary>One run-long explanation of whatever is missing from the
        /// readings, or null.</summary>
        internal static string TakeProblem()
        {
            // Both problems can come back in one string, cheap first, joined by a semicolon.
            string p = cheapProblem;
            cheapProblem = null;
            string h = hardProblem;
            if (h != null)
            {
                hardProblem = null; // say once
                p = (p == null ? "" : p + "; ") + "the count of the game's page faults read from disk is"
                        + " unavailable (" + h + "), so the lag lines show n/a for it";
            }
            return p;
        }

        /// <summary>
        /// The background thread sampling what the game's own readings can't
        /// afford to wait for: started with the first run at a below-normal
        /// priority, it samples every SampleMs while a run is on; a later run
        /// wakes it instead of starting another.
        /// </summary>
        internal static void RunStarted()
        {
            // Set before the worker is started or woken, so its first pass already samples.
            wanted = true;
            try
            {
                // One worker only: a later run reuses it, and Set cuts its current SampleMs wait
                // short.
                if (worker == null)
                {
                    worker = new Thread(Loop);
                    worker.Name = "CompatShield.MemReader";
                    worker.IsBackground = true;
                    worker.Priority = ThreadPriority.BelowNormal;
                    worker.Start();
                }
                else
                    wake.Set();
            }
            catch (Exception e)
            {
                // The reason reaches the log through TakeProblem, and the hard-fault count stays
                // n/a.
                hardProblem = e.GetType().Name + ": " + e.Message;
            }
        }

        internal static void RunEnded()
        {
            // The worker keeps waking but stops sampling, so its stamp ages past StaleSeconds.
            wanted = false;
        }

        private static void Loop()
        {
            IntPtr buf = IntPtr.Zero;
            int size = 0;
            // Consecutive failures: a success resets it, and five in a row end the thread.
            int failing = 0;
            try
            {
                // SampleHard reads only the 64-bit record layout, so a 32-bit process never
                // samples and says why.
                if (IntPtr.Size != 8)
                {
                    hardProblem = "the game is not running as a 64-bit process";
                    return;
                }
                // Widened to long to compare with each record's 8-byte pid field.
                long pid = GetCurrentProcessId();
                for (;;)
                {
                    if (wanted)
                    {
                        uint hard;
                        if (SampleHard(pid, ref buf, ref size, out hard))
                        {
                            Volatile.Write(ref hardValue, (int)hard); // value first, then the
                            Volatile.Write(ref hardStamp, Stopwatch.GetTimestamp()); // stamp: pairs it
                            failing = 0;
                        }
                        else if (++failing >= 5)
                        {
                            hardProblem = "Windows did not return the process list five times in a row";
                            return; // and keep the reason
                        }
                    }
                    // Waits SampleMs, or less when a new run calls Set; with no run on, it just
                    // wakes to check wanted.
                    wake.WaitOne(SampleMs);
                }
            }
            catch (Exception e)
            {
                hardProblem = e.GetType().Name + ": " + e.Message;
                return; // and keep hardProblem so that line says why the values are missing
            }
            finally
            {
                // SampleHard may have replaced the buffer, so this frees the latest pointer it
                // left.
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>One query of the kernel's per-process list, the only one
        /// of the memory counters that reports each process's own hard-fault
        /// count. Kernel 64-bit record layout: the offset of the next record
        /// at 0 (0 on the last), HardFaultCount at 16, the pid at 80. The
        /// buffer grows to what the process count needs and then stays.
        /// </summary>
        private static bool SampleHard(long pid, ref IntPtr buffer, ref int size, out uint hard)
        {
            hard = 0;
            if (IntPtr.Size != 8) return false; // the layout above is the 64-bit one
            int returned = 0, status = -1;
            // At most three tries; each failed query frees the buffer and grows it before trying
            // again.
            for (int grow = 0; grow < 3; grow++)
            {
                if (buffer == IntPtr.Zero)
                {
                    // The first buffer is at least 1 MiB; past 64 MiB it gives up instead of
                    // allocating.
                    if (size < 1 << 20) size = 1 << 20;
                    if (size > 64 << 20) return false;
                    buffer = Marshal.AllocHGlobal(size);
                }
                status = NtQuerySystemInformation(ProcessListClass, buffer, size, out returned);
                if (status == 0) break;
                Marshal.FreeHGlobal(buffer);
                buffer = IntPtr.Zero;
                // A reply asking for 1,300,000 bytes with 1 MiB in hand gives 1,300,000 + 262,144
                // = 1,562,144, so a list that grew since still fits.
                size = Math.Max(returned, size) + (256 << 10);
            }
            if (status != 0) return false;
            // Walk only the bytes the kernel filled; if it reported no usable length, the buffer
            // size bounds the walk.
            int limit = returned > 0 && returned < size ? returned : size;
            int at = 0;
            for (int seen = 0; seen < 100000; seen++) // a loop that never ends reads as a failure
            {
                // Each record's 88-byte head must lie inside the filled bytes, or the search fails
                // instead of reading past them.
                if (at < 0 || at + EntryHeadSize > limit) return false;
                if (Marshal.ReadInt64(buffer, at + ProcessIdAt) == pid)
                {
                    hard = (uint)Marshal.ReadInt32(buffer, at + HardFaultCountAt);
                    return true;
                }
                int next = Marshal.ReadInt32(buffer, at);
                // 0 marks the last record, and a negative step would walk backwards; both end the
                // search unmatched.
                if (next <= 0) return false;
                at += next;
            }
            return false;
        }

        /// <summary>One synchronous sample, for the acceptance test: the
        /// hard-fault count of this process right now, or -1.</summary>
        internal static long HardNowForTest()
        {
            // Its own buffer, so a test never shares or frees the worker's.
            IntPtr buf = IntPtr.Zero;
            int size = 0;
            try
            {
                uint hard;
                return SampleHard(GetCurrentProcessId(), ref buf, ref size, out hard)
                        ? (long)hard : -1;
            }
            finally
            {
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
            }
        }
    }
}
