using System.IO;
using System.Threading;
using Xunit;

public class GameTests {
    [Fact]
    public void VerifiesAGoodBuildAndRefusesADamagedOne() {
        Kit.Reset();
        string dir = Kit.Import(Kit.Disc), last = null;
        // The callback keeps only the last text it receives, so the assertion below checks the
        // final progress message.
        Installer.Verify(true, (n, t) => last = t, CancellationToken.None);
        Assert.Equal("Verification complete", last);
        File.WriteAllText(Path.Combine(dir, "packs", "audio.pak"), new string('x', 76));
        var error = Assert.Throws<InvalidDataException>(() => Installer.Verify(true, (n, t) => { }, CancellationToken.None));
        Assert.Equal("Verification failed for audio.pak.", error.Message);
    }

    [Fact]
    public void PlaysTheSessionAndReportsItsExitCode() {
        Kit.Reset();
        string dir = Kit.Import(Kit.Disc), game = Path.Combine(dir, "game");
        Assert.Equal(0, Installer.Play());
        Assert.EndsWith(game + "\n", File.ReadAllText(Path.Combine(Installer.Player, "session.log")));
        File.WriteAllText(Path.Combine(game, "default.xbe"), new string('x', 92));
        // With default.xbe overwritten, the session still runs but must exit with a non-zero code;
        // once the file is deleted, Play throws instead.
        Assert.NotEqual(0, Installer.Play());
        File.Delete(Path.Combine(game, "default.xbe"));
        Assert.Throws<InvalidDataException>(() => Installer.Play());
    }
}
