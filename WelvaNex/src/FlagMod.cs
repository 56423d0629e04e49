using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

[assembly: MelonInfo(typeof(WelvaNex.FlagMod), "WelvaNex", "1.0.0", "WelvaNex")]

namespace WelvaNex;

public class FlagMod : MelonMod
{
    internal static FlagMod Instance;
    private static MelonPreferences_Entry<float> _wind;
    private static MelonPreferences_Entry<bool> _pole;
    private static readonly List<Flag> Flags = new();
    private static readonly Dictionary<object, Dictionary<int, Flag>> Replays = new();
    /// <summary>
    /// Scratch buffer for packing one flag before a send; reused every call, so its contents are
    /// only valid until the next Pack.
    /// </summary>
    private static readonly float[] _buf = new float[Net.Floats];
    private static readonly System.Random _rng = new();
    private static float _seed;
    /// <summary>
    /// Per hand, index 0 left and 1 right: whether the grip counted as closed last frame, and which
    /// flag that hand holds.
    /// </summary>
    private static readonly bool[] _gripDown = new bool[2];
    private static readonly Flag[] _holding = new Flag[2];

    private const float GrabReachPole = 0.09f;  // a pole is what you're after, so it wants to be close
    private const float GrabReachCloth = 0.14f; // a pinned corner is a small thing, and the pinch is what grabs it

    public override void OnInitializeMelon()
    {
        Instance = this;
        var cat = MelonPreferences.CreateCategory("WelvaNex");
        _wind = cat.CreateEntry("Wind", 4f, "Wind strength (m/s)");
        _pole = cat.CreateEntry("OnPole", true, "Spawn flags on a pole (off: a bare flag you hold by its corners and edges)");
        // A random Perlin row per session, so the wind's drift differs from run to run.
        _seed = (float)_rng.NextDouble() * 100f;
        FlagArt.CustomDir = Path.Combine(MelonEnvironment.UserDataDirectory, "WelvaNex");
        Directory.CreateDirectory(FlagArt.CustomDir);
        BuildMenu();
        Hooking.OnLevelUnloaded += ClearAll;
    }

    public static int Count => Flags.Count;

    // Fusion sync and Timeline recording live in their own assemblies, and each only loads if its mod is installed
    public override void OnLateInitializeMelon()
    {
        // Net.Load is only tried when the matching mod is registered, so a missing glue assembly
        // only warns when it would matter.
        if (MelonMod.RegisteredMelons.Any(m => m.Info.Name == "LabFusion") && Net.Load("WelvaNex.Fusion", "WelvaNex.FlagNet", LoggerInstance)) LoggerInstance.Msg("Fusion sync on");
        if (MelonMod.RegisteredMelons.Any(m => m.Info.Name == "Timeline") && Net.Load("WelvaNex.Timeline", "WelvaNex.FlagTimeline", LoggerInstance)) LoggerInstance.Msg("Timeline recording on");
    }

    private void BuildMenu()
    {
        var root = Page.Root.CreatePage("WelvaNex", new Color(.45f, 0.8f, 1f));
        root.CreateBool("Flag On A Pole", Color.white, _pole.Value, v =>
        {
            _pole.Value = v;
        });
        foreach (var region in FlagArt.Regions)
        {
            var page = root.CreatePage(region, Color.white, 8);
            foreach (var f in FlagArt.All)
                if (f.Region == region)
                {
                    var name = f.Name;
                    page.CreateFunction(name, Color.white, () => Spawn(name));
                }
        }
        var custom = root.CreatePage("Custom PNGs", Color.yellow, 8);
        // Buttons are built once from the folder contents, so PNGs added later need a restart to
        // get a button.
        foreach (var file in Directory.GetFiles(FlagArt.CustomDir, "*.png"))
        {
            var name = Path.GetFileNameWithoutExtension(file);
            custom.CreateFunction(name, Color.yellow, () => Spawn(name));
        }
        custom.CreateFunction("Reload PNGs (restart for new buttons)", Color.gray, FlagArt.ClearCache);
        root.CreateFloat("Wind", Color.cyan, _wind.Value, 1f, 0f, 20f, v =>
        {
            _wind.Value = v;
        });
        root.CreateFunction("Delete All Flags", Color.red, DeleteAll);
    }

