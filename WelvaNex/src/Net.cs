using System;
using System.Reflection;
using MelonLoader;

namespace WelvaNex;

// The hooks the optional sync and recording assemblies fill in. Until one does, nothing is online and
// nothing is recorded.
public static class Net
{
    /// <summary>
    /// Length of every packed flag state: 0-2 pole position, 3-6 pole rotation, 9-11 where a bare
    /// flag is placed.
    /// </summary>
    public const int Floats = 12;

    // Finds the glue type by name and runs its static Register, so this assembly never references it
    internal static bool Load(string assembly, string type, MelonLogger.Instance log)
    {
        try
        {
            // An assembly-qualified name resolves to null, not an exception, when the assembly
            // isn't loaded.
            var t = Type.GetType(type + ", " + assembly);
            if (t == null)
            {
                log.Warning(assembly + ".dll isn't in UserLibs, so flags won't sync there");
                return false;
            }
            t.GetMethod("Register", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
            return true;
        }
        catch (Exception e)
        {
            // Invoke wraps Register's own exception, so the inner one carries the real message.
            log.Warning(assembly + " couldn't start: " + (e.InnerException ?? e).Message);
            return false;
        }
    }

    public static Func<bool> Online = () => false;
    public static Func<byte> LocalId = () => 0;
    /// <summary>
    /// Arguments: kind, owner, id, has pole, country, packed floats, reliable.
    /// </summary>
    public static Action<byte, byte, int, bool, string, float[], bool> Send = (_, _, _, _, _, _, _) => { };
    public static Action TimelineTick = () => { };
    public static Action TimelineClear = () => { };
}
