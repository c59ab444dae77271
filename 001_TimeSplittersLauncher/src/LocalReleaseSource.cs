/*
 * Fakes the GitHub API, raw config and release-download endpoints from a local test folder, so an
 * HttpClient built on this handler never touches the network. Configured re-reads the environment
 * variable on every call, and Active, FromEnvironment, Notice and Decorate all derive from it.
 * SendAsync runs Answer synchronously and turns its exceptions into a faulted task. Answer first
 * rejects anything but a plain HTTPS GET with a 404, then routes by host and path to the release
 * list, a tag lookup, an empty issue list, the texture-pack config, or a release file with
 * optional resume from a byte offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TimeSplitters.Launcher {
    // Test release folder supplied through TSFP_LAUNCHER_RELEASE_SOURCE.  The
    // handler answers only official GitHub URL shapes from that folder.
    public sealed class LocalReleaseSource : HttpMessageHandler {
        public const string Variable = "TSFP_LAUNCHER_RELEASE_SOURCE";
        public readonly string Folder;
        public LocalReleaseSource(string folder) { Folder = Path.GetFullPath(folder); }

        /// <summary>
        /// Trims whitespace and then surrounding double quotes, so a quoted path pasted from a
        /// shell still resolves. Returns null when the variable is unset or blank, and every other
        /// static member treats null as inactive.
        /// </summary>
        public static string Configured() {
            var configured = Environment.GetEnvironmentVariable(Variable);
            return String.IsNullOrWhiteSpace(configured)
                ? null : Path.GetFullPath(configured.Trim().Trim('"'));
        }
        public static bool Active { get { return Configured() != null; } }
        public static LocalReleaseSource FromEnvironment() {
            var value = Configured();
            return value == null ? null : new LocalReleaseSource(value);
        }
        /// <summary>
        /// Returns an empty string rather than null when inactive, so Decorate can test Length.
        /// </summary>
        public static string Notice {
            get {
                var value = Configured();
                return value == null
                    ? ""
                    : "TEST ONLY: local release source " + value + " (not an official release)";
            }
        }
        /// <summary>
        /// Example: when active, "Downloading" becomes "[TEST ONLY: local release source D:\rel
        /// (not an official release)] Downloading"; when inactive the status is returned unchanged.
        /// </summary>
        public static string Decorate(string status) {
            var notice = Notice;
            return notice.Length == 0 ? status : "[" + notice + "] " + status;
        }
        /// <summary>
        /// Sets RequestMessage as a real handler would, and substitutes an empty body for null so
        /// callers can always read Content.
        /// </summary>
        static HttpResponseMessage Reply(HttpRequestMessage request, HttpStatusCode code, HttpContent content) {
            return new HttpResponseMessage(code) { RequestMessage = request,
                Content = content ?? new ByteArrayContent(new byte[0]) };
        }
        static HttpContent JsonText(string text) {
            return new ByteArrayContent(Encoding.UTF8.GetBytes(text)) {
                Headers = { ContentType = new MediaTypeHeaderValue("application/json") } };
        }
        /// <summary>
        /// Reads the file fresh on every request, so edits to the folder apply without a restart. A
        /// missing file throws IOException, and a file over the size cap fails Core.Require.
        /// </summary>
        string Releases() {
            var path = Path.Combine(Folder, "releases.json");
            if (!File.Exists(path))
                throw new IOException("Test release source " + Folder +
                    " has no releases.json. Unset " + Variable + " to use GitHub.");
            Core.Require(new FileInfo(path).Length <= 4194304L,
                "The test release list is oversized.");
            return File.ReadAllText(path);
        }
        /// <summary>
        /// Returns the unescaped value of the first pair whose key matches, or "" when none does.
        /// Pairs with no '=' or an empty key are skipped. Example: "?per_page=100&amp;page=2" with
        /// key "page" gives "2".
        /// </summary>
        static string Query(Uri uri, string key) {
            foreach (var pair in uri.Query.TrimStart('?').Split('&')) {
                var equal = pair.IndexOf('=');
                if (equal > 0 && pair.Substring(0, equal) == key)
                    return Uri.UnescapeDataString(pair.Substring(equal + 1));
            }
            return "";
        }
        internal HttpResponseMessage Answer(HttpRequestMessage request) {
            var url = request.RequestUri;
            if (request.Method != HttpMethod.Get || url.Scheme != "https" ||
                !url.IsDefaultPort || url.UserInfo.Length != 0)
                return Reply(request, HttpStatusCode.NotFound, null);
            // Unescapes before prefix matching, so percent-encoded slashes count as real
            // separators.
            var path = Uri.UnescapeDataString(url.AbsolutePath);
            const string api = "/repos/TaldaRa/timesplitters-future-perfect-pc/";
            if (url.Host == "api.github.com" && path.StartsWith(api, StringComparison.Ordinal)) {
                var endpoint = path.Substring(api.Length);
                var page = Query(url, "page");
                // Serves the whole list for page 1 or no page, and an empty array for any later
                // page, so a caller that pages until it gets an empty result stops after two
                // requests.
                if (endpoint == "releases")
                    return Reply(request, HttpStatusCode.OK,
                        JsonText(page.Length == 0 || page == "1" ? Releases() : "[]"));
                if (endpoint.StartsWith("releases/tags/", StringComparison.Ordinal)) {
                    var tag = endpoint.Substring("releases/tags/".Length);
                    // Entries that are not JSON objects are skipped. The first entry whose
                    // tag_name matches wins, and later duplicates are never returned.
                    var releases = Json.Serializer().DeserializeObject(Releases()) as object[];
                    Core.Require(releases != null, "The test release list must be a JSON array.");
                    var release = System.Linq.Enumerable.OfType<Dictionary<string, object>>(releases)
                        .FirstOrDefault(r => Json.String(r, "tag_name") == tag);
                    return release == null
                        ? Reply(request, HttpStatusCode.NotFound, null)
                        : Reply(request, HttpStatusCode.OK, JsonText(Json.Encode(release)));
                }
                if (endpoint == "issues")
                    return Reply(request, HttpStatusCode.OK, JsonText("[]"));
                return Reply(request, HttpStatusCode.NotFound, null);
            }
            if (url.Host == "raw.githubusercontent.com" &&
                path == "/TaldaRa/timesplitters-future-perfect-pc/main/config/texture-download.json") {
                // A missing config gives a 404, unlike a missing releases.json, which throws.
                var config = Path.Combine(Folder, "texture-pack.json");
                return File.Exists(config)
                    ? Reply(request, HttpStatusCode.OK, JsonText(File.ReadAllText(config)))
                    : Reply(request, HttpStatusCode.NotFound, null);
            }
            const string download = "/TaldaRa/timesplitters-future-perfect-pc/releases/download/";
            if (url.Host == "github.com" && path.StartsWith(download, StringComparison.Ordinal)) {
                // Only tag/filename shapes are served. Each segment goes through Core.RequireSafePath before
                // Core.PathIn joins them under Folder.
                var parts = path.Substring(download.Length).Split('/');
                if (parts.Length != 2)
                    return Reply(request, HttpStatusCode.NotFound, null);
                Core.RequireSafePath(parts[0]); Core.RequireSafePath(parts[1]);
                var file = Core.PathIn(Folder, parts[0] + "/" + parts[1]);
                if (!File.Exists(file)) return Reply(request, HttpStatusCode.NotFound, null);
                // StreamContent takes ownership of the stream and disposes it with the response.
                // Only the 416 path disposes the stream here.
                var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 65536, true);
                var length = stream.Length;
                var start = 0L;
                var range = request.Headers.Range;
                // Only a single bytes range that has a start offset moves the start; any other
                // Range header serves the whole file with 200.
                if (range != null && range.Unit == "bytes" &&
                    range.Ranges.Count == 1) {
                    var first = System.Linq.Enumerable.First(range.Ranges).From;
                    if (first.HasValue) {
                        start = first.Value;
                        if (start >= length) {
                            stream.Dispose();
                            return Reply(request, HttpStatusCode.RequestedRangeNotSatisfiable, null);
                        }
                    }
                }
                // Example: for a 1000-byte file and "bytes=400-", start is 400, Content-Length is
                // 600, Content-Range is bytes 400-999/1000, and the status is 206. "bytes=1000-"
                // gives 416, and "bytes=0-" gives a plain 200 with no Content-Range.
                stream.Position = start;
                var content = new StreamContent(stream, 65536);
                content.Headers.ContentLength = length - start;
                if (start > 0)
                    content.Headers.ContentRange = new ContentRangeHeaderValue(
                        start, length - 1, length);
                return Reply(request, start > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK, content);
            }
            return Reply(request, HttpStatusCode.NotFound, null);
        }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken token) {
            // Cancellation is checked only once, before the synchronous answer is built.
            token.ThrowIfCancellationRequested();
            try { return Task.FromResult(Answer(request)); }
            catch (Exception error) {
                var failed = new TaskCompletionSource<HttpResponseMessage>();
                failed.SetException(error); return failed.Task;
            }
        }
    }
}
