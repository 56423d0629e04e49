// Starts the host (Host.cs), then runs the commands read from standard input, one a line, until
// the input ends; the README lists them. The folder it runs in serves as the game's folder.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using LabFusion.Network;
using Timeline;
using UnityEngine;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
Host.Start();

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith('#')) continue;
    Console.WriteLine("> " + line);
    var cmd = line.Split(' ')[0];
    var rest = line.Substring(cmd.Length).Trim();
    var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // A command that takes a path or a name and one more word: the last word, and what stands
    // before it.
    var last = rest.Substring(rest.LastIndexOf(' ') + 1);
    var before = rest.Substring(0, Math.Max(0, rest.LastIndexOf(' ')));
    var player = TimelineMainClass.timelineHolder.worldPlayer;
    try
    {
        switch (cmd)
        {
            case "menu": Print(Page.Root, ""); break;
            case "press": Host.Press(rest); break;
            case "set": Host.Set(before, last); break;
            case "head":
                var yaw = float.Parse(words[3]) * Mathf.Deg2Rad / 2;
                Player.Head.SetPositionAndRotation(ParseVector(words, 0), new Quaternion(0, MathF.Sin(yaw), 0, MathF.Cos(yaw)));
                break;
            case "hand": Host.Hand(words[0]).transform.position = ParseVector(words, 1); break;
            case "grip": Host.Hand(words[0]).Controller.GripForce = Mathf.Clamp01(float.Parse(words[1])); break;
            case "frames": Host.Frames(int.Parse(rest), true); break;
            case "unload": Hooking.OnLevelUnloaded?.Invoke(); break;
            case "scene":
                foreach (var o in Host.Scene()) Console.WriteLine(Describe(o));
                break;
            case "texture":
                var material = Host.ClothMaterial(Host.Scene().First(o => o.name == before));
                File.WriteAllBytes(last, material.GetTexture("_BaseMap").EncodeToPNG());
                Console.WriteLine("wrote " + last);
                break;
            case "lobby": NetworkInfo.Join(byte.Parse(words[0]), int.Parse(words[1]), words.Skip(2).Select(int.Parse).ToArray()); break;
            case "record": player.Record(); break;
            case "stop": player.Stop(); break;
            case "play": player.Play(); break;
            case "hide": player.Hide(); break;
            case "save": player.Save(rest); break;
            case "load": player.Load(rest); break;
            default: throw new ArgumentException("unknown command " + cmd);
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine("error: " + ex.Message);
    }
}

Vector3 ParseVector(string[] a, int i) => new Vector3(float.Parse(a[i]), float.Parse(a[i + 1]), float.Parse(a[i + 2]));

void Print(Page page, string indent)
{
    foreach (var e in page.Elements)
    {
        Console.WriteLine(indent + e.ElementName + e switch
        {
            Page => "/",
            BoolElement b => " = " + b.Value,
            FloatElement f => $" = {f.Value} ({f.MinValue} to {f.MaxValue}, step {f.Increment})",
            _ => " ()",
        });
        if (e is Page p) Print(p, indent + "  ");
    }
}

// Where the object stands, how it is turned, the corners of its cloth's box, and the speed of a
// pole that physics moves.
string Describe(GameObject o)
{
    var t = o.transform;
    var w = Host.ClothPoints(o);
    var body = o.GetComponent<Rigidbody>();
    return $"{o.name} pos={Format(t.position.x, t.position.y, t.position.z)} rot={Format(t.rotation.x, t.rotation.y, t.rotation.z, t.rotation.w)} "
        + $"cloth={Format(w.Min(v => v.x), w.Min(v => v.y), w.Min(v => v.z))}..{Format(w.Max(v => v.x), w.Max(v => v.y), w.Max(v => v.z))}"
        + (body != null && !body.isKinematic ? $" vel={Format(body.velocity.x, body.velocity.y, body.velocity.z)}" : "");
}

string Format(params float[] v) => "(" + string.Join(", ", v.Select(x => x.ToString("F2"))) + ")";
