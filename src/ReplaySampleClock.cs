/*
 * Maps audio block arrivals to a continuous timeline in Stopwatch ticks, adding each block's
 * duration while arrivals stay regular.
 */
using System;
using System.Diagnostics;

namespace RepoReplay
{
    internal sealed class ReplaySampleClock
    {
        private long end, lastArrival;
        private int formatRate;

        internal long Stamp(int frames, int rate, long now, bool grouped = false)
        {
            var duration = (long)Math.Round(frames / (double)rate * Stopwatch.Frequency);
            // Resyncs to now on first use, on a new rate, after a gap over a quarter second, or
            // when time goes backwards.
            if (end == 0 || formatRate != rate || now - lastArrival > Stopwatch.Frequency / 4 || now < lastArrival) end = now;
            else if (!grouped || now - lastArrival > duration * .4) end += duration;
            lastArrival = now; formatRate = rate;
            return end;
        }

        internal void Reset()
        {
            end = lastArrival = 0;
            formatRate = 0;
        }
    }
}
