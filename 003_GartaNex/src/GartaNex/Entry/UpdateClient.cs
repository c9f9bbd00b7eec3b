/*
 * Checks a JSON update manifest on the session's base URL and, when it lists a newer version that
 * isn't ignored, records it in UpdateState. DownloadAndStage then reads those recorded values,
 * fetches the package into memory with throttled progress reports, and checks its size, SHA-256
 * hash and signature in that order. Only a package that passes all three is written as the staging
 * file in the libraries folder. Both entry points report failures through a status and message
 * object rather than by throwing, and they share one lazily created HttpClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace GartaNex.Entry
{
    internal static class UpdateClient
    {
        private const string ManifestPath = "/gartanex/updates/manifest.json";

        internal const string StagingFileName = "GartaNex_update.zip.new";
        private const int TooManyRequests = 429;
        /// <summary>
        /// Guards creation of the shared client, so concurrent first callers still end up using a
        /// single instance.
        /// </summary>
        private static readonly object _httpLock = new object();
        private static HttpClient _http;

        /// <summary>
        /// Double-checked creation: the outer null test skips the lock once the client exists, and
        /// the inner test stops a second thread that waited on the lock from replacing it. The
        /// proxy is off, and the 10 s client timeout applies to each send alongside the caller's
        /// own cancellation token; whichever runs out first ends the request.
        /// </summary>
        private static HttpClient GetHttp()
        {
            if (_http == null)
            {
                lock (_httpLock)
                {
                    if (_http == null)
                    {
                        var http = new HttpClient(new HttpClientHandler { UseProxy = false });
                        http.Timeout = TimeSpan.FromSeconds(10);
                        _http = http;
                    }
                }
            }
            return _http;
        }

        private static string _librariesDir;

        /// <summary>
        /// Resolved once on first read and then cached. An empty result is cached too, so a failed
        /// resolution is not retried.
        /// </summary>
        internal static string LibrariesDir
        {
            get
            {
                if (_librariesDir == null) _librariesDir = ResolveLibrariesDir();
                return _librariesDir;
            }
        }

        /// <summary>
        /// Tries the folder of this assembly first. Location is an empty string for an assembly
        /// loaded from bytes, so the method then falls back to scanning the roaming
        /// application-data plugin bundle. Each lookup swallows its own exceptions, and if both
        /// fail the result is an empty string.
        /// </summary>
        private static string ResolveLibrariesDir()
        {
            try
            {
                var assemblyDir = System.IO.Path.GetDirectoryName(typeof(UpdateClient).Assembly.Location);
                if (!string.IsNullOrEmpty(assemblyDir)) return assemblyDir;
            }
            catch { }

            try
            {
                var roamingDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Autodesk", "ApplicationPlugins", "Rhino.Inside.AutoCAD.bundle");
                if (Directory.Exists(roamingDir))
                {
                    string bestVersion = null;
                    string best = null;
                    foreach (var sub in Directory.GetDirectories(roamingDir))
                    {
                        var ver = System.IO.Path.GetFileName(sub);
                        // The highest version folder that has Win64\NET48 wins; folders without it
                        // are not counted.
                        var net48 = System.IO.Path.Combine(sub, "Win64", "NET48");
                        // A folder wins when it is the first candidate or when
                        // UpdateState.CompareVersions ranks its name above the best one so far.
                        if (Directory.Exists(net48) && (bestVersion == null || UpdateState.CompareVersions(ver, bestVersion) > 0))
                        {
                            bestVersion = ver;
                            best = net48;
                        }
                    }
                    if (best != null) return best;
                }
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// When LibrariesDir is empty, Path.Combine returns just the file name, so the staging file
        /// would land in the process's current directory.
        /// </summary>
        internal static string StagingPath
        {
            get { return System.IO.Path.Combine(LibrariesDir, StagingFileName); }
        }

        internal class CheckResult
        {
            /// <summary>
            /// Defaults to NetworkError, so any early return that doesn't set a status reports a
            /// network failure.
            /// </summary>
            internal CheckStatus Status = CheckStatus.NetworkError;
            internal string Message = string.Empty;
        }

        internal enum CheckStatus
        {
            UpToDate,
            Available,
            NetworkError,
            BadManifest,
            InvalidSignature,
            RateLimited
        }

        /// <summary>
        /// Must complete with Available before DownloadAndStage can do anything, because it stores
        /// the manifest values that the download reads. The signature is only carried forward here;
        /// it is verified after the download.
        /// </summary>
        internal static async Task<CheckResult> CheckManifest()
        {
            var result = new CheckResult();
            try
            {
                // A 3 s cancellation limit applies to the manifest request. FetchString turns a
                // non-success status, including 429, into null, so here it shows up as
                // NetworkError.
                var body = await FetchString(PrimaryServerUrl(), ManifestPath, 3).ConfigureAwait(false);
                if (body == null)
                {
                    result.Status = CheckStatus.NetworkError;
                    return result;
                }

                var dict = AlneVia.MiniJson.ParseObject(body);
                if (dict == null)
                {
                    result.Status = CheckStatus.BadManifest;
                    return result;
                }

                var version = GetStr(dict, "version");
                var notes = GetStr(dict, "notes");
                var url = GetStr(dict, "url");
                // A missing or unparseable size comes back as 0 and fails the size <= 0 check
                // below, which reports BadManifest.
                var size = GetLong(dict, "size");
                var sha = GetStr(dict, "sha256");
                var sig = GetStr(dict, "signature");

                if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(url)
                    || size <= 0 || string.IsNullOrEmpty(sha) || string.IsNullOrEmpty(sig))
                {
                    result.Status = CheckStatus.BadManifest;
                    return result;
                }

                // A version the user chose to ignore counts as up to date even when it is newer.
                if (string.Equals(version, UpdateState.IgnoredVersion, StringComparison.Ordinal))
                {
                    result.Status = CheckStatus.UpToDate;
                    return result;
                }

                if (UpdateState.CompareVersions(version, UpdateState.CurrentVersion) <= 0)
                {
                    result.Status = CheckStatus.UpToDate;
                    return result;
                }

                // The check result only carries the version string; the notes, URL, size, hash and
                // signature live in UpdateState.
                UpdateState.SetAvailable(version, notes, url, size, sha, sig);
                result.Status = CheckStatus.Available;
                result.Message = version;
                return result;
            }
            catch
            {
                result.Status = CheckStatus.NetworkError;
                return result;
            }
        }

        internal class DownloadResult
        {
            internal DownloadStatus Status = DownloadStatus.NetworkError;
            internal string Message = string.Empty;
        }

        internal enum DownloadStatus
        {
            Ok,
            NetworkError,
            HashMismatch,
            InvalidSignature,
            RateLimited,
            WriteFailed
        }

        /// <summary>
        /// Needs the UpdateState phase to be Available with a URL path, as left by a successful
        /// CheckManifest. Any exception thrown in the body, not only from the file write, is
        /// reported as WriteFailed with the exception text.
        /// </summary>
        internal static async Task<DownloadResult> DownloadAndStage(Action<long, long, double> onProgress = null)
        {
            var result = new DownloadResult();
            try
            {
                if (UpdateState.CurrentPhase != UpdateState.Phase.Available
                    || string.IsNullOrEmpty(UpdateState.UrlPath))
                {
                    result.Status = DownloadStatus.NetworkError;
                    result.Message = "没有可下载的更新";
                    return result;
                }

                var bytes = await FetchBytes(
                    PrimaryServerUrl(), UpdateState.UrlPath, 120, result, onProgress
                ).ConfigureAwait(false);
                // FetchBytes has already set RateLimited for a 429; every other failure keeps this
                // result's default NetworkError status.
                if (bytes == null)
                {
                    return result;
                }

                // The cheap length check runs before hashing. For example, a 1000-byte body
                // against a manifest size of 1024 stops here without computing the hash.
                if (bytes.Length != UpdateState.Size)
                {
                    result.Status = DownloadStatus.HashMismatch;
                    result.Message = "更新包大小与清单不符，已中止";
                    return result;
                }

                var actualSha = UpdateCrypto.Sha256Hex(bytes);
                // The expected hash is lower-cased so that a manifest giving the hash in upper
                // case still matches.
                var expectedSha = (UpdateState.Sha256Hex ?? string.Empty).ToLowerInvariant();
                if (!string.Equals(actualSha, expectedSha, StringComparison.Ordinal))
                {
                    result.Status = DownloadStatus.HashMismatch;
                    result.Message = "更新包完整性校验失败（sha256 不符），已中止";
                    return result;
                }

                // The signature covers version, size and hash rather than the bytes themselves.
                // Because the size and hash have just been matched against the bytes, a valid
                // signature ties those bytes to the signed manifest.
                if (!UpdateCrypto.VerifyManifestSignature(
                    UpdateState.LatestVersion, UpdateState.Size,
                    UpdateState.Sha256Hex, UpdateState.SignatureB64))
                {
                    result.Status = DownloadStatus.InvalidSignature;
                    result.Message = "更新包签名校验失败，已中止（防篡改保护）";
                    return result;
                }

                // A failure to create the folder is ignored here; if the folder is really missing,
                // the write below throws and is reported as WriteFailed.
                try { Directory.CreateDirectory(LibrariesDir); } catch { }
                File.WriteAllBytes(StagingPath, bytes);
                result.Status = DownloadStatus.Ok;
                result.Message = StagingPath;
                return result;
            }
            catch (Exception ex)
            {
                result.Status = DownloadStatus.WriteFailed;
                result.Message = ex.Message;
                return result;
            }
        }

        private static string PrimaryServerUrl()
        {
            return AntiDebug.SessionStore.BaseUrl;
        }

        private static async Task<string> FetchString(string baseUrl, string path, int timeoutSec)
        {
            try
            {
                var http = UpdateClient.GetHttp();
                var url = baseUrl.TrimEnd('/') + path;
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec)))
                using (var resp = await http.SendAsync(req, cts.Token).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return null;
                    return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes a status and message into the caller's result only for 429; otherwise it signals
        /// failure by returning null. A timeout or cancellation throws and is caught at the end,
        /// which also returns null.
        /// </summary>
        private static async Task<byte[]> FetchBytes(string baseUrl, string path, int timeoutSec, DownloadResult result, Action<long, long, double> onProgress)
        {
            try
            {
                var http = UpdateClient.GetHttp();
                var url = baseUrl.TrimEnd('/') + path;
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec)))
                using (var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        if ((int)resp.StatusCode == TooManyRequests)
                        {
                            result.Status = DownloadStatus.RateLimited;
                            var msg = await ReadErrorMessage(resp);
                            result.Message = msg ?? "当前 IP 已达最大下载量，请明天再试";
                        }
                        return null;
                    }
                    // Without a Content-Length header, the manifest size is used both as the
                    // buffer size and as the total passed to the progress callback.
                    var total = resp.Content.Headers.ContentLength ?? UpdateState.Size;

                    using (var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var mem = new MemoryStream(total > 0 ? (int)total : 16 * 1024 * 1024))
                    {
                        var buf = new byte[65536];
                        long totalRead = 0;
                        long sinceReport = 0;
                        var startTime = DateTime.UtcNow;
                        var lastReport = startTime;
                        while (true)
                        {
                            int n = await stream.ReadAsync(buf, 0, buf.Length, cts.Token).ConfigureAwait(false);
                            if (n <= 0) break;
                            mem.Write(buf, 0, n);
                            totalRead += n;
                            sinceReport += n;

                            var now = DateTime.UtcNow;
                            var elapsed = now - lastReport;
                            // Reports at most once every 0.2 s. Speed is the bytes read since the
                            // last report divided by the time since then, so 1,310,720 bytes over
                            // 0.25 s gives 5,242,880 bytes per second.
                            if (elapsed.TotalSeconds >= 0.2 && onProgress != null)
                            {
                                double speed = sinceReport / elapsed.TotalSeconds;
                                // Exceptions from the callback are swallowed so that a faulty
                                // progress handler cannot abort the download.
                                try { onProgress(totalRead, total, speed); } catch { }
                                lastReport = now;
                                sinceReport = 0;
                            }
                        }

                        // The final report gives the average speed over the whole transfer and is
                        // sent only when a total is known, so that a caller can show completion.
                        if (onProgress != null && total > 0)
                        {
                            var totalElapsed = (DateTime.UtcNow - startTime).TotalSeconds;
                            try { onProgress(totalRead, total, totalElapsed > 0 ? totalRead / totalElapsed : 0); } catch { }
                        }

                        return mem.ToArray();
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Looks for a "message" field in a JSON error body. It returns null when the body can't be
        /// read or parsed or the field is empty, and the caller then uses its built-in rate-limit
        /// text.
        /// </summary>
        private static async Task<string> ReadErrorMessage(HttpResponseMessage resp)
        {
            try
            {
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                var dict = AlneVia.MiniJson.ParseObject(body);
                if (dict != null)
                {
                    var msg = GetStr(dict, "message");
                    if (!string.IsNullOrEmpty(msg))
                    {
                        return msg;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns an empty string for a missing or null key. Values that are not strings come back
        /// as their ToString form, so a numeric version would still compare as text.
        /// </summary>
        private static string GetStr(Dictionary<string, object> m, string key)
        {
            try
            {
                object o;
                return m.TryGetValue(key, out o) && o != null ? o.ToString() : string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Tries an integer parse first, then falls back to a double parse that drops the fraction,
        /// so "1048576.0" gives 1048576 and "12.9" gives 12. A missing key, a null value or
        /// unparseable text all give 0.
        /// </summary>
        private static long GetLong(Dictionary<string, object> m, string key)
        {
            try
            {
                object o;
                if (!m.TryGetValue(key, out o) || o == null) return 0;
                long l;
                if (long.TryParse(o.ToString(), out l)) return l;
                double d;
                if (double.TryParse(o.ToString(), out d)) return (long)d;
                return 0;
            }
            catch { return 0; }
        }
    }
}
