/*
 * Manages per-driver career save folders under the installation's saves directory. It lists
 * drivers, zips a driver folder into timestamped backups or an export, and restores such a zip
 * back into place. BackupNow, Export and Restore hold an exclusive lock file and refuse to run
 * while this installation's game executable is running. Archives are written to a temporary file
 * and then moved into place. Restore validates every entry's path, the entry count and the sizes,
 * extracts to a staging folder, and swaps that folder in with directory moves.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.IO.Compression; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions;

internal sealed class CareerSaves {
internal sealed class Profile { internal string Id; internal string Name; public override string ToString(){return Name + "  (" + Id + ")";} }
/// <summary>
/// Kind is derived from the archive file name in ListBackups, and Created comes from the file's
/// last write time rather than from the timestamp in its name.
/// </summary>
internal sealed class Backup { internal string Path; internal DateTime Created; internal string Kind; public override string ToString(){return Created.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "  •  " + Kind;} }
const string TitleId = "545100ef";
const string DirectoryPrefix = "UDATA/" + TitleId + "/";
const string CareerFile = "juicey.dat";
private readonly string installation, profiles, backups;
internal CareerSaves(string installation) {
    this.installation = Path.GetFullPath(installation);
    profiles = Path.Combine(this.installation, "saves", "UDATA", TitleId);
    backups = Path.Combine(this.installation, "save-backups");
}
/// <summary>
/// The caller must dispose the returned stream to release the lock. Only an IOException whose low
/// 16 bits equal 32 becomes the close-the-game message, and every other open failure propagates
/// unchanged.
/// </summary>
internal FileStream Lock() {
    FileStream lockFile;
    try { lockFile = new FileStream(Path.Combine(installation, ".juiced-save.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
    catch (IOException error) when ((error.HResult & 0xffff) == 32) { throw new InvalidOperationException("Close ReSqueezed before managing career saves."); }
    // The process check compares full module paths, so the same executable running from another
    // installation does not block. Processes whose module cannot be read are skipped, and if
    // anything throws, the lock is disposed before rethrowing.
    string executable = Path.Combine(installation, Builder.GameExe), actual;
    try {
        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Builder.GameExe)))
            using (process) {
                try { actual = process.MainModule.FileName; } catch (System.ComponentModel.Win32Exception) { continue; } catch (InvalidOperationException) { continue; }
                if (String.Equals(actual, executable, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Close ReSqueezed before managing career saves.");
            }
        return lockFile;
    } catch { lockFile.Dispose(); throw; }
}
/// <summary>
/// Requires exactly twelve hex digits. The \A and \z anchors reject leading or trailing text,
/// including a final newline.
/// </summary>
static bool IsId(string value) { return Regex.IsMatch(value, @"\A[0-9a-fA-F]{12}\z"); }
static string ReadName(string directory, string fallback) {
    string path = Path.Combine(directory, "SaveMeta.xbx");
    // Reads the metadata as UTF-16 text and takes the first Name= line that has a non-empty value.
    // For example, "Name=Ace\0\0" yields "Ace", while a blank value moves on to later lines and
    // eventually falls back to the id.
    if (File.Exists(path)) foreach (string line in File.ReadLines(path, Encoding.Unicode)) if (line.StartsWith("Name=", StringComparison.OrdinalIgnoreCase)) { string value = line.Substring(5).TrimEnd('\0').Trim(); if (value.Length != 0) return value; }
    return fallback;
}
internal Profile[] ListProfiles() {
    var result = new List<Profile>();
    if (Directory.Exists(profiles)) {
        string id;
        foreach (string directory in Directory.EnumerateDirectories(profiles)) { id = Path.GetFileName(directory); if (IsId(id) && File.Exists(Path.Combine(directory, CareerFile))) result.Add(new Profile { Id = id, Name = ReadName(directory, id) }); }
    }
    // Drivers that exist only in the backup folder are added under a placeholder name, but only
    // when they have at least one zip and no live folder with the same id.
    if (Directory.Exists(backups)) foreach (string directory in Directory.EnumerateDirectories(backups)) {
        string id = Path.GetFileName(directory);
        if (IsId(id) && !result.Any(profile => profile.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) && ListBackups(id).Length != 0) result.Add(new Profile { Id = id, Name = "Backed-up driver" });
    }
    return result.OrderBy(profile => profile.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
}
internal bool HasCareer(string id) { return File.Exists(Path.Combine(profiles, id, CareerFile)); }
internal Backup[] ListBackups(string id) {
    DirectoryInfo directory = new DirectoryInfo(Path.Combine(backups, id));
    if (!directory.Exists) return new Backup[0];
    // Backup names begin with a fixed-width UTC timestamp, so a descending ordinal sort puts the
    // newest archive first. BackupAll depends on that when it compares against element zero.
    return directory.EnumerateFiles("*.zip").OrderByDescending(file => file.Name, StringComparer.Ordinal).Select(file => new Backup {
        Path = file.FullName,
        Created = file.LastWriteTimeUtc,
        Kind = file.Name.Contains("-auto-") ? "Automatic" : file.Name.Contains("-before-restore-") ? "Before restore" : "Manual"
    }).ToArray();
}
internal void BackupAll() {
    foreach (Profile profile in ListProfiles()) {
        string source = Path.Combine(profiles, profile.Id);
        // ListProfiles also returns backup-only drivers, and this check skips them because they
        // have nothing to archive.
        if (!HasCareer(profile.Id)) continue;
        Backup[] existing = ListBackups(profile.Id);
        if (existing.Length > 0 && Matches(source, existing[0].Path)) continue;
        CreateBackup(profile.Id, "auto");
        // The newest five automatic backups are kept after each new one is written. Manual and
        // before-restore archives are never pruned here.
        foreach (Backup old in ListBackups(profile.Id).Where(item => item.Kind == "Automatic").Skip(5)) File.Delete(old.Path);
    }
}
internal void BackupNow(string id) { using (Lock()) CreateBackup(id, "manual"); }
internal void Export(string id, string target) {
    string full = Path.GetFullPath(target);
    if (!Path.GetExtension(full).Equals(".zip", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Choose a .zip filename for the exported save.");
    // The directory separator is appended before the prefix test, so a sibling folder such as
    // "save-backups2" is not rejected.
    if (full.StartsWith(profiles + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || full.StartsWith(backups + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Export the ZIP outside the local save and backup folders.");
    using (Lock()) WriteArchive(id, target, true);
}
void CreateBackup(string id, string kind) {
    string directory = Path.Combine(backups, id); Directory.CreateDirectory(directory);
    // The timestamp comes first so that name order matches creation order. The GUID keeps two
    // backups written in the same tick from colliding.
    string target = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + "-" + kind + "-" + Guid.NewGuid().ToString("N") + ".zip";
    WriteArchive(id, Path.Combine(directory, target), false);
}
void WriteArchive(string id, string target, bool replace) {
    string source = Path.Combine(profiles, id);
    if (!HasCareer(id)) throw new InvalidOperationException("This driver has no current save to copy.");
    // Archives are flat, so a folder that is a reparse point or contains subdirectories is refused
    // rather than partly copied.
    if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0 || Directory.EnumerateDirectories(source).Any()) throw new IOException("This driver folder has an unexpected layout.");
    // The temporary file sits beside the target so the final move stays on one volume. After a
    // successful move, the delete in the finally block finds nothing to remove.
    string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try {
        using (FileStream output = new FileStream(temporary, FileMode.CreateNew))
        using (ZipArchive archive = new ZipArchive(output, ZipArchiveMode.Create))
            foreach (string file in Directory.EnumerateFiles(source)) {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("The driver folder contains a file link.");
                // Entry names follow the prefix/id/file layout that Restore and Matches expect.
                ZipArchiveEntry entry = archive.CreateEntry(DirectoryPrefix + id + "/" + Path.GetFileName(file));
                using (FileStream input = File.OpenRead(file)) using (Stream stream = entry.Open()) input.CopyTo(stream);
            }
        // Only Export overwrites an existing file. Backup names are unique, so File.Move is used
        // and fails if the name is already taken.
        if (replace && File.Exists(target)) File.Replace(temporary, target, null); else File.Move(temporary, target);
    } finally { File.Delete(temporary); }
}
/// <summary>
/// Reports a match only when file counts are equal and every file has an entry with the same length
/// and SHA-256 hash. An unreadable zip counts as different, so BackupAll writes a fresh backup.
/// </summary>
static bool Matches(string source, string archive) {
    try { using (FileStream input = File.OpenRead(archive)) using (ZipArchive zip = new ZipArchive(input, ZipArchiveMode.Read)) using (SHA256 sha = SHA256.Create()) {
        string[] files = Directory.GetFiles(source); if (files.Length != zip.Entries.Count) return false;
        foreach (string file in files) {
            string entryName = DirectoryPrefix + Path.GetFileName(source) + "/" + Path.GetFileName(file);
            ZipArchiveEntry entry = zip.GetEntry(entryName); if (entry == null || entry.Length != new FileInfo(file).Length) return false;
            using (FileStream a = File.OpenRead(file)) using (Stream b = entry.Open()) if (!sha.ComputeHash(a).SequenceEqual(sha.ComputeHash(b))) return false;
        }
        return true;
    } } catch (InvalidDataException) { return false; }
}
internal void Restore(string archive, string selectedId) {
    using (Lock()) using (FileStream input = File.OpenRead(archive)) using (ZipArchive zip = new ZipArchive(input, ZipArchiveMode.Read)) {
        string id = null; long total = 0; var files = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (ZipArchiveEntry entry in zip.Entries) {
            if (!entry.FullName.StartsWith(DirectoryPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Choose a career ZIP exported by this launcher.");
            string[] parts = entry.FullName.Substring(DirectoryPrefix.Length).Split('/');
            // Each entry must be exactly id/filename, with dot-separated segments of letters,
            // digits, underscore or hyphen. This excludes "..", empty segments and nested paths,
            // and it also rejects Windows reserved device names with or without an extension.
            if (parts.Length != 2 || !IsId(parts[0]) || !Regex.IsMatch(parts[1], @"\A[a-zA-Z0-9_-]+(?:\.[a-zA-Z0-9_-]+)*\z") || Regex.IsMatch(parts[1], @"\A(?:con|prn|aux|nul|com[0-9]|lpt[0-9])(?:\.|\z)", RegexOptions.IgnoreCase)) throw new InvalidDataException("The ZIP contains an invalid save path.");
            if (id == null) id = parts[0];
            if (!id.Equals(parts[0], StringComparison.OrdinalIgnoreCase) || files.ContainsKey(parts[1])) throw new InvalidDataException("A career ZIP must contain one driver and no duplicate files.");
            // The check subtracts from the budget instead of adding, so huge declared lengths
            // cannot overflow. For example, with 30 MiB accepted, a 3 MiB entry fails because 3 >
            // 32 − 30. At most 64 entries are allowed.
            if (entry.Length > 32L * 1024 * 1024 - total || files.Count >= 64) throw new InvalidDataException("The ZIP is too large to be a career save.");
            total += entry.Length; files.Add(parts[1], entry);
        }
        // A null selectedId accepts whichever driver the zip contains. Otherwise the ids must
        // match, ignoring case.
        if (!files.ContainsKey(CareerFile) || files[CareerFile].Length == 0 || (selectedId != null && !selectedId.Equals(id, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("The ZIP does not contain the expected career save.");
        // Extract before making changes, then publish the complete directory.
        Directory.CreateDirectory(profiles);
        // The staging folder is a sibling of the profiles folder, which keeps both directory moves
        // on the same volume.
        string transaction = Path.Combine(Path.GetDirectoryName(profiles), ".restore-" + Guid.NewGuid().ToString("N"));
        string incoming = Path.Combine(transaction, "incoming"), previous = Path.Combine(transaction, "previous");
        string destination = Path.Combine(profiles, id);
        Directory.CreateDirectory(incoming);
        try {
            byte[] buffer = new byte[64 * 1024];
            foreach (var item in files) using (Stream stream = item.Value.Open())
            using (FileStream output = new FileStream(Path.Combine(incoming, item.Key), FileMode.CreateNew)) {
                long remaining = item.Value.Length;
                // Copies exactly the declared length. Short data and trailing extra bytes are both
                // rejected before any existing folder is touched.
                while (remaining > 0) { int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining)); if (read == 0) throw new InvalidDataException("A file in the backup is truncated."); output.Write(buffer, 0, read); remaining -= read; }
                if (stream.ReadByte() != -1) throw new InvalidDataException("A file in the backup has an invalid size.");
            }
            bool existed = Directory.Exists(destination);
            if (existed) {
                // A before-restore backup is taken before the current folder is moved aside, so
                // the replaced career can be recovered from ListBackups.
                if (!HasCareer(id)) throw new IOException("That driver folder exists without a career save.");
                CreateBackup(id, "before-restore"); Directory.Move(destination, previous);
            }
            try { Directory.Move(incoming, destination); }
            catch { if (existed) Directory.Move(previous, destination); throw; }
            if (existed) Directory.Delete(previous, true);
        } finally { if (Directory.Exists(incoming)) Directory.Delete(incoming, true); if (!Directory.Exists(previous)) Directory.Delete(transaction); }
    }
}
}
