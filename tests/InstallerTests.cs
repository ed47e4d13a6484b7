using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The forms share one X display and the mirror one port, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DefenseSetup.Tests {
    public class InstallerTests : IDisposable {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own empty root.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "defense-test-" + Guid.NewGuid().ToString("N"));
        MainForm form;
        bool mirrorStarted;
        /// <summary>
        /// Set by the download thread; it is read only after Join, which makes the write visible.
        /// </summary>
        Exception downloadError;

        /// <summary>
        /// Stops the mirror only if StartMirror got past its assertion, then removes the root with
        /// everything in it.
        /// </summary>
        public void Dispose() {
            if (form != null && !form.IsDisposed) form.Dispose();
            if (mirrorStarted) Run("sh", "\"" + MirrorScript() + "\" stop");
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        /// <summary>
        /// Walks upward from the test binary folder to the first one holding stubs. TrimEnd matters
        /// because GetDirectoryName("/repo/tests/bin/") gives "/repo/tests/bin", while the trimmed
        /// path gives "/repo/tests".
        /// </summary>
        static string RepoDir() {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        static string MirrorScript() { return Path.Combine(RepoDir(), "stubs/mirror/start.sh"); }

        /// <summary>Starts the stand-in mirror; Dispose stops it.</summary>
        void StartMirror() {
            // A nonzero exit fails the test before mirrorStarted is set, so Dispose will not try
            // to stop a mirror that never started.
            Assert.Equal(0, Run("sh", "\"" + MirrorScript() + "\""));
            mirrorStarted = true;
        }

        /// <summary>
        /// Blocks until the process exits and returns its exit code.
        /// </summary>
        static int Run(string file, string args) {
            ProcessStartInfo si = new ProcessStartInfo(file, args);
            si.UseShellExecute = false;
            using (Process p = Process.Start(si)) {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        void Open(bool noLaunch) {
            // Not auto, so nothing starts on its own; a thread count of 0 keeps the form's
            // default.
            form = new MainForm(false, noLaunch, root, 0);
            form.Show();
            // Pumps pending window messages so the form's startup handlers have run before the
            // test goes on.
            Application.DoEvents();
        }

        void Call(string method) {
            try { typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        static FieldInfo Field(string name) {
            return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        }

        string InstallLog() {
            string path = Path.Combine(root, "install.log");
            // Gives an empty string when there is no log yet, so Contains checks fail instead of
            // throwing.
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
        }

        [Fact]
        public void InstalledGameOpensAsInstalledAndTheMainButtonStartsIt() {
            string game = Path.Combine(root, "game");
            Directory.CreateDirectory(game);
            // A game folder holding the entry exe is what makes the form treat the game as
            // installed.
            File.Copy(Path.Combine(RepoDir(), "stubs/game/" + Release.EntryExe), Path.Combine(game, Release.EntryExe));
            Open(false);
            Button main = (Button)Field("btnMain").GetValue(form);
            Assert.Equal("启动游戏", main.Text);
            main.PerformClick();
            string started = Path.Combine(game, "started.txt");
            // Pumps messages for up to 100 × 100 ms, about 10 s, until the form has closed and
            // started.txt exists.
            for (int i = 0; i < 100 && !(form.IsDisposed && File.Exists(started)); i++) { Application.DoEvents(); Thread.Sleep(100); }
            Assert.True(File.Exists(started));
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void DownloadProbesTheMirrorsFetchesEveryChunkAndRejectsTheWrongHash() {
            StartMirror();
            // Runs the installer as its own process with --auto, so it starts downloading without
            // a click; --no-launch and four threads.
            ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" --auto --no-launch --root \"" + root + "\" --threads 4");
            si.UseShellExecute = false;
            // Nothing is expected to answer on port 9, so the first mirror should be logged
            // unreachable and the second usable.
            si.EnvironmentVariables["DEFENSE_MIRRORS"] = "http://127.0.0.1:9/x.zip " + GoodMirror;
            string log = "";
            using (Process p = Process.Start(si)) {
                // Polls the log every 250 ms for up to 1200 rounds, about 5 minutes, until an
                // error line appears, then kills the process.
                for (int i = 0; i < 1200 && log.IndexOf("错误: ") < 0; i++) { Thread.Sleep(250); log = InstallLog(); }
                Process.GetProcessById(p.Id).Kill();
                p.WaitForExit();
            }
            Assert.Contains("链路不可达: 加速链路", log);
            Assert.Contains("链路可用: 香港直连", log);
            Assert.Contains("开始下载：108 片", log);
            Assert.Contains("校验失败，实际 ", log);
            Assert.Contains("错误: 文件校验失败", log);
            // The test requires that a failed hash leaves no download.state behind.
            Assert.False(File.Exists(Path.Combine(root, "download.state")));
        }

        /// <summary>
        /// Writes a part file of the given length (zero-filled) and a version 1.1.0 state whose
        /// done list is taken verbatim.
        /// </summary>
        void WritePart(long length, string doneList) {
            Directory.CreateDirectory(root);
            using (FileStream fs = new FileStream(Path.Combine(root, "package.zip.part"), FileMode.Create)) fs.SetLength(length);
            File.WriteAllText(Path.Combine(root, "download.state"), "version=1.1.0\ndone=" + doneList + "\n");
        }

        [Fact]
        public void ResumeCountsOnlyGoodDistinctChunksOfAFullSizePartFile() {
            Open(true);
            // Of this list only 0, 5, 107 and 3 should count: the second 5 is a duplicate, 108 and
            // -1 are out of range for 108 chunks, and "x" and the empty item are not numbers.
            WritePart(Release.Size, "0,5,5,107,108,-1,x,,3");
            Call("Prepare");
            Assert.Contains("断点续传：已完成 4/108 片", InstallLog());
        }

        [Fact]
        public void PartFileOfAnotherLengthDiscardsTheMapAndStartsOver() {
            Open(true);
            // 1000 bytes differs from Release.Size, so the map is ignored and the part file is
            // resized to the full size.
            WritePart(1000, "0,1,2");
            Call("Prepare");
            Assert.DoesNotContain("断点续传", InstallLog());
            Assert.Contains("开始下载：108 片", InstallLog());
            Assert.Equal(Release.Size, new FileInfo(Path.Combine(root, "package.zip.part")).Length);
        }

        const string GoodMirror = "http://127.0.0.1:18080/Defence-Order-v1.1.0.zip";

        /// <summary>
        /// Starts the stand-in mirror and Download() on a thread of its own, with every chunk but the
        /// last one done; what Download() throws lands in downloadError.
        /// </summary>
        Thread DownloadLastChunk(string from, bool paused) {
            StartMirror();
            Open(true);
            // Marks chunks 0 to 106 done, leaving only chunk 107 to fetch.
            string[] done = new string[107];
            for (int i = 0; i < done.Length; i++) done[i] = i.ToString();
            WritePart(Release.Size, string.Join(",", done));
            Call("Prepare");
            Field("mirror").SetValue(form, from);
            // Both fields are set after Prepare and before Download starts.
            Field("pauseRequested").SetValue(form, paused);
            Thread t = new Thread(delegate() { try { Call("Download"); } catch (Exception ex) { downloadError = ex; } });
            t.Start();
            return t;
        }

        [Fact]
        public void AChunkThatFailsWithNoOtherWorkerPastItIsHandedOutAgain() {
            Thread t = DownloadLastChunk("http://127.0.0.1:9/x.zip", false);
            while (t.IsAlive && (int)Field("chunkFail").GetValue(form) == 0) Thread.Sleep(20);
            Field("mirror").SetValue(form, GoodMirror);
            t.Join();
            Assert.Null(downloadError);
            // 108 means every chunk, including the retried last one, is done.
            Assert.Equal(108, (int)Field("doneChunks").GetValue(form));
        }

        [Fact]
        public void APauseLongerThanTheStallLimitIsNoStallAndTheDownloadGoesOnAfterIt() {
            Thread t = DownloadLastChunk(GoodMirror, true);
            // While paused, Download must still be running after 100 s; the test expects that wait
            // to exceed the stall limit.
            Assert.False(t.Join(100000));
            Field("pauseRequested").SetValue(form, false);
            t.Join();
            Assert.Null(downloadError);
            Assert.Equal(108, (int)Field("doneChunks").GetValue(form));
        }

        /// <summary>
        /// Each entry's content is its own name.
        /// </summary>
        void WriteZip(params string[] entries) {
            Directory.CreateDirectory(root);
            using (ZipArchive zip = new ZipArchive(File.Create(Path.Combine(root, "package.zip")), ZipArchiveMode.Create))
                foreach (string e in entries)
                    using (StreamWriter w = new StreamWriter(zip.CreateEntry(e).Open())) w.Write(e);
        }

        [Fact]
        public void ExtractReplacesTheGameFolderWithTheArchivesTopFolder() {
            string game = Path.Combine(root, "game");
            Directory.CreateDirectory(game);
            File.WriteAllText(Path.Combine(game, "old.txt"), "old");
            // Both entries sit under the archive's top folder, which Extract should strip when it
            // fills game.
            WriteZip(Release.FolderInZip + "/" + Release.EntryExe, Release.FolderInZip + "/data/level.txt");
            Open(true);
            Call("Extract");
            Assert.True(File.Exists(Path.Combine(game, Release.EntryExe)));
            Assert.True(File.Exists(Path.Combine(game, "data/level.txt")));
            Assert.False(File.Exists(Path.Combine(game, "old.txt")));
            // The old game contents and the _unpack work folder should both be gone.
            Assert.False(Directory.Exists(Path.Combine(root, "_unpack")));
        }

        [Fact]
        public void ExtractWithoutTheTopFolderOrTheExeWarns() {
            // No top folder and no exe: the file should land directly in game, with a missing-exe
            // warning in the log.
            WriteZip("readme.txt");
            Open(true);
            Call("Extract");
            Assert.True(File.Exists(Path.Combine(root, "game/readme.txt")));
            Assert.Contains("警告: 主程序缺失", InstallLog());
        }
    }
}
