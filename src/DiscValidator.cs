/*
 * Checks that a chosen game source, either an extracted folder or an Xbox ISO image, holds the
 * single supported default.xbe plus the required data files and folders. ValidateFolder reads the
 * file system directly. ValidateIso finds the Xbox media header at one of several fixed offsets,
 * reads the root directory table and walks its binary tree into a name-keyed map. Both end in
 * ValidateExecutable, which demands an exact length and matching MD5 and SHA-256 digests. Every
 * failure is raised as an InvalidOperationException carrying a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal static class DiscValidator {
    internal const string SupportedDisc = "Juiced retail (USA / Europe, English/French/German/Spanish/Italian)";
    internal const string XbeMd5 = "3F4399A5947E98B9681DDF4F08241A56";
    internal const string XbeSha256 = "90912DE89F5A105D15568D38A0B5901962EC4DF9D41D99B6551A99FE947462A2";
    /// <summary>
    /// Exact byte length of the supported executable; it is checked before hashing so a file that
    /// cannot match is never read.
    /// </summary>
    private const int XbeLength = 3518464;
    private static readonly string[] RequiredFiles = { "ui.dat", "scripts.dat", "textures.dat", "mesh.dat" };
    private static readonly string[] RequiredDirectories = { "audio", "cars", "movies", "tracks" };
    internal static void ValidateFolder(string folder) {
        string xbe = Path.Combine(folder, "default.xbe");
        if (!File.Exists(xbe)) throw new InvalidOperationException("Select the extracted Xbox disc folder containing default.xbe.");
        using (FileStream input = File.OpenRead(xbe)) ValidateExecutable(input, input.Length);
        // Each required file must exist and be non-empty, while each required directory only needs
        // to exist.
        foreach (string required in RequiredFiles) if (!File.Exists(Path.Combine(folder, required)) || new FileInfo(Path.Combine(folder, required)).Length == 0) throw new InvalidOperationException("The disc extraction is missing or has an empty " + required + ".");
        foreach (string required in RequiredDirectories) if (!Directory.Exists(Path.Combine(folder, required))) throw new InvalidOperationException("The disc extraction is missing the " + required + " folder.");
    }
    internal static void ValidateIso(string path) {
        using (FileStream input = File.OpenRead(path))
        using (BinaryReader reader = new BinaryReader(input, Encoding.ASCII, true)) {
            // Partition base offsets, tried in order; the header text is sought 65536 bytes past
            // each, and the extra 2048 bytes ensure that whole header sector lies inside the file.
            long[] candidates = { 0, 0xFD90, 0x30600, 0xFD90000L, 0x18300000L };
            long? partition = null;
            foreach (long candidate in candidates) {
                if (candidate + 65536L + 2048L <= input.Length) {
                    input.Position = candidate + 65536L;
                    if (Encoding.ASCII.GetString(reader.ReadBytes(20)) == "MICROSOFT*XBOX*MEDIA") { partition = candidate; break; }
                }
            }
            if (partition == null) throw new InvalidOperationException("This file is not a supported Xbox ISO. Choose a Juiced retail XISO, full disc ISO, or extracted folder.");
            // The header text is followed directly by the root directory's sector number and byte
            // size, read in that order; sectors are 2048 bytes and counted from the partition
            // base.
            long root = partition.Value + (long)reader.ReadUInt32() * 2048L;
            uint rootSize = reader.ReadUInt32();
            // Bounds the root table between one minimal 14-byte record and 16 MiB and within the
            // file, before the buffer is allocated.
            if (rootSize < 14 || rootSize > 16 * 1048576 || root > input.Length - rootSize) throw new InvalidOperationException("The Xbox ISO has an invalid or truncated root directory.");
            input.Position = root;
            byte[] records = reader.ReadBytes((int)rootSize);
            Dictionary<string, IsoEntry> entries = new Dictionary<string, IsoEntry>(StringComparer.OrdinalIgnoreCase);
            // Each record is a tree node: bytes 0-1 and 2-3 are left and right child links in
            // 4-byte units, 4-7 the start sector, 8-11 the length, 12 the attributes, 13 the name
            // length, then the name; queue is a stack, so the walk is depth-first.
            Stack<int> queue = new Stack<int>();
            HashSet<int> visited = new HashSet<int>();
            queue.Push(0);
            while (queue.Count > 0) {
                int offset = queue.Pop();
                // visited rejects links that loop back, and the bounds test ensures the 14-byte
                // fixed part fits; e.g. a link of 3 points to offset 12.
                if (!visited.Add(offset) || offset < 0 || offset > records.Length - 14) throw new InvalidOperationException("The Xbox ISO has a damaged directory tree.");
                ushort left = BitConverter.ToUInt16(records, offset);
                ushort right = BitConverter.ToUInt16(records, offset + 2);
                int nameSize = records[offset + 13];
                // A link of 0xFFFF is rejected, while zero means no child.
                if (nameSize == 0 || offset + 14 + nameSize > records.Length || left == ushort.MaxValue || right == ushort.MaxValue) throw new InvalidOperationException("The Xbox ISO has an invalid directory entry.");
                string name = Encoding.ASCII.GetString(records, offset + 14, nameSize);
                // Attribute bit 0x10 marks a directory; Position is converted to an absolute file
                // offset.
                IsoEntry entry = new IsoEntry { Position = partition.Value + (long)BitConverter.ToUInt32(records, offset + 4) * 2048L, Length = BitConverter.ToUInt32(records, offset + 8), Directory = (records[offset + 12] & 16) != 0 };
                // Only the root directory's records are read, so required names must sit at the
                // top level; a name repeated there, ignoring case, is treated as damage.
                if (entry.Position < partition.Value || entry.Position > input.Length - entry.Length || entries.ContainsKey(name)) throw new InvalidOperationException("The Xbox ISO has a truncated or duplicate file entry.");
                entries.Add(name, entry);
                if (left != 0) queue.Push(left * 4);
                if (right != 0) queue.Push(right * 4);
            }
            IsoEntry xbe;
            if (!entries.TryGetValue("default.xbe", out xbe) || xbe.Directory) throw new InvalidOperationException("The selected Xbox ISO does not contain Juiced's default.xbe.");
            input.Position = xbe.Position;
            // The stream is left at the file's first byte, and ValidateExecutable reads exactly
            // its length from there.
            ValidateExecutable(input, xbe.Length);
            foreach (string required in RequiredFiles) { IsoEntry item; if (!entries.TryGetValue(required, out item) || item.Directory || item.Length == 0) throw new InvalidOperationException("The Xbox ISO is missing " + required + "."); }
            foreach (string required in RequiredDirectories) { IsoEntry item; if (!entries.TryGetValue(required, out item) || !item.Directory) throw new InvalidOperationException("The Xbox ISO is missing the " + required + " folder."); }
        }
    }
    private sealed class IsoEntry {
        internal long Position;
        internal long Length;
        internal bool Directory;
    }
    private static void ValidateExecutable(Stream stream, long length) {
        if (length != XbeLength) throw new InvalidOperationException("Unsupported Xbox executable. Select " + SupportedDisc + ".");
        byte[] executable = new byte[XbeLength];
        int total = 0;
        // Loops because Read may return fewer bytes than asked; a zero read before the buffer
        // fills means the source ended early.
        while (total < executable.Length) { int read = stream.Read(executable, total, executable.Length - total); if (read == 0) throw new InvalidOperationException("The selected disc is truncated."); total += read; }
        string md5, sha256;
        using (MD5 digest = MD5.Create()) md5 = Hex(digest.ComputeHash(executable));
        using (SHA256 digest = SHA256.Create()) sha256 = Hex(digest.ComputeHash(executable));
        // Both digests must match; Hex yields uppercase, like the constants, and the detected MD5
        // is shown to help identify the disc.
        if (md5 != XbeMd5 || sha256 != XbeSha256) throw new InvalidOperationException("Unsupported or modified game executable. Select " + SupportedDisc + ". Detected default.xbe MD5 " + md5 + ".");
    }
    private static string Hex(byte[] hash) { return BitConverter.ToString(hash).Replace("-", ""); }
}
