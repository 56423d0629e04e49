// The host's part, in place of the game and MelonLoader: the player's rig, the melons loaded from
// their assemblies as the loader does, the frame loop, the menu as the player uses it, and the
// objects that the mod has put in the scene.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

public static class Host
{
    public const float FrameTime = 1f / 90f;
    public static readonly List<MelonMod> Melons = new List<MelonMod>();
    static HashSet<GameObject> _game;

    // The head at (0, 1.7, 0) looking along +z, two hands with palms and controllers, and a
    // physics rig with a collider; then the melons, initialized and late-initialized in turn.
    public static void Start()
    {
        Player.Head = new GameObject("Head").transform;
        Player.Head.position = new Vector3(0, 1.7f, 0);
        Player.LeftHand = MakeHand("LeftHand", -0.25f);
        Player.RightHand = MakeHand("RightHand", 0.25f);
        var rig = new GameObject("PhysicsRig");
        Player.PhysicsRig = rig.AddComponent<PhysicsRig>();
        var pelvis = new GameObject("Pelvis");
        pelvis.AddComponent<CapsuleCollider>();
        pelvis.transform.SetParent(rig.transform, false);
        // Everything in the scene so far is the game's; what comes later, the mod put there.
        _game = GameObject.FindObjectsOfType<GameObject>().Append(Physics.Floor.gameObject).ToHashSet();

        Melons.AddRange(new[] { "LabFusion", "Timeline", "WelvaNex" }.Select(n => MelonMod.Load(Assembly.Load(n))));
        Melons.ForEach(m => m.OnInitializeMelon());
        Melons.ForEach(m => m.OnLateInitializeMelon());
    }

    static Hand MakeHand(string name, float x)
    {
        var o = new GameObject(name);
        o.transform.position = new Vector3(x, 1.2f, 0.2f);
        var palm = new GameObject(name + "Palm").transform;
        palm.SetParent(o.transform, false);
        var hand = o.AddComponent<Hand>();
        hand.palmPositionTransform = palm;
        hand.Controller = new BaseController();
        return hand;
    }

    public static Hand Hand(string side) => side == "left" ? Player.LeftHand : side == "right" ? Player.RightHand : throw new ArgumentException("left or right, not " + side);

    // Each frame advances the clock by 1/90 s, then runs every melon's update and late update.
    // Paced, it also takes at least as long in real time, so that two hosts side by side keep step.
    public static void Frames(int n, bool paced)
    {
        var clock = Stopwatch.StartNew();
        for (int i = 1; i <= n; i++)
        {
            Time.deltaTime = FrameTime;
            Time.time += FrameTime;
            Time.unscaledTime += FrameTime;
            Melons.ForEach(m => m.OnUpdate());
            Melons.ForEach(m => m.OnLateUpdate());
            while (paced && clock.Elapsed.TotalSeconds < i * FrameTime) Thread.Sleep(1);
        }
    }

    // A menu element by its pages' names and its own, joined by '/'.
    public static Element Find(string path)
    {
        Element e = Page.Root;
        foreach (var name in path.Split('/'))
            e = (e as Page)?.Elements.FirstOrDefault(x => x.ElementName == name) ?? throw new ArgumentException("no menu element " + path);
        return e;
    }

    public static void Press(string path) => ((FunctionElement)Find(path)).Callback();

    public static void Set(string path, string value)
    {
        var e = Find(path);
        if (e is BoolElement b) b.Callback(b.Value = bool.Parse(value));
        else if (e is FloatElement f) f.Callback(f.Value = Mathf.Clamp(float.Parse(value), f.MinValue, f.MaxValue));
        else throw new ArgumentException(path + " is not a setting");
    }

    public static GameObject[] Scene() => GameObject.FindObjectsOfType<GameObject>().Where(o => o.transform.parent == null && !_game.Contains(o)).ToArray();

    public static MeshFilter Cloth(GameObject o) => o.GetComponentsInChildren<MeshFilter>(true).First(f => f.sharedMesh.name == "WigglesFlagCloth");

    public static Material ClothMaterial(GameObject o) => Cloth(o).gameObject.GetComponent<MeshRenderer>().sharedMaterial;

    // The cloth's vertices in world space.
    public static Vector3[] ClothPoints(GameObject o)
    {
        var cloth = Cloth(o);
        return cloth.sharedMesh.vertices.Select(cloth.transform.TransformPoint).ToArray();
    }
}
