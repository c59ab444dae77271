/*
 * Runs a background texture-pack check and publishes the result through observable properties and
 * the Changed event. A fetch delegate gets the latest release, then a scan delegate works out how
 * many bytes still need downloading. All checks go through CheckAsync, which under a lock hands
 * back any run still in progress, so callers that overlap share one run. Dispose cancels the
 * shared lifetime token and disposes it only once the pending run has ended.
 */
using System;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TimeSplitters.Launcher
{
public sealed class TextureUpdateCheck : IDisposable
{
    private readonly string root;
    private readonly Func<CancellationToken, Task<TextureRelease>> fetch;
    private readonly Func<TextureRelease, CancellationToken, Task<long>> scan;
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    private readonly object gate = new object();
    private Task pending;
    private volatile bool disposed;
    private bool automaticStarted;
    public event Action Changed;
    public bool IsChecking { get; private set; }
    public bool HasChecked { get; private set; }
    public TextureRelease Release { get; private set; }
    public long DownloadBytes { get; private set; }
    public string Status { get; private set; }
    public string Details { get; private set; }

    public TextureUpdateCheck(string root,
        Func<CancellationToken, Task<TextureRelease>> fetch = null,
        Func<TextureRelease, CancellationToken, Task<long>> scan = null)
    {
        this.root = root;
        // By default each fetch creates and disposes its own ReleaseClient, and the scan runs the
        // synchronous byte count on the thread pool with the same token.
        this.fetch = fetch ?? Fetch;
        this.scan = scan ?? ((pack, token) =>
            Task.Run(() => TextureDownload.DownloadBytes(root, pack, token), token));
        Status = "";
        Details = "";
    }
    static async Task<TextureRelease> Fetch(CancellationToken token)
    {
        using (var client = new ReleaseClient())
            return await TextureDownload.Check(client, token).ConfigureAwait(false);
    }
    void Notify()
    {
        // Run raises this from a thread-pool thread, so handlers that update WPF controls must
        // marshal to the dispatcher.
        if (!disposed && Changed != null) Changed();
    }

    public async Task StartAfter(Task initialCheck)
    {
        await initialCheck.ConfigureAwait(false);
        // The returned task is discarded, so StartAfter completes once the check has started, not
        // when it has finished.
        StartIfOptedIn();
    }
    public Task StartIfOptedIn()
    {
        lock (gate)
        {
            if (OfflineSession.Enabled || disposed || automaticStarted || !TextureDownload.OptedIn(root))
                return Task.FromResult(false);
            // This is set before the check runs, so later automatic starts are refused even if
            // this check fails. Manual CheckAsync calls are not limited. Monitor locks are
            // reentrant, so CheckAsync taking gate again does not deadlock.
            automaticStarted = true;
            return CheckAsync();
        }
    }
    public Task CheckAsync()
    {
        lock (gate)
        {
            if (OfflineSession.Enabled || disposed) return Task.FromResult(false);
            // A caller arriving during a run gets the same task rather than starting an
            // overlapping check.
            if (pending != null && !pending.IsCompleted) return pending;
            IsChecking = true;
            Release = null;
            DownloadBytes = 0;
            Status = "Checking textures…";
            Details = "Checking for texture updates in the background. You can keep using the launcher.";
            pending = Task.Run(Run);
            Notify();
            return pending;
        }
    }
    async Task Run()
    {
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
        {
            // The linked source cancels when either two minutes pass or Dispose cancels lifetime,
            // and both cases end in the cancellation branch.
            timeout.CancelAfter(TimeSpan.FromMinutes(2));
            try
            {
                var pack = await fetch(timeout.Token).ConfigureAwait(false);
                var bytes = await scan(pack, timeout.Token).ConfigureAwait(false);
                // This checks the token again because the scan delegate may ignore it. For
                // example, a scan returning at 2:05 is reported as timed out, and Release stays
                // null.
                timeout.Token.ThrowIfCancellationRequested();
                Release = pack;
                DownloadBytes = bytes;
                Status = bytes == 0 ? "Textures up to date" : "Texture download available";
                Details = bytes == 0
                    ? "Installed textures match pack " + pack.Version + "."
                    : "Pack " + pack.Version + " is available. Open Game settings → Graphics → Enhanced textures to download it.";
            }
            catch (OperationCanceledException)
            {
                Status = "Texture check unavailable";
                Details = "Texture check cancelled or timed out. Retry in Game settings → Graphics → Enhanced textures.";
            }
            catch (Exception error)
            {
                Status = "Texture check unavailable";
                // Any other failure shows the exception message to the user unchanged.
                Details = error.Message;
            }
            finally
            {
                IsChecking = false;
                // This is set even after a failure or cancellation, so it means a check finished,
                // not that it succeeded.
                HasChecked = true;
                Notify();
            }
        }
    }
    public void Verified(TextureRelease pack, long bytes)
    {
        // This runs without taking gate, so a check still running will later overwrite these
        // values with its own result.
        Release = pack;
        DownloadBytes = bytes;
        HasChecked = true;
        Status = bytes == 0 ? "Textures up to date" : "Texture download available";
        Details = bytes == 0
            ? "Installed texture pack " + pack.Version + "."
            : "Open Game settings → Graphics → Enhanced textures to download matching pack files.";
        Notify();
    }
    public void Installed(TextureRelease pack)
    {
        Verified(pack, 0);
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            lifetime.Cancel();
            // While a run is pending, disposing lifetime waits until it ends because the run's
            // linked source uses that token. The run's final Notify raises nothing once disposed
            // is set.
            if (pending == null || pending.IsCompleted)
                lifetime.Dispose();
            else
                pending.ContinueWith(_ => lifetime.Dispose(), TaskScheduler.Default);
        }
    }
}
}
