/*
 * Downloads, verifies and installs the external tools listed in an embedded JSON catalog into
 * folders under Builder.Package. Ensure holds an exclusive lock file for the whole run and calls
 * Install for each catalog entry in order. Install skips an entry whose marker already records the
 * expected hash and whose probe file exists. Otherwise it streams the archive to a temporary zip,
 * checks its size and SHA-256, extracts only entries under the item's prefix into a staging
 * folder, and swaps that folder into place. Inside confines every computed path to its root
 * folder.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.IO.Compression;

internal static class Dependencies {
    [DataContract]
    internal sealed class Dependency {
        [DataMember] public string Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Url { get; set; }
        [DataMember] public string Sha256 { get; set; }
        [DataMember] public string Prefix { get; set; }
        [DataMember] public string Destination { get; set; }
        [DataMember] public string Probe { get; set; }
        [DataMember] public long Size { get; set; }
    }

    /// <summary>
    /// Reads the whole catalog from the manifest resource named "Dependencies" on each call; the
    /// array order is the install order Ensure uses.
    /// </summary>
    internal static Dependency[] Catalog() {
        using (Stream stream = typeof(Dependencies).Assembly.GetManifestResourceStream("Dependencies")) {
            return (Dependency[])new DataContractJsonSerializer(typeof(Dependency[])).ReadObject(stream);
        }
    }
    internal static void Ensure(Action<string> status) {
        string bundled = Path.Combine(Builder.Package, "tools");
        Directory.CreateDirectory(bundled);
        try {
            // FileShare.None makes a second process opening this lock fail with an IOException,
            // which the catch below rewraps with advice; the lock is held until every item is
            // installed, and IOExceptions from Install are rewrapped the same way.
            using (FileStream singleSetup = new FileStream(Path.Combine(bundled, ".setup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                foreach (Dependency item in Catalog()) Install(item, status);
        } catch (IOException error) {
            throw new IOException("Dependency setup could not finish. Check free disk space and close any other launcher building here. " + error.Message, error);
        }
    }
    private static void Install(Dependency item, Action<string> status) {
        // Destination and Probe come from the catalog, so both go through Inside to stay under the
        // package folder and the destination folder respectively.
        string destination = Inside(Builder.Package, item.Destination);
        string marker = Path.Combine(destination, ".juiced-dependency");
        string probe = Inside(destination, item.Probe);
        // An earlier install is reused only when its marker holds exactly this catalog hash
        // (ordinal, after trimming) and the probe file is present; a changed hash in the catalog
        // forces a reinstall.
        if (File.Exists(marker) && File.ReadAllText(marker).Trim() == item.Sha256 && File.Exists(probe)) return;
        // Random suffixes keep the staging, archive and backup names apart from the live folder
        // and from leftovers of an interrupted run.
        string staging = destination + ".setup-" + Guid.NewGuid().ToString("N");
        string archive = staging + ".zip";
        string previous = destination + ".previous-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        try {
            status("Downloading " + item.Name + "…");
            // Adds TLS 1.2 to the process-wide protocol set without removing any protocol already
            // enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(item.Url);
            request.UserAgent = "ReSqueezed-Launcher/" + Builder.Release;
            request.Timeout = 60000;
            request.ReadWriteTimeout = 60000;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream networkStream = response.GetResponseStream())
            using (FileStream output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write)) {
                // Checks the final URI after any redirects, before any bytes are written to the
                // archive.
                if (response.ResponseUri.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("The dependency download redirected away from HTTPS.");
                byte[] buffer = new byte[1048576];
                long total = 0;
                int last = -1;
                int read;
                while ((read = networkStream.Read(buffer, 0, buffer.Length)) != 0) {
                    total += read;
                    // Size is a hard ceiling checked per chunk, so an oversized response stops as
                    // soon as it passes the limit; with Size zero any data trips this first, so
                    // the percent line below never divides by zero.
                    if (total > item.Size) throw new InvalidDataException(item.Name + " exceeded its expected download size.");
                    output.Write(buffer, 0, read);
                    // Integer percent, reported only when it changes; e.g. 1048576 bytes of a
                    // 4194304-byte download gives 104857600 / 4194304 = 25.
                    int percent = (int)(total * 100 / item.Size);
                    if (percent != last) { status("Downloading " + item.Name + " · " + percent + "%"); last = percent; }
                }
                // A stream that ends short of Size is treated as a failed download.
                if (total != item.Size) throw new InvalidDataException(item.Name + " download was incomplete. Build again to retry.");
            }
            using (SHA256 checksum = SHA256.Create())
            using (FileStream check = File.OpenRead(archive)) {
                // BitConverter gives uppercase hex with dashes; once the dashes are stripped, the
                // digest is compared without regard to case.
                if (!string.Equals(BitConverter.ToString(checksum.ComputeHash(check)).Replace("-", ""), item.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(item.Name + " failed its SHA-256 check. Build again to retry.");
            }
            status("Installing " + item.Name + "…");
            Directory.CreateDirectory(staging);
            using (ZipArchive zip = ZipFile.OpenRead(archive)) {
                foreach (ZipArchiveEntry entry in zip.Entries) {
                    // Separators are normalised so the ordinal, case-sensitive Prefix match works;
                    // e.g. prefix "tool/" turns "tool/bin/a.exe" into "bin/a.exe", and entries
                    // outside the prefix are skipped.
                    string name = entry.FullName.Replace('\\', '/');
                    if (!name.StartsWith(item.Prefix, StringComparison.Ordinal)) continue;
                    name = name.Substring(item.Prefix.Length);
                    // Skips the prefix folder itself and directory entries, which end in a slash;
                    // folders are created on demand for each file instead.
                    if (name.Length == 0 || name.EndsWith("/", StringComparison.Ordinal)) continue;
                    string target = Inside(staging, name);
                    // When set, the high 16 bits of the external attributes hold Unix mode bits;
                    // type 0xA000 under mask 0xF000 is a symbolic link, which is rejected.
                    if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("The dependency archive contains a symbolic link.");
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // With overwrite false, a second entry that maps to the same target throws
                    // rather than replacing the first.
                    entry.ExtractToFile(target, false);
                }
            }
            // Staging is checked before the swap, so a bad archive leaves any existing install
            // untouched.
            if (!File.Exists(Inside(staging, item.Probe))) throw new InvalidDataException(item.Name + " is missing its expected program.");
            if (item.Id == "python") {
                File.AppendAllText(Path.Combine(staging, "python312._pth"), Environment.NewLine + "Lib/site-packages" + Environment.NewLine);
            }
            // The marker is written inside staging only after every check has passed, so a folder
            // that carries it has been fully verified.
            File.WriteAllText(Path.Combine(staging, ".juiced-dependency"), item.Sha256 + Environment.NewLine);
            // The old folder is moved aside and staging moved in; if that move fails, the old
            // folder is moved back before rethrowing, and the backup is deleted only once the new
            // folder is in place.
            bool retained = Directory.Exists(destination);
            if (retained) Directory.Move(destination, previous);
            try { Directory.Move(staging, destination); }
            catch { if (retained) Directory.Move(previous, destination); throw; }
            if (retained) Directory.Delete(previous, true);
        } catch (WebException error) {
            // Only network failures are rewrapped here; other exceptions pass through unchanged
            // after the cleanup below.
            throw new InvalidOperationException("Could not download " + item.Name + " from its official source. Check the internet connection and choose Build to retry. " + error.Message, error);
        } finally {
            // Runs on success too: after the swap, staging no longer exists, so only the temporary
            // zip is removed.
            if (File.Exists(archive)) File.Delete(archive);
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }
    private static string Inside(string root, string relative) {
        // The trailing separator makes the prefix test match whole folder names, so C:\pkg\tools2
        // does not pass for root C:\pkg\tools.
        string parent = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // GetFullPath resolves ".." first, so "../x" ends up outside parent and fails the
        // case-insensitive prefix check.
        string candidate = Path.GetFullPath(Path.Combine(parent, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!candidate.StartsWith(parent, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A dependency path escapes its installation folder.");
        return candidate;
    }
}
