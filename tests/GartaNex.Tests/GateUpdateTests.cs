using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GartaNex.Entry;
using Rhino.Inside.AutoCAD.Interop;
using Xunit;
using Status = GartaNex.Entry.UpdateClient.CheckStatus;

namespace GartaNex.Tests
{
    /// <summary>Update check, download and install, and the tools tab's settings.</summary>
    public class GateUpdateTests : GateTestBase
    {
        /// <summary>
        /// Package paths such as "gate-test/a.txt" are relative to the bin folder, so they land in
        /// this folder.
        /// </summary>
        private static readonly string Dir = Path.Combine(BinDir, "gate-test");
        private static string A => Path.Combine(Dir, "a.txt");
        private static readonly byte[] Zip = { 1, 2, 3, 4 };

        /// <summary>
        /// Every test starts with a.txt holding "old", which the install tests expect to find in
        /// the .old backup.
        /// </summary>
        public GateUpdateTests() { Directory.CreateDirectory(Dir); File.WriteAllText(A, "old"); }

        public override void Dispose()
        {
            // Delete errors are ignored so the base cleanup always runs.
            try { Directory.Delete(Dir, true); } catch { }
            base.Dispose();
        }

        /// <summary>
        /// Blocks until the manifest check has finished.
        /// </summary>
        private static Status Check() => UpdateClient.CheckManifest().Result.Status;

        private static TabPage ConfigPage(int index)
        {
            GartaNexConfig.Show();
            // Only a dialog that has not been disposed, so one left from an earlier open is
            // skipped.
            var tabs = Ui.Find<TabControl>(Application.OpenForms.Cast<Form>().Single(f => f.Text == "野猪CAD 配置" && !f.IsDisposed));
            tabs.SelectedIndex = index;
            return tabs.TabPages[index];
        }

        /// <summary>
        /// Stages a package built from the files and applies it. hashOf replaces the hash recorded
        /// for each file.
        /// </summary>
        private static Tuple<bool, string> Install(Dictionary<string, string> files, Func<string, string> hashOf = null)
        {
            File.WriteAllBytes(UpdateClient.StagingPath, Package(files, hashOf));
            return UpdateInstaller.Apply();
        }

        [Fact]
        public void AccountTabOffersANewerVersionAndAnIgnoredOneStaysIgnoredAfterARestart()
        {
            SaveSession();
            Publish(Newer, Zip, "修复若干问题");
            var page = ConfigPage(0);
            Ui.Button(page, "检查更新").PerformClick();
            // Until the check the click started is done (the tab's own background check may answer first).
            Assert.True(Ui.Pump(() => Ui.All(page).Any(c => c is Button && c.Text == "检查更新" && c.Enabled) && Ui.All(page).Any(c => c is Button && c.Text == "更新到 v" + Newer && c.Enabled)));
            Assert.Contains(Ui.All(page), c => c is Label && c.Text == "发现新版本 v" + Newer);
            Assert.Contains(Ui.All(page), c => c is Label && c.Text == "修复若干问题" && c.Visible);

            var ignore = Ui.Find<LinkLabel>(page, l => l.Text == "忽略此版本");
            // OnClick is protected, so it is reached by reflection to raise the link's click.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ignore, new object[] { EventArgs.Empty });
            Assert.Contains(Ui.All(page), c => c is Button && c.Text == "已是最新版本" && !c.Enabled);

            // A new process reads the ignored version from GartaNex.ini and is not offered it again.
            ResetProcessState();
            // The ignored version is read back from the ini before the check runs.
            UpdateState.Load();
            Assert.Equal(Newer, UpdateState.IgnoredVersion);
            Assert.Equal(Status.UpToDate, Check());
        }

