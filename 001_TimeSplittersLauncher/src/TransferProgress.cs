/*
 * One progress report from a download: the bytes done and expected, the phase the transfer is in
 * (Connecting, Resuming, Downloading, Verifying, Preparing, Complete) and the measured speed.
 * TransferProgress receives these reports, or plain percentages, and hands them to its callback
 * on the thread that created it, as Progress<T> does.
 */
using System;
using System.Globalization;
using System.Threading;

namespace TimeSplitters.Launcher {
    public sealed class TransferSnapshot {
        public long Bytes, Total;
        public string Phase = "Downloading";
        public double BytesPerSecond;

        public double Percent { get { return Total > 0 ? Math.Max(0, Math.Min(100, 100.0 * Bytes / Total)) : 0; } }

        /// <summary>For example "Downloading · 40% · 12.0 of 30.0 MB · 2.5 MB/s".</summary>
        public string Summary {
            get {
                string text = Phase + " · " + Math.Floor(Percent).ToString("0", CultureInfo.InvariantCulture) + "% · " + Megabytes(Bytes) + " of " + Megabytes(Total) + " MB";
                return BytesPerSecond > 0 ? text + " · " + Megabytes((long)BytesPerSecond) + " MB/s" : text;
            }
        }

        static string Megabytes(long bytes) { return (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture); }
    }

    public sealed class TransferProgress : IProgress<double>, IProgress<TransferSnapshot> {
        readonly Action<TransferSnapshot> handler;
        readonly SynchronizationContext context;

        public TransferProgress(Action<TransferSnapshot> handler) {
            this.handler = handler;
            context = SynchronizationContext.Current;
        }

        public void Report(TransferSnapshot value) {
            if (context == null) ThreadPool.QueueUserWorkItem(state => handler(value));
            else context.Post(state => handler(value), null);
        }

        /// <summary>A plain percentage becomes a snapshot of 100 units.</summary>
        public void Report(double value) { Report(new TransferSnapshot { Bytes = (long)Math.Round(value), Total = 100 }); }
    }
}
