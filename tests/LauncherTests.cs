/*
 * Checks that a new Launcher, with the cache cleared, shows the build screen's heading and both
 * choose buttons among its direct child controls.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class LauncherTests {
    [Fact]
    public void OpensOnTheBuildScreenWhenNothingIsBuilt() {
        Kit.Reset();
        using (var window = new Launcher()) {
            var texts = window.Controls.OfType<Control>().Select(c => c.Text).ToList();
            Assert.Contains("Build your portable copy", texts);
            Assert.Contains("Choose disc image", texts);
            Assert.Contains("Choose game folder", texts);
        }
    }
}
