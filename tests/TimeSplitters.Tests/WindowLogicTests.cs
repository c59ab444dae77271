using System;
using TimeSplitters.Launcher;
using Xunit;
namespace TimeSplitters.Tests {
    public class WindowLogicTests {
        [Fact] public void ReleaseCheckFallsDueOncePerIntervalAndNotAfterStop() {
            var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            var schedule = new ReleaseCheckSchedule(() => now);
            now += ReleaseCheckSchedule.Interval - ReleaseCheckSchedule.WakeInterval;
            Assert.False(schedule.Due());
            // A wake after a long sleep gets one check, and the next interval starts from it.
            now += TimeSpan.FromHours(9);
            Assert.True(schedule.Due());
            Assert.False(schedule.Due());
            now += ReleaseCheckSchedule.Interval;
            schedule.Stop();
            Assert.False(schedule.Due());
        }
    }
}
