/*
 * Whether the player chose "Play offline" after a failed launcher update check. While it is set,
 * the launcher makes no background release or texture checks. Gate lets one release-list request
 * run at a time.
 */
using System.Threading;

namespace TimeSplitters.Launcher {
    public static class OfflineSession {
        public static volatile bool Enabled;
        public static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
    }
}
