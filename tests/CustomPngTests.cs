/*
 * Checks the Custom PNGs menu. A file's button spawns a flag textured from that file, and the
 * picture stays cached until Reload is pressed. A file that can't be decoded warns once and still
 * gives a flag, with a drawn picture in place of the file's.
 */
using System.Text.RegularExpressions;
using Xunit;

public class CustomPngTests
{
    static (bool redLeft, bool blueRight) Sides(string flag)
    {
        var tex = Game.Albedo(Game.Flag(flag));
        Assert.Equal((600, 400), (tex.width, tex.height));
        var (left, right) = (Game.Pixel(tex, 150, 200), Game.Pixel(tex, 450, 200));
        // The two-pixel file is stretched to 600 by 400, so (150, 200) and (450, 200) are the
        // middles of its left and right halves, where one colour should clearly dominate.
        return (left.r > 150 && left.b < 40, right.b > 150 && right.r < 40);
    }

    [Fact]
    public void APngsButtonSpawnsItsPictureUntilReloadPicksUpTheChangedFile()
    {
        Game.Reset();
        Game.WritePng("Banner", Game.Red, Game.Blue);
        Host.Press("WelvaNex/Custom PNGs/Reload PNGs (restart for new buttons)");
        Host.Press("WelvaNex/Custom PNGs/Banner");
        Assert.Equal((true, true), Sides("WigglesFlag_Banner"));

        Game.WritePng("Banner", Game.Blue, Game.Red);
        Host.Press("WelvaNex/Delete All Flags");
        Host.Press("WelvaNex/Custom PNGs/Banner");
        // The file now holds blue then red, but without a reload the old red and blue picture is
        // still the one used.
        Assert.Equal((true, true), Sides("WigglesFlag_Banner"));
        Host.Press("WelvaNex/Delete All Flags");
        Host.Press("WelvaNex/Custom PNGs/Reload PNGs (restart for new buttons)");
        Host.Press("WelvaNex/Custom PNGs/Banner");
        // After the reload both checks fail, because the left half is now blue and the right half
        // red.
        Assert.Equal((false, false), Sides("WigglesFlag_Banner"));
    }

    [Fact]
    public void AFileThatIsNotAPngWarnsOnceAndItsFlagIsDrawnInstead()
    {
        Game.Reset();
        Host.Press("WelvaNex/Custom PNGs/Reload PNGs (restart for new buttons)");
        var log = Game.Capture(() =>
        {
            Host.Press("WelvaNex/Custom PNGs/Broken");
            Host.Press("WelvaNex/Custom PNGs/Broken");
        });
        Assert.Single(Regex.Matches(log, "Warning.*Couldn't load Broken.png"));
        // Both presses still spawn a flag, even though only one warning was logged.
        Assert.Equal(2, Host.Scene().Length);
        var white = Game.Pixel(Game.Albedo(Host.Scene()[0]), 300, 200);
        Assert.True(white.r > 200 && white.g > 200 && white.b > 200);
    }
}
