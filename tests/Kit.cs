using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The tests share Installer's Runtime and Player folders beside the test assembly.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Kit {
    /// <summary>
    /// The stubs folder is found by walking four directories up from Installer.Root.
    /// </summary>
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(Installer.Root, "..", "..", "..", "..", "stubs"));
    public static readonly string Disc = Path.Combine(Stubs, "disc");
    public static void Reset() { if (Directory.Exists(Installer.Cache)) Directory.Delete(Installer.Cache, true); }
    public static string Import(string path) { Installer.Import(path, (n, t) => { }, CancellationToken.None); return Installer.Current(); }
    /// <summary>A copy of the stand-in disc folder that a test may change.</summary>
    public static string CopyDisc() {
        string copy = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        foreach (var file in Directory.GetFiles(Disc, "*", SearchOption.AllDirectories)) {
            // Dropping the disc path plus one separator character leaves the file's path relative
            // to the disc folder.
            string target = Path.Combine(copy, file.Substring(Disc.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        return copy;
    }
    public static string Image(string folder) {
        string image = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".iso");
        // Runs the stubs' xiso.py under python3 with the folder and the target image path, and
        // waits for it to finish before returning the path.
        using (var run = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs, "xiso.py") + "\" \"" + folder + "\" \"" + image + "\"") { UseShellExecute = false })) run.WaitForExit();
        return image;
    }
}
