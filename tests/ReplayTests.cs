/*
 * Records flags into a timeline take and plays them back, checking what the replay puts in the
 * scene and how a take is serialised. The first test runs the game's full record, save, unload,
 * load and play path. The other two drive a FlagsRecorder by hand through Recorder(), calling
 * Capture with a time and then either Playback with a fraction or GetSize and the stream methods.
 * Playback results are read a frame later, after Host.Frames has advanced the scene.
 */
using System;
using System.IO;
using System.Linq;
using BoneLib;
using Timeline.Serialization.Binary;
using UnityEngine;
using WelvaNex;
using Xunit;

public class ReplayTests
{
    /// <summary>
    /// Readies the recorder as a recording start would, so Capture can be called on it at once; no
    /// recording argument is passed.
    /// </summary>
    static FlagsRecorder Recorder()
    {
        var rec = new FlagsRecorder();
        rec.OnInitializedRecording(null);
        return rec;
    }

    [Fact]
    public void ATakeWithFlagsSavesLoadsAndPlaysBackSmoothlyUntilItEndsOrIsHidden()
    {
        Game.Reset();
        Game.World.Record();
        Host.Frames(10, false);
        Host.Press("WelvaNex/Europe/France");
        Game.Grab("right", new Vector3(0.05f, 1.2f, 0.75f));
        Game.Move("right", new Vector3(0.01f, 0, 0), 90);
        Game.World.Stop();
        var take = Path.GetTempFileName();
        Game.World.Save(take);
        Hooking.OnLevelUnloaded();
        Assert.Empty(Host.Scene());

        Game.World.Load(take);
        Game.World.Play();
        Host.Frames(50, false);
        // One recorder, so one replay flag, moving on every frame and not just on the stored ones.
        var replay = Assert.Single(Host.Scene()).transform;
        Assert.Equal("WigglesFlagReplay_France", replay.name);
        // The hand moved 0.01 along x per recorded frame, so a step of 0.005 to 0.015 each frame,
        // with y and z held at 0.05 and 0.75, means stored frames are interpolated rather than
        // stepped.
        for (int i = 0; i < 6; i++)
        {
            var x = replay.position.x;
            Host.Frames(1, false);
            Assert.InRange(replay.position.x - x, 0.005f, 0.015f);
            Game.Near(new Vector3(replay.position.x, 0.05f, 0.75f), replay.position, 0.001f);
        }
        // Fifty more frames run past the end of the take, which removes the replay flag.
        Host.Frames(50, false);
        Assert.Empty(Host.Scene());

        // Playing again brings the flag back, and hiding the take removes it without waiting for
        // another frame.
        Game.World.Play();
        Host.Frames(10, false);
        Assert.Single(Host.Scene());
        Game.World.Hide();
        Assert.Empty(Host.Scene());
    }

    [Fact]
    public void PlaybackBlendsPolesTheShortWayRoundAndKeepsABannersPinIndices()
    {
        Game.Reset();
        Host.Press("WelvaNex/Europe/France");
        var rec = Recorder();
        rec.Capture(0);
        // A quarter turn about the vertical, as its negative.
        Game.Flag("WigglesFlag_France").transform.SetPositionAndRotation(new Vector3(1, 0.05f, 0.75f), new Quaternion(0, -MathF.Sqrt(0.5f), 0, -MathF.Sqrt(0.5f)));
        rec.Capture(1);
        Host.Press("WelvaNex/Delete All Flags");
        // Half of the way from the capture at time 0 to the one at time 1; the live flag is
        // deleted first, so only the replay flag is left, at x 0.5.
        rec.Playback(0.5f);
        Host.Frames(1, false);
        var pole = Game.Flag("WigglesFlagReplay_France").transform;
        Game.Near(new Vector3(0.5f, 0.05f, 0.75f), pole.position);
        // Halfway from identity to a quarter turn is an eighth turn, 45 degrees, whose quaternion
        // uses the half angle 22.5; the absolute dot product accepts either sign, and it would
        // fall below 1 if the blend went the long way round from the negated quaternion.
        var eighth = 22.5f * Mathf.Deg2Rad;
        Assert.Equal(1, MathF.Abs(Quaternion.Dot(pole.rotation, new Quaternion(0, MathF.Sin(eighth), 0, MathF.Cos(eighth)))), 4);
        rec.OnPlaybackCompleted();

        // Hung by corners 0 and 21, then held by corner 0 and top-edge vertex 5.
        Host.Set("WelvaNex/Flag On A Pole", "false");
        Host.Press("WelvaNex/Europe/Poland");
        var banner = Game.Flag("WigglesHandFlag_Poland");
        Host.Frames(1, false);
        rec = Recorder();
        rec.Capture(0);
        var hung = Host.ClothPoints(banner)[21];
        Game.Grab("left", Host.ClothPoints(banner)[0]);
        Game.Grab("right", Host.ClothPoints(banner)[5]);
        rec.Capture(1);
        var held = Host.ClothPoints(banner)[5];
        Host.Press("WelvaNex/Delete All Flags");
        rec.Playback(0.5f);
        Host.Frames(1, false);
        // The replay keeps the banner's first pins, vertices 0 and 21, and moves them by slot: its
        // vertex 21 lands halfway between the second pin's place in frame 0, vertex 21, and in
        // frame 1, vertex 5.
        Game.Near((hung + held) * 0.5f, Host.ClothPoints(Game.Flag("WigglesFlagReplay_Poland"))[21], 0.001f);
        rec.OnPlaybackCompleted();
        // Completing playback removes every replay flag.
        Assert.Empty(Host.Scene());
    }

    [Fact]
    public void FramesComeAtMost20ASecondAndReadBackAsWrittenInAsManyBytesAsGetSizeSays()
    {
        Game.Reset();
        Host.Press("WelvaNex/Europe/France");
        Host.Set("WelvaNex/Flag On A Pole", "false");
        Host.Press("WelvaNex/Asia/Japan");
        Host.Frames(1, false);
        var rec = Recorder();
        rec.initTime = 0.25f;
        rec.Capture(0);
        rec.Capture(0.03f);
        Host.Frames(9, false);
        // Three captures give two frames: the one at 0.03 is less than 1/20 second after the one
        // at 0 and is dropped, while the one at 0.1 is kept.
        rec.Capture(0.1f);
        // initTime, the names France and Japan, then two frames of two flags each.
        Assert.Equal(4 + 2 + (2 + 6) + (2 + 5) + 4 + 2 * (6 + 2 * 55), rec.GetSize());

        var written = new BinaryStream();
        rec.WriteToStream(written);
        // Writing must fill exactly GetSize bytes, and a copy read back must write the same bytes
        // again, which holds the reader to the writer field by field.
        Assert.Equal(rec.GetSize(), written.ToArray().Length);
        var copy = new FlagsRecorder();
        copy.ReadFromStream(new BinaryStream(written.ToArray()));
        var again = new BinaryStream();
        copy.WriteToStream(again);
        Assert.Equal(written.ToArray(), again.ToArray());
    }
}
