/*
 * When the open launcher window checks for a new game release again. The window's timer wakes every
 * WakeInterval and asks Due; a check falls due once Interval has passed on the wall clock since the
 * schedule began or since the last due check, so a computer that slept past the interval gets its
 * check on the first wake instead of a full interval later. Stop ends the schedule for good.
 */
using System;

namespace TimeSplitters.Launcher {
    public sealed class ReleaseCheckSchedule {
        public static readonly TimeSpan WakeInterval = TimeSpan.FromMinutes(1);
        public static readonly TimeSpan Interval = TimeSpan.FromHours(1);
        readonly Func<DateTime> utcNow;
        DateTime nextUtc;
        bool stopped;

        public ReleaseCheckSchedule() : this(() => DateTime.UtcNow) {}
        internal ReleaseCheckSchedule(Func<DateTime> clock) { utcNow = clock; nextUtc = utcNow() + Interval; }

        /// <summary>
        /// True once per elapsed interval: a true answer starts the next interval from now, so a
        /// caller that cannot check yet should not ask until it can.
        /// </summary>
        public bool Due() {
            if (stopped) return false;
            DateTime now = utcNow();
            if (now < nextUtc) return false;
            nextUtc = now + Interval;
            return true;
        }
        public void Stop() { stopped = true; }
    }
}
