/*
 * Holds a flag's name, its region, and a callback that draws it with a Painter.
 */
using System;

namespace WelvaNex
{
    sealed class FlagDef
    {
        public readonly string Name;
        public readonly string Region;
        public readonly Action<Painter> Draw;

        public FlagDef(string name, string region, Action<Painter> draw)
        { Name = name; Region = region; Draw = draw; }
    }
}
