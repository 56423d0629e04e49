/*
 * Checks where spawned flags appear and what their generated textures hold, and tests the Painter
 * that draws them. Pixels are read back through Game.Pixel and sorted with the Collar and White
 * colour tests. The cache test compares art objects by reference, and the Painter test reads the
 * pixel array directly.
 */
using System.Linq;
using UnityEngine;
using WelvaNex;
using Xunit;

public class SpawnTests
{
    static bool Collar(Color32 c) => c.r - c.b > 10;  // the hoist collar's cream, not the flags' white
    /// <summary>
    /// The same red-minus-blue margin of 10 as in Collar keeps the two tests apart, so no pixel
    /// passes both.
    /// </summary>
    static bool White(Color32 c) => c.r > 200 && c.g > 200 && c.b > 200 && c.r - c.b <= 10;

    [Fact]
    public void APoleDropsToTheGroundInFrontAndABannerHangsBeforeTheFace()
    {
        Game.Reset();
        Host.Press("WelvaNex/Europe/France");
        var pole = Game.Flag("WigglesFlag_France");
        // A pole lands on the ground 0.75 along z from the origin, its base at height 0.05.
        Game.Near(new Vector3(0, 0.05f, 0.75f), pole.transform.position);
        var tex = Game.Albedo(pole);
        Assert.Equal((600, 400), (tex.width, tex.height));
        // On the middle row of the 600 by 400 texture, x 100, 300 and 500 fall in the three
        // vertical thirds of the tricolour.
        var (blue, white, red) = (Game.Pixel(tex, 100, 200), Game.Pixel(tex, 300, 200), Game.Pixel(tex, 500, 200));
        Assert.True(blue.b > 100 && blue.r < 40, "hoist stripe blue");
        Assert.True(White(white), "middle stripe white");
        Assert.True(red.r > 150 && red.b < 80, "fly stripe red");
        // At x 10 a pole flag shows the collar along its hoist edge.
        Assert.True(Collar(Game.Pixel(tex, 10, 100)));
        var mat = Host.ClothMaterial(pole);
        Assert.NotNull(mat.GetTexture("_BumpMap"));
        // The player's own colliders don't hit the pole.
        var body = BoneLib.Player.PhysicsRig.GetComponentsInChildren<Collider>(true).Single();
        Assert.True(Physics.GetIgnoreCollision(pole.GetComponent<CapsuleCollider>(), body));

        Host.Set("WelvaNex/Flag On A Pole", "false");
        Host.Press("WelvaNex/Asia/Japan");
        var banner = Game.Flag("WigglesHandFlag_Japan");
        // A banner hangs with its top cloth vertex at the object's height of 1.55 and its cloth
        // spanning 0.9 across x.
        Game.Near(new Vector3(0, 1.55f, 0.55f), banner.transform.position);
        var cloth = Host.ClothPoints(banner);
        Assert.Equal(1.55f, cloth.Max(p => p.y), 3);
        Assert.Equal(0.9f, cloth.Max(p => p.x) - cloth.Min(p => p.x), 3);
        tex = Game.Albedo(banner);
        Assert.True(White(Game.Pixel(tex, 10, 100)), "no collar on a banner");
        var disc = Game.Pixel(tex, 300, 200);
        Assert.True(disc.r > 120 && disc.g < 40, "red disc");
    }

    [Fact]
    public void ArtIsCachedPerNameAndVariantUntilClearedOrDestroyed()
    {
        Game.Reset();
        FlagArt.ClearCache();
        // Pole and hand-held art for one name are cached apart, and only the pole art carries a
        // collar at x 10.
        var pole = FlagArt.Get("Japan", true);
        var hand = FlagArt.Get("Japan", false);
        Assert.Same(pole, FlagArt.Get("Japan", true));
        Assert.NotSame(pole, hand);
        Assert.True(Collar(Game.Pixel(pole.Albedo, 10, 100)));
        Assert.True(White(Game.Pixel(hand.Albedo, 10, 100)));
        // Hem and bead row darken the edges; a name with no design is a plain white flag.
        var plain = FlagArt.Get("Nowhere", false).Albedo;
        Assert.True(White(Game.Pixel(plain, 300, 200)));
        // Row 3 lies in the hem and is darker than the centre by more than 10 in red; column 4 is
        // more than 30 darker than column 3, where the bead row starts.
        Assert.True(Game.Pixel(plain, 300, 3).r < Game.Pixel(plain, 300, 200).r - 10);
        Assert.True(Game.Pixel(plain, 4, 200).r < Game.Pixel(plain, 3, 200).r - 30);

        // Once its texture is destroyed, the cached entry is no longer returned, and the next Get
        // builds new art.
        Object.Destroy(hand.Albedo);
        Assert.NotSame(hand, FlagArt.Get("Japan", false));
        // ClearCache drops every entry, so even the untouched pole art is rebuilt.
        FlagArt.ClearCache();
        Assert.NotSame(pole, FlagArt.Get("Japan", true));
    }

    [Fact]
    public void PainterShapesLandOnTheirPixelsWithTheTopRowLast()
    {
        const int W = Painter.W, H = Painter.H;
        var p = new Painter();
        var c = Painter.C(0x123456);
        bool At(int x, int y) => p.Px[(H - 1 - y) * W + x].Equals(c);  // y counted from the top

        // A rect from 0 to 0.5 both ways ends at x 599 and y 399, half of the 1200 by 800 field.
        p.Rect(0, 0, 0.5f, 0.5f, 0x123456);
        Assert.True(At(0, 0) && At(599, 399));
        Assert.False(At(600, 0) || At(0, 400));
        // Top-left pixel (0, 0) sits at index (H-1)*W, the start of the array's last row, because
        // rows are stored bottom first.
        Assert.Equal(c, p.Px[(H - 1) * W]);

        // A circle is round on the 3:2 field: r = 0.25 is 200 pixels both ways.
        p = new Painter();
        p.Circle(0.5f, 0.5f, 0.25f, 0x123456);
        // The centre 0.5, 0.5 is pixel (600, 400), so points 195 away on either axis are inside
        // and points 205 away are outside.
        Assert.True(At(600 + 195, 400) && At(600, 400 + 195));
        Assert.False(At(600 + 205, 400) || At(600, 400 + 205));

        // The Union Jack stays in its window, and later shapes draw everywhere again.
        p = new Painter();
        p.UnionJack(0, 0, 0.5f, 0.5f);
        // The Union Jack is drawn in the top-left quarter: pixel (900, 600) outside it stays
        // clear, while its far corner (599, 399) is painted.
        Assert.Equal(new Color32(0, 0, 0, 0), p.Px[(H - 1 - 600) * W + 900]);
        Assert.NotEqual(new Color32(0, 0, 0, 0), p.Px[(H - 1 - 399) * W + 599]);
        // Fill then reaches the whole buffer, so the Union Jack's window is not left in force.
        p.Fill(0x123456);
        Assert.True(At(900, 600) && At(0, 0));
    }
}
