/*
 * Finds game and launcher releases, open bug issues and release notes for one fixed GitHub
 * repository, and downloads a chosen game archive. Every request goes through Text, which streams
 * the body into memory under a byte cap, turns 404 into an empty string and turns 403 or 429 into
 * a rate-limit error. Select and SelectLauncher reduce release JSON to the highest qualifying
 * version and reject any asset URL outside this repository's release downloads. A launcher pick is
 * then checked against its launcher-update.json manifest. Paged readers stop at a short page and
 * give up after a fixed page count. News and issue reads run under a 25-second limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TimeSplitters.Launcher
{
    public sealed class ReleaseClient : IDisposable
    {
        /// <summary>
        /// Used in every API URL and as the required path prefix in ValidateDownloadUrl, so
        /// renaming it changes which download URLs are accepted.
        /// </summary>
        public const string Repository = "TaldaRa/timesplitters-future-perfect-pc";
        public const string ReleasesPage = "https://github.com/TaldaRa/timesplitters-future-perfect-pc/releases";
        public const string DiscordInvite = "https://discord.gg/example-invite";
        /// <summary>
        /// One client serves every request in this class and is also passed to DownloadTransfer for
        /// the archive transfer, so its default headers and timeout apply there too; Dispose
        /// releases it.
        /// </summary>
        private readonly HttpClient http;

        /// <summary>
        /// Uses LocalReleaseSource.FromEnvironment() as the message handler; when that value is
        /// null, the internal constructor falls back to a plain HttpClient.
        /// </summary>
        public ReleaseClient() : this(LocalReleaseSource.FromEnvironment()) { }

        internal ReleaseClient(HttpMessageHandler handler)
        {
            // Adds TLS 1.2 to the process-wide ServicePointManager setting with OR, so protocols
            // already enabled stay on.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            http = handler == null ? new HttpClient() : new HttpClient(handler);
            // Twenty minutes is long because the same client carries the multi-gigabyte archive
            // download, not only small JSON reads.
            http.Timeout = TimeSpan.FromMinutes(20);
            // The launcher version here is also hard-coded in Download's minimum-launcher check,
            // so the two must change together.
            http.DefaultRequestHeaders.UserAgent.ParseAdd("TimeSplitters-Launcher/1.8.4");
            http.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
            http.DefaultRequestHeaders.Add("X-GitHub-Api-Version", "2022-11-28");
        }

        public void Dispose() { http.Dispose(); }

        /// <summary>
        /// Returns the body decoded as UTF-8. It returns an empty string for 404, and callers treat
        /// that as "not found". Other non-success statuses throw.
        /// </summary>
        private async Task<string> Text(string url, int limit, CancellationToken token)
        {
            // ResponseHeadersRead lets the loop below enforce the size cap while reading, instead
            // of buffering the whole body first.
            using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return "";
                // 403 and 429 are both treated as GitHub rate limiting and reported with a message
                // telling the player they can still play.
                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden || response.StatusCode == (System.Net.HttpStatusCode)429) throw new IOException("GitHub's request limit was reached. You can still play; check again later.");
                response.EnsureSuccessStatusCode();
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new MemoryStream())
                {
                var buffer = new byte[8192]; int count;
                while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                {
                    // The check runs before each write, so the buffer never exceeds the limit. For
                    // example, with a 4096-byte limit, 4000 bytes stored and an incoming 200-byte
                    // chunk, 4200 > 4096 throws and nothing is written.
                    if (output.Length + count > limit) throw new InvalidDataException("GitHub returned an oversized response.");
                    output.Write(buffer, 0, count);
                }
                return Encoding.UTF8.GetString(output.ToArray());
                }
            }
        }

        /// <summary>
        /// Accepts only absolute https URLs on host github.com whose path starts with
        /// /TaldaRa/timesplitters-future-perfect-pc/releases/download/, with no user info and the
        /// default port. Any other URL throws InvalidDataException, including the same path with an
        /// explicit :8443 port.
        /// </summary>
        public static void ValidateDownloadUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                uri.Scheme != "https" || uri.Host != "github.com" ||
                !uri.AbsolutePath.StartsWith("/" + Repository + "/releases/download/", StringComparison.Ordinal) ||
                uri.UserInfo.Length != 0 || !uri.IsDefaultPort)
            {
                throw new InvalidDataException("The release asset is not hosted by this project's GitHub repository.");
            }
        }

        /// <summary>
        /// Returns the highest-versioned release that has a correctly named, uploaded Windows x64
        /// zip with a usable checksum source, or null if none qualifies. With preview false,
        /// drafts, GitHub prereleases and versions with a pre-release part are all skipped.
        /// </summary>
        public static Release Select(string json, bool preview)
        {
            object raw = Json.Serializer().DeserializeObject(json);
            // The tags endpoint returns a single object and the list endpoint returns an array. A
            // lone object is wrapped so both go through the same loop; any other JSON shape makes
            // the cast throw.
            object[] records = raw is Dictionary<string, object> ? new[] { raw } : (object[])raw;
            Release best = null;
            foreach (object record in records)
            {
                var release = (Dictionary<string, object>)record;
                if (Json.Flag(release, "draft") || (!preview && Json.Flag(release, "prerelease"))) continue;
                string tag = Json.String(release, "tag_name");
                GameVersion version;
                // Tags that GameVersion cannot parse are skipped rather than failing the whole
                // selection.
                try { version = GameVersion.Parse(tag); } catch (InvalidDataException) { continue; }
                if (!preview && version.Pre.Length != 0) continue;
                // The asset must match the tag exactly. For tag T, only
                // "TimeSplitters-Future-Perfect-PC-T-windows-x64.zip" counts, and its companion
                // must be that name plus ".sha256".
                string expected = "TimeSplitters-Future-Perfect-PC-" + tag + "-windows-x64.zip";
                object assetsValue; if (!release.TryGetValue("assets", out assetsValue)) continue;
                var assets = ((object[])assetsValue).Cast<Dictionary<string, object>>().ToList();
                var asset = assets.FirstOrDefault(a => Json.String(a, "name") == expected && Json.String(a, "state") == "uploaded");
                if (asset == null) continue;
                var checksum = assets.FirstOrDefault(a => Json.String(a, "name") == expected + ".sha256" && Json.String(a, "state") == "uploaded");
                string digest = Json.String(asset, "digest");
                // Keeps the release only if GitHub supplied a sha256 digest or a .sha256 companion
                // asset exists. These are the two sources Download can read the expected hash
                // from.
                if (!Regex.IsMatch(digest, "^sha256:[0-9a-fA-F]{64}$") && checksum == null) continue;
                string url = Json.String(asset, "browser_download_url");
                // These throw instead of skipping, so one release with a foreign URL aborts this
                // whole call. GameVersions catches this per record.
                ValidateDownloadUrl(url);
                string checksumUrl = checksum == null ? "" : Json.String(checksum, "browser_download_url");
                if (checksumUrl.Length > 0) ValidateDownloadUrl(checksumUrl);
                // Size arrives as text and must parse to 1 through 4294967296 bytes (4 GiB);
                // anything else skips the release.
                long size; if (!long.TryParse(Json.String(asset, "size"), out size) || size <= 0 || size > 4294967296L) continue;
                // The comparison is strict, so when two releases parse to equal versions the first
                // one seen is kept.
                if (best == null || version.CompareTo(GameVersion.Parse(best.Tag)) > 0)
                {
                    best = new Release
                    {
                        Tag = tag, Notes = Json.String(release, "body"),
                        Url = ReleasesPage + "/tag/" + Uri.EscapeDataString(tag),
                        Name = Json.String(release, "name"), Published = Json.String(release, "published_at"),
                        AssetName = expected, AssetUrl = url, Size = size, ChecksumUrl = checksumUrl,
                        Digest = digest, IsPreview = Json.Flag(release, "prerelease") || version.Pre.Length != 0
                    };
                    // Metadata receives the full release body before Notes is replaced by
                    // VisibleNotes' result, so it can read content that the visible notes no
                    // longer contain.
                    GameChannels.Metadata(best, best.Notes);
                    best.Notes = GameChannels.VisibleNotes(best.Notes);
                }
            }
            return best;
        }

        /// <summary>
        /// Reads only the first page of up to 100 releases. A 404 yields null rather than an error.
        /// </summary>
        public async Task<Release> Check(bool preview, CancellationToken token)
        {
            string json = await Text("https://api.github.com/repos/" + Repository + "/releases?per_page=100", 4 * 1024 * 1024, token).ConfigureAwait(false);
            return json.Length == 0 ? null : Select(json, preview);
        }

        /// <summary>
        /// Collects game releases page by page into a map keyed by tag, so a tag seen on a later
        /// page replaces the earlier entry. It returns as soon as a page reports no more results,
        /// and throws after 100 full pages instead of returning a partial catalog.
        /// </summary>
        public async Task<Release[]> ReadGameCatalog(CancellationToken token)
        {
            var catalog = new Dictionary<string, Release>(StringComparer.Ordinal);
            for (int pageNumber = 1; pageNumber <= 100; pageNumber++)
            {
                var page = await ReadGameVersions(pageNumber, token).ConfigureAwait(false);
                foreach (var release in page.Releases) catalog[release.Tag] = release;
                if (!page.HasMore) return catalog.Values.ToArray();
            }
            throw new InvalidDataException("Too many release pages; no partial update catalog was selected.");
        }

        /// <summary>
        /// Selection among the full catalog is delegated to GameChannels.Select by channel name.
        /// </summary>
        public async Task<Release> Check(string channel, CancellationToken token)
        {
            return GameChannels.Select(await ReadGameCatalog(token).ConfigureAwait(false), channel);
        }

        /// <summary>
        /// Fetched from the main branch of the raw file host, with an 8 MiB cap; a 404 gives an
        /// empty string.
        /// </summary>
        internal Task<string> ReadTextureManifest(CancellationToken token)
        {
            return Text("https://raw.githubusercontent.com/" + Repository + "/main/config/texture-download.json", 8 * 1024 * 1024, token);
        }

        public async Task<Release> FindGame(string version, CancellationToken token)
        {
            // Parsing first rejects a malformed version before any request is made.
            GameVersion.Parse(version);
            string json = await Text("https://api.github.com/repos/" + Repository + "/releases/tags/" + Uri.EscapeDataString(version), 4 * 1024 * 1024, token).ConfigureAwait(false);
            // preview is true so a repair can find a prerelease. The tag check that follows guards
            // against Select returning a release whose tag differs from the one requested.
            var selected = json.Length == 0 ? null : Select(json, true);
            Core.Require(selected != null && selected.Tag == version, "This installed game release is not available for repair on GitHub. No installed files were changed.");
            return selected;
        }
        /// <summary>
        /// Turns one API page into distinct releases ordered newest first. HasMore is true only
        /// when the page holds exactly 100 records, so a catalog of exactly 100 releases costs one
        /// extra request that returns an empty page.
        /// </summary>
        public static GameReleaseList GameVersions(string json)
        {
            var records = Json.Serializer().DeserializeObject(json) as object[];
            Core.Require(records != null && records.Length <= 100, "GitHub returned an invalid game release list.");
            var releases = new List<Release>();
            foreach (object value in records)
            {
                var record = value as Dictionary<string, object>;
                object assets;
                // Records without an assets array, or with any non-object asset, are skipped here.
                // The casts in Select would otherwise throw exceptions that are not
                // InvalidDataException and so would escape the catch below.
                if (record == null || !record.TryGetValue("assets", out assets) || !(assets is object[])) continue;
                if (((object[])assets).Any(asset => !(asset is Dictionary<string, object>))) continue;
                try
                {
                    // Each record is re-encoded and selected on its own. A bad record then loses
                    // only itself, and a throwing ValidateDownloadUrl or version parse is caught
                    // per record.
                    var release = Select(Json.Encode(record), true);
                    if (release != null && !releases.Any(r => r.Tag == release.Tag)) releases.Add(release);
                }
                catch (InvalidDataException) { continue; }
            }
            return new GameReleaseList { Releases = releases.OrderByDescending(r => GameVersion.Parse(r.Tag)).ToArray(), HasMore = records.Length == 100 };
        }

        public async Task<GameReleaseList> ReadGameVersions(int page, CancellationToken token)
        {
            // Pages outside 1 through 10000 are refused before any request is made.
            Core.Require(page > 0 && page <= 10000, "Invalid release list page.");
            string json = await Text("https://api.github.com/repos/" + Repository + "/releases?per_page=100&page=" + page.ToString(CultureInfo.InvariantCulture), 4 * 1024 * 1024, token).ConfigureAwait(false);
            // Unlike Check, an empty (404) response here is an error instead of an empty list.
            Core.Require(!string.IsNullOrWhiteSpace(json), "GitHub returned no release information. Try refreshing the list.");
            return GameVersions(json);
        }

        public async Task<Release> FindLauncher(string version, CancellationToken token)
        {
            GameVersion.Parse(version);
            // Launcher releases use tags prefixed with "launcher-v". The single returned object is
            // wrapped in brackets because SelectLauncher expects an array.
            string json = await Text("https://api.github.com/repos/" + Repository + "/releases/tags/launcher-v" + Uri.EscapeDataString(version), 4 * 1024 * 1024, token).ConfigureAwait(false);
            LauncherRelease selected = json.Length == 0 ? null : SelectLauncher("[" + json + "]", true);
            Core.Require(selected != null && selected.Package.Tag == version, "This launcher version has not been published or is unavailable for repair. No installed files were changed.");
            // The manifest is capped at 16 KiB. Verification replaces the package Digest with the
            // manifest's hash.
            return VerifyLauncherMetadata(selected, await Text(selected.ManifestUrl, 16 * 1024, token).ConfigureAwait(false));
        }

        /// <summary>
        /// Scans uploaded assets of non-draft releases that also carry a launcher-update.json
        /// manifest. It picks the highest version read from a zip name of the form
        /// TimeSplitters-Launcher-v&lt;version&gt;-windows-x64.zip. The version comes from the file
        /// name, not the release tag.
        /// </summary>
        public static LauncherRelease SelectLauncher(string json, bool preview)
        {
            LauncherRelease best = null;
            foreach (object value in (object[])Json.Serializer().DeserializeObject(json))
            {
                var release = (Dictionary<string, object>)value;
                if (Json.Flag(release, "draft") || (!preview && Json.Flag(release, "prerelease"))) continue;
                object assetsValue; if (!release.TryGetValue("assets", out assetsValue)) continue;
                // Assets not in the uploaded state are dropped first, so neither the manifest nor
                // a package can come from a pending upload.
                var assets = ((object[])assetsValue).Cast<Dictionary<string, object>>().Where(a => Json.String(a, "state") == "uploaded").ToList();
                var manifest = assets.FirstOrDefault(a => Json.String(a, "name") == "launcher-update.json");
                if (manifest == null) continue;
                foreach (var asset in assets)
                {
                    string name = Json.String(asset, "name");
                    var match = Regex.Match(name, @"^TimeSplitters-Launcher-v(.+)-windows-x64\.zip$");
                    if (!match.Success) continue;
                    GameVersion version;
                    try { version = GameVersion.Parse(match.Groups[1].Value); } catch (InvalidDataException) { continue; }
                    if (!preview && version.Pre.Length != 0) continue;
                    // An asset that does not beat the current best is skipped before its size and
                    // URLs are checked.
                    if (best != null && version.CompareTo(GameVersion.Parse(best.Package.Tag)) <= 0) continue;
                    // Launcher packages are capped at 16 MiB (16777216 bytes).
                    long size; if (!long.TryParse(Json.String(asset, "size"), out size) || size <= 0 || size > 16L*1024*1024) continue;
                    string assetUrl = Json.String(asset, "browser_download_url"), manifestUrl = Json.String(manifest, "browser_download_url");
                    // As in Select, a foreign URL throws and ends the whole selection rather than
                    // skipping this asset.
                    ValidateDownloadUrl(assetUrl); ValidateDownloadUrl(manifestUrl);
                    // ChecksumUrl is left empty because the expected hash comes from the manifest.
                    // VerifyLauncherMetadata sets Digest so that Download never needs a checksum
                    // file.
                    best = new LauncherRelease { ManifestUrl = manifestUrl, Package = new Release {
                        Tag = match.Groups[1].Value, AssetName = name, Notes = Json.String(release, "body"), Name = Json.String(release, "name"),
                        Published = Json.String(release, "published_at"), Url = ReleasesPage + "/tag/" + Uri.EscapeDataString(Json.String(release, "tag_name")),
                        Size = size, AssetUrl = assetUrl, Digest = Json.String(asset, "digest"), ChecksumUrl = "" } };
                }
            }
            return best;
        }

        /// <summary>
        /// Requires schema "1" and requires version, asset_name and size to equal the package's
        /// values, with size compared as invariant-culture text. It also requires a 64-hex-digit
        /// sha256 value.
        /// </summary>
        public static Release VerifyLauncherMetadata(LauncherRelease candidate, string text)
        {
            var metadata = Json.Object(text); var release = candidate.Package;
            Core.Require(Json.String(metadata, "schema") == "1" && Json.String(metadata, "version") == release.Tag &&
                Json.String(metadata, "asset_name") == release.AssetName && Json.String(metadata, "size") == release.Size.ToString(CultureInfo.InvariantCulture),
                "Launcher update metadata does not match its release asset.");
            string sha = Json.String(metadata, "sha256"); Core.Require(Regex.IsMatch(sha, "^[0-9a-fA-F]{64}$"), "Launcher archive checksum is missing.");
            // When GitHub also reported a digest, both hashes must agree; the comparison ignores
            // case, so hex case differences do not fail.
            if (release.Digest.Length > 0) Core.Require(release.Digest.Equals("sha256:" + sha, StringComparison.OrdinalIgnoreCase), "GitHub's launcher checksum differs from the update manifest.");
            // Mutates and returns the candidate's Package, with Digest now carrying the "sha256:"
            // prefix that Download strips.
            release.Digest = "sha256:" + sha; return release;
        }

        public async Task<Release> CheckLauncher(bool preview, CancellationToken token)
        {
            // Walks release pages and keeps the highest launcher candidate across them. An empty
            // (404) page returns null at once. A page with fewer than 100 records ends the walk,
            // and a full page 100 throws. Each page's JSON is parsed again here only to count its
            // records.
            LauncherRelease selected = null; for (int pageNumber=1;pageNumber<=100;pageNumber++) { string json = await Text("https://api.github.com/repos/" + Repository + "/releases?per_page=100&page=" + pageNumber.ToString(CultureInfo.InvariantCulture), 4*1024*1024, token).ConfigureAwait(false); if(json.Length==0)return null; var candidate=SelectLauncher(json,preview); if(candidate!=null && (selected==null||GameVersion.Parse(candidate.Package.Tag).CompareTo(GameVersion.Parse(selected.Package.Tag))>0))selected=candidate; if(((object[])Json.Serializer().DeserializeObject(json)).Length<100)break; if(pageNumber==100)throw new InvalidDataException("Too many release pages; no partial launcher catalog was selected."); }
            // Only the final winner's manifest is fetched and verified.
            if (selected == null) return null; return VerifyLauncherMetadata(selected, await Text(selected.ManifestUrl, 16 * 1024, token).ConfigureAwait(false));
        }

        public Task<KnownIssues> ReadKnownIssues(CancellationToken token)
        {
            return ReadKnownIssuesWithTimeout(TimeSpan.FromSeconds(25), token);
        }

        /// <summary>
        /// Races the request against an infinite delay tied to the linked token. The delay ends
        /// when either the caller cancels or the limit passes, so the request's own cancellation
        /// handling is not relied on.
        /// </summary>
        internal async Task<KnownIssues> ReadKnownIssuesWithTimeout(TimeSpan limit, CancellationToken token)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                try
                {
                    linked.CancelAfter(limit);
                    var request = ReadKnownIssuesCore(linked.Token);
                    var completed = await Task.WhenAny(request, Task.Delay(Timeout.InfiniteTimeSpan, linked.Token)).ConfigureAwait(false);
                    // If the delay wins, the request's later failure is observed. Caller
                    // cancellation is rethrown as cancellation, and otherwise the limit was hit,
                    // reported as a timeout.
                    if (completed != request) { ObserveFailure(request); token.ThrowIfCancellationRequested(); throw new TimeoutException("Known issues check timed out."); }
                    return await request.ConfigureAwait(false);
                }
                finally { linked.Cancel(); }
            }
        }

        private async Task<KnownIssues> ReadKnownIssuesCore(CancellationToken token)
        {
            var byNumber = new Dictionary<long, KnownIssue>();
            // Reads up to 10 pages of open issues labelled bug, newest first. Issues are keyed by
            // number so one that shifts between pages during the read appears once.
            for (int page = 1; page <= 10; page++)
            {
                token.ThrowIfCancellationRequested();
                string json = await Text("https://api.github.com/repos/" + Repository + "/issues?state=open&labels=bug&sort=created&direction=desc&per_page=100&page=" + page.ToString(CultureInfo.InvariantCulture), 4 * 1024 * 1024, token).ConfigureAwait(false);
                Core.Require(!string.IsNullOrWhiteSpace(json), "GitHub returned no issue information. Open the bug tracker or try again later.");
                bool more; foreach (var issue in KnownIssues.ParsePage(json, out more)) byNumber[issue.Number] = issue;
                // The result is ordered by issue number descending and stamped with the UTC time
                // of the check.
                if (!more) return new KnownIssues { Items = byNumber.Values.OrderByDescending(issue => issue.Number).ToArray(), CheckedUtc = DateTime.UtcNow };
            }
            // Reached only if page 10 still reports more pages.
            throw new InvalidDataException("Too many issue pages. View the complete bug tracker on GitHub.");
        }
        public Task<ReleaseNews> ReadNews(bool preview, string installedGame, string installedLauncher, CancellationToken token)
        {
            return ReadNewsWithTimeout(preview, installedGame, installedLauncher, TimeSpan.FromSeconds(25), token);
        }

        internal async Task<ReleaseNews> ReadNewsWithTimeout(bool preview, string installedGame, string installedLauncher, TimeSpan limit, CancellationToken token)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                try
                {
                    linked.CancelAfter(limit);
                    var request = ReadNewsCore(preview, installedGame, installedLauncher, linked.Token);
                    var completed = await Task.WhenAny(request, Task.Delay(Timeout.InfiniteTimeSpan, linked.Token)).ConfigureAwait(false);
                    if (completed != request) { ObserveFailure(request); token.ThrowIfCancellationRequested(); throw new TimeoutException("Release notes check timed out."); }
                    return await request.ConfigureAwait(false);
                }
                finally { linked.Cancel(); }
            }
        }

        /// <summary>
        /// Reading Exception marks a faulted task's error as observed, so abandoning the request
        /// does not leave an unobserved task exception. Canceled or successful tasks skip the
        /// continuation.
        /// </summary>
        private static void ObserveFailure(Task pending)
        {
            pending.ContinueWith(task => { var ignored = task.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Game selection follows the named channel, and any channel other than "stable" counts as
        /// preview. The launcher is always checked for stable releases only.
        /// </summary>
        public async Task<ReleaseNews> ReadNews(string channel, string installedGame, string installedLauncher, CancellationToken token)
        {
            var game = await Check(channel, token).ConfigureAwait(false);
            var news = new ReleaseNews { Game = game, Preview = channel != "stable" };
            news.Launcher = await CheckLauncher(false, token).ConfigureAwait(false);
            // With an empty record set, InstalledNotes always falls through to a per-tag request.
            var records=new Dictionary<string,object>[0];
            news.InstalledGame = await InstalledNotes(records, installedGame, false, token).ConfigureAwait(false);
            news.InstalledLauncher = await InstalledNotes(records, installedLauncher, true, token).ConfigureAwait(false);
            news.CheckedUtc = DateTime.UtcNow; return news;
        }

        /// <summary>
        /// Game, launcher and installed-version notes are all drawn from one page of up to 100
        /// releases. Only the launcher manifest and any installed version missing from that page
        /// need extra requests.
        /// </summary>
        private async Task<ReleaseNews> ReadNewsCore(bool preview, string installedGame, string installedLauncher, CancellationToken token)
        {
            string json = await Text("https://api.github.com/repos/" + Repository + "/releases?per_page=100", 4 * 1024 * 1024, token).ConfigureAwait(false);
            Core.Require(!string.IsNullOrWhiteSpace(json), "GitHub returned no release information.");
            // The same JSON is parsed here and again inside Select and SelectLauncher; this copy
            // feeds the installed-notes lookup.
            var records = ((object[])Json.Serializer().DeserializeObject(json)).Cast<Dictionary<string, object>>().ToArray();
            var news = new ReleaseNews { Game = Select(json, preview), Preview = preview };
            var launcher = SelectLauncher(json, preview);
            if (launcher != null)
            {
                news.Launcher = VerifyLauncherMetadata(launcher, await Text(launcher.ManifestUrl, 16 * 1024, token).ConfigureAwait(false));
            }
            news.InstalledGame = await InstalledNotes(records, installedGame, false, token).ConfigureAwait(false);
            news.InstalledLauncher = await InstalledNotes(records, installedLauncher, true, token).ConfigureAwait(false);
            news.CheckedUtc = DateTime.UtcNow;
            return news;
        }

        /// <summary>
        /// Returns null for a missing or unparseable version. It tries the already loaded records
        /// first, then the release for that tag, and a 404 also yields null.
        /// </summary>
        private async Task<Release> InstalledNotes(Dictionary<string,object>[] records,string version,bool launcher,CancellationToken token)
        {
            if(string.IsNullOrEmpty(version))return null; try{GameVersion.Parse(version);}catch(InvalidDataException){return null;} string tag=launcher?"launcher-v"+version:version; var selected=ReleaseNews.NotesFor(records,tag); if(selected!=null)return selected;
            string json = await Text("https://api.github.com/repos/" + Repository + "/releases/tags/" + Uri.EscapeDataString(tag), 4 * 1024 * 1024, token).ConfigureAwait(false);
            return string.IsNullOrEmpty(json) ? null : ReleaseNews.NotesFor(new[] { Json.Object(json) }, tag);
        }
        public async Task Download(Release release, string destination, IProgress<double> progress, CancellationToken token, string cachePrefix = null)
        {
            // Refuses a game release whose MinimumLauncher is set and compares above this
            // launcher's own version, 1.8.4.
            Core.Require(release.MinimumLauncher.Length == 0 || GameVersion.Parse("1.8.4").CompareTo(GameVersion.Parse(release.MinimumLauncher)) >= 0, "Update the launcher before installing this game release.");
            ValidateDownloadUrl(release.AssetUrl);
            // "sha256:" is seven characters, so Substring(7) leaves only the hex digest.
            string expected = release.Digest.StartsWith("sha256:", StringComparison.Ordinal) ? release.Digest.Substring(7) : "";
            if (expected.Length == 0)
            {
                // Without a GitHub digest the checksum file must itself pass the same host and
                // path check before it is fetched with a 4096-byte cap.
                ValidateDownloadUrl(release.ChecksumUrl);
                var checksum=(await Text(release.ChecksumUrl, 4096, token).ConfigureAwait(false)).Trim();
                // The trimmed file must be exactly one line: 64 hex digits, whitespace, an
                // optional '*', then the exact asset name. For example, "<64 hex>
                // *TimeSplitters-Future-Perfect-PC-T-windows-x64.zip" matches, but a file listing
                // a second archive does not.
                var match=Regex.Match(checksum, "^([0-9a-fA-F]{64})\\s+\\*?" + Regex.Escape(release.AssetName) + "$", RegexOptions.CultureInvariant);
                if(!match.Success)throw new InvalidDataException("The release checksum is missing or invalid.");
                expected=match.Groups[1].Value;
            }
            // Without a cachePrefix, partial data is kept beside the destination under its name
            // plus ".download".
            await DownloadTransfer.Run(http, release, destination, expected, cachePrefix ?? destination + ".download", progress, token).ConfigureAwait(false);
        }
    }
}
