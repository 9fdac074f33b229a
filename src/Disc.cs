/*
 * Indexes an Xbox game disc, given as an image file or an extracted folder, and reads single files
 * by relative path and expected size. For an image, the constructor finds the game partition, and
 * Walk loads every directory table, storing each file's absolute offset and length. Fetch does all
 * raw reads, and the stream stays open for Read until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

internal sealed class Disc : IDisposable {
    const int Sector = 2048;
    readonly Dictionary<string, Tuple<long, long>> files = new Dictionary<string, Tuple<long, long>>(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<long> directories = new HashSet<long>();
    readonly string folder;
    FileStream image;
    long partition;

    /// <summary>
    /// A path that names an existing directory selects folder mode, which opens no stream.
    /// Otherwise any failure while probing or walking disposes the stream before rethrowing.
    /// </summary>
    public Disc(string location) {
        if (Directory.Exists(location)) { folder = location; return; }
        image = File.OpenRead(location);
        try {
            foreach (long start in new[] { 0L, 64912L, 198144L, 265879552L, 405798912L }) {
                // Each candidate start is tested 32 sectors in; the first one carrying the magic
                // text wins, and its root table sector and size, at bytes 20 and 24, seed the
                // walk.
                long magic = start + 32L * Sector;
                if (magic + Sector > image.Length) continue;
                byte[] pvd = Fetch(magic, Sector);
                if (Encoding.ASCII.GetString(pvd, 0, 20) != "MICROSOFT*XBOX*MEDIA") continue;
                partition = start;
                Walk("", BitConverter.ToUInt32(pvd, 20), BitConverter.ToUInt32(pvd, 24), 0);
                return;
            }
            throw new InvalidDataException("No Xbox game partition found. Choose an unpacked Xbox ISO, XISO or extracted game folder.");
        } catch { Dispose(); throw; }
    }

    byte[] Fetch(long offset, int length) {
        // The bound is tested as offset > Length - length so the sum cannot overflow; reads loop
        // because Read may return fewer bytes than asked.
        if (offset < 0 || length < 0 || offset > image.Length - length) throw new InvalidDataException("The disc image is incomplete.");
        image.Position = offset;
        var data = new byte[length];
        int done = 0;
        while (done < length) {
            int read = image.Read(data, done, length - done);
            if (read == 0) throw new EndOfStreamException("Unexpected end of disc image.");
            done += read;
        }
        return data;
    }

    /// <summary>
    /// Recurses with a slash-joined prefix, such as Media/ then Media/Movies/. It refuses more than
    /// 24 levels, a table over 8 MiB, over 4096 tables, or a table offset seen before, which stops
    /// cycles.
    /// </summary>
    void Walk(string prefix, uint sector, uint length, int depth) {
        if (length == 0) return;
        long at = partition + sector * (long)Sector;
        if (depth > 24 || length > 8 * 1024 * 1024U || directories.Count >= 4096 || !directories.Add(at)) throw new InvalidDataException("Invalid Xbox directory structure.");
        byte[] data = Fetch(at, (int)length);
        // Entries are scanned one 2048-byte slice at a time; a zero name length or an all-ones
        // first field ends the slice.
        for (int piece = 0; piece < data.Length; piece += Sector) {
            int end = Math.Min(piece + Sector, data.Length);
            int off = piece;
            while (off + 14 <= end) {
                int nameLength = data[off + 13];
                if (nameLength == 0 || BitConverter.ToUInt32(data, off) == uint.MaxValue) break;
                if (off + 14 + nameLength > end) throw new InvalidDataException("Invalid name in Xbox directory.");
                string name = Encoding.GetEncoding(1252).GetString(data, off + 14, nameLength);
                if (name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\', ':', '\0' }) >= 0) throw new InvalidDataException("Invalid Xbox path.");
                // Layout as read: sector at byte 4, size at 8, attributes at 12 with 0x10 marking
                // a directory, name length at 13, name from 14.
                uint itemSector = BitConverter.ToUInt32(data, off + 4);
                uint itemLength = BitConverter.ToUInt32(data, off + 8);
                string path = prefix + name;
                if ((data[off + 12] & 0x10) != 0) Walk(path + "/", itemSector, itemLength, depth + 1);
                else { if (files.Count >= 50000 || files.ContainsKey(path)) throw new InvalidDataException("Invalid or repeated disc entry."); files.Add(path, Tuple.Create(partition + itemSector * (long)Sector, (long)itemLength)); }
                // Addition binds tighter than &, so the entry length is rounded up to four bytes:
                // a 9-byte name gives (14+9+3)&~3 = 24.
                off += 14 + nameLength + 3 & ~3;
            }
        }
    }

    /// <summary>
    /// Succeeds only when the stored size equals the expected size; "-" returns an empty array
    /// without any lookup. Image lookups ignore case.
    /// </summary>
    public byte[] Read(string relative, int size) {
        if (relative == "-") return new byte[0];
        if (folder != null) {
            var item = new FileInfo(Path.Combine(folder, relative));
            if (item.Exists && item.Length == size) return File.ReadAllBytes(item.FullName);
        } else { Tuple<long, long> item; if (files.TryGetValue(relative, out item) && item.Item2 == size) return Fetch(item.Item1, size); }
        throw new InvalidDataException("Missing or unexpected " + relative + ". Select the original US Xbox game with default.xbe and Media.");
    }
    public void Dispose() { if (image != null) image.Dispose(); }
}
