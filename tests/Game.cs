using System;
using System.IO;
using System.Linq;
using BoneLib;
using Timeline;
using Timeline.WorldRecording;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The game, started once for the whole run as the example starts it, with a custom PNG and a file
// that isn't one in UserData/WelvaNex beforehand. The tests share it, so they run one at a time.
static class Game
{
    public static readonly string Log;
    public static readonly string Custom = Path.Combine("UserData", "WelvaNex");
    public static readonly Color32 Red = new Color32(255, 0, 0, 255), Blue = new Color32(0, 0, 255, 255);

    static Game()
    {
        if (Directory.Exists("UserData")) Directory.Delete("UserData", true);
        Directory.CreateDirectory(Custom);
        WritePng("Banner", Red, Blue);
        File.WriteAllText(Path.Combine(Custom, "Broken.png"), "not a picture");
        Log = Capture(Host.Start);
    }

    public static string Capture(Action action)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    // A two-pixel PNG: left and right.
    public static void WritePng(string name, Color32 left, Color32 right)
    {
        var tex = new Texture2D(2, 1, TextureFormat.RGBA32, false);
        tex.SetPixels32(new[] { left, right });
        File.WriteAllBytes(Path.Combine(Custom, name + ".png"), tex.EncodeToPNG());
    }

    // Each test begins in an emptied level, hands open at the sides and the head where it started,
    // with the pole setting and the wind at their defaults and nothing recording or playing.
    public static void Reset()
    {
        _ = Log;
        World.Stop();
        Hooking.OnLevelUnloaded();
        Player.Head.SetPositionAndRotation(new Vector3(0, 1.7f, 0), Quaternion.identity);
        Hand("left", new Vector3(-0.25f, 1.2f, 0.2f), 0);
        Hand("right", new Vector3(0.25f, 1.2f, 0.2f), 0);
        Host.Set("WelvaNex/Flag On A Pole", "true");
        Host.Set("WelvaNex/Wind", "4");
    }

    public static WorldPlayer World => TimelineMainClass.timelineHolder.worldPlayer;

    public static void Hand(string side, Vector3 at, float grip)
    {
        var hand = Host.Hand(side);
        hand.transform.position = at;
        hand.Controller.GripForce = grip;
    }

    // The grip opens for a frame and then closes at `at`, as a grab does.
    public static void Grab(string side, Vector3 at, float grip = 1)
    {
        Hand(side, at, 0);
        Host.Frames(1, false);
        Hand(side, at, grip);
        Host.Frames(1, false);
    }

    // The hand moves by `step` each frame.
    public static void Move(string side, Vector3 step, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            Host.Hand(side).transform.position += step;
            Host.Frames(1, false);
        }
    }

    public static GameObject Flag(string name) => Host.Scene().Single(o => o.name == name);

    public static Texture2D Albedo(GameObject flag) => Host.ClothMaterial(flag).GetTexture("_BaseMap");

    public static Color32 Pixel(Texture2D tex, int x, int y) => tex.GetPixelBilinear((x + 0.5f) / tex.width, (y + 0.5f) / tex.height);

    public static void Near(Vector3 want, Vector3 got, float tolerance = 0.01f)
        => Assert.True(Vector3.Distance(want, got) <= tolerance, $"want ({want.x}, {want.y}, {want.z}), got ({got.x}, {got.y}, {got.z})");
}
