//
// REFERENCES
// https://social.msdn.microsoft.com/Forums/vstudio/en-US/2d6f2cbc-a153-41b8-97a1-abb2073863b1/your-system-time-just-changed-forward-or-backward-how-do-i-hack-into-the-os-and-prevent?forum=csharpgeneral

using System;
using System.Diagnostics;

namespace BraleLio
{
    /// <summary>
    /// Reads as syncTime plus stopwatch elapsed minus startTime, which is the last synced offset
    /// plus running time. Because the running part comes from the Stopwatch, a change to the system
    /// time does not move the reading.
    /// </summary>
    class Clock
    {
        private Stopwatch stopWatch;
        private DateTime syncTime;
        private DateTime startTime;
        private DateTime endTime;
        /// <summary>
        /// Kept in milliseconds so SyncTime and Stop can rebuild endTime against the new startTime.
        /// </summary>
        private long msEndTime;

        /// <summary>
        /// Clock constructor
        /// </summary>
        public Clock()
        {
            stopWatch = new Stopwatch();

            // All three are equal, so GetTime starts at zero.
            syncTime = startTime = endTime = DateTime.UtcNow;
        }

        public void Start()
        {
            stopWatch.Start();
        }

        /// <summary>
        /// Stop the clock.  Next time the clock is run, it will start at 00:00:00 again.
        /// </summary>
        public void Stop()
        {
            // Zeroes the stopwatch and the offset. endTime is then rebuilt from the new start
            // using the stored msEndTime.
            stopWatch.Reset();
            syncTime = startTime = DateTime.UtcNow;
            SetEndTime(msEndTime);
        }

        public void Pause()
        {
            stopWatch.Stop();
        }

        public TimeSpan GetTime()
        {
            // Example: SyncTime(5000) puts startTime 5 s before syncTime, so after 200 ms of
            // running this gives 5200 ms.
            TimeSpan currTime = syncTime.Add(stopWatch.Elapsed) - startTime;
            return currTime;
        }

        public long GetTimeMS()
        {
            return (long)GetTime().TotalMilliseconds;
        }

        public void SyncTime(long milliseconds)
        {
            // The extreme values are skipped because TimeSpan.FromMilliseconds cannot represent
            // them.
            if (milliseconds == long.MaxValue || milliseconds == long.MinValue)
            {
                return;
            }

            syncTime = DateTime.UtcNow;

            // Keeps the run or pause state. A running stopwatch restarts from zero, and a paused
            // one stays stopped at zero.
            if (stopWatch.IsRunning)
            {
                stopWatch.Restart();
            }
            else
            {
                stopWatch.Reset();
            }

            try
            {
                TimeSpan offset = TimeSpan.FromMilliseconds(milliseconds);

                startTime = syncTime - offset;

                SetEndTime(msEndTime);
            }
            catch (Exception)
            {
                // overflow, ignore
            }
        }

        public void SetEndTime(long milliseconds)
        {
            if (milliseconds == long.MaxValue || milliseconds == long.MinValue)
            {
                return;
            }

            msEndTime = milliseconds;

            try
            {
                TimeSpan endOffset = TimeSpan.FromMilliseconds(milliseconds);

                endTime = startTime + endOffset;
            }
            catch (Exception)
            {
                // overflow, ignore
            }
        }

        public long CountDownToNext()
        {
            long countDown = 0;

            try
            {
                // Remaining time to endTime on the same timeline as GetTime. An end already passed
                // gives 0.
                TimeSpan timeLeft = endTime - syncTime.Add(stopWatch.Elapsed);
                if (timeLeft.TotalMilliseconds >= 0)
                {
                    countDown = (long)timeLeft.TotalMilliseconds;
                }
                else
                {
                    countDown = 0;
                }
            }
            catch (Exception)
            {
                // overflow, ignore
                countDown = 0;
            }

            return countDown;
        }
    }
}
