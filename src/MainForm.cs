/*
 * Downloads one zip package as fixed 8 MB byte ranges over several threads, checks its SHA-256,
 * unpacks it into a game folder, makes a desktop shortcut and can start the entry program, all
 * behind a small WinForms window. A background thread runs Probe, Prepare, Download, Verify,
 * Extract, Shortcut and PostFinish in that order. It changes controls through BeginInvoke. The
 * done array, doneChunks, nextChunk and doneBytes are shared by the worker threads, the watchdog
 * and the UI timer. The state file is rewritten after every finished chunk so that a later run can
 * resume.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DefenseSetup {
    public class MainForm : Form {
        /// <summary>
        /// Each chunk is one HTTP range request and one slot in done; the state file also records
        /// this size.
        /// </summary>
        const int ChunkSize = 8 * 1024 * 1024;

        /// <summary>
        /// These paths all hang off root and are rebuilt together in StartWork when the user picks
        /// another folder, so they must stay in step.
        /// </summary>
        string root, gameDir, zipPath, partPath, statePath, logPath;
        /// <summary>
        /// The URL that DownloadRange requests; Probe sets it and Worker replaces it when switching
        /// mirrors.
        /// </summary>
        string mirror = Release.Mirrors[0];
        /// <summary>
        /// A position in order, not an index into Release.Mirrors.
        /// </summary>
        int mirrorIndex;
        /// <summary>
        /// Mirror indexes, with the ones whose HEAD passed first and the rest after.
        /// </summary>
        List<int> order;
        /// <summary>
        /// These flags are read and written across threads; busy both blocks a second StartWork and
        /// makes the main button toggle pause.
        /// </summary>
        volatile bool pauseRequested, cancelRequested, busy, hardFail;
        bool autoRun, noLaunch;

        // chunk state
        int totalChunks, doneChunks, nextChunk, chunkFail, failStreak;
        /// <summary>
        /// Worker thread count; the constructor uses 8 when the argument is zero or negative.
        /// </summary>
        int threads;
        /// <summary>
        /// Changed only through Interlocked by the download threads; the timer and watchdog read
        /// it.
        /// </summary>
        long doneBytes;
        bool[] done;
        /// <summary>
        /// lastTick and lastBytes are the previous timer sample that OnTick subtracts to get speed.
        /// </summary>
        DateTime lastTick = DateTime.Now;
        long lastBytes;
        double speed;

        // UI
        Label lblTitle, lblStatus, lblPct, lblSpeed, lblEta;
        Panel pnlBarBack, pnlBarFill;
        TextBox txtLog;
        Button btnMain, btnClose;
        System.Windows.Forms.Timer uiTimer;

        /// <summary>
        /// When rootOverride is null or empty, files go under the local application data folder.
        /// </summary>
        public MainForm(bool auto, bool noLaunchArg, string rootOverride, int threadArg) {
            autoRun = auto; noLaunch = noLaunchArg;
            threads = threadArg <= 0 ? 8 : threadArg;
            root = rootOverride;
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DefenseCommand");
            gameDir = Path.Combine(root, "game");
            zipPath = Path.Combine(root, "package.zip");
            partPath = zipPath + ".part";
            statePath = Path.Combine(root, "download.state");
            logPath = Path.Combine(root, "install.log");
            BuildUi();
            Load += OnLoadHandler;
        }

        void BuildUi() {
            Text = "防御命令 安装程序";
            ClientSize = new Size(620, 340);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(18, 18, 18);
            ForeColor = Color.FromArgb(233, 225, 206);
            Font = new Font("Microsoft YaHei UI", 9f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

            lblTitle = new Label(); lblTitle.Text = "防御命令  " + Release.Version;
            lblTitle.Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold);
            lblTitle.ForeColor = Color.FromArgb(233, 225, 206);
            lblTitle.AutoSize = true; lblTitle.Location = new Point(24, 22);
            Controls.Add(lblTitle);

            lblStatus = new Label(); lblStatus.Text = "准备中…";
            lblStatus.ForeColor = Color.FromArgb(160, 155, 142);
            lblStatus.AutoSize = false; lblStatus.Size = new Size(572, 22);
            lblStatus.Location = new Point(24, 56);
            Controls.Add(lblStatus);

            pnlBarBack = new Panel(); pnlBarBack.BackColor = Color.FromArgb(45, 45, 45);
            pnlBarBack.Location = new Point(24, 86); pnlBarBack.Size = new Size(572, 8);
            Controls.Add(pnlBarBack);
            pnlBarFill = new Panel(); pnlBarFill.BackColor = Color.FromArgb(233, 225, 206);
            pnlBarFill.Location = new Point(0, 0); pnlBarFill.Size = new Size(0, 8);
            pnlBarBack.Controls.Add(pnlBarFill);

            lblPct = MakeSmallLabel(24, 100, 120); lblSpeed = MakeSmallLabel(150, 100, 240); lblEta = MakeSmallLabel(400, 100, 196);
            lblPct.Text = "0%"; lblSpeed.Text = "速度 --"; lblEta.Text = "--";

            txtLog = new TextBox();
            txtLog.Multiline = true; txtLog.ReadOnly = true; txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.BackColor = Color.FromArgb(26, 26, 26); txtLog.ForeColor = Color.FromArgb(150, 145, 132);
            txtLog.BorderStyle = BorderStyle.None; txtLog.Font = new Font("Consolas", 8.5f);
            txtLog.Location = new Point(24, 128); txtLog.Size = new Size(572, 140);
            txtLog.TabStop = false;
            Controls.Add(txtLog);

            btnMain = new Button();
            btnMain.Text = "开始下载";
            btnMain.Size = new Size(140, 34); btnMain.Location = new Point(456, 288);
            btnMain.FlatStyle = FlatStyle.Flat;
            btnMain.FlatAppearance.BorderColor = Color.FromArgb(120, 115, 102);
            btnMain.BackColor = Color.FromArgb(233, 225, 206);
            btnMain.ForeColor = Color.FromArgb(18, 18, 18);
            btnMain.Click += OnMainClick;
            Controls.Add(btnMain);

            btnClose = new Button();
            btnClose.Text = "关闭";
            btnClose.Size = new Size(90, 34); btnClose.Location = new Point(24, 288);
            btnClose.FlatStyle = FlatStyle.Flat;
            btnClose.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 80);
            btnClose.BackColor = Color.FromArgb(30, 30, 30);
            btnClose.ForeColor = Color.FromArgb(180, 175, 160);
            btnClose.Click += delegate { Close(); };
            Controls.Add(btnClose);

            // The timer runs for the form's whole life; OnTick decides whether there is anything
            // to draw.
            uiTimer = new System.Windows.Forms.Timer();
            uiTimer.Interval = 250;
            uiTimer.Tick += OnTick;
            uiTimer.Start();
        }

        Label MakeSmallLabel(int x, int y, int w) {
            Label l = new Label(); l.AutoSize = false; l.Size = new Size(w, 20);
            l.Location = new Point(x, y);
            l.ForeColor = Color.FromArgb(170, 165, 150);
            l.Font = new Font("Microsoft YaHei UI", 8.5f);
            Controls.Add(l);
            return l;
        }

        /// <summary>
        /// The line goes to install.log first and then to the text box, marshalled onto the UI
        /// thread when called from a worker; file errors are ignored so logging never stops the
        /// install.
        /// </summary>
        void Log(string msg) {
            string line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg;
            try { File.AppendAllText(logPath, line + Environment.NewLine, Encoding.UTF8); } catch {}
            if (txtLog.InvokeRequired) txtLog.BeginInvoke((MethodInvoker)delegate { Append(line); });
            else Append(line);
        }
        /// <summary>
        /// Moving the caret to the end keeps the newest line in view.
        /// </summary>
        void Append(string line) {
            txtLog.AppendText(line + Environment.NewLine);
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.ScrollToCaret();
        }

        /// <summary>
        /// An existing entry program turns the button into a launcher and skips the download.
        /// Otherwise the free space is logged against 2.2 times the package: 903850725 / 1048576 =
        /// 861 MB, times 22 / 10 gives 1894 MB.
        /// </summary>
        void OnLoadHandler(object s, EventArgs e) {
            Directory.CreateDirectory(root);
            Log("安装目录: " + root);
            if (File.Exists(Path.Combine(gameDir, Release.EntryExe))) {
                lblStatus.Text = "已安装 " + Release.Version;
                btnMain.Text = "启动游戏";
                btnMain.Tag = "launch";
                Log("检测到已安装版本，可直接启动");
                return;
            }
            long free = new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace;
            Log("可用空间: " + (free / 1048576) + " MB，需要约 " + (Release.Size / 1048576 * 22 / 10) + " MB");
            if (autoRun) StartWork();
        }

        /// <summary>
        /// The button has three roles: launch when its Tag is "launch", pause or resume while busy,
        /// and start or retry otherwise.
        /// </summary>
        void OnMainClick(object s, EventArgs e) {
            if (btnMain.Tag != null && btnMain.Tag.ToString() == "launch") { Launch(); return; }
            if (busy) {
                pauseRequested = !pauseRequested;
                btnMain.Text = pauseRequested ? "继续" : "暂停";
                lblStatus.Text = pauseRequested ? "已暂停（点继续恢复）" : "下载中…";
            } else {
                StartWork();
            }
        }

        void StartWork() {
            if (busy) return;
            // not enough space on the current drive: ask for another folder
            long free = new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace;
            // The same 2.2 rule in bytes: 903850725 × 22 / 10 = 1988471595; with less free space
            // the user must pick a folder or nothing starts.
            if (free < Release.Size * 22 / 10) {
                using (FolderBrowserDialog fb = new FolderBrowserDialog()) {
                    fb.Description = "当前磁盘空间不足（需要约 2 GB），请选择安装位置";
                    if (fb.ShowDialog(this) != DialogResult.OK) return;
                    root = fb.SelectedPath;
                    gameDir = Path.Combine(root, "game");
                    zipPath = Path.Combine(root, "package.zip");
                    partPath = zipPath + ".part";
                    statePath = Path.Combine(root, "download.state");
                    logPath = Path.Combine(root, "install.log");
                    Directory.CreateDirectory(root);
                    Log("改用目录: " + root);
                }
            }
            // Flags are cleared before the thread starts so a cancel left over from the previous
            // run does not stop the new workers at once.
            busy = true; cancelRequested = false; pauseRequested = false;
            btnMain.Text = "暂停";
            lblStatus.Text = "连接服务器…";
            Thread t = new Thread(Work);
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Each step throws on failure; the catch turns the message into the status text with a
        /// retry button, and the finally clears busy on every path so the button can start again.
        /// </summary>
        void Work() {
            try {
                Probe();            // sets mirror order
                Prepare();          // load state or allocate
                Download();         // multi-threaded ranges
                if (cancelRequested) { Finish("已取消", "开始下载"); return; }
                Verify();           // sha256
                Extract();
                Shortcut();
                PostFinish();
                if (!noLaunch) Launch();
            } catch (Exception ex) {
                Log("错误: " + ex.Message);
                Finish("出错：" + ex.Message, "重试");
            } finally {
                busy = false;
            }
        }

        void Finish(string status, string btn) {
            BeginInvoke((MethodInvoker)delegate {
                lblStatus.Text = status;
                btnMain.Text = btn;
            });
        }

        // ---------- probe: head each mirror in turn, stop at the first OK ----------
        void Probe() {
            // Each mirror gets up to three HEAD requests 900 ms apart and passes only when
            // Content-Length equals Release.Size and Accept-Ranges is "bytes". The loop stops at
            // the first mirror that passes, so later mirrors stay unmarked and go to the back of
            // order. Example: mirror 0 fails three times and mirror 1 passes, giving order [1, 0].
            bool[] ok = new bool[Release.Mirrors.Length];
            for (int i = 0; i < Release.Mirrors.Length; i++) {
                for (int attempt = 0; attempt < 3 && !ok[i]; attempt++) {
                    try {
                        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Release.Mirrors[i]);
                        r.Method = "HEAD";
                        r.Timeout = Release.MirrorTimeout[i];
                        r.ReadWriteTimeout = Release.MirrorTimeout[i];
                        r.UserAgent = "DefenseSetup/1.0";
                        r.KeepAlive = false;
                        using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse()) {
                            if (resp.ContentLength == Release.Size && resp.Headers["Accept-Ranges"] == "bytes") {
                                ok[i] = true;
                                Log("链路可用: " + Release.MirrorName[i]);
                            } else {
                                Log("链路大小或 Range 不符: " + Release.MirrorName[i]);
                            }
                        }
                    } catch (Exception ex) {
                        // The third failure is logged and not followed by a sleep, since no
                        // attempt comes after it.
                        if (attempt == 2) Log("链路不可达: " + Release.MirrorName[i] + " (" + ex.Message + ")");
                        else Thread.Sleep(900);
                    }
                }
                if (ok[i]) break;
            }
            order = new List<int>();
            for (int i = 0; i < ok.Length; i++) if (ok[i]) order.Add(i);
            // keep the rest as last-resort fallback even if head failed there
            for (int i = 0; i < ok.Length; i++) if (!ok[i]) order.Add(i);
            // Starting mirrorIndex at 0 makes mirror switching in Worker walk order from its head.
            mirrorIndex = 0;
            mirror = Release.Mirrors[order[0]];
            if (order.Count == 0) Log("无可用链路");
        }

        // ---------- prepare state ----------
        void Prepare() {
            // Ceiling division: 903850725 bytes in 8388608-byte chunks gives 108 chunks, the last
            // holding 903850725 − 107 × 8388608 = 6269669 bytes.
            totalChunks = (int)((Release.Size + ChunkSize - 1) / ChunkSize);
            done = new bool[totalChunks];
            doneChunks = 0; doneBytes = 0; nextChunk = -1; failStreak = 0;
            bool resumed = false;
            // Resuming needs both files, a matching version line and a part file of exactly
            // Release.Size bytes, which is the length Prepare preallocates; anything else clears
            // the marks and starts afresh.
            if (File.Exists(partPath) && File.Exists(statePath)) {
                try {
                    Dictionary<string, string> kv = ReadState();
                    if (kv.ContainsKey("version") && kv["version"] == Release.Version && kv.ContainsKey("done")) {
                        string[] items = kv["done"].Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string it in items) {
                            int idx;
                            // Duplicate or out-of-range indexes are skipped, so doneChunks counts
                            // each chunk once.
                            if (int.TryParse(it, out idx) && idx >= 0 && idx < totalChunks && !done[idx]) {
                                done[idx] = true; doneChunks++;
                            }
                        }
                        long fileLen = new FileInfo(partPath).Length;
                        if (fileLen == Release.Size) {
                            // Progress after a resume is taken from the chunk count alone, since
                            // bytes of unfinished chunks are not recorded.
                            doneBytes = doneChunks * (long)ChunkSize;
                            resumed = true;
                        } else {
                            // stale state; restart
                            doneChunks = 0; doneBytes = 0;
                            Array.Clear(done, 0, done.Length);
                        }
                    }
                } catch {}
            }
            if (resumed) {
                Log("断点续传：已完成 " + doneChunks + "/" + totalChunks + " 片");
                lblStatus.BeginInvoke((MethodInvoker)delegate { lblStatus.Text = "继续下载…"; });
            } else {
                // A fresh start preallocates the full length so every worker can write at any
                // offset, then saves a state with an empty done list.
                if (File.Exists(partPath)) File.Delete(partPath);
                using (FileStream fs = new FileStream(partPath, FileMode.Create, FileAccess.Write)) {
                    fs.SetLength(Release.Size);
                }
                SaveState();
                Log("开始下载：" + totalChunks + " 片 × 8 MB，线程 " + threads);
                lblStatus.BeginInvoke((MethodInvoker)delegate { lblStatus.Text = "下载中…"; });
            }
        }

        /// <summary>
        /// Each line splits at its first '=', so values may contain '='; lines without a key are
        /// skipped and a repeated key keeps its last value.
        /// </summary>
        Dictionary<string, string> ReadState() {
            Dictionary<string, string> d = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(statePath)) {
                int eq = line.IndexOf('=');
                if (eq > 0) d[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return d;
        }

        /// <summary>
        /// The state goes to a .tmp file which then replaces the old one, so a crash during the
        /// write leaves the earlier state file in place. Prepare reads back only the version and
        /// done lines.
        /// </summary>
        void SaveState() {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("version=" + Release.Version);
            sb.AppendLine("size=" + Release.Size);
            sb.AppendLine("sha=" + Release.Sha256);
            sb.AppendLine("chunk=" + ChunkSize);
            List<string> idxs = new List<string>();
            for (int i = 0; i < totalChunks; i++) if (done[i]) idxs.Add(i.ToString());
            sb.AppendLine("done=" + string.Join(",", idxs.ToArray()));
            string tmp = statePath + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
            if (File.Exists(statePath)) File.Delete(statePath);
            File.Move(tmp, statePath);
        }

        // ---------- download ----------
        void Download() {
            // hardFail is cleared per run so only this run's watchdog can make it throw.
            hardFail = false;
            bool finished = false;
            Thread watchdog = new Thread(delegate() {
                long lastObserved = -1;
                int stuck = 0;
                while (!finished) {
                    // The watchdog samples every 5 s. After 18 unchanged samples (90 s) outside a
                    // pause it stops all workers through cancelRequested.
                    Thread.Sleep(5000);
                    if (finished) return;
                    // Interlocked.Read gives an untorn 64-bit read while workers add to the
                    // counter.
                    long now = Interlocked.Read(ref doneBytes);
                    if (now == lastObserved && !pauseRequested) {
                        stuck += 5;
                        if (stuck >= 90) {
                            hardFail = true; cancelRequested = true;
                            Log("90 秒无进展，中止下载");
                            return;
                        }
                    } else {
                        stuck = 0; lastObserved = now;
                    }
                }
            });
            watchdog.IsBackground = true;
            watchdog.Start();

            // Each worker opens its own FileStream on the part file and claims chunks until none
            // remain.
            Thread[] ts = new Thread[threads];
            for (int i = 0; i < threads; i++) {
                ts[i] = new Thread(Worker);
                ts[i].IsBackground = true;
                ts[i].Start();
            }
            // The checks go in order: a watchdog stop throws, a cancel returns quietly to Work,
            // and any unfinished chunk throws so the run can be retried.
            for (int i = 0; i < threads; i++) ts[i].Join();
            finished = true;
            watchdog.Join(1500);
            if (hardFail) throw new Exception("下载停滞，已中止。请检查网络后重试（已下载部分会保留）");
            if (cancelRequested) return;
            if (doneChunks < totalChunks) throw new Exception("仍有 " + (totalChunks - doneChunks) + " 片未完成，请重试");
        }

        void Worker() {
            // FileShare.ReadWrite lets every worker hold its own write stream on the same file at
            // once.
            FileStream fs = new FileStream(partPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            byte[] buf = new byte[64 * 1024];
            try {
                while (!cancelRequested) {
                    if (pauseRequested) { Thread.Sleep(200); continue; }
                    int idx;
                    // Claiming is a scan forward from nextChunk under lock(this), so no two
                    // workers get the same index.
                    lock (this) {
                        idx = -1;
                        while (nextChunk < totalChunks - 1) { nextChunk++; if (!done[nextChunk]) { idx = nextChunk; break; } }
                    }
                    if (idx < 0) break;
                    long start = (long)idx * ChunkSize;
                    // The end is inclusive: for chunk 107, start is 897581056 and end is
                    // 903850724.
                    long end = Math.Min(start + ChunkSize, Release.Size) - 1;
                    long w = 0;
                    bool ok = DownloadRange(fs, buf, start, end, ref w);
                    if (cancelRequested) break;
                    if (ok) {
                        // Any success resets the shared failure count, so mirror switching needs
                        // ten failures in a row across all workers.
                        lock (this) { if (!done[idx]) { done[idx] = true; doneChunks++; } chunkFail = 0; }
                        // Saving under the same lock keeps two workers from writing the .tmp file
                        // at once.
                        lock (this) SaveState();
                    } else {
                        lock (this) {
                            chunkFail++;
                            // After ten consecutive failures the next mirror in order is used,
                            // wrapping round, but only when there is more than one.
                            if (chunkFail >= 10 && order.Count > 1) {
                                chunkFail = 0; mirrorIndex = (mirrorIndex + 1) % order.Count;
                                mirror = Release.Mirrors[order[mirrorIndex]];
                                Log("连续失败，切换链路: " + Release.MirrorName[order[mirrorIndex]]);
                            }
                            // Rewinding nextChunk hands the failed chunk out again next instead of
                            // leaving it for a later run.
                            if (nextChunk >= idx) nextChunk = idx - 1;
                        }
                        // Back-off grows with the streak: at chunkFail 3 a worker sleeps 500 + 900
                        // = 1400 ms.
                        Thread.Sleep(500 + chunkFail * 300);
                    }
                }
            } finally { fs.Close(); }
        }

        /// <summary>
        /// Any reply other than 206 Partial Content fails the range. written totals the bytes this
        /// call added to doneBytes; a short or failed transfer subtracts them again, so the shared
        /// count does not keep bytes that will be downloaded again.
        /// </summary>
        bool DownloadRange(FileStream fs, byte[] buf, long start, long end, ref long written) {
            try {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(mirror);
                r.Timeout = 25000; r.ReadWriteTimeout = 30000;
                r.UserAgent = "DefenseSetup/1.0";
                r.ServicePoint.ReceiveBufferSize = 256 * 1024;
                r.ServicePoint.ConnectionLimit = 64;
                r.AddRange(start, end);
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse()) {
                    if (resp.StatusCode != HttpStatusCode.PartialContent) return false;
                    // Each range is written at its own offset in the preallocated file.
                    fs.Position = start;
                    using (Stream s = resp.GetResponseStream()) {
                        long want = end - start + 1;
                        while (want > 0 && !cancelRequested) {
                            int n = (int)Math.Min(buf.Length, want);
                            int got = s.Read(buf, 0, n);
                            if (got <= 0) break;
                            fs.Write(buf, 0, got);
                            want -= got; written += got;
                            Interlocked.Add(ref doneBytes, got);
                        }
                        // want stays above zero when the stream ended early or a cancel broke the
                        // loop.
                        if (want != 0) { Interlocked.Add(ref doneBytes, -written); return false; }
                    }
                }
                return true;
            }
            catch { if (written > 0) Interlocked.Add(ref doneBytes, -written); return false; }
        }

        // ---------- verify ----------
        void Verify() {
            // The whole part file is hashed, then its uppercase hex digest is compared with
            // Release.Sha256 ignoring case.
            lblStatus.BeginInvoke((MethodInvoker)delegate { lblStatus.Text = "校验文件完整性…"; });
            Log("开始 SHA-256 校验");
            string actual;
            using (FileStream fs = new FileStream(partPath, FileMode.Open, FileAccess.Read)) {
                using (SHA256 sha = SHA256.Create()) {
                    byte[] h = sha.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder();
                    foreach (byte b in h) sb.Append(b.ToString("X2"));
                    actual = sb.ToString();
                }
            }
            if (!string.Equals(actual, Release.Sha256, StringComparison.OrdinalIgnoreCase)) {
                Log("校验失败，实际 " + actual);
                // The state goes, so the retry downloads afresh instead of resuming into the same
                // rejected file.
                if (File.Exists(statePath)) File.Delete(statePath);
                throw new Exception("文件校验失败，请重试");
            }
            Log("校验通过");
            // Only a verified file becomes package.zip; the state file is removed because there is
            // no longer anything to resume.
            if (File.Exists(zipPath)) File.Delete(zipPath);
            File.Move(partPath, zipPath);
            if (File.Exists(statePath)) File.Delete(statePath);
        }

        void Extract() {
            lblStatus.BeginInvoke((MethodInvoker)delegate { lblStatus.Text = "解压中…"; });
            Log("开始解压");
            // Unpacking goes into a scratch folder first, and gameDir is deleted and rebuilt, so
            // files from an older install are not kept.
            string tmp = Path.Combine(root, "_unpack");
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            Directory.CreateDirectory(tmp);
            ZipFile.ExtractToDirectory(zipPath, tmp, Encoding.UTF8);
            if (Directory.Exists(gameDir)) Directory.Delete(gameDir, true);
            Directory.CreateDirectory(gameDir);
            string inner = Path.Combine(tmp, Release.FolderInZip);
            // If the zip holds the top-level folder FolderInZip, its contents become gameDir;
            // otherwise everything unpacked does.
            string src = Directory.Exists(inner) ? inner : tmp;
            foreach (string f in Directory.GetFiles(src)) File.Move(f, Path.Combine(gameDir, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(src))
                MoveDir(d, Path.Combine(gameDir, Path.GetFileName(d)));
            Directory.Delete(tmp, true);
            Log("解压完成: " + gameDir);
            // A missing entry program is only logged; the install still counts as finished.
            if (!File.Exists(Path.Combine(gameDir, Release.EntryExe))) {
                Log("警告: 主程序缺失，多半被杀毒软件拦截删除");
                Log("请把 " + gameDir + " 加入安全软件白名单后重新运行本安装器");
            }
        }

        /// <summary>
        /// Files are moved one by one and emptied source folders remain until Extract deletes the
        /// scratch folder.
        /// </summary>
        void MoveDir(string from, string to) {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Move(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from)) MoveDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        // ---------- shortcut ----------
        void Shortcut() {
            // A desktop .lnk named after the app is made through the shell link COM object,
            // falling back to WScript.Shell by late binding. If both fail the user is told and the
            // install carries on.
            string exe = Path.Combine(gameDir, Release.EntryExe);
            string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Release.AppName + ".lnk");
            try {
                object sh = new ShellLinkCoClass();
                IShellLinkW link = (IShellLinkW)sh;
                link.SetPath(exe);
                link.SetWorkingDirectory(gameDir);
                link.SetIconLocation(exe, 0);
                link.SetDescription(Release.AppName);
                ((IPersistFile)sh).Save(lnk, true);
                Log("已创建桌面快捷方式");
            } catch (Exception ex) {
                Log("IShellLink 失败: " + ex.Message);
                // fallback: WScript.Shell ProgID
                try {
                    Type wt = Type.GetTypeFromProgID("WScript.Shell");
                    object wsh = Activator.CreateInstance(wt);
                    object sc = wt.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, wsh, new object[] { lnk });
                    Type lt = sc.GetType();
                    lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { exe });
                    lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { gameDir });
                    lt.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { exe + ",0" });
                    lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
                    Log("已创建桌面快捷方式");
                } catch (Exception ex2) {
                    Log("创建快捷方式失败: " + ex2.Message);
                    MessageBox.Show("未能创建桌面快捷方式，可直接到安装目录运行 " + Release.EntryExe, Release.AppName);
                }
            }
        }

        void PostFinish() {
            // Setting the Tag makes the button launch, and OnTick keeps running while the Tag is
            // set.
            BeginInvoke((MethodInvoker)delegate {
                lblStatus.Text = "安装完成，可以开始游戏";
                btnMain.Text = "启动游戏"; btnMain.Tag = "launch";
                pnlBarFill.Width = pnlBarBack.Width;
                lblPct.Text = "100%";
            });
            Log("安装完成");
        }

        /// <summary>
        /// The form closes only after the process starts; on failure it stays open with a message.
        /// </summary>
        void Launch() {
            try {
                string exe = Path.Combine(gameDir, Release.EntryExe);
                ProcessStartInfo si = new ProcessStartInfo(exe);
                si.WorkingDirectory = gameDir;
                si.UseShellExecute = true;
                Process.Start(si);
                Log("已启动游戏");
                BeginInvoke((MethodInvoker)delegate { Close(); });
            } catch (Exception ex) {
                Log("启动失败: " + ex.Message);
                MessageBox.Show("启动失败：" + ex.Message, Release.AppName);
            }
        }

        // ---------- progress UI ----------
        void OnTick(object s, EventArgs e) {
            // Ticks draw only during a run or after install completes.
            if (!busy && btnMain.Tag == null) return;
            DateTime now = DateTime.Now;
            double dt = (now - lastTick).TotalSeconds;
            if (dt <= 0) return;
            long b = doneBytes;
            // Speed is the byte gain over the tick: 2621440 bytes in 0.25 s is 10485760 B/s, shown
            // as 10.00 MB/s.
            speed = (b - lastBytes) / dt;
            lastTick = now; lastBytes = b;
            double pct = (double)b / Release.Size * 100.0;
            if (pct > 100) pct = 100; if (pct < 0) pct = 0;
            pnlBarFill.Width = (int)(pnlBarBack.Width * pct / 100.0);
            lblPct.Text = pct.ToString("0.0") + "%";
            lblSpeed.Text = (speed / 1048576.0).ToString("0.00") + " MB/s";
            // Below 1 KB/s no estimate is shown. Example: 104857600 bytes left at 10485760 B/s
            // gives 10 s, shown as 0 分 10 秒.
            if (speed > 1024) {
                long rem = Release.Size - b;
                double sec = rem / speed;
                lblEta.Text = "剩余 " + ((int)(sec / 60)).ToString() + " 分 " + ((int)(sec % 60)).ToString() + " 秒";
            } else lblEta.Text = "剩余 --";
        }
    }
}
