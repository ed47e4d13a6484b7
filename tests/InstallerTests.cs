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
        readonly string root = Path.Combine(Path.GetTempPath(), "defense-test-" + Guid.NewGuid().ToString("N"));
        MainForm form;

        public void Dispose() {
            if (form != null && !form.IsDisposed) form.Dispose();
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        static string RepoDir() {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        static int Run(string file, string args) {
            ProcessStartInfo si = new ProcessStartInfo(file, args);
            si.UseShellExecute = false;
            using (Process p = Process.Start(si)) {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        void Open() {
            form = new MainForm(false, true, root, 0);
            form.Show();
            Application.DoEvents();
        }

        void Call(string method) {
            try { typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        string InstallLog() {
            string path = Path.Combine(root, "install.log");
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
        }

        [Fact]
        public void InstalledGameOpensAsInstalledAndTheMainButtonStartsIt() {
            string game = Path.Combine(root, "game");
            Directory.CreateDirectory(game);
            File.Copy(Path.Combine(RepoDir(), "stubs/game/" + Release.EntryExe), Path.Combine(game, Release.EntryExe));
            form = new MainForm(false, false, root, 0);
            form.Show();
            Application.DoEvents();
            Button main = (Button)typeof(MainForm).GetField("btnMain", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            Assert.Equal("启动游戏", main.Text);
            main.PerformClick();
            string started = Path.Combine(game, "started.txt");
            for (int i = 0; i < 100 && !(form.IsDisposed && File.Exists(started)); i++) { Application.DoEvents(); Thread.Sleep(100); }
            Assert.True(File.Exists(started));
            Assert.True(form.IsDisposed);
        }
    }
}
