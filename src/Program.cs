/*
 * Dispatches on command-line arguments: --prepare and --play go to RecompLauncherIntegration,
 * while --update and --build run Builder from the console with a log file. --run-game launches the
 * game and shows an error dialog on failure. Otherwise it plays directly when the executable is
 * named "Play ReSqueezed.exe", or else opens BuilderWindow, passing through a single argument.
 */
using System;
using System.IO;
using System.Windows.Forms;

internal static class Program {
    [STAThread] private static int Main(string[] args) {
        if (args.Length > 0 && (args[0] == "--prepare" || args[0] == "--play"))
            return RecompLauncherIntegration.Run(args);
        // Argument counts must match exactly, so a --build with missing or extra arguments falls
        // through to the window.
        bool update = args.Length == 2 && args[0] == "--update";
        if (update || (args.Length == 3 && args[0] == "--build")) {
            string log = Builder.NewLog(null);
            try {
                if (update) Builder.Update(args[1], log, Console.WriteLine);
                else Builder.Build(args[1], args[2], log, Console.WriteLine, false, false);
                return 0;
            } catch (Exception error) {
                // The full exception, with its stack, goes to the log, while only the message and
                // the log path go to stderr; exit code 1 signals failure.
                File.AppendAllText(log, error + Environment.NewLine);
                Console.Error.WriteLine(error.Message); Console.Error.WriteLine("Build log " + log); return 1;
            }
        }
        if (args.Length == 3 && args[0] == "--run-game") {
            try { return Builder.RunGame(args[1], args[2] == "wide", true, null, false); }
            catch (Exception error) { MessageBox.Show(error.Message, "ReSqueezed", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        if (Path.GetFileName(Builder.ApplicationPath()).Equals("Play ReSqueezed.exe", StringComparison.OrdinalIgnoreCase)) {
            try { Builder.Play(Builder.Package, true); }
            catch (Exception error) { MessageBox.Show(error.Message, "ReSqueezed", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
            return 0;
        }
        Application.Run(new BuilderWindow(args.Length == 1 ? args[0] : "")); return 0;
    }
}