    private static void Spawn(string country)
    {
        var head = Player.Head;
        if (head == null) return;
        var fwd = head.forward;
        fwd.y = 0;
        // Looking straight up or down leaves almost no horizontal forward; fall back to world
        // forward so Normalize has something to work with.
        if (fwd.sqrMagnitude < .01f) fwd = Vector3.forward;
        fwd.Normalize();
        var pole = _pole.Value;
        Vector3 pos;
        if (pole)
        {
            pos = head.position + fwd * .75f + Vector3.down;
            // Drop the pole onto whatever is within 3 m below the spot in front of you, 5 cm above
            // the hit; with nothing hit it stays 1 m below head height.
            if (Physics.Raycast(head.position + fwd * .75f, Vector3.down, out var hit, 3f, -1, QueryTriggerInteraction.Ignore))
                pos = hit.point + Vector3.up * 0.05f;
        }
        else
            pos = head.position + fwd * 0.55f + Vector3.down * 0.15f;
        try
        {
            // A pole faces along your view and a bare flag faces back at you. Ids start at 1 and
            // are random, so two players' flags rarely collide in the lobby.
            var f = new Flag(country, FlagArt.Get(country, pole), pos, Quaternion.LookRotation(pole ? fwd : -fwd), pole, false)
            {
                Id = _rng.Next(1, int.MaxValue),
                Owner = Net.LocalId()
            };
            if (pole) IgnorePlayer(f);
            Flags.Add(f);
        }
        catch (Exception e) { Instance.LoggerInstance.Error("Couldn't spawn flag " + country + ": " + e); }
    }

    // A flag pole sticking through your own chest walls you off, so your rig doesn't collide with it
    private static void IgnorePlayer(Flag f)
    {
        try
        {
            var rig = Player.PhysicsRig;
            if (rig == null) return;
            foreach (var c in rig.GetComponentsInChildren<Collider>(true))
                foreach (var fc in f.Colliders)
                    Physics.IgnoreCollision(fc, c, true);
        }
        catch (Exception e) { Instance.LoggerInstance.Warning("Couldn't ignore player colliders: " + e.Message); }
    }

    private static void DeleteAll()
    {
        var online = Net.Online();
        foreach (var f in Flags)
        {
            // only tell the lobby about flags that were made here
            if (online && f.Local)
            {
                f.Pack(_buf);
                // Kind 1 with reliable delivery tells others to remove it; the state is packed so
                // the message has the same shape as an update.
                Net.Send(1, f.Owner, f.Id, f.HasPole, f.Country, _buf, true);
            }
            f.Destroy();
        }
        Flags.Clear();
        // Hand references would otherwise point at destroyed flags.
        Array.Clear(_holding, 0, 2);
    }

    // A level you leave takes its flags with it, and any replay still running goes too
    private static void ClearAll()
    {
        foreach (var f in Flags) f.Destroy();
        Flags.Clear();
        Array.Clear(_holding, 0, 2);
        ReplayEndAll();
        // Timeline glue may be absent or failing; clearing must not stop the level unload.
        try { Net.TimelineClear(); } catch { }
    }

    // A flag follows where the hand is controlled from, which isn't exactly where the knuckles sit
    internal static Transform Palm(Hand hand)
    {
        if (hand == null) return null;
        return hand.palmPositionTransform != null ? hand.palmPositionTransform : hand.transform;
    }

    public override void OnUpdate()
    {
        // nothing to grab or send without flags
        if (Flags.Count > 0)
        {
            Grabbing();
            Sending();
        }
        // the timeline ticks even with no flags out
        try { Net.TimelineTick(); }
        catch (Exception e)
        {
            LoggerInstance.Warning("Timeline: " + e.Message);
            // A throwing timeline hook is swapped for a no-op so it warns once instead of every
            // frame.
            Net.TimelineTick = () => { };
        }
    }

