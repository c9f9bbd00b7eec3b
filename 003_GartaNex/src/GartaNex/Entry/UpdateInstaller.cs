/*
 * Installs a downloaded update package. Apply extracts the zip at UpdateClient.StagingPath into a
 * staging folder under UpdateClient.LibrariesDir and checks every payload file against files.json.
 * It then renames existing targets to .old and moves the payload files into place. Any exception
 * during these steps rolls back: files already moved in are deleted and backups are renamed back
 * in reverse order. The manifest is fully parsed and checked before anything in the install
 * directory changes. CleanupOnStartup later removes leftover .old files, the staging folder and
 * the zip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace GartaNex.Entry {
    // 应用更新
    //   Apply：将暂存包内容解压到 _gartanex_update_staging，校验清单，然后替换 Libraries 下文件。
    internal static class UpdateInstaller {
        /// <summary>
        /// Apply and CleanupOnStartup build the same path from this name, so the startup sweep
        /// finds whatever an interrupted Apply left behind.
        /// </summary>
        private const string StagingDirName = "_gartanex_update_staging";
        private const string FilesManifestName = "files.json";
        /// <summary>
        /// Payload files sit under this prefix in the archive. A manifest path "a/b.dll" is read
        /// from &lt;staging&gt;/payload/a/b.dll and installed to &lt;install&gt;/a/b.dll.
        /// </summary>
        private const string PayloadPrefix = "payload/";

        // 返回 (是否成功, 说明)。不自动重启 CAD。
        internal static Tuple<bool, string> Apply() {
            // Every rename done in step 3 is recorded here, and every moved-in file in
            // createdFiles, so the catch block can undo exactly what happened.
            var backups = new List<Tuple<string, string>>(); // (原路径, 备份路径)
            var createdFiles = new List<string>();
            // This stays null until step 1, so the catch block only deletes the staging folder
            // once its path exists.
            string tempDir = null;
            try {
                string stagingPath = UpdateClient.StagingPath;
                if (!File.Exists(stagingPath)) return Tuple.Create(false, "更新包不存在（可能已被清理），请重新下载");
                string installDir = UpdateClient.LibrariesDir;
                if (string.IsNullOrEmpty(installDir)) return Tuple.Create(false, "无法定位安装目录");

                // 1) 解压到临时 staging
                tempDir = Path.Combine(installDir, StagingDirName);
                Directory.CreateDirectory(installDir);
                // Clears leftovers from an earlier run. A failed delete is ignored because
                // extraction overwrites files with FileMode.Create.
                if (Directory.Exists(tempDir)) { try { Directory.Delete(tempDir, true); } catch { } }
                Directory.CreateDirectory(tempDir);
                ExtractZip(stagingPath, tempDir);

                // 2) 校验清单
                List<FileEntry> manifest = ReadAndVerifyManifest(tempDir);
                // Verification returns null for every kind of failure, and an empty list also
                // aborts. At this point no install file has been touched.
                if (manifest == null || manifest.Count == 0) return Tuple.Create(false, "更新包清单校验失败（文件被篡改或不完整），已中止");

                // 3) 备份已存在的目标文件
                foreach (var f in manifest) {
                    string dst = Path.Combine(installDir, f.Path.Replace('/', Path.DirectorySeparatorChar));
                    if (!File.Exists(dst)) continue;
                    string backup = dst + ".old";
                    // File.Move throws if the destination exists, so a stale .old from a previous
                    // run must be removed first.
                    if (File.Exists(backup)) { try { File.Delete(backup); } catch { } }
                    File.Move(dst, backup);
                    backups.Add(Tuple.Create(dst, backup));
                }

                // 4) 替换（每个文件）
                foreach (var f in manifest) {
                    string rel = f.Path.Replace('/', Path.DirectorySeparatorChar);
                    string src = Path.Combine(tempDir, (PayloadPrefix + f.Path).Replace('/', Path.DirectorySeparatorChar));
                    string dst = Path.Combine(installDir, rel);
                    string parent = Path.GetDirectoryName(dst);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    // Step 3 already moved any existing dst aside. If the manifest lists the same
                    // path twice, the second move throws and triggers rollback.
                    File.Move(src, dst);
                    createdFiles.Add(dst);
                }
                // Failures here are ignored. CleanupOnStartup retries these deletions and also
                // removes the .old backups that are kept after success.
                try { Directory.Delete(tempDir, true); } catch { }
                try { File.Delete(stagingPath); } catch { }
                UpdateState.SetReadyToApply();
                return Tuple.Create(true, "更新包已安装，重启 CAD 后生效");
            } catch (Exception ex) {
                // 回滚：删除已创建的新文件
                foreach (string c in createdFiles) { try { if (File.Exists(c)) File.Delete(c); } catch { } }
                // 回滚：逆序恢复备份
                for (int i = backups.Count - 1; i >= 0; i--) {
                    try {
                        // A backup is restored only when its original slot is empty, so a new file
                        // that could not be deleted is left in place rather than making Move
                        // throw.
                        if (File.Exists(backups[i].Item2) && !File.Exists(backups[i].Item1)) {
                            File.Move(backups[i].Item2, backups[i].Item1);
                        }
                    } catch { }
                }
                if (tempDir != null) {
                    try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
                }
                return Tuple.Create(false, "安装失败，已回滚：" + ex.Message);
            }
        }

        /// <summary>
        /// Extracts every file entry whose resolved path stays inside destDir. Entries that resolve
        /// outside it are skipped silently.
        /// </summary>
        private static void ExtractZip(string zipPath, string destDir) {
            using (var fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Read)) {
                    // The trailing separator stops a sibling such as
                    // "...\_gartanex_update_staging2" from passing the prefix check.
                    string root = Path.GetFullPath(destDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    foreach (var e in zip.Entries) {
                        // Directory entries have an empty Name. Their folders are created from
                        // file paths instead.
                        if (string.IsNullOrEmpty(e.Name)) continue; // 跳过目录条目
                        string rel = e.FullName.Replace('/', Path.DirectorySeparatorChar);
                        string outPath = Path.GetFullPath(Path.Combine(destDir, rel));
                        if (!outPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                        var parent = Path.GetDirectoryName(outPath);
                        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                        using (var s = e.Open()) using (var o = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None)) s.CopyTo(o);
                    }
                }
            }
        }

        /// <summary>
        /// One manifest row. Sha256 is lowercased on read, and Size is 0 when absent or
        /// unparseable.
        /// </summary>
        private sealed class FileEntry {
            internal string Path;
            internal string Sha256;
            internal long Size;
        }

        /// <summary>
        /// Returns the checked entries, or null on any problem, including an exception. The hash
        /// check runs only when sha256 is non-empty, and the size check only when size is positive.
        /// </summary>
        private static List<FileEntry> ReadAndVerifyManifest(string extractDir) {
            try {
                string manifestPath = Path.Combine(extractDir, FilesManifestName);
                if (!File.Exists(manifestPath)) return null;
                var obj = AlneVia.MiniJson.ParseObject(File.ReadAllText(manifestPath));
                if (obj == null) return null;
                object filesObj;
                if (!obj.TryGetValue("files", out filesObj)) return null;
                // The files value must be a List<object> and each item a Dictionary<string,
                // object>. Any other shape rejects the whole manifest.
                var arr = filesObj as List<object>;
                if (arr == null || arr.Count == 0) return null;
                var list = new List<FileEntry>(arr.Count);
                foreach (var it in arr) {
                    var m = it as Dictionary<string, object>;
                    if (m == null) return null;
                    var entry = new FileEntry {
                        Path = GetStr(m, "path"),
                        Sha256 = (GetStr(m, "sha256") ?? string.Empty).ToLowerInvariant(),
                        Size = GetLong(m, "size")
                    };
                    if (!IsValidRelativePath(entry.Path)) return null;
                    string f = Path.Combine(extractDir, (PayloadPrefix + entry.Path).Replace('/', Path.DirectorySeparatorChar));
                    if (!File.Exists(f)) return null;
                    if (!string.IsNullOrEmpty(entry.Sha256)) {
                        string actual = UpdateCrypto.Sha256Hex(File.ReadAllBytes(f));
                        // The expected hash was lowercased above, so an uppercase hash in the
                        // manifest can still match here.
                        if (!string.Equals(actual, entry.Sha256, StringComparison.Ordinal)) return null;
                    }
                    if (entry.Size > 0) {
                        var fi = new FileInfo(f);
                        if (fi.Length != entry.Size) return null;
                    }
                    list.Add(entry);
                }
                return list;
            } catch {
                return null;
            }
        }

        // 校验 manifest 路径格式（防路径穿越）
        private static bool IsValidRelativePath(string p) {
            // Rejects, for example, "../x", "/x", "\x" and "C:\x". Any "..", even inside
            // "a..b.dll", is refused.
            if (string.IsNullOrWhiteSpace(p)) return false;
            if (p.Contains("..")) return false;
            if (p.StartsWith("/", StringComparison.Ordinal) || p.StartsWith("\\", StringComparison.Ordinal)) return false;
            if (p.Length >= 2 && p[1] == ':') return false; // 绝对路径
            // An update can never replace PackageContents.xml.
            if (string.Equals(p, "PackageContents.xml", StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        // 启动清理：清理残留 staging/备份，并复位 applied 状态
        internal static void CleanupOnStartup() {
            // Every step here swallows its own errors, so startup continues even if cleanup fails.
            try {
                UpdateState.Load();
                string dir = UpdateClient.LibrariesDir;
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) {
                    // Removes backups in every subdirectory, matching how Apply places .old files
                    // next to nested targets.
                    foreach (var e in Directory.GetFiles(dir, "*.old", SearchOption.AllDirectories)) {
                        try { File.Delete(e); } catch { }
                    }
                    string staging = Path.Combine(dir, StagingDirName);
                    if (Directory.Exists(staging)) { try { Directory.Delete(staging, true); } catch { } }
                    string zip = UpdateClient.StagingPath;
                    if (File.Exists(zip)) { try { File.Delete(zip); } catch { } }
                }
                UpdateState.ResetIfCaughtUp();
            } catch { }
        }

        // —— 小型 JSON 取值辅助 ——
        private static string GetStr(Dictionary<string, object> m, string key) {
            // A missing or null key gives an empty string, so a missing path fails
            // IsValidRelativePath.
            try {
                object o;
                return m.TryGetValue(key, out o) && o != null ? o.ToString() : string.Empty;
            } catch {
                return string.Empty;
            }
        }
        private static long GetLong(Dictionary<string, object> m, string key) {
            try {
                object o;
                long r;
                double d;
                if (m.TryGetValue(key, out o) && o != null) {
                    // Integer text is tried first, then a double truncated, so "1024.0" gives
                    // 1024. Anything else gives 0, which turns off the size check.
                    if (long.TryParse(o.ToString(), out r)) return r;
                    if (double.TryParse(o.ToString(), out d)) return (long)d;
                }
                return 0;
            } catch {
                return 0;
            }
        }
    }
}