        [Fact]
        public void DownloadRefusesAWrongSizeOrHashAndTheUnknownSignatureAndStagesNothing()
        {
            // The cases are a size one byte too large, a hash that does not match, and right size
            // and hash with a signature that is not accepted.
            var cases = new[]
            {
                Tuple.Create((long?)Zip.Length + 1, (string)null, UpdateClient.DownloadStatus.HashMismatch),
                Tuple.Create((long?)null, new string('0', 64), UpdateClient.DownloadStatus.HashMismatch),
                Tuple.Create((long?)null, (string)null, UpdateClient.DownloadStatus.InvalidSignature),
            };
            foreach (var c in cases)
            {
                Publish(Newer, Zip, size: c.Item1, sha: c.Item2);
                Assert.Equal(Status.Available, Check());
                Assert.Equal(c.Item3, UpdateClient.DownloadAndStage().Result.Status);
                // No refusal leaves anything at the staging path.
                Assert.False(File.Exists(UpdateClient.StagingPath));
            }

            // WBCADUPDATE behind its licence line: question box → Yes → DownloadDialog → refusal box.
            var seen = new List<string>();
            using (AnswerMessageBoxes(seen, DialogResult.Yes))
            {
                UpdateFlow.RunInteractive();
                // The boxes are answered on the UI thread, so this pumps messages until both have
                // been seen.
                Assert.True(Ui.Pump(() => { lock (seen) return seen.Count == 2; }));
            }
            Assert.StartsWith("发现新版本 " + Newer, seen[0]);
            Assert.Equal("更新下载失败：更新包签名校验失败，已中止（防篡改保护）", seen[1]);
            // Four downloads: three from the cases above and one from the interactive run.
            Assert.Equal(4, Count("GET /gartanex/updates/pkg.zip"));
            Assert.False(File.Exists(UpdateClient.StagingPath));
        }

        [Fact]
        public void InstallReplacesListedFilesKeepsBackupsAndCleanupRemovesThem()
        {
            var r = Install(new Dictionary<string, string> { ["gate-test/a.txt"] = "new a", ["gate-test/sub/b.txt"] = "new b" });

            // Item2 carries the message, shown if the install fails.
            Assert.True(r.Item1, r.Item2);
            Assert.Equal("new a", File.ReadAllText(A));
            Assert.Equal("new b", File.ReadAllText(Path.Combine(Dir, "sub", "b.txt")));
            // Each replaced file keeps its previous content beside it as .old until cleanup.
            Assert.Equal("old", File.ReadAllText(A + ".old"));
            Assert.False(File.Exists(UpdateClient.StagingPath));
            Assert.Equal(UpdateState.Phase.ReadyToApply, UpdateState.CurrentPhase);

            UpdateInstaller.CleanupOnStartup();
            Assert.False(File.Exists(A + ".old"));
            Assert.False(Directory.Exists(Path.Combine(BinDir, "_gartanex_update_staging")));
        }

        [Fact]
        public void InstallAbortsOnABadHashOrAnEscapingPathAndRollsBackAFailedReplace()
        {
            // A hash mismatch aborts the install, and a path leaving the bin folder is refused
            // with nothing written outside.
            var bad = Install(new Dictionary<string, string> { ["gate-test/a.txt"] = "new" }, p => new string('0', 64));
            Assert.False(bad.Item1);
            Assert.False(Install(new Dictionary<string, string> { ["../gate-escape.txt"] = "x" }).Item1);
            Assert.False(File.Exists(Path.Combine(BinDir, "..", "gate-escape.txt")));

            // The second file's place is taken by a folder: the first, already replaced, is put back.
            Directory.CreateDirectory(Path.Combine(Dir, "d"));
            var failed = Install(new Dictionary<string, string> { ["gate-test/a.txt"] = "new", ["gate-test/d"] = "x" });
            Assert.StartsWith("安装失败，已回滚", failed.Item2);
            Assert.Equal("old", File.ReadAllText(A));
            // After a rollback no .old backup is left, and the phase is not ReadyToApply.
            Assert.False(File.Exists(A + ".old"));
            Assert.NotEqual(UpdateState.Phase.ReadyToApply, UpdateState.CurrentPhase);
        }

