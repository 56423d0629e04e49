/*
 * Checks how hands take, carry and throw the mod's flags. A gripped pole turns kinematic and
 * follows the palm, and on release it keeps the palm's velocity and spin, with its speed capped.
 * Taking needs a firm grip within reach, while letting go needs the grip opened well below that. A
 * banner's edge point snaps to the hand, two hands align the pole between the palms, and deleting
 * or unloading clears flags and replays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using UnityEngine;
using WelvaNex;
using Xunit;

public class GrabTests
{
    static Rigidbody SpawnPole()
    {
        Game.Reset();
        Host.Press("WelvaNex/Europe/France");
        return Game.Flag("WigglesFlag_France").GetComponent<Rigidbody>();
    }

    [Fact]
    public void AGrippedPoleFollowsThePalmAndFliesOffWithItsSpeed()
    {
        var body = SpawnPole();
        Game.Grab("right", new Vector3(0.05f, 1.2f, 0.75f));
        Assert.True(body.isKinematic);
        Game.Move("right", new Vector3(0.02f, 0.01f, 0), 6);
        // Six steps of (0.02, 0.01, 0) move the hand 0.12 across and 0.06 up, and the pole must
        // have moved with it.
        Game.Near(new Vector3(0.12f, 0.11f, 0.75f), body.transform.position, 0.001f);
        Game.Hand("right", Host.Hand("right").transform.position, 0);
        Host.Frames(1, false);
        Assert.False(body.isKinematic);
        // One frame's step of (0.02, 0.01, 0), taken 90 times a second, is (1.8, 0.9, 0) metres a
        // second, which is the speed the pole must keep after release.
        Game.Near(new Vector3(1.8f, 0.9f, 0), body.velocity);
    }

    [Fact]
    public void AThrowIsCappedAt20MetresASecondAndSpinsWithThePalm()
    {
        var body = SpawnPole();
        Game.Grab("right", new Vector3(0.05f, 1.2f, 0.75f));
        Game.Move("right", new Vector3(0.5f, 0, 0), 6);
        Game.Hand("right", Host.Hand("right").transform.position, 0);
        Host.Frames(1, false);
        // 0.5 metres a frame is 45 metres a second, so only the cap of 20 should remain, still
        // along x.
        Game.Near(new Vector3(20, 0, 0), body.velocity);

        // Turning 2 degrees a frame is 180 degrees a second, pi radians about the vertical.
        Game.Grab("right", body.transform.position + new Vector3(0.05f, 1, 0));
        var palm = Host.Hand("right").palmPositionTransform;
        for (int i = 1; i <= 6; i++)
        {
            // half is the half-angle of the quaternion, so i degrees here is a turn of 2i degrees
            // about y.
            var half = i * Mathf.Deg2Rad;
            palm.localRotation = new Quaternion(0, MathF.Sin(half), 0, MathF.Cos(half));
            Host.Frames(1, false);
        }
        Game.Hand("right", Host.Hand("right").transform.position, 0);
        Host.Frames(1, false);
        Game.Near(new Vector3(0, MathF.PI, 0), body.angularVelocity);
        // The palm's rotation is put back because the following tests share this hand.
        palm.localRotation = Quaternion.identity;
    }

    [Fact]
    public void AGripTakesOnlyWhenItClosesFirmlyWithinReachAndHoldsUntilReallyOpened()
    {
        var body = SpawnPole();
        Game.Grab("right", new Vector3(0.10f, 1.2f, 0.75f));
        Assert.False(body.isKinematic);  // 10 cm is out of a pole's reach
        var near = new Vector3(0.08f, 1.2f, 0.75f);
        Game.Grab("right", near, 0.5f);
        Assert.False(body.isKinematic);  // half a grip isn't closed
        // Closing to 0.7 takes the pole and 0.4 still holds it, but 0.2 lets go. Taking therefore
        // needs a grip above 0.5, while releasing needs one below 0.4.
        foreach (var (grip, held) in new[] { (0.7f, true), (0.4f, true), (0.2f, false) })
        {
            Game.Hand("right", near, grip);
            Host.Frames(1, false);
            Assert.Equal(held, body.isKinematic);
        }
        // A hand that holds something of the game's already takes nothing.
        var gun = new GameObject("Gun");
        Host.Hand("right").AttachedObject = gun;
        Game.Grab("right", near);
        Host.Hand("right").AttachedObject = null;
        // The hand is emptied and the gun removed so that no later test finds it held.
        UnityEngine.Object.Destroy(gun);
        Assert.False(body.isKinematic);
    }

    [Fact]
    public void ABannersEdgeIsTakenWithin14CentimetresAndFollowsThePalm()
    {
        Game.Reset();
        // With no wind the corner stays where it was spawned, so only the hand can move it.
        Host.Set("WelvaNex/Wind", "0");
        Host.Set("WelvaNex/Flag On A Pole", "false");
        Host.Press("WelvaNex/Europe/Poland");
        var banner = Game.Flag("WigglesHandFlag_Poland");
        var corner = Host.ClothPoints(banner)[0];
        Game.Grab("left", corner + new Vector3(0.15f, 0, 0));
        Game.Move("left", new Vector3(0.1f, 0, 0), 2);
        // At 15 cm the grab misses, so moving the hand leaves the corner in place.
        Game.Near(corner, Host.ClothPoints(banner)[0], 0.001f);

        Game.Grab("left", corner + new Vector3(0.13f, 0, 0));
        Game.Move("left", new Vector3(0.1f, 0.1f, 0), 2);
        // At 13 cm the grab takes the corner, which then sits 3 cm ahead of the hand in z rather
        // than keeping its 13 cm offset in x.
        Game.Near(Host.Hand("left").transform.position + new Vector3(0, 0, 0.03f), Host.ClothPoints(banner)[0], 0.001f);
    }

    [Fact]
    public void TwoHandsLineThePoleUpBetweenThePalms()
    {
        var body = SpawnPole();
        Game.Grab("right", new Vector3(0.05f, 0.6f, 0.75f));
        Game.Grab("left", new Vector3(0.05f, 1.6f, 0.75f));
        Game.Move("left", new Vector3(0.25f, 0, 0), 2);
        // The palms end 0.5 apart in x and 1 apart in y, so the pole's up axis must point along
        // (0.5, 1, 0).
        Game.Near(new Vector3(0.5f, 1, 0).normalized, body.transform.up, 0.001f);
    }

    [Fact]
    public void DeleteAllRemovesEveryFlagAndAnUnloadedLevelTakesReplaysToo()
    {
        Game.Reset();
        Host.Press("WelvaNex/Europe/France");
        Host.Set("WelvaNex/Flag On A Pole", "false");
        Host.Press("WelvaNex/Asia/Japan");
        // Both the pole flag and the banner are counted.
        Assert.Equal(2, Host.Scene().Length);
        Host.Press("WelvaNex/Delete All Flags");
        Assert.Empty(Host.Scene());

        Host.Press("WelvaNex/Asia/Japan");
        var frame = new List<FlagSnap>();
        FlagMod.Snapshot(frame);
        // A frame captured from the live flags and replayed under "take" adds a copy named
        // WigglesFlagReplay_Japan, which an unloaded level removes along with the original.
        FlagMod.ReplayFrame("take", frame);
        Assert.Contains(Host.Scene(), o => o.name == "WigglesFlagReplay_Japan");
        Hooking.OnLevelUnloaded();
        Assert.Empty(Host.Scene());
    }
}
