/*
 * Runs the --prepare and --play commands for an external launcher that reads plain-text output.
 * Output and error are reset to BOM-less UTF-8 with autoflush so each line reaches the caller at
 * once. Options are parsed from args[1] onward, and the game, aspect, window and intro options are
 * accepted only by their own command. --play hands straight to Builder.RunGame, while --prepare
 * runs Builder.Prepare under a lock file and reports "progress <fraction> <message>" lines. The
 * exit code is 0 on success and 1 on any exception.
 */
using System;
using System.IO;
using System.Text;

internal static class RecompLauncherIntegration {
    internal static int Run(string[] args) {
        UTF8Encoding utf8 = new UTF8Encoding(false);
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError(), utf8) { AutoFlush = true });
        string log = null;
        try {
            bool prepare = args[0] == "--prepare";
            string install = null, gameFolder = null;
            bool widescreen = true;
            // Fullscreen defaults from RECOMPLAUNCHER_MODE and can be overridden by later options;
            // among conflicting options the last one wins.
            bool fullscreen = Environment.GetEnvironmentVariable("RECOMPLAUNCHER_MODE") == "bigpicture";
            // null leaves the intro choice to RunGame; true skips the intros and false plays them.
            bool? introPreference = null;
            for (int i = 1; i < args.Length; i++) {
                string option = args[i];
                if (option.StartsWith("--install=", StringComparison.Ordinal)) install = option.Substring("--install=".Length);
                else if (prepare && option.StartsWith("--game=", StringComparison.Ordinal)) gameFolder = option.Substring("--game=".Length);
                else if (!prepare && option == "--aspect=4:3") widescreen = false;
                else if (!prepare && option == "--aspect=16:9") widescreen = true;
                else if (!prepare && option == "--windowed") fullscreen = false;
                else if (!prepare && option == "--fullscreen") fullscreen = true;
                else if (!prepare && option == "--skip-intros") introPreference = true;
                else if (!prepare && option == "--play-intros") introPreference = false;
                else throw new ArgumentException("Unknown ReSqueezed option: " + option);
            }
            // --install is required by both commands; the trailing separator is trimmed so that
            // later path joins stay uniform.
            if (string.IsNullOrWhiteSpace(install)) throw new ArgumentException("Pass the ReSqueezed install folder with --install=.");
            install = Path.GetFullPath(install).TrimEnd(Path.DirectorySeparatorChar);
            if (!prepare) return Builder.RunGame(install, widescreen, fullscreen, introPreference, true);
            string recompData = Path.Combine(install, "recompdata");
            Directory.CreateDirectory(recompData);
            log = Builder.NewLog(install);
            // Keep one file handle for the complete preparation. Concurrent
            // launches must not interpret a half-written artifact as a
            // finished installation.
            string artifact = Path.Combine(recompData, "resqueezed.prepared");
            using (File.Open(Path.Combine(recompData, "resqueezed-setup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                // The artifact is deleted under the lock before work starts and rewritten with the
                // release string only after Prepare returns, so its presence marks a finished
                // preparation.
                File.Delete(artifact);
                WriteProgress("0", "Checking the game installation");
                Builder.Prepare(gameFolder, install, log, BuildProgress);
                File.WriteAllText(artifact, Builder.Release);
            }
            WriteProgress("1", "ReSqueezed is ready to play");
            return 0;
        } catch (Exception error) {
            // log is set only on the prepare path once the data folder exists, so failures in
            // parsing or in play go to stderr alone.
            if (log != null) { File.AppendAllText(log, error + Environment.NewLine); Console.Error.WriteLine("Build log " + log); }
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }
    private static void BuildProgress(string message) {
        // Maps status messages to rough fractions by their opening word, the first match winning,
        // and reports 0.05 for anything unmatched; e.g. "Compiling..." gives 0.72 and
        // "Installing..." gives 0.05.
        string fraction = message.StartsWith("Generating", StringComparison.Ordinal) ? "0.35" :
            message.StartsWith("Configuring", StringComparison.Ordinal) ? "0.65" :
            message.StartsWith("Compiling", StringComparison.Ordinal) ? "0.72" :
            message.StartsWith("Downloading", StringComparison.Ordinal) ? "0.10" :
            (message.StartsWith("Extracting", StringComparison.Ordinal) ||
             message.StartsWith("Copying", StringComparison.Ordinal) ||
             message.StartsWith("Using", StringComparison.Ordinal)) ? "0.25" :
            message.IndexOf("ready to play", StringComparison.Ordinal) >= 0 ? "0.98" : "0.05";
        WriteProgress(fraction, message);
    }
    private static void WriteProgress(string fraction, string message) {
        Console.WriteLine("progress " + fraction + " " + message);
    }
}
