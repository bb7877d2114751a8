/*
 * Guards recording and playback against running out of RAM or disk space. Memory figures come from
 * GlobalMemoryStatusEx where it is available; otherwise they are estimated as the known total
 * minus the larger of the managed heap and the working set. Results are refreshed at most every
 * half second. EnsureMemory throws ReplayLimitException when a request exceeds memory left after a
 * game reserve. CheckDisk throws the same exception when free space on the path's drive drops
 * below a size-scaled reserve, checking each drive root at most every half second. One lock guards
 * all shared state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace RepoReplay
{
    public static class ReplayResources
    {
        private static readonly object gate = new object();
        /// <summary>
        /// Maps each drive root to the earliest Stopwatch timestamp at which it may be checked
        /// again.
        /// </summary>
        private static readonly Dictionary<string, long> diskNext = new Dictionary<string, long>();
        /// <summary>
        /// Defaults used until a refresh succeeds; total is also the base of the fallback estimate.
        /// </summary>
        private static long total = 8L << 30, available = 4L << 30, nextRefresh;

        /// <summary>
        /// Laid out for GlobalMemoryStatusEx; Length must hold the struct size before the call.
        /// </summary>
        private struct MemoryStatus
        {
            public uint Length, Load;
            public ulong TotalPhys, AvailPhys, TotalPage, AvailPage, TotalVirtual, AvailVirtual, Extended;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatus value);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceEx(string root, out ulong availableBytes, out ulong totalBytes, out ulong freeBytes);

        /// <summary>
        /// A non-positive size keeps the current total, but a refresh is still forced. On Windows
        /// that refresh replaces total with the physical memory size.
        /// </summary>
        public static void Configure(long totalBytes) { if (totalBytes > 0) total = totalBytes; Refresh(true); }

        private static void Refresh(bool force = false)
        {
            lock (gate)
            {
                long current = Stopwatch.GetTimestamp();
                if (!force && current < nextRefresh) return;
                nextRefresh = current + Stopwatch.Frequency / 2;
                try
                {
                    var status = new MemoryStatus { Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
                    // Values are clamped to long.MaxValue before the cast, so the cast cannot
                    // produce a negative number.
                    if (GlobalMemoryStatusEx(ref status)) { total = (long)Math.Min(status.TotalPhys, long.MaxValue); available = (long)Math.Min(status.AvailPhys, long.MaxValue); return; }
                }
                catch (DllNotFoundException) { }
                catch (EntryPointNotFoundException) { }
                // Mono's Unix implementation exposes process memory instead of
                // system totals. Use it only as a fresh estimate, not a target.
                long managed = GC.GetTotalMemory(false);
                try { using (var process = System.Diagnostics.Process.GetCurrentProcess()) managed = Math.Max(managed, process.WorkingSet64); } catch { }
                // Floored at zero, so an estimate above total reads as no memory available.
                available = Math.Max(0, total - managed);
            }
        }

        // Keep at least one twentieth of the memory or 256 MiB free for the game.
        public static long AvailableMemory { get { Refresh(); return Math.Max(0, available - Math.Max(256L << 20, total / 20)); } }

        /// <summary>
        /// Throws for a negative request or when nothing is usable, so even a zero-byte check fails
        /// once the reserve is reached. Example: with 16 GiB total and 2 GiB available, the reserve
        /// is total/20, about 0.8 GiB, leaving about 1.2 GiB usable.
        /// </summary>
        public static void EnsureMemory(long bytes = 0)
        {
            long usable = AvailableMemory;
            if (bytes < 0 || usable <= 0 || bytes > usable) throw new ReplayLimitException("Not enough available RAM; recording/playback stopped with memory reserved for the game.");
        }

        public static void CheckDisk(string path)
        {
            // ArgumentException or NotSupportedException from resolving the path or drive ends the
            // check without an error.
            try
            {
                // The root comes from the full path, so every file on the same drive shares one
                // throttle entry.
                string root = Path.GetPathRoot(Path.GetFullPath(path));
                // The next check time is stored before querying the drive, so a failed query is
                // not retried within the half second either.
                lock (gate) { long now = Stopwatch.GetTimestamp(); long nextCheck; if (diskNext.TryGetValue(root, out nextCheck) && now < nextCheck) return; diskNext[root] = now + Stopwatch.Frequency / 2; }
                long totalBytes = 0, freeBytes = 0;
                bool win32 = false;
                try
                {
                    ulong availableBytes, fullBytes, totalFreeBytes;
                    if (GetDiskFreeSpaceEx(root, out availableBytes, out fullBytes, out totalFreeBytes))
                    {
                        totalBytes = (long)Math.Min(fullBytes, long.MaxValue);
                        freeBytes = (long)Math.Min(availableBytes, long.MaxValue);
                        win32 = true;
                    }
                }
                catch (DllNotFoundException) { }
                catch (EntryPointNotFoundException) { }
                if (!win32)
                {
                    var drive = new DriveInfo(root);
                    totalBytes = drive.TotalSize;
                    freeBytes = drive.AvailableFreeSpace;
                }
                // Reserve more space on large drives while never making a small
                // drive impossible to use. Stop early instead of filling it.
                long reserve = Math.Min(1L << 30, Math.Max(128L << 20, totalBytes / 100));
                // Example: on a 500 GB drive 1% is 5 GB, which is capped at 1 GiB. On a 4 GiB
                // drive 1% is about 41 MiB, which is raised to 128 MiB.
                if (freeBytes < reserve)
                    throw new ReplayLimitException("Not enough free disk space; stopped before filling the device.");
            }
            catch (ArgumentException) { }
            catch (NotSupportedException) { }
        }
    }
}
