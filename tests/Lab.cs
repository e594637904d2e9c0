/*
 * Lays out throwaway folders for the tests and starts the builder under mono. Each folder comes
 * from Folder() under a GUID name in the temp directory. Installation, Save and Zip write save
 * data at the path SaveFile builds for Lab.Driver, and Disc and Iso write discs the builder can
 * check. Logs and Run read back what a run leaves behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

/// <summary>
/// Folders the tests lay out by hand: installations holding the stand-in game, driver saves, disc
/// folders and Xbox ISO images; and runs of Builder.exe under mono as a user starts it.
/// </summary>
internal static class Lab {
    internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    internal const string Driver = "0123456789ab";
    internal static string Folder() {
        // The "N" format gives 32 hex digits with no hyphens, so each call gets a new folder.
        string path = Path.Combine(Path.GetTempPath(), "builder-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path); return path;
    }
    internal static string Installation() {
        string folder = Folder();
        // The game folder holds a three-byte default.xbe, enough for an installation to count as
        // present.
        Directory.CreateDirectory(Path.Combine(folder, "game")); File.WriteAllText(Path.Combine(folder, "game", "default.xbe"), "xbe");
        File.Copy(Path.Combine(Bin, "ReSqueezed.exe"), Path.Combine(folder, "ReSqueezed.exe"));
        // The driver's save starts with the text "career", which restore tests compare against
        // later.
        Save(folder, Driver, "career");
        return folder;
    }
    internal static string SaveFile(string installation, string id) { return Path.Combine(installation, "saves", "UDATA", "545100ef", id, "juicey.dat"); }
    internal static void Save(string installation, string id, string career) {
        Directory.CreateDirectory(Path.GetDirectoryName(SaveFile(installation, id))); File.WriteAllText(SaveFile(installation, id), career);
    }
    internal static string[] Logs(string installation) {
        string logs = Path.Combine(installation, "logs");
        // Play logs are sorted by ordinal name; a missing logs folder gives an empty array instead
        // of throwing.
        return Directory.Exists(logs) ? Directory.GetFiles(logs, "play-*.log").OrderBy(name => name, StringComparer.Ordinal).ToArray() : new string[0];
    }
    internal static string Zip(string folder, params string[] entries) {
        string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (string entry in entries) using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write("career");
        return path;
    }
    internal static string Disc(long xbeLength) {
        // The executable is all zero bytes of the given length.
        string folder = Folder(); File.WriteAllBytes(Path.Combine(folder, "default.xbe"), new byte[xbeLength]); return folder;
    }

    /// <summary>
    /// Writes an XDVDFS image: the media header 64 KiB in, a root directory at sector 33 whose
    /// records are chained through their right pointers, and every entry's data at sector 40,
    /// which holds the payload.
    /// </summary>
    internal static string Iso(byte[] payload, params (string Name, uint Length, bool Directory)[] entries) {
        var records = new List<byte>();
        for (int i = 0; i < entries.Length; i++) {
            byte[] name = Encoding.ASCII.GetBytes(entries[i].Name);
            // A record is 14 fixed bytes plus the name, rounded up to a multiple of 4, so
            // "default.xbe" takes 14 + 11 = 25 bytes, padded to 28; right gives the next record's
            // offset in 4-byte units, and 0 ends the chain.
            int size = (14 + name.Length + 3) / 4 * 4, right = i + 1 < entries.Length ? (records.Count + size) / 4 : 0;
            // The left pointer is always 0, so the tree leans only to the right.
            records.AddRange(BitConverter.GetBytes((ushort)0)); records.AddRange(BitConverter.GetBytes((ushort)right));
            // Every entry starts at sector 40, so all files share the one payload.
            records.AddRange(BitConverter.GetBytes(40u)); records.AddRange(BitConverter.GetBytes(entries[i].Length));
            // The attribute byte is 16 for directories and 32 otherwise, followed by the name
            // length and the name.
            records.Add((byte)(entries[i].Directory ? 16 : 32)); records.Add((byte)name.Length); records.AddRange(name);
            while (records.Count % 4 != 0) records.Add(0xFF);
        }
        string path = Path.Combine(Folder(), "disc.iso");
        using (FileStream output = File.Create(path)) using (BinaryWriter writer = new BinaryWriter(output)) {
            // The header holds the magic text, then the root sector (33) at offset 20 and the root
            // size in bytes at offset 24, which the tests patch.
            output.Position = 65536; writer.Write(Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA")); writer.Write(33u); writer.Write((uint)records.Count);
            output.Position = 33 * 2048; writer.Write(records.ToArray());
            // The image always reaches the end of sector 40, even for a one-byte payload, so only
            // an entry's claimed length can run past the data.
            output.Position = 40 * 2048; writer.Write(payload); output.SetLength(Math.Max(output.Length, 41 * 2048));
        }
        return path;
    }
    internal static void Patch(string path, long position, params byte[] bytes) {
        // Overwrites bytes in place without changing the file's length.
        using (FileStream output = File.OpenWrite(path)) { output.Position = position; output.Write(bytes, 0, bytes.Length); }
    }

    internal static (int Exit, string Output, string Error) Run(string executable, params string[] arguments) {
        // Each argument is wrapped in double quotes so paths with spaces stay one argument.
        var start = new ProcessStartInfo("mono", string.Join(" ", new[] { executable }.Concat(arguments).Select(item => "\"" + item + "\""))) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        using (Process process = Process.Start(start)) {
            // Standard error is read asynchronously while standard output is read to the end, so a
            // full pipe on either stream cannot stall the child.
            var error = process.StandardError.ReadToEndAsync(); string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(); return (process.ExitCode, output, error.Result);
        }
    }
    internal static (int Exit, string Output, string Error) RunBuilder(params string[] arguments) { return Run(Path.Combine(Bin, "Builder.exe"), arguments); }
}
