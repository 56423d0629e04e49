/*
 * Drives the mod's menu through Host and checks the cloth. Wind pushes a pole flag's cloth out of
 * the pole's plane, while the column of points along the pole stays fixed to it. A hand banner
 * that is let go drops and lies at floor height.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class ClothTests
{
    // Two poles at right angles, so that whichever way the wind blows, it crosses one of them;
    // after two seconds, how far either cloth has left its pole's plane.
    static float BlownOut(string wind)
    {
        Game.Reset();
        Host.Set("WelvaNex/Wind", wind);
        Host.Press("WelvaNex/Europe/Germany");
        // A half-angle of 45 degrees about y is a quarter turn, so Italy is spawned facing at
        // right angles to Germany.
        BoneLib.Player.Head.rotation = new Quaternion(0, MathF.Sqrt(0.5f), 0, MathF.Sqrt(0.5f));
        Host.Press("WelvaNex/Europe/Italy");
        Host.Frames(180, false);
        return Host.Scene().Max(f => Host.Cloth(f).sharedMesh.vertices.Max(v => MathF.Abs(v.z)));
    }

    [Fact]
    public void TheMenusWindBlowsTheClothOutWhileThePoleColumnStaysPinned()
    {
        Assert.True(BlownOut("0") < 0.01f);
        Assert.True(BlownOut("20") > 0.3f);
        var pole = Game.Flag("WigglesFlag_Italy");
        var cloth = Host.ClothPoints(pole);
        for (int j = 0; j < 15; j++)
            Game.Near(pole.transform.TransformPoint(new Vector3(0.022f, 1.82f - j * 0.6f / 14, 0)), cloth[j * 22], 0.001f);
    }

    [Fact]
    public void ABannerLetGoFallsOntoTheFloorAndLiesThere()
    {
        Game.Reset();
        Host.Set("WelvaNex/Flag On A Pole", "false");
        Host.Press("WelvaNex/Europe/Poland");
        var banner = Game.Flag("WigglesHandFlag_Poland");
        Game.Grab("right", Host.ClothPoints(banner)[0]);
        // A grip of 0 opens the hand, and moving it to (1, 1, 1) takes it away from the banner.
        Game.Hand("right", Vector3.one, 0);
        Host.Frames(270, false);
        var cloth = Host.ClothPoints(banner);
        // The lowest point must rest on the floor and the highest must be no more than 0.4 above
        // it, so the banner lies flat rather than hanging.
        Assert.InRange(cloth.Min(p => p.y), -0.02f, 0.02f);
        Assert.InRange(cloth.Max(p => p.y), 0f, 0.4f);
    }
}
