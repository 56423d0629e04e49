/*
 * Records flag state into the world timeline and replays it. FlagTimeline installs Tick and Clear
 * as Net callbacks and maps recorder id 220 to FlagsRecorder in the serializer's registry. During
 * a recording session it adds one FlagsRecorder to the world player, once FlagMod reports at least
 * one flag. The recorder stores throttled FlagMod snapshots as keyframes. On playback it
 * interpolates between the two keyframes around the playhead and passes the result to
 * FlagMod.ReplayFrame. It also writes its frames to a binary stream and reads them back, with
 * country names kept in a shared table.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Timeline;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace WelvaNex
{
    public static class FlagTimeline
    {
        /// <summary>
        /// SerializeableID returns this byte, and RegisterType maps it to FlagsRecorder in the
        /// registry dictionary.
        /// </summary>
        internal const byte RecorderId = 220;

        /// <summary>
        /// The recorder added during the current session. A non-null value stops Tick from adding
        /// another one.
        /// </summary>
        private static FlagsRecorder _current;
        /// <summary>
        /// Lets Tick notice the tick where recording starts, so a recorder left from an earlier
        /// session is dropped.
        /// </summary>
        private static bool _wasRecording;

        public static void Register()
        {
            Net.TimelineTick = Tick;
            Net.TimelineClear = Clear;
            RegisterType();
        }

        private static void RegisterType()
        {
            // Reads the private static field "recorderTypeRegistry" by reflection. If the field is
            // missing or is not a Dictionary<byte, Type>, registration is skipped without an
            // error.
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            var registry = typeof(SerializableRegistry).GetField(
                "recorderTypeRegistry", flags)?.GetValue(null)
                as Dictionary<byte, Type>;
            if (registry != null)
            {
                // The indexer overwrites any entry already at this id instead of throwing, so
                // calling this again is harmless.
                registry[RecorderId] = typeof(FlagsRecorder);
            }
        }

        private static void Clear()
        {
            _current = null;
        }

        /// <summary>
        /// Runs once per tick. While FlagMod has no flags, no recorder is added and the check
        /// repeats on later ticks.
        /// </summary>
        private static void Tick()
        {
            if (!WorldPlayer.recording)
            {
                _current = null;
                _wasRecording = false;
                return;
            }
            if (!_wasRecording)
            {
                _current = null;
            }
            _wasRecording = true;
            if (_current != null || FlagMod.Count == 0)
            {
                return;
            }
            // Uses the timeline holder's world player when the holder exists, and falls back to
            // the singleton otherwise.
            var player = TimelineMainClass.timelineHolder != null
                ? TimelineMainClass.timelineHolder.worldPlayer
                : WorldPlayer.Instance;
            if (player == null)
            {
                return;
            }
            // The registration is repeated before each new recorder is added.
            RegisterType();
            var rec = new FlagsRecorder();
            // Clears any frames and resets the capture throttle. The recording start time is taken
            // from the current playhead.
            rec.OnInitializedRecording(null);
            rec.recording = true;
            rec.initTime = WorldPlayer.playHead;
            player.AddRecorderToRecord(rec);
            _current = rec;
        }
    }

    public class FlagsRecorder : ObjectRecorder
    {
        /// <summary>
        /// One serialized entry: an int32 id, a uint16 country index, a pole byte and 4 bytes for
        /// each float in P.
        /// </summary>
        private const int EntryBytes = 4 + 2 + 1 + Net.Floats * 4;

        /// <summary>
        /// Keyframes in capture order. Playback's binary search depends on T never decreasing along
        /// this list.
        /// </summary>
        private readonly List<Frame> _frames = new List<Frame>();
        /// <summary>
        /// A scratch list that FlagMod.Snapshot refills. Capture copies it with ToArray, so each
        /// frame owns its own array.
        /// </summary>
        private readonly List<FlagSnap> _snap = new List<FlagSnap>();
        /// <summary>
        /// A list reused by every Playback call and handed to FlagMod.ReplayFrame. Its contents are
        /// replaced on the next call.
        /// </summary>
        private readonly List<FlagSnap> _out = new List<FlagSnap>();
        private float _last = -1f;

        private sealed class Frame
        {
            public float T;
            public FlagSnap[] S;
        }

        public override byte SerializeableID
        {
            get { return FlagTimeline.RecorderId; }
        }

        public override string GetName()
        {
            return "WelvaNex";
        }

        public override void OnInitializedRecording(UnityEngine.Object obj)
        {
            _frames.Clear();
            _last = -1f;
        }

        public override void Capture(float time)
        {
            // A negative _last means nothing has been captured yet, so the first call always
            // records. With captures at times 0, 0.03 and 0.06, the one at 0.03 is dropped.
            if (_last >= 0f && time - _last < 0.05f)
            {
                return; // ~20 Hz; Playback interpolates between keyframes
            }
            _last = time;
            FlagMod.Snapshot(_snap);
            _frames.Add(new Frame { T = time, S = _snap.ToArray() });
        }

        public override void OnRecordingCompleted()
        {
        }

        public override void OnInitializedPlayback()
        {
        }

        public override void Playback(float time)
        {
            if (_frames.Count == 0)
            {
                return;
            }
            // Bracket `time` by binary search and interpolate between the
            // two surrounding keyframes.
            int lo = 0, hi = _frames.Count - 1;
            while (lo < hi)
            {
                // Rounds mid up, so that lo = mid always moves forward and the loop stops at the
                // last frame with T <= time.
                int mid = (lo + hi + 1) >> 1;
                if (_frames[mid].T <= time)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            // If time is before the first frame, lo is 0 and k clamps to 0. After the last frame,
            // b is a. For frames at 0, 0.05 and 0.10 and a time of 0.07, lo is 1 and k = 0.02 /
            // 0.05 = 0.4.
            Frame a = _frames[lo];
            Frame b = lo + 1 < _frames.Count ? _frames[lo + 1] : a;
            float k = b.T > a.T ? Mathf.Clamp01((time - a.T) / (b.T - a.T)) : 0f;
            _out.Clear();
            // Output follows frame a. Ids missing from b keep a's values, and ids found only in b
            // are left out. Cloning keeps the stored keyframe unchanged.
            foreach (var ea in a.S)
            {
                var p = (float[])ea.P.Clone();
                foreach (var eb in b.S)
                {
                    if (eb.Id != ea.Id)
                    {
                        continue;
                    }
                    // Poles linearly blend components 0–2. Nlerp then blends components 3–6.
                    if (ea.Pole)
                    {
                        for (int i = 0; i < 3; i++) // translation
                        {
                            p[i] += (eb.P[i] - p[i]) * k;
                        }
                        Nlerp(p, eb.P, k);
                    }
                    else
                    {
                        // P[0] is compared as an integer. When it differs, the entry keeps a's
                        // values unblended.
                        if ((int)eb.P[0] != (int)ea.P[0])
                        {
                            break; // the flag changed between the frames
                        }
                        for (int i = 1; i < Net.Floats; i++)
                        {
                            // Skips P[1] and P[5], the pinned vertex indices, which are copied from
                            // frame a. P[9..11] and every other index are blended.
                            if ((i - 1) % 4 != 0 || i >= 9)
                            {
                                p[i] += (eb.P[i] - p[i]) * k;
                            }
                        }
                    }
                    break;
                }
                _out.Add(new FlagSnap { Id = ea.Id, Country = ea.Country, Pole = ea.Pole, P = p });
            }
            // Country and Pole always come from frame a.
            FlagMod.ReplayFrame(this, _out);
        }

        private static void Nlerp(float[] p, float[] q, float k)
        {
            float dot = p[3] * q[3] + p[4] * q[4] + p[5] * q[5] + p[6] * q[6];
            // Negates q when the dot product is negative, so the blend moves toward whichever sign
            // of q is closer to p.
            float sign = dot < 0f ? -1f : 1f;
            for (int i = 3; i < 7; i++)
            {
                p[i] += (q[i] * sign - p[i]) * k;
            }
        }

        public override void OnPlaybackCompleted()
        {
            FlagMod.ReplayEnd(this);
        }

        public override void OnHide(bool hide)
        {
            // Calls with hide false do nothing.
            if (hide)
            {
                FlagMod.ReplayEnd(this);
            }
        }

        /// <summary>
        /// Gives distinct country names in first-seen order. Each name's position is the index that
        /// WriteToStream stores for it.
        /// </summary>
        private List<string> Names()
        {
            var names = new List<string>();
            foreach (var f in _frames)
            {
                foreach (var s in f.S)
                {
                    if (!names.Contains(s.Country))
                    {
                        names.Add(s.Country);
                    }
                }
            }
            return names;
        }

        /// <summary>
        /// Must equal the number of bytes WriteToStream writes. Both methods call Names(), so the
        /// name table matches. For example, one name of 2 UTF-8 bytes and one frame with two
        /// entries gives base + 2 + 4 + 4 + 6 + 2 × EntryBytes.
        /// </summary>
        public override int GetSize()
        {
            // The 2 is the uint16 name count. Each name adds a 2-byte length plus its UTF-8 bytes.
            // The later 4 is the frame count. Each frame adds 6 (time float + uint16 entry count)
            // and 55 bytes per entry.
            int size = base.GetSize() + 2;
            foreach (var name in Names())
            {
                size += 2 + Encoding.UTF8.GetByteCount(name);
            }
            size += 4;
            foreach (var f in _frames)
            {
                size += 6 + f.S.Length * EntryBytes;
            }
            return size;
        }

        public override void WriteToStream(BinaryStream stream)
        {
            base.WriteToStream(stream);
            var names = Names();
            // The name count and per-frame entry counts are stored as uint16, so the format holds
            // at most 65535 of each.
            stream.WriteUInt16((ushort)names.Count);
            foreach (var name in names)
            {
                byte[] b = Encoding.UTF8.GetBytes(name);
                stream.WriteUInt16((ushort)b.Length);
                foreach (byte c in b)
                {
                    stream.WriteByte(c);
                }
            }
            stream.WriteInt32(_frames.Count);
            foreach (var f in _frames)
            {
                stream.WriteSingle(f.T);
                stream.WriteUInt16((ushort)f.S.Length);
                for (int i = 0; i < f.S.Length; i++)
                {
                    var s = f.S[i];
                    stream.WriteInt32(s.Id);
                    // Every country is present in names, because Names() collects them from these
                    // same frames.
                    stream.WriteUInt16((ushort)names.IndexOf(s.Country));
                    stream.WriteByte(s.Pole ? (byte)1 : (byte)0);
                    for (int k = 0; k < Net.Floats; k++)
                    {
                        stream.WriteSingle(s.P[k]);
                    }
                }
            }
        }

        /// <summary>
        /// Reads fields in exactly the order WriteToStream writes them, starting with the base
        /// fields. Any existing frames are replaced.
        /// </summary>
        public override void ReadFromStream(BinaryStream stream)
        {
            base.ReadFromStream(stream);
            _frames.Clear();
            int n = stream.ReadUInt16();
            var names = new List<string>(n);
            for (int i = 0; i < n; i++)
            {
                int len = stream.ReadUInt16();
                byte[] b = new byte[len];
                for (int k = 0; k < len; k++)
                {
                    b[k] = stream.ReadByte();
                }
                names.Add(Encoding.UTF8.GetString(b));
            }
            int count = stream.ReadInt32();
            for (int f = 0; f < count; f++)
            {
                var frame = new Frame { T = stream.ReadSingle() };
                int m = stream.ReadUInt16();
                frame.S = new FlagSnap[m];
                for (int i = 0; i < m; i++)
                {
                    var s = new FlagSnap { Id = stream.ReadInt32(), P = new float[Net.Floats] };
                    int ix = stream.ReadUInt16();
                    // A country index outside the table gives an empty country name instead of
                    // throwing.
                    s.Country = ix < names.Count ? names[ix] : "";
                    s.Pole = stream.ReadByte() != 0;
                    for (int k = 0; k < Net.Floats; k++)
                    {
                        s.P[k] = stream.ReadSingle();
                    }
                    frame.S[i] = s;
                }
                _frames.Add(frame);
            }
        }
    }
}