        [Fact]
        public void ToolsTabSavesToTheIniKeepingOtherLinesAndShowsTheValuesAgain()
        {
            // A key added to the file after it was read keeps its line.
            File.AppendAllText(Ini, "; 用户注释\nAddedLater=1\n");
            var page = ConfigPage(1);
            Ui.Find<CheckBox>(page, c => c.Text.StartsWith("预览点")).Checked = false;
            Ui.Find<NumericUpDown>(page).Value = 7;
            Ui.Find<CheckBox>(page, c => c.Text.StartsWith("显示未调试")).Checked = true;
            var seen = new List<string>();
            using (AnswerMessageBoxes(seen)) Ui.Button(page, "保存设置").PerformClick();

            Assert.Equal("预览增强设置已保存并生效。", seen.Single());
            var lines = File.ReadAllLines(Ini);
            foreach (var line in new[] { "; 用户注释", "AddedLater=1", "ServerUrl=" + Srv.Auth.Url, "PreviewPointXEnabled=false", "PreviewPointSizePixels=7", "UnstableComponentsVisible=true" })
                Assert.Contains(line, lines);
            // Saved preview settings take effect at once, without a restart.
            Assert.False(PreviewLineWeightOverrule.Instance.PointXEnabled);
            Assert.Equal(7, PreviewLineWeightOverrule.Instance.PointSizePixels);

            // Opened again in a new dialog, from the file as a new process reads it.
            Ui.CloseAll();
            // Clears the settings cache as a new process would.
            SetStatic(typeof(GartaNexSettings), "_iniCache", null);
            page = ConfigPage(1);
            Assert.False(Ui.Find<CheckBox>(page, c => c.Text.StartsWith("预览点")).Checked);
            Assert.Equal(7, Ui.Find<NumericUpDown>(page).Value);
            Assert.True(Ui.Find<CheckBox>(page, c => c.Text.StartsWith("显示未调试")).Checked);
        }

        [Fact]
        public void VersionsCompareNumericallyPartByPart()
        {
            // Versions compare part by part as numbers: 1.10 > 1.9 and 2 < 10. Missing parts count
            // as 0, a non-numeric part equals 0, and null is below any version.
            Assert.True(UpdateState.CompareVersions("1.10", "1.9") > 0);
            Assert.True(UpdateState.CompareVersions("2", "10") < 0);
            Assert.Equal(0, UpdateState.CompareVersions("1.2", "1.2.0"));
            Assert.Equal(0, UpdateState.CompareVersions("1.x", "1.0"));
            Assert.True(UpdateState.CompareVersions(null, "0.1") < 0);
        }

        [Fact]
        public void ManifestNeedsEveryFieldButNotesAndOffersOnlyANewerVersion()
        {
            // With nothing published the check reports a network error.
            Assert.Equal(Status.NetworkError, Check());
            var fields = Publish(Newer, Zip, notes: null);
            Assert.Equal(Status.Available, Check());
            // Dropping any required field makes the manifest bad; notes alone are optional.
            foreach (var key in new[] { "version", "url", "size", "sha256", "signature" })
            {
                WriteManifest(fields.Where(f => f.Key != key).ToDictionary(f => f.Key, f => f.Value));
                Assert.Equal(Status.BadManifest, Check());
            }
            // A size of zero and a body that is not JSON are also rejected.
            Publish(Newer, Zip, size: 0);
            Assert.Equal(Status.BadManifest, Check());
            File.WriteAllText(Path.Combine(Srv.Folder, "gartanex", "updates", "manifest.json"), "<html>");
            Assert.Equal(Status.BadManifest, Check());

            Publish(Newer, Zip, "说明");
            Assert.Equal(Status.Available, Check());
            Assert.Equal("说明", UpdateState.Notes);
            // An equal or older version is not offered.
            Publish(UpdateState.CurrentVersion, Zip);
            Assert.Equal(Status.UpToDate, Check());
            Publish("0.0.1", Zip);
            Assert.Equal(Status.UpToDate, Check());
        }
    }
}
