// Stand-in for BoneLib: the player's rig as the host sets it, the level hook the host raises, and
// BoneMenu pages that keep their elements, so the host can list and use them.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static Transform Head;
        public static Hand LeftHand, RightHand;
        public static PhysicsRig PhysicsRig;
    }

    public static class Hooking
    {
        public static Action OnLevelUnloaded;
    }
}

namespace BoneLib.BoneMenu
{
    public class Element
    {
        public readonly string ElementName;
        public readonly Color ElementColor;

        public Element(string name, Color color)
        {
            ElementName = name;
            ElementColor = color;
        }
    }

    public class FunctionElement : Element
    {
        public readonly Action Callback;

        public FunctionElement(string name, Color color, Action callback) : base(name, color) { Callback = callback; }
    }

    public class BoolElement : Element
    {
        public bool Value;
        public readonly Action<bool> Callback;

        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            Callback = callback;
        }
    }

    public class FloatElement : Element
    {
        public float Value;
        public readonly float Increment, MinValue, MaxValue;
        public readonly Action<float> Callback;

        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        {
            Value = value;
            Increment = increment;
            MinValue = min;
            MaxValue = max;
            Callback = callback;
        }
    }

    public class Page : Element
    {
        public static readonly Page Root = new Page("BoneMenu", Color.white, 0);
        public readonly int MaxElements;
        public readonly List<Element> Elements = new List<Element>();

        public Page(string name, Color color, int maxElements) : base(name, color) { MaxElements = maxElements; }

        T Add<T>(T e) where T : Element
        {
            Elements.Add(e);
            return e;
        }

        public Page CreatePage(string name, Color color, int maxElements = 0) => Add(new Page(name, color, maxElements));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));

        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            => Add(new FloatElement(name, color, value, increment, min, max, callback));
    }
}
