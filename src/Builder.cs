/*
 * Turns a retail Xbox disc, given as an ISO or an extracted folder, into a locally compiled
 * ReSqueezed install, and launches and configures that install. Prepare and Update look at an
 * existing folder's state and decide whether and how to call Build. Build validates its inputs and
 * stages all work in a uniquely named transaction folder. It runs the bundled extract-xiso,
 * Python, CMake and Ninja through Run and RunLogged, which append every tool's output to one
 * shared log. It then either swaps the result into an existing install (update path) or hands the
 * staged tree to PublishInstall. Play relaunches this launcher with --run-game, and RunGame starts
 * the game with fixed RECOMP_ settings while holding a CareerSaves lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class Builder {
    internal const string GameExe = "ReSqueezed.exe";
    internal const string Release = "0.2a";
    internal static readonly string Package = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly Version GameVersion = new Version(0, 2, 0, 1);
    /// <summary>
    /// Falls back to the legacy executable name when the current one is absent, so the returned
    /// path may not exist.
    /// </summary>
    internal static string InstalledExecutable(string folder) {
        string current = Path.Combine(folder, GameExe);
        return File.Exists(current) ? current : Path.Combine(folder, "JuicedRecomp.exe");
    }
    internal static string InstalledBuildLog(string folder) {
        string current = Path.Combine(folder, "resqueezed-build.log");
        return File.Exists(current) ? current : Path.Combine(folder, "juiced-build.log");
    }
    /// <summary>
    /// With no installation the log goes under the temp folder, otherwise under its logs subfolder;
    /// the 32-hex-digit GUID keeps concurrent builds on separate files.
    /// </summary>
    internal static string NewLog(string installation = null) {
        string folder = installation == null ? Path.Combine(Path.GetTempPath(), "ReSqueezed", "Logs") : Path.Combine(installation, "logs");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "build-" + Guid.NewGuid().ToString("N") + ".log");
    }
    /// <summary>
    /// Invalid characters are rejected before any Path.Combine, which could otherwise throw; an
    /// install needs an executable under either name plus game\default.xbe.
    /// </summary>
    internal static bool Installed(string path) {
        return !string.IsNullOrWhiteSpace(path) && path.IndexOfAny(Path.GetInvalidPathChars()) < 0 &&
            File.Exists(InstalledExecutable(path)) && File.Exists(Path.Combine(path, "game", "default.xbe"));
    }
    internal static bool UpdateAvailable(string folder) { return Installed(folder) && ReadVersion(InstalledExecutable(folder)) < GameVersion; }
    /// <summary>
    /// Compares the four numeric file-version fields rather than the version string.
    /// </summary>
    private static Version ReadVersion(string executable) {
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(executable);
        return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
    }
    /// <summary>
    /// Rebuilds from the install's own game folder, so Build sees reuse as true, and update skips
    /// the reserved-name check.
    /// </summary>
    internal static void Update(string destination, string log, Action<string> status) {
        if (!Installed(destination)) throw new InvalidOperationException("Choose an existing ReSqueezed installation.");
        if (!UpdateAvailable(destination)) { status("This installation is already up to date."); return; }
        Build(Path.Combine(destination, "game"), destination, log, status, true);
    }

    /// <summary>
    /// When a game folder is already present it is validated and always used as the build input; a
    /// different input is only validated. The build is skipped when the installed executable has
    /// exactly GameVersion and SDL3.dll is present.
    /// </summary>
    internal static void Prepare(string input, string destination, string log, Action<string> status) {
        string game = Path.Combine(destination, "game");
        if (Directory.Exists(game)) {
            status("Verifying the retained disc files…");
            DiscValidator.ValidateFolder(game);
            if (!string.IsNullOrEmpty(input) && !string.Equals(
                Path.GetFullPath(input).TrimEnd(Path.DirectorySeparatorChar), game, StringComparison.OrdinalIgnoreCase)) {
                if (Directory.Exists(input)) DiscValidator.ValidateFolder(input); else DiscValidator.ValidateIso(input);
            }
            string executable = Path.Combine(destination, GameExe);
            bool current = File.Exists(executable) && ReadVersion(executable) == GameVersion &&
                File.Exists(Path.Combine(destination, "SDL3.dll"));
            if (current) return;
            Build(game, destination, log, status, true, true);
            return;
        }
        if (string.IsNullOrWhiteSpace(input)) throw new InvalidOperationException("Select your USA / Europe Xbox ISO or extracted disc folder in Easy Setup.");
        // update is true only if some executable already exists, so a fresh folder still gets the
        // reserved-name check.
        Build(input, destination, log, status, File.Exists(InstalledExecutable(destination)), true);
    }
    /// <summary>
    /// update installs into an existing destination instead of publishing a new one; managed puts
    /// the transaction folder inside the destination and allows the update path to add a missing
    /// SDL3.dll.
    /// </summary>
    internal static void Build(string input, string destination, string log, Action<string> status, bool update = false, bool managed = false) {
        if (string.IsNullOrWhiteSpace(input) || string.IsNullOrWhiteSpace(destination)) throw new InvalidOperationException("Choose an Xbox ISO or game folder and an install folder.");
        input = Path.GetFullPath(input); destination = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
        // GetDirectoryName returns null for a drive root such as C:\, and trimming leaves nothing of
        // a Unix root, so installs directly on a root are refused.
        string parent = destination.Length == 0 ? null : Path.GetDirectoryName(destination); if (String.IsNullOrEmpty(parent)) throw new InvalidOperationException("Choose an install folder below the drive root.");
        // reuse means the input is this destination's own game folder (case-insensitive), so
        // nothing is extracted or copied.
        string installedGame = Path.Combine(destination, "game"); bool reuse = string.Equals(input.TrimEnd(Path.DirectorySeparatorChar), installedGame, StringComparison.OrdinalIgnoreCase);
        string[] reserved = { GameExe, "SDL3.dll", "SDL3-LICENSE.txt", "Play ReSqueezed.exe", "resqueezed-build.log" };
        // A fresh build refuses any of these names as a file or directory, since PublishInstall's
        // moves would collide with them.
        if (!update) foreach (string name in reserved) if (File.Exists(Path.Combine(destination, name)) || Directory.Exists(Path.Combine(destination, name))) throw new InvalidOperationException("The install folder already contains " + name + ". Use Update or choose another folder.");
        if (!reuse && (Directory.Exists(installedGame) || File.Exists(installedGame))) throw new InvalidOperationException("A game folder already exists here. Select that folder as disc input or choose another install folder.");
        bool isoInput = File.Exists(input) && Path.GetExtension(input).Equals(".iso", StringComparison.OrdinalIgnoreCase);
        if (!isoInput && !Directory.Exists(input)) throw new InvalidOperationException("Choose an Xbox ISO or the extracted folder containing default.xbe.");
        status("Verifying the retail disc…");
        if (isoInput) DiscValidator.ValidateIso(input);
        if (!isoInput) {
            DiscValidator.ValidateFolder(input);
            // Appending a separator to both sides avoids prefix false positives: disc C:\Disc
            // refuses C:\Disc\out and C:\Disc itself but allows C:\Disc2.
            string discRoot = input.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if ((destination + Path.DirectorySeparatorChar).StartsWith(discRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Choose an install folder outside the extracted disc folder.");
        }
        string source = Path.Combine(Package, "source", "ReSqueezed"), recompiler = Path.Combine(Package, "source", "xboxrecomp");
        if (!File.Exists(Path.Combine(source, "CMakeLists.txt")) || !File.Exists(Path.Combine(recompiler, "CMakeLists.txt"))) throw new InvalidOperationException("Extract the complete builder ZIP so the source folder is beside the launcher.");
        // Dependencies.Ensure runs before any bundled tool is resolved; BundledTool throws when a
        // file is missing, and extract-xiso is only required for ISO input.
        Dependencies.Ensure(status);
        string python = BundledTool(@"python\python.exe");
        string extract = isoInput ? BundledTool(@"extract-xiso\extract-xiso.exe") : null;
        string clang = BundledTool(@"llvm-mingw-ucrt\bin\x86_64-w64-mingw32-clang.exe");
        string cmake = BundledTool(@"cmake\bin\cmake.exe"), ninja = BundledTool(@"ninja\ninja.exe");
        Directory.CreateDirectory(parent);
        // Directory.Move cannot cross volumes, and keeping staging under the parent or destination
        // keeps it on the destination's volume.
        string transaction = Path.Combine(managed ? destination : parent, ".resqueezed-build-" + Guid.NewGuid().ToString("N"));
        string staged = Path.Combine(transaction, "install");
        // Layout: install\game holds the disc copy, obj is the CMake build tree, project is a
        // private copy of the sources.
        string extracted = Path.Combine(staged, "game"), objects = Path.Combine(transaction, "obj"), project = Path.Combine(transaction, "project");
        Directory.CreateDirectory(staged);
        try {
            // Child processes get only these two tool folders plus the system directory on PATH.
            string[] path = { Path.GetDirectoryName(clang), Path.GetDirectoryName(ninja) };
            if (reuse) status("Using the selected game folder in place…");
            else if (isoInput) {
                status("Extracting Xbox ISO…"); Directory.CreateDirectory(extracted);
                Run(extract, transaction, log, path, "-x", "-d", extracted, input);
            } else {
                status("Copying the extracted disc…"); Directory.CreateDirectory(extracted); CopyDisc(input, extracted);
            }
            // Validated again after extraction or copying so the build uses files that passed the
            // check.
            DiscValidator.ValidateFolder(reuse ? installedGame : extracted);
            status("Generating code from your disc…");
            // Sources are copied so generation and compilation work on a throwaway tree inside the
            // transaction.
            CopyProject(source, project);
            Run(python, transaction, log, path, Path.Combine(project, "build-support", "generate.py"), "--game", reuse ? installedGame : extracted, "--project", project,
                "--pipeline", Path.Combine(Package, "source", "pipeline"), "--scratch", Path.Combine(transaction, "analysis"));
            status("Configuring the Windows x64 build…");
            Run(cmake, transaction, log, path, "-S", project, "-B", objects, "-G", "Ninja",
                "-DCMAKE_BUILD_TYPE=Release", "-DCMAKE_C_COMPILER=" + clang, "-DCMAKE_MAKE_PROGRAM=" + ninja,
                "-DCMAKE_EXE_LINKER_FLAGS=-static", "-DXBOXRECOMP_DIR=" + recompiler, "-DJUICED_SDL3_DIR=" + Path.Combine(Package, "tools", "sdl3"),
                "-DXBOXRECOMP_WIN_VULKAN=OFF", "-DXBOXRECOMP_ENHANCE=OFF", "-DXBOXRECOMP_OVERLAY=OFF");
            status("Compiling ReSqueezed…");
            // Jobs are capped at six: 16 cores give 6, 4 cores give 4.
            Run(cmake, transaction, log, path, "--build", objects, "--target", "ReSqueezed", "--parallel",
                Math.Min(Environment.ProcessorCount, 6).ToString());
            string executable = Path.Combine(objects, GameExe);
            if (ReadVersion(executable) != GameVersion) throw new InvalidOperationException("The build produced an unexpected version of ReSqueezed.exe.");
            // Under the save lock, a non-managed update rechecks UpdateAvailable so an install
            // already brought current meanwhile is left alone. The game folder moves in first and
            // moves back if placing the executable fails; File.Replace with a null backup
            // overwrites the old executable.
            if (update) {
                using (new CareerSaves(destination).Lock()) {
                    if (managed || UpdateAvailable(destination)) {
                    if (managed && !File.Exists(Path.Combine(destination, "SDL3.dll"))) {
                        string license = Path.Combine(destination, "SDL3-LICENSE.txt");
                        if (!File.Exists(license)) File.Copy(Path.Combine(Package, "tools", "sdl3", "share", "licenses", "SDL3", "LICENSE.txt"), license);
                        File.Move(Path.Combine(objects, "SDL3.dll"), Path.Combine(destination, "SDL3.dll"));
                    }
                    string installed = Path.Combine(destination, GameExe);
                    if (!reuse) Directory.Move(extracted, installedGame);
                    try {
                        if (File.Exists(installed)) File.Replace(executable, installed, null); else File.Move(executable, installed);
                    } catch { if (!reuse) Directory.Move(installedGame, extracted); throw; }
                    }
                }
                // The update path copies neither the launcher nor the build log; the finally block
                // still removes the transaction folder.
                status("ReSqueezed v" + Release + " is ready to play."); return;
            }
            // A fresh install is assembled in staging first; the log copy holds the tool output
            // written so far.
            File.Copy(executable, Path.Combine(staged, GameExe));
            File.Copy(Path.Combine(objects, "SDL3.dll"), Path.Combine(staged, "SDL3.dll"));
            File.Copy(Path.Combine(Package, "tools", "sdl3", "share", "licenses", "SDL3", "LICENSE.txt"), Path.Combine(staged, "SDL3-LICENSE.txt"));
            File.Copy(ApplicationPath(), Path.Combine(staged, "Play ReSqueezed.exe"));
            File.Copy(log, Path.Combine(staged, "resqueezed-build.log"));
            PublishInstall(staged, destination, reuse);
            status("Build complete. ReSqueezed is ready to play.");
        } finally {
            // Cleanup failures of these two kinds are only logged, so they do not replace an
            // exception from the build itself.
            try { DeleteBuildTree(transaction); } catch (IOException ex) { File.AppendAllText(log, Environment.NewLine + ex.Message); } catch (UnauthorizedAccessException ex) { File.AppendAllText(log, Environment.NewLine + ex.Message); }
        }
    }
    /// <summary>
    /// The game folder moves first and GameExe last, so Installed reports true only once everything
    /// else is in place. On failure the stack returns items to staging newest first, then rethrows.
    /// </summary>
    private static void PublishInstall(string staged, string destination, bool reuseGame) {
        Directory.CreateDirectory(destination); Stack<string> published = new Stack<string>();
        try {
            if (!reuseGame) {
                Directory.Move(Path.Combine(staged, "game"), Path.Combine(destination, "game")); published.Push("game");
            }
            foreach (string name in new[] { "SDL3.dll", "SDL3-LICENSE.txt", "Play ReSqueezed.exe", "resqueezed-build.log", GameExe }) {
                File.Move(Path.Combine(staged, name), Path.Combine(destination, name)); published.Push(name);
            }
        } catch {
            foreach (string item in published) {
                string target = Path.Combine(destination, item), source = Path.Combine(staged, item);
                if (item == "game") Directory.Move(target, source); else File.Move(target, source);
            }
            throw;
        }
    }
    /// <summary>
    /// Recursive copy that refuses filesystem links and skips a gen entry directly under any
    /// directory named recomp.
    /// </summary>
    private static void CopyProject(string source, string destination) {
        Directory.CreateDirectory(destination);
        foreach (string path in Directory.EnumerateFileSystemEntries(source)) {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Build sources contain a filesystem link.");
            // Enumerated paths begin with source, so stripping it leaves the entry's name relative
            // to this level.
            string relative = path.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar);
            if (relative == "gen" && Path.GetFileName(source) == "recomp") continue;
            string target = Path.Combine(destination, relative);
            if (Directory.Exists(path)) CopyProject(path, target); else File.Copy(path, target);
        }
    }
    /// <summary>
    /// Recursive disc copy that refuses links; copied files get Normal attributes so read-only
    /// flags from the source do not carry over.
    /// </summary>
    private static void CopyDisc(string source, string destination) {
        foreach (string path in Directory.EnumerateFileSystemEntries(source)) {
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("The extracted folder contains a link. Use a regular disc extraction.");
            string target = Path.Combine(destination, Path.GetFileName(path));
            if ((attributes & FileAttributes.Directory) != 0) { Directory.CreateDirectory(target); CopyDisc(path, target); }
            else { File.Copy(path, target); File.SetAttributes(target, FileAttributes.Normal); }
        }
    }

    /// <summary>
    /// A linked directory is deleted as the link itself without descending, so content outside the
    /// tree stays untouched. Files are set to Normal first because File.Delete fails on read-only
    /// files.
    /// </summary>
    private static void DeleteBuildTree(string directory) {
        if (!Directory.Exists(directory)) return;
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0) {
            foreach (string path in Directory.EnumerateFileSystemEntries(directory)) {
                if (Directory.Exists(path)) DeleteBuildTree(path);
                else { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
            }
        }
        Directory.Delete(directory);
    }

    private static string BundledTool(string relative) {
        string path = Path.Combine(Package, "tools", relative);
        if (File.Exists(path)) return path;
        throw new InvalidOperationException("The package is missing " + Path.GetFileName(path) + ". Extract the complete builder ZIP.");
    }

    /// <summary>
    /// Applies Windows command-line quoting: backslashes before a quote or the end are doubled and
    /// the quote escaped. C:\dir\ becomes "C:\dir\\", a"b becomes "a\"b", and an empty value
    /// becomes "".
    /// </summary>
    private static string Quote(string value) {
        return "\"" + Regex.Replace(value, @"(\\*)(""|$)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Value == "\"" ? "\\\"" : "")) + "\"";
    }

    /// <summary>
    /// Every argument is quoted and joined with spaces; no shell or console window is used.
    /// </summary>
    private static ProcessStartInfo StartInfo(string exe, string directory, params string[] arguments) {
        return new ProcessStartInfo(exe, string.Join(" ", arguments.Select(Quote))) {
            WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true
        };
    }

    /// <summary>
    /// The PATH list is replaced rather than extended; a nonzero exit code throws and points the
    /// user to the log.
    /// </summary>
    private static void Run(string exe, string directory, string log, string[] paths, params string[] arguments) {
        ProcessStartInfo start = StartInfo(exe, directory, arguments);
        start.EnvironmentVariables["PATH"] = string.Join(";", paths) + ";" + Environment.SystemDirectory;
        int exit = RunLogged(start, log);
        if (exit != 0) throw new InvalidOperationException(Path.GetFileName(exe) + " exited with code " + exit + ". Open the build log for details.");
    }

    /// <summary>
    /// Writes the command line, then both output streams as they arrive. The handlers can run on
    /// different threads, so writes are serialized by locking the writer, and null Data marks end
    /// of stream. The parameterless WaitForExit also waits for the asynchronous readers, so the
    /// writer outlives the handlers.
    /// </summary>
    private static int RunLogged(ProcessStartInfo start, string log) {
        start.RedirectStandardOutput = true; start.RedirectStandardError = true;
        using (StreamWriter writer = new StreamWriter(log, true, Encoding.UTF8))
        using (Process process = new Process { StartInfo = start }) {
            writer.AutoFlush = true; writer.WriteLine(start.FileName + " " + start.Arguments);
            DataReceivedEventHandler write = delegate(object sender, DataReceivedEventArgs data) { if (data.Data != null) lock (writer) writer.WriteLine(data.Data); };
            process.OutputDataReceived += write; process.ErrorDataReceived += write;
            process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine(); process.WaitForExit(); return process.ExitCode;
        }
    }

    internal static string ApplicationPath() { return Application.ExecutablePath; }

    /// <summary>
    /// Starts this launcher again in --run-game mode with the install path and aspect argument,
    /// without waiting; the process handle is disposed immediately.
    /// </summary>
    internal static void Play(string installation, bool wide) {
        if (!Installed(installation)) { throw new InvalidOperationException("Choose a completed ReSqueezed installation."); }
        installation = Path.GetFullPath(installation);
        using (Process.Start(StartInfo(ApplicationPath(), installation, "--run-game", installation,
            wide ? "wide" : "4x3"))) { }
    }

    /// <summary>
    /// Faster startup is represented only by the presence of a marker file.
    /// </summary>
    internal static bool FasterStartup(string installation) {
        return Installed(installation) && File.Exists(Path.Combine(installation, "skip-startup-movies.enabled"));
    }

    internal static void SetFasterStartup(string installation, bool enabled) {
        if (!Installed(installation)) throw new InvalidOperationException("Choose a completed ReSqueezed installation.");
        string marker = Path.Combine(installation, "skip-startup-movies.enabled");
        // Enabling creates an empty marker or leaves an existing one; disabling deletes it, and
        // File.Delete does not throw when it is already gone.
        if (enabled) { using (File.Open(marker, FileMode.OpenOrCreate)) { } }
        else File.Delete(marker);
    }

    /// <summary>
    /// Backup failures of these kinds are only logged so they never stop the game from running.
    /// </summary>
    private static void TryAutoBackup(CareerSaves saves, string log) {
        try { saves.BackupAll(); }
        catch (IOException error) { File.AppendAllText(log, "Career backup failed. " + error.Message + Environment.NewLine); }
        catch (UnauthorizedAccessException error) { File.AppendAllText(log, "Career backup failed. " + error.Message + Environment.NewLine); }
    }

    /// <summary>
    /// When skipIntros is null, the marker file decides whether intros are skipped.
    /// </summary>
    internal static int RunGame(string installation, bool wide, bool fullscreen = true, bool? skipIntros = null, bool managed = false) {
        if (!Installed(installation)) throw new InvalidOperationException("The installation is missing ReSqueezed.exe or game/default.xbe.");
        installation = Path.GetFullPath(installation);
        string logs = Path.Combine(installation, "logs");
        Directory.CreateDirectory(logs);
        ProcessStartInfo start = StartInfo(InstalledExecutable(installation), installation);
        // Inherited RECOMP_ variables are removed case-insensitively before the fixed set is
        // applied; ToArray avoids changing the collection while enumerating it.
        foreach (string key in start.EnvironmentVariables.Keys.Cast<string>()
            .Where(key => key.StartsWith("RECOMP_", StringComparison.OrdinalIgnoreCase)).ToArray())
            start.EnvironmentVariables.Remove(key);
        var settings = new Dictionary<string, string> {
            { "AC97_READY", "1" }, { "PB_EXEC", "1" }, { "PB_WALK", "dma" },
            { "VBLANK", "paced" }, { "TITLE_KEVENTS", "1" }, { "USB", "1" }, { "USB_PORT", "0" }, { "KEYBOARD", "1" },
            { "PB_BACKEND", "d3d11" }, { "APU_DSP_ACK", "auto" }, { "AUDIO_BUF_SAMPLES", "1024" }, { "AUDIO_BUF_COUNT", "8" },
            { "JUICED_AUDIO_SE_PAUSE", "1" }, { "JUICED_SCANOUT", "1" },
            { "SAVE_DIR", Path.Combine(installation, "saves") },
            { "RENDER_SCALE", "2" }, { "PRESENT_FULLSCREEN", fullscreen ? "1" : "0" }, { "PRESENT_FILTER", "linear" },
            { "GUEST_CPUS", "all" }, { "GFX_ANISO", "8" }, { "D3D11_NV2A_RASTER", "1" },
            { "JUICED_REVERSE_DEPTH", "1" }, { "JUICED_W_DEPTH", "1" }, { "JUICED_EVENT_KICK", "1" },
            { "DISPLAY_WIDESCREEN", wide ? "1" : "0" }, { "JUICED_NATIVE_WIDE", wide ? "1" : "0" },
            { "JUICED_SKIP_INTROS", (skipIntros ?? FasterStartup(installation)) ? "1" : "0" },
            { "PRESENT_ASPECT", wide ? "16:9" : "4:3" }, { "JUICED_FOV", "0" }
        };
        foreach (var pair in settings) start.EnvironmentVariables["RECOMP_" + pair.Key] = pair.Value;
        // Removed first so a value inherited from the parent environment never leaks in when
        // managed is false.
        start.EnvironmentVariables.Remove("RESQUEEZED_MANAGED_PLAY");
        if (managed) start.EnvironmentVariables["RESQUEEZED_MANAGED_PLAY"] = "1";
        // Millisecond timestamps keep quickly repeated launches on separate logs.
        string log = Path.Combine(logs, "play-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".log");
        CareerSaves saves = new CareerSaves(installation);
        // The save lock spans the whole game run. Saves are backed up before starting and again
        // only after a clean exit; a nonzero exit throws with the log path once the lock is
        // released.
        using (saves.Lock()) {
            TryAutoBackup(saves, log);
            int exit = RunLogged(start, log);
            if (exit == 0) TryAutoBackup(saves, log);
            if (exit != 0) throw new InvalidOperationException("ReSqueezed exited with code " + exit + ". See " + log);
            return exit;
        }
    }
}
