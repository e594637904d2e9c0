/*
 * Runs each launcher job end to end by starting Builder.exe, or a copy of it, under mono through
 * Lab and then checking exit codes, console output and the play logs written into the
 * installation. Each test lays out its own folders, so the tests share no state. One test builds
 * the window in-process and clicks its backup button instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// One test a job, each starting Builder.exe under mono as a user would, on folders laid out by hand.
/// </summary>
public class JobTests {
    [Fact]
    public void RunGamePlaysEitherAspectAndBacksUpTheCareer() {
        string installation = Lab.Installation();
        // "wide" must yield 16:9 and "4x3" must yield 4:3 in the newest play log after its run.
        foreach (var (argument, aspect) in new[] { ("wide", "16:9"), ("4x3", "4:3") }) {
            var run = Lab.RunBuilder("--run-game", installation, argument);
            Assert.Equal(0, run.Exit);
            Assert.Contains("RECOMP_PRESENT_ASPECT=" + aspect, File.ReadAllText(Lab.Logs(installation).Last()));
        }
        // After two runs on an unchanged save, exactly one automatic backup ZIP exists for the
        // driver.
        Assert.Single(Directory.GetFiles(Path.Combine(installation, "save-backups", Lab.Driver), "*-auto-*.zip"));
    }

    [Fact]
    public void PlayPassesTheOutsideLaunchersOptions() {
        string installation = Lab.Installation();
        // The same play settings arrive through separate option flags, with the installation given
        // as --install=.
        Assert.Equal(0, Lab.RunBuilder("--play", "--install=" + installation, "--aspect=4:3", "--windowed", "--skip-intros").Exit);
        string log = File.ReadAllText(Lab.Logs(installation).Single());
        foreach (string setting in new[] { "RECOMP_PRESENT_FULLSCREEN=0", "RECOMP_JUICED_SKIP_INTROS=1", "RESQUEEZED_MANAGED_PLAY=1", "RECOMP_PRESENT_ASPECT=4:3" }) Assert.Contains(setting, log);
        // An unrecognised option must fail with exit code 1 and name the problem on standard
        // error.
        var unknown = Lab.RunBuilder("--play", "--install=" + installation, "--turbo");
        Assert.Equal(1, unknown.Exit); Assert.Contains("Unknown ReSqueezed option", unknown.Error);
    }

    [Fact]
    public void PrepareReportsProgressAndTheDiscChecksRefusal() {
        // Only a path is formed here, and this folder is not created beforehand.
        string installation = Path.Combine(Lab.Folder(), "install");
        // Disc(1000) supplies a default.xbe of 1000 zero bytes, which the disc check refuses.
        var run = Lab.RunBuilder("--prepare", "--install=" + installation, "--game=" + Lab.Disc(1000));
        Assert.Equal(1, run.Exit);
        Assert.Contains("progress 0 Checking the game installation", run.Output); Assert.Contains("progress 0.05 Verifying the retail disc", run.Output);
        Assert.Contains("Unsupported Xbox executable", run.Error); Assert.Contains("Build log " + Path.Combine(installation, "logs"), run.Error);
        // A refused prepare must not leave the prepared marker behind.
        Assert.False(File.Exists(Path.Combine(installation, "recompdata", "resqueezed.prepared")));
        // Leaving out --install= must fail with an error that names the option.
        Assert.Contains("--install=", Lab.RunBuilder("--prepare", "--game=" + Lab.Disc(1000)).Error);
    }

    [Fact]
    public void BuildRefusesDiscsThatAreNotTheRetailGame() {
        string install = Path.Combine(Lab.Folder(), "install");
        var folder = Lab.RunBuilder("--build", Lab.Disc(1000), install);
        Assert.Equal(1, folder.Exit); Assert.Contains("Unsupported Xbox executable", folder.Error); Assert.Contains("Build log ", folder.Error);
        // The bytes follow i * 7 truncated to a byte, giving a known executable whose MD5 the test
        // can predict.
        byte[] xbe = Enumerable.Range(0, 3518464).Select(i => (byte)(i * 7)).ToArray();
        // Every entry points at sector 40, so default.xbe reads the full payload and the other
        // files and folders only need to exist.
        string iso = Lab.Iso(xbe, ("default.xbe", 3518464, false), ("ui.dat", 1, false), ("scripts.dat", 1, false), ("textures.dat", 1, false), ("mesh.dat", 1, false),
            ("audio", 0, true), ("cars", 0, true), ("movies", 0, true), ("tracks", 0, true));
        // BitConverter gives uppercase hex pairs joined by hyphens; removing the hyphens gives the
        // form the error message is expected to contain.
        string md5; using (MD5 digest = MD5.Create()) md5 = BitConverter.ToString(digest.ComputeHash(xbe)).Replace("-", "");
        var image = Lab.RunBuilder("--build", iso, install);
        Assert.Equal(1, image.Exit); Assert.Contains("Detected default.xbe MD5 " + md5 + ".", image.Error);
        // A refused disc must leave no install folder behind.
        Assert.False(Directory.Exists(install));
    }

    [Fact]
    public void UpdateLeavesACurrentInstallationAndRefusesOtherFolders() {
        // A freshly laid out Lab installation counts as current, so Update changes nothing.
        var current = Lab.RunBuilder("--update", Lab.Installation());
        Assert.Equal(0, current.Exit); Assert.Contains("This installation is already up to date.", current.Output);
        var other = Lab.RunBuilder("--update", Lab.Folder());
        Assert.Equal(1, other.Exit); Assert.Contains("Choose an existing ReSqueezed installation.", other.Error);
    }

    [Fact]
    public void PlayCopyInsideAnInstallationPlaysIt() {
        // The copy of Builder.exe is named "Play ReSqueezed.exe" and placed inside the
        // installation it is meant to play.
        string installation = Lab.Installation(), copy = Path.Combine(installation, "Play ReSqueezed.exe");
        File.Copy(Path.Combine(Lab.Bin, "Builder.exe"), copy);
        Assert.Equal(0, Lab.Run(copy).Exit);
        // The copy hands the game to a --run-game process of its own and returns at once.
        for (int wait = 0; wait < 300 && Lab.Logs(installation).Length == 0; wait++) Thread.Sleep(100);
        Assert.Contains("RECOMP_PRESENT_ASPECT=16:9", File.ReadAllText(Lab.Logs(installation).Single()));
    }

    [Fact]
    public void CatalogHoldsEveryToolTheBuildAsksFor() {
        // Paths are relative to the tools folder and use backslashes, the form the assertion
        // converts to.
        string[] asked = { @"python\python.exe", @"extract-xiso\extract-xiso.exe", @"llvm-mingw-ucrt\bin\x86_64-w64-mingw32-clang.exe",
            @"cmake\bin\cmake.exe", @"ninja\ninja.exe", @"sdl3\share\licenses\SDL3\LICENSE.txt" };
        Dependencies.Dependency[] catalog = Dependencies.Catalog();
        // Each Destination and Probe are joined, slashes become backslashes and the leading tools\
        // is cut, so a Destination of tools/x with Probe y.exe becomes x\y.exe; both lists are
        // sorted, so order is ignored but extra or missing tools fail.
        Assert.Equal(asked.OrderBy(path => path), catalog.Select(item => (item.Destination + "/" + item.Probe).Replace('/', '\\').Substring(@"tools\".Length)).OrderBy(path => path));
        // Sha256 must be exactly 64 lowercase hex digits.
        Assert.All(catalog, item => { Assert.StartsWith("https://", item.Url); Assert.Matches("^[0-9a-f]{64}$", item.Sha256); Assert.True(item.Size > 0); Assert.NotNull(item.Prefix); });
        Assert.Contains(catalog, item => item.Id == "python");
    }

    [Fact]
    public void WindowListsTheDriverAndBacksUpThroughItsButton() {
        // The window is built in this test process, and DoEvents lets it handle its pending
        // messages before the assertions.
        using (BuilderWindow window = new BuilderWindow(Lab.Installation())) {
            window.Show(); Application.DoEvents();
            Assert.Equal(Lab.Driver, ((CareerSaves.Profile)window.Drivers.Items.Cast<object>().Single()).Id);
            Assert.True(window.PlayButton.Enabled); Assert.False(window.UpdateButton.Enabled);
            Assert.Empty(window.Backups.Items);
            // PerformClick runs the handler synchronously through Do, whose RefreshState fills the
            // backup list before the next line reads it.
            window.BackupButton.PerformClick();
            Assert.Equal("Manual", ((CareerSaves.Backup)window.Backups.Items.Cast<object>().Single()).Kind);
        }
    }
}