    private static void Grabbing()
    {
        for (var i = 0; i < 2; i++)
        {
            var hand = i == 0 ? Player.LeftHand : Player.RightHand;
            if (hand == null || hand.Controller == null) continue;
            var grip = hand.Controller.GetGripForce();
            var wasDown = _gripDown[i];
            // let go only when the grip is really let go
            var down = wasDown ? grip > .3f : grip > .6f;
            _gripDown[i] = down;
            if (_holding[i] != null)
            {
                // A held flag that was destroyed elsewhere is just forgotten; Let is only called
                // on a live one.
                if (!down || !_holding[i].Alive)
                {
                    if (_holding[i].Alive) _holding[i].Let(hand);
                    _holding[i] = null;
                }
                continue;
            }
            // Grabs happen only on the frame the grip closes, and never when the hand already
            // holds something else.
            if (!down || wasDown || hand.HasAttachedObject()) continue;
            // grab the nearest corner or pole that's close to your hand
            var palm = Palm(hand);
            Flag best = null;
            var bestPart = -1;
            var bestDist = float.MaxValue;
            foreach (var f in Flags)
            {
                if (!f.Alive) continue;
                var d = f.Reach(palm.position, out var part);
                // Each flag uses its own reach limit, and of those in range the closest wins.
                if (d < (f.HasPole ? GrabReachPole : GrabReachCloth) && d < bestDist) { best = f; bestDist = d; bestPart = part; }
            }
            if (best != null)
            {
                if (best.HasPole) IgnorePlayer(best); // the player colliders come off a pole, so you can't drop it through your own hips
                best.Take(hand, palm, bestPart);
                best.NextSend = 0; // send it the first frame it's yours, don't leave it waiting a second
                _holding[i] = best;
            }
        }
    }

    // Sends a second apart while a flag just hangs, so a lobby full of flags isn't chatty
    private static void Sending()
    {
        if (!Net.Online()) return;
        var now = Time.unscaledTime;
        var me = Net.LocalId();
        // Walked backwards so RemoveAt doesn't skip the next flag.
        for (var i = Flags.Count - 1; i >= 0; i--)
        {
            var f = Flags[i];
            if (!f.Alive) continue;
            if (f.Remote)
            {
                // A lobby flag unheard for 12 s is taken as gone; 12 s is several one-second idle
                // sends.
                if (now - f.LastHeard > 12f) { Drop(f); f.Destroy(); Flags.RemoveAt(i); }
                continue;
            }
            if (now < f.NextSend) continue;
            var fast = f.Held || f.Moving; // faster while it's moving and while you're holding it
            // About 15 sends a second while fast, once a second otherwise; only the slow sends are
            // reliable, since a lost fast one is soon replaced.
            f.NextSend = now + (fast ? 1f / 15f : 1f);
            f.Owner = me; // always restate who owns it
            f.Pack(_buf);
            Net.Send(0, me, f.Id, f.HasPole, f.Country, _buf, !fast);
        }
    }

    // Applies a flag message from the lobby. kind 0 is a flag someone has out, 1 one they took away.
    public static void OnNet(byte kind, byte owner, int id, bool pole, string country, float[] p)
    {
        if (Instance == null) return;
        var f = Flags.Find(x => x.Id == id);
        if (kind == 1)
        {
            // A removal is ignored while you hold the flag, so it can't vanish from your hand.
            if (f != null && !f.Held) { Drop(f); f.Destroy(); Flags.Remove(f); }
            return;
        }
        if (f == null)
        {
            Vector3 anchor;
            var rot = Quaternion.identity;
            if (pole)
            {
                anchor = new Vector3(p[0], p[1], p[2]);
                var q = new Quaternion(p[3], p[4], p[5], p[6]);
                // A near-zero quaternion would be an invalid rotation, so below half unit length
                // the identity is kept.
                if (Quaternion.Dot(q, q) > .5f) rot = q;
            }
            else anchor = new Vector3(p[9], p[10], p[11]) + Vector3.up * .3f;
            try
            {
                f = new Flag(country, FlagArt.Get(country, pole), anchor, rot, pole, true) { Id = id, Owner = owner };
                Flags.Add(f);
            }
            catch (Exception e) { Instance.LoggerInstance.Warning("Couldn't show a lobby flag: " + e.Message); return; }
        }
        else
        {
            if (f.Held) return; // your own grip owns it, echoes are just ignored
            if (!f.Remote)
            {
                // A flag this side made that now arrives from someone else becomes theirs: marked
                // remote and kinematic so their data drives it.
                f.Remote = true;
                if (f.Body != null) f.Body.isKinematic = true;
            }
        }
        f.Owner = owner;
        f.LastHeard = Time.unscaledTime;
        f.Apply(p);
    }

