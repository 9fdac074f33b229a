/*
 * Drives Installer.Import through a folder import, a disc-image import, refused inputs and a
 * cancelled run. In the refusal and cancel cases, Installer.Current must still name the earlier
 * build and the cache must hold a single build folder.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

public class ImportTests {
    [Fact]
    public void ImportsTheGameFolder() {
        Kit.Reset();
        string dir = Kit.Import(Kit.Disc);
        Assert.NotNull(dir);
        Assert.True(File.Exists(Path.Combine(dir, "receipt.txt")));
        Assert.True(File.Exists(Path.Combine(dir, "packs", "graphics.pak")));
        Assert.True(File.Exists(Path.Combine(dir, "game", "Media", "Textures", "HD", "hunter.dds")));
        Assert.False(Directory.Exists(Path.Combine(dir, "kit")));
        // The build log sits in the cache root rather than in the build folder, and it must record
        // both the compiler check and STEP 90.
        string log = File.ReadAllText(Path.Combine(Installer.Cache, "build.log"));
        Assert.Contains("Checking the Windows compiler", log);
        Assert.Contains("STEP 90", log);
    }

    [Fact]
    public void ImportsADiscImageInPlaceOfTheEarlierBuild() {
        Kit.Reset();
        string first = Kit.Import(Kit.Disc), second = Kit.Import(Kit.Image(Kit.Disc));
        Assert.NotEqual(first, second);
        Assert.True(File.Exists(Path.Combine(second, "game", "default.xbe")));
    }

    [Fact]
    public void RefusalsLeaveTheCurrentBuild() {
        Kit.Reset();
        // Three separate disc copies each get one change: a replaced default.xbe, a rewritten
        // level file and a deleted audio file.
        string current = Kit.Import(Kit.Disc), notImage = Path.GetTempFileName(), xbe = Kit.CopyDisc(), changed = Kit.CopyDisc(), missing = Kit.CopyDisc();
        File.WriteAllText(notImage, "not a disc");
        File.WriteAllText(Path.Combine(xbe, "default.xbe"), "XBEH" + new string('x', 88));
        File.WriteAllText(Path.Combine(changed, "Media", "Levels", "church.lvl"), new string('x', 53));
        File.Delete(Path.Combine(missing, "Media", "Audio", "intro.wav"));
        Action<string, string> refused = (path, message) => {
            var error = Assert.ThrowsAny<Exception>(() => Installer.Import(path, (n, t) => { }, CancellationToken.None));
            Assert.StartsWith(message, error.Message);
            Assert.Equal(current, Installer.Current());
            Assert.Single(Directory.GetDirectories(Installer.Cache));
        };
        refused(notImage, "No Xbox game partition found.");
        refused(xbe, "Unsupported default.xbe.");
        refused(changed, "Original file differs: Media/Levels/church.lvl.");
        refused(missing, "Missing or unexpected Media/Audio/intro.wav.");
        // Pointing CC at a nonexistent compiler makes the compiler check fail, and the finally
        // block clears it so later tests see the default.
        Environment.SetEnvironmentVariable("CC", "no-such-compiler");
        try { refused(Kit.Disc, "C++ Build Tools not found."); } finally { Environment.SetEnvironmentVariable("CC", null); }
        string archive = Path.Combine(Installer.Root, "Builder.zip"), saved = archive + ".saved";
        File.Copy(archive, saved, true);
        // File.OpenWrite does not truncate, so this writes a single zero byte over the start of
        // Builder.zip. The saved copy is restored even if the assertion fails.
        try { using (var zip = File.OpenWrite(archive)) zip.WriteByte(0); refused(Kit.Disc, "Verification failed for Builder.zip."); }
        finally { File.Copy(saved, archive, true); File.Delete(saved); }
    }

    [Fact]
    public void CancelDuringTheBuildKeepsTheEarlierBuild() {
        Kit.Reset();
        string current = Kit.Import(Kit.Disc);
        using (var cancel = new CancellationTokenSource()) {
            // Cancellation is requested from inside the progress callback when it reports 76, so
            // it happens while the import is running.
            Assert.ThrowsAny<OperationCanceledException>(() => Installer.Import(Kit.Disc, (n, t) => { if (n == 76) cancel.Cancel(); }, cancel.Token));
        }
        Assert.Equal(current, Installer.Current());
        Assert.Single(Directory.GetDirectories(Installer.Cache));
    }
}
