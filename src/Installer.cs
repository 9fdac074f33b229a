/*
 * Builds and launches a Windows version of the game from the user's disc, driven by three embedded
 * tab-separated tables of expected file sizes and SHA-256 digests. Import checks the disc and
 * Builder.zip, unpacks the builder into a fresh GUID-named folder under Runtime, and runs it once
 * in check mode. It then copies verified disc files, runs the full build, writes a receipt and
 * re-verifies. Only then does current.txt switch to the new folder. Verify and Play re-check
 * whatever folder current.txt names, and Play starts Session.exe from it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal static class Installer {
    public static Stream Resource(string name) { return Assembly.GetExecutingAssembly().GetManifestResourceStream(name); }
    /// <summary>
    /// Splits on newlines, drops empty lines, trims a trailing carriage return and splits each row
    /// on tabs.
    /// </summary>
    static string[][] Rows(string name) { using (var reader = new StreamReader(Resource(name))) return reader.ReadToEnd().Split(new[] {'\n'}, StringSplitOptions.RemoveEmptyEntries).Select(s => s.TrimEnd('\r').Split('\t')).ToArray(); }
    static readonly string[][] catalog = Rows("catalog.tsv"), packages = Rows("runtime.tsv");
    static readonly string[] Archive = Rows("builder.tsv")[0];
    /// <summary>
    /// Lowercase hex without separators, the form every stored digest is compared in.
    /// </summary>
    static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant(); }
    static string Hash(byte[] data) { using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(data)); }
    public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string ArchivePath = Path.Combine(Root, "Builder.zip");
    public static readonly string Player = Path.Combine(Root, "Player"), Cache = Path.Combine(Root, "Runtime");
    static readonly string Pointer = Path.Combine(Cache, "current.txt");
    const string Exe = "Hunter The Reckoning Rebirth.exe";
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr CreateJobObject(IntPtr attributes, string name);
    [DllImport("kernel32.dll")] static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll")] static extern bool TerminateJobObject(IntPtr job, uint code);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Puts the builder in a Windows job object, so Stop can end it together with processes started
    /// inside the job. If the job could not be created or assigned, it falls back to killing the
    /// builder alone. InvalidOperationException is swallowed when the process has already gone.
    /// </summary>
    sealed class BuildGroup : IDisposable {
        readonly IntPtr job = CreateJobObject(IntPtr.Zero, null);
        readonly bool assigned;
        readonly Process builder;
        public BuildGroup(Process p) { builder = p; assigned = job != IntPtr.Zero && !p.HasExited && AssignProcessToJobObject(job, p.Handle); }
        public void Stop() {
            try {
                if (assigned && TerminateJobObject(job, 1)) return;
                if (!builder.HasExited) builder.Kill();
            } catch (InvalidOperationException) { }
        }
        public void Dispose() { if (job != IntPtr.Zero) CloseHandle(job); }
    }
    /// <summary>
    /// Returns null when current.txt is missing, does not hold a 32-digit GUID, or names a folder
    /// that no longer exists.
    /// </summary>
    public static string Current() {
        if (!File.Exists(Pointer)) return null;
        Guid version;
        if (!Guid.TryParseExact(File.ReadAllText(Pointer), "N", out version)) return null;
        string folder = Path.Combine(Cache, version.ToString("N"));
        return Directory.Exists(folder) ? folder : null;
    }
    /// <summary>
    /// Size is always checked; the file is only hashed when full is true, which is the quick path
    /// Play uses.
    /// </summary>
    static void CheckFile(string path, long length, string digest, bool full) {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != length) throw new InvalidDataException("Missing or incomplete file: " + info.Name + ".");
        if (!full) return;
        using (var sha = SHA256.Create()) using (var stream = info.OpenRead())
            if (Hex(sha.ComputeHash(stream)) != digest) throw new InvalidDataException("Verification failed for " + info.Name + ".");
    }
    static string Digest(string path) { using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return Hex(sha.ComputeHash(stream)); }
    /// <summary>
    /// Checks the built executable against receipt.txt, which holds "length&lt;tab&gt;digest", then
    /// each runtime package and each catalog output under game.
    /// </summary>
    static void Validate(string dir, bool full, Action<int, string> progress, CancellationToken stop, int begin) {
        if (dir == null) throw new InvalidDataException("Import your game first.");
        string receiptPath = Path.Combine(dir, "receipt.txt");
        if (!File.Exists(receiptPath)) throw new InvalidDataException("Missing installation receipt. Rebuild from the original disc.");
        var receipt = File.ReadAllText(receiptPath).Split('\t');
        long length;
        if (receipt.Length != 2 || !long.TryParse(receipt[0], out length) || length < 1) throw new InvalidDataException("Invalid installation receipt.");
        CheckFile(Path.Combine(dir, Exe), length, receipt[1], full);
        int done = 0;
        foreach (var pack in packages) {
            stop.ThrowIfCancellationRequested();
            // Progress moves from begin toward 100 in sixteenths, one step per package.
            progress(begin + (100 - begin) * done++ / 16, "Verifying generated graphics and audio");
            CheckFile(Path.Combine(dir, pack[0]), long.Parse(pack[1]), pack[2], full);
        }
        done = 0;
        foreach (var row in catalog) {
            stop.ThrowIfCancellationRequested();
            // Reports on the first file and every 24th after it. Because done has already been
            // incremented, with begin 0 and 640 rows the first report is 35 and the last reaches
            // 99; with begin 93 the top is 93 + 7*99/100 = 99.
            if (done++ % 24 == 0) progress(begin + (100 - begin) * (35 + 64 * done / catalog.Length) / 100, "Verifying campaign files");
            CheckFile(Path.Combine(dir, "game", row[0]), long.Parse(row[5]), row[6], full);
        }
    }
    public static void Verify(bool full, Action<int, string> progress, CancellationToken stop) {
        if (full) CheckFile(ArchivePath, long.Parse(Archive[1]), Archive[2], true);
        Validate(Current(), full, progress, stop, 0);
        progress(100, "Verification complete");
    }
    static void Build(string dir, bool check, Action<int, string> progress, CancellationToken stop) {
        // Runs the bundled python on build.py; -B skips bytecode files and -u unbuffers output so
        // lines arrive as printed.
        var start = new ProcessStartInfo(Path.Combine(dir, "python", "python.exe"), "-B -u build.py" + (check ? " --check" : "")) { WorkingDirectory = dir, EnvironmentVariables = { ["VSCMD_SKIP_SENDTELEMETRY"] = "1", ["DOTNET_CLI_TELEMETRY_OPTOUT"] = "1", ["VCToolsTelemetryOptOut"] = "1" }, CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8"; start.StandardOutputEncoding = Encoding.UTF8;
        string detail = "Build failed. See " + Path.Combine(Cache, "build.log");
        // The check run overwrites build.log and the full build appends to it, so one log holds
        // both runs of an import.
        using (var log = new StreamWriter(Path.Combine(Cache, "build.log"), !check, Encoding.UTF8))
        using (var process = Process.Start(start)) {
        log.AutoFlush = true;
        // Standard error drains in the background so a full error pipe cannot stall the child
        // while standard output is read.
        var errors = process.StandardError.ReadToEndAsync();
        using (var group = new BuildGroup(process)) using (stop.Register(group.Stop)) {
            bool compiling = false; int compiled = 0;
            while (true) {
                Task<string> next = process.StandardOutput.ReadLineAsync();
                // While waiting for a line during the step at 76 percent, the obj folder is polled
                // every 1.5 seconds. Object files are mapped onto 76 to 92: 39 files give 76 +
                // 39*16/78 = 84.
                while (!next.Wait(1500)) if (compiling && !stop.IsCancellationRequested) { string obj = Path.Combine(dir, "obj"); if (Directory.Exists(obj)) { int count = Directory.GetFiles(obj, "*.obj").Length; if (count > compiled) { compiled = count; progress(76 + Math.Min(16, count * 16 / 78), "Compiling Rebirth for Windows"); } } }
                string line = next.Result; if (line == null) break;
                log.WriteLine(line);
                // "STEP <percent> <text>" drives progress, and percent 76 turns on obj polling.
                // "FAIL <text>" replaces the final error message.
                if (line.StartsWith("STEP ")) { var part = line.Split(new[] { ' ' }, 3); int percent = int.Parse(part[1]); compiling = percent == 76; progress(percent, part[2].StartsWith("Rebuilding HD materials") ? "Rebuilding HD materials" : part[2]); }
                if (line.StartsWith("FAIL ")) detail = line.Substring(5);
            }
            process.WaitForExit();
            log.WriteLine(errors.Result);
        }
        // Cancellation kills the job, which ends output and the loop, so cancellation is reported
        // before the exit code is looked at.
        stop.ThrowIfCancellationRequested();
        if (process.ExitCode != 0) throw new InvalidOperationException(detail);
        }
    }
    public static void Import(string path, Action<int, string> progress, CancellationToken stop) {
        CheckWritable(Cache); string version = Guid.NewGuid().ToString("N"), dir = Path.Combine(Cache, version), temporary = Path.Combine(Cache, version + ".tmp"), kit = Path.Combine(dir, "kit");
        // At least 12 GB must be free on the drive holding Runtime.
        if (new DriveInfo(Path.GetPathRoot(Cache)).AvailableFreeSpace < 12L * 1024 * 1024 * 1024) throw new IOException("Free 12 GB on the drive containing Hunter-Rebirth.exe before building.");
        // Keeps the kit path plus 106 characters under the 260-character Windows path limit.
        if (kit.Length + 106 >= 260) throw new IOException("Move the launcher to a shorter path, such as D:\\Rebirth, then try again.");
        bool ok = false;
        try {
            using (var disc = new Disc(path)) {
                progress(0, "Checking US Xbox edition");
                // Catalog row 0 is the game executable; its hash decides whether the edition is
                // supported before anything is unpacked.
                if (Hash(disc.Read(catalog[0][1], int.Parse(catalog[0][2]))) != catalog[0][3]) throw new InvalidDataException("Unsupported default.xbe. Use the original US Xbox edition of Hunter: The Reckoning.");
                progress(1, "Checking the builder"); CheckFile(ArchivePath, long.Parse(Archive[1]), Archive[2], true);
                Directory.CreateDirectory(kit);
                using (var input = File.OpenRead(ArchivePath))
                using (var archive = new ZipArchive(input, ZipArchiveMode.Read))
                    foreach (var item in archive.Entries) {
                        stop.ThrowIfCancellationRequested();
                        // Any entry whose resolved path falls outside kit is refused; CreateNew
                        // also makes a repeated entry fail.
                        string target = Path.GetFullPath(Path.Combine(kit, item.FullName));
                        if (!target.StartsWith(kit + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid builder file.");
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (var from = item.Open()) using (var to = File.Open(target, FileMode.CreateNew, FileAccess.Write)) from.CopyTo(to);
                    }
                progress(3, "Checking the Windows compiler"); Build(kit, true, progress, stop);
                int copied = 0;
                foreach (var row in catalog) {
                    stop.ThrowIfCancellationRequested();
                    if (copied++ % 16 == 0) progress(4 + 11 * copied / catalog.Length, "Reading and verifying your copy");
                    // Only rows whose output path equals their disc path are copied here.
                    if (row[1] != row[0]) continue;
                    byte[] data = disc.Read(row[1], int.Parse(row[2]));
                    if (Hash(data) != row[3]) throw new InvalidDataException("Original file differs: " + row[1] + ". Select a clean US copy.");
                    string output = Path.Combine(dir, "game", row[0]);
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                    File.WriteAllBytes(output, data);
                }
            }
            // The full build runs after the disc is closed.
            Build(kit, false, progress, stop);
            string executable = Path.Combine(dir, Exe);
            // The receipt pins the executable's size and digest for later Validate calls.
            File.WriteAllText(Path.Combine(dir, "receipt.txt"), new FileInfo(executable).Length + "\t" + Digest(executable));
            Validate(dir, true, progress, stop, 93);
            Directory.Delete(kit, true);
            // Cancellation is checked one last time before current.txt is switched. The new
            // pointer is written to a temporary file, then swapped in by Replace or Move.
            stop.ThrowIfCancellationRequested(); File.WriteAllText(temporary, version);
            if (File.Exists(Pointer)) File.Replace(temporary, Pointer, null); else File.Move(temporary, Pointer);
            ok = true;
        } finally { if (!ok) { if (File.Exists(temporary)) File.Delete(temporary); if (Directory.Exists(dir)) Directory.Delete(dir, true); } }
        progress(100, "Ready to play");
    }
    public static void CheckWritable(string folder) {
        // The probe file uses DeleteOnClose so nothing is left behind. IO and access errors become
        // an IOException with guidance, and anything else is rethrown unchanged.
        try { Directory.CreateDirectory(folder); using (new FileStream(Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.DeleteOnClose)) { } }
        catch (Exception error) { if (!(error is IOException) && !(error is UnauthorizedAccessException)) throw; throw new IOException("Extract the whole ZIP into a writable folder. Rebirth needs to save files beside the launcher. " + error.Message, error); }
    }
    /// <summary>
    /// Verify throws when there is no current build, so dir is set afterwards. The game folder is
    /// passed through HUNTER_RC_DATA, and the session's exit code is returned.
    /// </summary>
    public static int Play() {
        CheckWritable(Player);
        Verify(false, (p, t) => {}, CancellationToken.None);
        string dir = Current(); CheckWritable(dir);
        var start = new ProcessStartInfo(Path.Combine(dir, "Session.exe")) { WorkingDirectory = dir, UseShellExecute = false };
        start.EnvironmentVariables["HUNTER_RC_DATA"] = Path.Combine(dir, "game");
        using (var process = Process.Start(start)) { process.WaitForExit(); return process.ExitCode; }
    }
}
