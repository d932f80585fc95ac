/*
 * Measures elapsed milliseconds from Environment.TickCount, pausing with Stop and resuming with
 * Start so that stopped time is left out.
 */
using System;

namespace Mirotix.Platform
{
    public class Stopwatch
    {
        private bool m_isRunning;
        private int m_start;
        private int m_end;

        public Stopwatch()
        {
            this.Reset();
        }

        public bool IsRunning
        {
            get
            {
                return this.m_isRunning;
            }
        }

        public TimeSpan Elapsed
        {
            get
            {
                return TimeSpan.FromMilliseconds((double)ElapsedMilliseconds);
            }
        }

        public int ElapsedMilliseconds
        {
            get
            {
                // While running, this measures up to the current tick; once stopped, up to the
                // tick saved by Stop.
                return ((m_isRunning) ? Environment.TickCount : m_end) - m_start;
            }
        }

        public void Reset()
        {
            m_start = Environment.TickCount;
            m_end = m_start;
            m_isRunning = false;
        }

        public void Restart()
        {
            m_start = Environment.TickCount;
            m_isRunning = true;
        }

        public void Start()
        {
            // Moves the start forward by the time spent stopped. Example: with start 1000, Stop at
            // 1500 and Start at 2000, the start becomes 1500, so at 2300 the elapsed time is 800.
            m_start += Environment.TickCount - m_end;
            m_isRunning = true;
        }

        public void Stop()
        {
            m_end = Environment.TickCount;
            m_isRunning = false;
        }
    }
}