    // -- timeline recorder hooks, used by the optional FlagTimeline assembly --
    public static void Snapshot(List<FlagSnap> into)
    {
        into.Clear();
        foreach (var f in Flags)
        {
            if (!f.Alive) continue;
            // A fresh array per flag, since the shared send buffer would be overwritten by the
            // next Pack.
            var p = new float[Net.Floats];
            f.Pack(p);
            into.Add(new FlagSnap { Id = f.Id, Country = f.Country, Pole = f.HasPole, P = p });
        }
    }

    // A replay rebuilds flags from the recording, keyed by take, and by flag id within a take.
    public static void ReplayFrame(object take, List<FlagSnap> frame)
    {
        // Takes never seen before get their own map, so several replays can run at once without
        // sharing flags.
        if (!Replays.TryGetValue(take, out var map)) Replays[take] = map = new Dictionary<int, Flag>();
        var seen = new HashSet<int>();
        foreach (var fr in frame)
        {
            seen.Add(fr.Id);
            if (!map.TryGetValue(fr.Id, out var f) || !f.Alive)
            {
                var p = fr.P;
                Vector3 anchor;
                var rot = Quaternion.identity;
                if (fr.Pole)
                {
                    anchor = new Vector3(p[0], p[1], p[2]);
                    var q = new Quaternion(p[3], p[4], p[5], p[6]);
                    if (Quaternion.Dot(q, q) > .5f) rot = q;
                }
                else anchor = new Vector3(p[9], p[10], p[11]) + Vector3.up * .3f;
                // Replay flags go into the map and never into Flags, so they are neither sent nor
                // grabbed; one that fails to build is skipped for this frame.
                try { map[fr.Id] = f = new Flag(fr.Country, FlagArt.Get(fr.Country, fr.Pole), anchor, rot, fr.Pole, false, true) { Id = fr.Id }; }
                catch { continue; }
            }
            f.Apply(fr.P);
        }
        // Flags missing from this frame are destroyed; ToList lets the map change while walking
        // its keys.
        foreach (var id in map.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            map[id].Destroy();
            map.Remove(id);
        }
    }

    public static void ReplayEnd(object take)
    {
        if (!Replays.TryGetValue(take, out var map)) return;
        foreach (var f in map.Values) f.Destroy();
        Replays.Remove(take);
    }

    public static void ReplayEndAll()
    {
        // Copied first, since ReplayEnd removes from Replays.
        foreach (var take in Replays.Keys.ToList()) ReplayEnd(take);
    }

    // Moves every flag, and every replay's flags, in the wind once a frame
    public override void OnLateUpdate()
    {
        if (Flags.Count == 0 && Replays.Count == 0) return;
        var now = Time.time;
        var dt = Time.deltaTime;
        // the wind's direction drifts slowly with Perlin noise
        var ang = now * .03f + Mathf.PerlinNoise(now * .02f, _seed) * 4f;
        var wind = new V(MathF.Cos(ang), 0f, MathF.Sin(ang)) * _wind.Value;
        for (var i = Flags.Count - 1; i >= 0; i--)
        {
            var f = Flags[i];
            if (!f.Alive) { Drop(f); f.Destroy(); Flags.RemoveAt(i); continue; }
            try
            {
                f.Follow(dt);
                f.Tick(dt, wind, now);
            }
            catch (Exception e)
            {
                // these run every frame for everyone's flags, so one flag's bad state has to lose its flag
                // and nothing else
                Instance.LoggerInstance.Error("Flag update failed, removing it: " + e.Message);
                Drop(f);
                f.Destroy();
                Flags.RemoveAt(i);
            }
        }
        // Replay flags are updated in the wind too, but a failure in one is ignored rather than
        // removing it.
        foreach (var m in Replays.Values)
            foreach (var f in m.Values)
                if (f.Alive)
                    try { f.Follow(dt); f.Tick(dt, wind, now); } catch { }
    }

    private static void Drop(Flag f)
    {
        for (var i = 0; i < 2; i++)
            if (_holding[i] == f) _holding[i] = null;
    }
}
