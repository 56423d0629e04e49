// Stand-in for the Timeline replay mod: the world player that records a take through its object
// recorders, plays it back, and saves and loads it, each recorder under the id its type is
// registered with. The melon drives it once a frame.
using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

[assembly: MelonInfo(typeof(Timeline.TimelineMainClass), "Timeline", "1.0.0", "stand-in")]

namespace Timeline
{
    public class TimelineMainClass : MelonMod
    {
        public static TimelineHolder timelineHolder;

        public override void OnInitializeMelon() => timelineHolder = new TimelineHolder { worldPlayer = new WorldPlayer() };
        public override void OnUpdate() => timelineHolder.worldPlayer.Advance(Time.deltaTime);
    }

    public class TimelineHolder
    {
        public WorldPlayer worldPlayer;
    }
}

namespace Timeline.Serialization.Binary
{
    // Little-endian values over a byte buffer.
    public class BinaryStream
    {
        readonly MemoryStream _buffer;
        readonly BinaryWriter _writer;
        readonly BinaryReader _reader;

        public BinaryStream() : this(new byte[0]) { }

        public BinaryStream(byte[] data)
        {
            _buffer = new MemoryStream();
            _buffer.Write(data);
            _buffer.Position = 0;
            _writer = new BinaryWriter(_buffer);
            _reader = new BinaryReader(_buffer);
        }

        public byte[] ToArray() => _buffer.ToArray();
        internal void Skip(int count) => _buffer.Position += count;

        public void WriteUInt16(ushort v) => _writer.Write(v);
        public void WriteInt32(int v) => _writer.Write(v);
        public void WriteByte(byte v) => _writer.Write(v);
        public void WriteSingle(float v) => _writer.Write(v);
        public ushort ReadUInt16() => _reader.ReadUInt16();
        public int ReadInt32() => _reader.ReadInt32();
        public byte ReadByte() => _reader.ReadByte();
        public float ReadSingle() => _reader.ReadSingle();
    }
}

namespace Timeline.Serialization.Registry
{
    public static class SerializableRegistry
    {
        // Recorder types by the id they are saved under.
        internal static readonly Dictionary<byte, Type> recorderTypeRegistry = new Dictionary<byte, Type>();
    }
}

namespace Timeline.WorldRecording.Recorders
{
    public abstract class ObjectRecorder
    {
        public bool recording;
        public float initTime;

        public abstract byte SerializeableID { get; }
        public abstract string GetName();
        public abstract void OnInitializedRecording(UnityEngine.Object obj);
        public abstract void Capture(float time);
        public abstract void OnRecordingCompleted();
        public abstract void OnInitializedPlayback();
        public abstract void Playback(float time);
        public abstract void OnPlaybackCompleted();
        public abstract void OnHide(bool hide);

        public virtual int GetSize() => 4;
        public virtual void WriteToStream(BinaryStream stream) => stream.WriteSingle(initTime);
        public virtual void ReadFromStream(BinaryStream stream) => initTime = stream.ReadSingle();
    }
}

namespace Timeline.WorldRecording
{
    public class WorldPlayer
    {
        public static WorldPlayer Instance;
        public static bool recording;
        public static float playHead;
        readonly List<ObjectRecorder> _recorders = new List<ObjectRecorder>();
        bool _playing;
        float _length;

        public WorldPlayer() { Instance = this; }

        public void AddRecorderToRecord(ObjectRecorder recorder) => _recorders.Add(recorder);

        // A new take starts empty; the recorders join it as they are added.
        public void Record()
        {
            Stop();
            _recorders.Clear();
            playHead = 0;
            recording = true;
        }

        public void Stop()
        {
            if (recording)
            {
                recording = false;
                _length = playHead;
                foreach (var r in _recorders) { r.recording = false; r.OnRecordingCompleted(); }
            }
            if (_playing)
            {
                _playing = false;
                foreach (var r in _recorders) r.OnPlaybackCompleted();
            }
        }

        public void Play()
        {
            Stop();
            playHead = 0;
            _playing = true;
            foreach (var r in _recorders) r.OnInitializedPlayback();
        }

        public void Hide()
        {
            foreach (var r in _recorders) r.OnHide(true);
        }

        // One frame: recording captures at the advanced play head; playing shows it, and the take's
        // end completes the playback.
        public void Advance(float dt)
        {
            if (recording)
            {
                playHead += dt;
                foreach (var r in _recorders.ToArray()) r.Capture(playHead);
            }
            else if (_playing)
            {
                playHead = Math.Min(playHead + dt, _length);
                foreach (var r in _recorders) r.Playback(playHead);
                if (playHead >= _length) Stop();
            }
        }

        // The take's length, then each recorder as its id, its size and its own bytes.
        public void Save(string path)
        {
            var s = new BinaryStream();
            s.WriteSingle(_length);
            s.WriteInt32(_recorders.Count);
            foreach (var r in _recorders)
            {
                s.WriteByte(r.SerializeableID);
                s.WriteInt32(r.GetSize());
                r.WriteToStream(s);
            }
            File.WriteAllBytes(path, s.ToArray());
        }

        public void Load(string path)
        {
            Stop();
            var s = new BinaryStream(File.ReadAllBytes(path));
            _length = s.ReadSingle();
            _recorders.Clear();
            for (int n = s.ReadInt32(); n > 0; n--)
            {
                var id = s.ReadByte();
                var size = s.ReadInt32();
                if (!SerializableRegistry.recorderTypeRegistry.TryGetValue(id, out var type)) { s.Skip(size); continue; }
                var r = (ObjectRecorder)Activator.CreateInstance(type);
                r.ReadFromStream(s);
                _recorders.Add(r);
            }
        }
    }
}
