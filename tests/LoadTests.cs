/*
 * Checks that loading the mod builds its menu and starts both networking parts, and that a part
 * which is absent or cannot register logs a warning and is not started. The first test resets the
 * game and walks the menu by slash-separated paths through Host.Find, casting each element to the
 * type it expects. The second test calls Net.Load directly and reads the log captured around each
 * call.
 */
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using WelvaNex;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadingTheModBuildsItsMenuAndStartsBothGlueParts()
    {
        Game.Reset();
        // Each region page must list exactly the flag names of that region, in the order
        // FlagArt.All yields them.
        foreach (var region in FlagArt.Regions)
            Assert.Equal(FlagArt.All.Where(f => f.Region == region).Select(f => f.Name),
                ((Page)Host.Find("WelvaNex/" + region)).Elements.Select(e => e.ElementName));
        Assert.Equal(new[] { "Banner", "Broken", "Reload PNGs (restart for new buttons)" },
            ((Page)Host.Find("WelvaNex/Custom PNGs")).Elements.Select(e => e.ElementName).OrderBy(n => n));
        Assert.True(((BoolElement)Host.Find("WelvaNex/Flag On A Pole")).Value);
        var wind = (FloatElement)Host.Find("WelvaNex/Wind");
        Assert.Equal((4f, 0f, 20f), (wind.Value, wind.MinValue, wind.MaxValue));
        Assert.IsType<FunctionElement>(Host.Find("WelvaNex/Delete All Flags"));
        Assert.True(Directory.Exists(FlagArt.CustomDir));

        Assert.Contains("Fusion sync on", Game.Log);
        Assert.Contains("Timeline recording on", Game.Log);
        // Both parts count as started when the send and timeline-tick delegates point into FlagNet
        // and FlagTimeline.
        Assert.Equal(typeof(FlagNet), Net.Send.Method.DeclaringType);
        Assert.Equal(typeof(FlagTimeline), Net.TimelineTick.Method.DeclaringType);
    }

    [Fact]
    public void AGlueAssemblyThatIsMissingOrCannotRegisterWarnsAndIsNotStarted()
    {
        var started = true;
        var log = Game.Capture(() => started = Net.Load("WelvaNex.Absent", "WelvaNex.FlagNet", FlagMod.Instance.LoggerInstance));
        Assert.False(started);
        Assert.Contains("WelvaNex.Absent.dll isn't in UserLibs", log);

        log = Game.Capture(() => started = Net.Load("WelvaNex", "WelvaNex.FlagSnap", FlagMod.Instance.LoggerInstance));
        Assert.False(started);
        Assert.Contains("WelvaNex couldn't start", log);
    }
}
