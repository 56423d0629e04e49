// Stand-in for MelonLoader, the mod loader: the melon base classes, the assembly's MelonInfo, a
// console logger, in-memory preferences and the UserData folder of the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public readonly Type SystemType;
        public readonly string Name, Version, Author;

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }
    }

    public abstract class MelonBase
    {
        public MelonInfoAttribute Info { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    public abstract class MelonTypeBase<T> : MelonBase where T : MelonTypeBase<T>
    {
        public static readonly List<T> RegisteredMelons = new List<T>();
    }

    public abstract class MelonMod : MelonTypeBase<MelonMod>
    {
        // What the loader does with a DLL in Mods/: the melon that the assembly names in its
        // MelonInfo is made, given its info and logger, and registered.
        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            var melon = (MelonMod)Activator.CreateInstance(info.SystemType);
            melon.Info = info;
            melon.LoggerInstance = new MelonLogger.Instance(info.Name);
            RegisteredMelons.Add(melon);
            return melon;
        }
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            readonly string _name;

            public Instance(string name) { _name = name; }

            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
            public void Error(string text) => Console.WriteLine($"[{_name}] [Error] {text}");
        }
    }

    public static class MelonPreferences
    {
        public static MelonPreferences_Category CreateCategory(string identifier) => new MelonPreferences_Category { Identifier = identifier };
    }

    public sealed class MelonPreferences_Category
    {
        public string Identifier;

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName)
            => new MelonPreferences_Entry<T> { Identifier = identifier, DisplayName = displayName, Value = defaultValue };
    }

    public sealed class MelonPreferences_Entry<T>
    {
        public string Identifier, DisplayName;
        public T Value;
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        // The game's folder is the one it runs in.
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
