/*
 * Calls Builder, CareerSaves, DiscValidator and Dependencies directly to check the rules the jobs
 * depend on: which discs and install folders are refused, how backups are made, pruned and
 * restored, how drivers are named and which executable is started. Each test builds its data with
 * Lab, mostly in fresh temp folders, and Refused checks the text of the exception a refused call
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>
/// The rules the jobs rest on, through the real classes, on data each test makes.
/// </summary>
public class RuleTests {
    /// <summary>
    /// Accepts any exception type and only checks that its message contains the fragment.
    /// </summary>
    private static void Refused(Action action, string message) { Assert.Contains(message, Assert.ThrowsAny<Exception>(action).Message); }

    [Fact]
    public void DiscCheckRefusesBrokenFoldersAndImages() {
        Refused(() => DiscValidator.ValidateFolder(Lab.Folder()), "containing default.xbe");
        // 200000 zero bytes have no media header at 64 KiB.
        string blank = Path.Combine(Lab.Folder(), "blank.iso"); File.WriteAllBytes(blank, new byte[200000]);
        Refused(() => DiscValidator.ValidateIso(blank), "not a supported Xbox ISO");
        string root = Lab.Iso(new byte[1], ("ui.dat", 1, false));
        // Offset 24 in the header is the root size, and 13 is less than the 20 bytes of the single
        // ui.dat record.
        Lab.Patch(root, 65536 + 24, 13, 0, 0, 0);
        Refused(() => DiscValidator.ValidateIso(root), "invalid or truncated root directory");
        // The second record, 16 bytes in, points its right child back at itself.
        string cycle = Lab.Iso(new byte[1], ("a", 1, false), ("b", 1, false));
        // The first record, "a", takes 16 bytes, and +2 skips the second record's left pointer;
        // the value 4, counted in 4-byte units, is 16, the record's own offset.
        Lab.Patch(cycle, 33 * 2048 + 16 + 2, 4, 0);
        Refused(() => DiscValidator.ValidateIso(cycle), "damaged directory tree");
        // The entry claims 3518464 bytes from sector 40, but the image ends one sector later.
        Refused(() => DiscValidator.ValidateIso(Lab.Iso(new byte[1], ("default.xbe", 3518464, false))), "truncated or duplicate file entry");
        // Names that differ only in case count as the same entry.
        Refused(() => DiscValidator.ValidateIso(Lab.Iso(new byte[1], ("ui.dat", 1, false), ("UI.DAT", 1, false))), "truncated or duplicate file entry");
        // A well-formed tree is still refused when it has no default.xbe.
        Refused(() => DiscValidator.ValidateIso(Lab.Iso(new byte[1], ("ui.dat", 1, false))), "does not contain Juiced's default.xbe");
    }

    [Fact]
    public void BackupNowAndRestoreBringTheSaveBack() {
        string installation = Lab.Installation(); CareerSaves saves = new CareerSaves(installation);
        saves.BackupNow(Lab.Driver);
        CareerSaves.Backup manual = saves.ListBackups(Lab.Driver).Single();
        Lab.Save(installation, Lab.Driver, "changed");
        // Restoring also leaves a "Before restore" backup of the changed save, so two backups
        // exist afterwards.
        saves.Restore(manual.Path, Lab.Driver);
        Assert.Equal("career", File.ReadAllText(Lab.SaveFile(installation, Lab.Driver)));
        Assert.Equal(new[] { "Before restore", "Manual" }, saves.ListBackups(Lab.Driver).Select(backup => backup.Kind).OrderBy(kind => kind));
    }

    [Fact]
    public void ExportAndRestoreRefuseWhatIsNotThisDriversCareer() {
        string installation = Lab.Installation(), folder = Lab.Folder(); CareerSaves saves = new CareerSaves(installation);
        // A destination without a .zip name is refused before anything is written.
        Refused(() => saves.Export(Lab.Driver, Path.Combine(folder, "career.txt")), "Choose a .zip filename");
        // A path inside save-backups is refused with the message about the local save and backup
        // folders.
        Refused(() => saves.Export(Lab.Driver, Path.Combine(installation, "save-backups", "career.zip")), "outside the local save and backup folders");
        const string prefix = "UDATA/545100ef/" + Lab.Driver + "/";
        // Each key lists the entry names for one ZIP, and the value is the message fragment its
        // restore must raise.
        var refused = new Dictionary<string[], string> {
            { new[] { "UDATA/00000000/" + Lab.Driver + "/juicey.dat" }, "exported by this launcher" },
            { new[] { prefix + "juicey.dat", prefix + "con.dat" }, "invalid save path" },
            { new[] { prefix + "juicey.dat", prefix + "bad name.dat" }, "invalid save path" },
            { new[] { prefix + "juicey.dat", "UDATA/545100ef/ba9876543210/juicey.dat" }, "one driver" },
            { new[] { prefix + "other.dat" }, "expected career save" },
            { new[] { "UDATA/545100ef/ba9876543210/juicey.dat" }, "expected career save" },
        };
        // Each refusal must be an InvalidDataException, not just any exception.
        foreach (var zip in refused) Assert.Contains(zip.Value, Assert.ThrowsAny<InvalidDataException>(() => saves.Restore(Lab.Zip(folder, zip.Key), Lab.Driver)).Message);
        Assert.Equal("career", File.ReadAllText(Lab.SaveFile(installation, Lab.Driver)));
        // With no backups at all, none of the refused restores got as far as making its "Before
        // restore" copy.
        Assert.Empty(saves.ListBackups(Lab.Driver));
    }

    [Fact]
    public void AutomaticBackupsSkipAnUnchangedSaveAndKeepTheFiveNewest() {
        string installation = Lab.Installation(); CareerSaves saves = new CareerSaves(installation);
        // The second BackupAll finds the save unchanged, so only one backup exists.
        saves.BackupAll(); saves.BackupAll();
        var made = new List<string> { saves.ListBackups(Lab.Driver).Single().Path };
        // Six changed saves give seven automatic backups in all; only the five newest,
        // made.Skip(2), may remain.
        for (int round = 0; round < 6; round++) {
            Lab.Save(installation, Lab.Driver, "career " + round); saves.BackupAll();
            made.Add(saves.ListBackups(Lab.Driver)[0].Path);
        }
        Assert.Equal(made.Skip(2).OrderBy(path => path), saves.ListBackups(Lab.Driver).Select(backup => backup.Path).OrderBy(path => path));
    }

    [Fact]
    public void DriversAreNamedFromTheirMetadataOrListedFromBackups() {
        string installation = Lab.Installation(); CareerSaves saves = new CareerSaves(installation);
        // Encoding.Unicode writes UTF-16 with a byte order mark, and the name is followed by NUL
        // padding before the line end.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(Lab.SaveFile(installation, Lab.Driver)), "SaveMeta.xbx"), "Title=Juiced\r\nName=Racer\0\0\r\n", Encoding.Unicode);
        // A driver that only has a backup folder and no live save is still listed.
        string backedUp = Path.Combine(installation, "save-backups", "ba9876543210"); Directory.CreateDirectory(backedUp);
        File.Copy(Lab.Zip(Lab.Folder(), "UDATA/545100ef/ba9876543210/juicey.dat"), Path.Combine(backedUp, "old.zip"));
        // Names show as the name, two spaces and the id in brackets, and the backup-only driver
        // comes first.
        Assert.Equal(new[] { "Backed-up driver  (ba9876543210)", "Racer  (" + Lab.Driver + ")" }, saves.ListProfiles().Select(profile => profile.ToString()));
    }

    [Fact]
    public void BuildRefusesInstallFoldersItWouldOverwrite() {
        string install = Lab.Folder(), disc = Lab.Folder(), log = Path.Combine(Lab.Folder(), "build.log");
        // An empty SDL3.dll file is enough for the folder to be refused.
        File.WriteAllText(Path.Combine(install, "SDL3.dll"), "");
        Refused(() => Builder.Build(disc, install, log, line => { }), "already contains SDL3.dll");
        Directory.CreateDirectory(Path.Combine(install, "game"));
        // With a game folder added, the call that takes the extra true argument is refused for
        // that folder.
        Refused(() => Builder.Build(disc, install, log, line => { }, true), "A game folder already exists here");
        Refused(() => Builder.Build(disc, Path.GetPathRoot(install), log, line => { }), "below the drive root");
    }

    [Fact]
    public void RunGameFallsBackToTheOldExecutableAndReportsItsFailure() {
        // With ReSqueezed.exe removed, InstalledExecutable resolves to JuicedRecomp.exe in the
        // same folder.
        string installation = Lab.Installation(); File.Delete(Path.Combine(installation, "ReSqueezed.exe"));
        string old = Builder.InstalledExecutable(installation);
        Assert.Equal(Path.Combine(installation, "JuicedRecomp.exe"), old);
        // The failing game changes the save, so a backup after the failure would show.
        File.WriteAllText(old, "#!/bin/sh\necho changed > saves/UDATA/545100ef/" + Lab.Driver + "/juicey.dat\nexit 3\n");
        // The script has to be executable before RunGame can start it on this system.
        Process.Start("chmod", "+x \"" + old + "\"").WaitForExit();
        // The error carries the exit code and points at the installation's logs folder.
        Refused(() => Builder.RunGame(installation, true), "ReSqueezed exited with code 3. See " + Path.Combine(installation, "logs"));
        Assert.Single(new CareerSaves(installation).ListBackups(Lab.Driver));
    }

    [Fact]
    public void FasterStartupReachesTheNextPlay() {
        string installation = Lab.Installation();
        foreach (bool enabled in new[] { true, false }) {
            // Each play's newest log must show the setting that SetFasterStartup stored just
            // before it.
            Builder.SetFasterStartup(installation, enabled); Builder.RunGame(installation, true);
            Assert.Contains("RECOMP_JUICED_SKIP_INTROS=" + (enabled ? 1 : 0), File.ReadAllText(Lab.Logs(installation).Last()));
        }
    }

    [Fact]
    public void EnsureDownloadsNothingWhenEveryToolIsInPlace() {
        // Tool folders are created inside Builder.Package and the tools folder is deleted in
        // finally, even when an assertion fails.
        string tools = Path.Combine(Builder.Package, "tools");
        try {
            foreach (Dependencies.Dependency item in Dependencies.Catalog()) {
                string destination = Path.Combine(Builder.Package, item.Destination), probe = Path.Combine(destination, item.Probe);
                Directory.CreateDirectory(Path.GetDirectoryName(probe)); File.WriteAllText(probe, "");
                // Each tool gets both its probe file and a .juiced-dependency marker holding its
                // hash, so Ensure finds every tool in place and reports no status.
                File.WriteAllText(Path.Combine(destination, ".juiced-dependency"), item.Sha256 + Environment.NewLine);
            }
            var status = new List<string>();
            Dependencies.Ensure(status.Add);
            Assert.Empty(status);
        } finally { Directory.Delete(tools, true); }
    }
}
