using System;
using System.Windows.Forms;

namespace DefenseSetup {
    static class Program {
        /// <summary>
        /// Command line: --auto, --no-launch, --root DIR, --threads N. An absent root or thread
        /// count keeps the form's default.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            bool auto = false, noLaunch = false;
            string root = null;
            int threads = 0;
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "--auto") auto = true;
                else if (args[i] == "--no-launch") noLaunch = true;
                else if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else if (args[i] == "--threads" && i + 1 < args.Length) int.TryParse(args[++i], out threads);
            }
            Application.Run(new MainForm(auto, noLaunch, root, threads));
        }
    }
}
