// A stand-in of the Godot API for running OpenSWR headless, written from OpenSWR's callers:
// sound plays silently but for its real length, so that Playing and Finished come when they would.
using System.Buffers.Binary;

namespace Godot;

public static class AudioServer
{
	static readonly List<(string Name, float VolumeDb, bool Mute)> Buses = [("Master", 0, false)];
	public static int BusCount => Buses.Count;
	public static void AddBus(int atPosition = -1) => Buses.Insert(atPosition < 0 ? Buses.Count : atPosition, ("New Bus", 0, false));
	public static int GetBusIndex(StringName busName) => Buses.FindIndex(b => b.Name == busName);
	public static void SetBusName(int busIdx, string name) => Buses[busIdx] = Buses[busIdx] with { Name = name };
	public static void SetBusVolumeDb(int busIdx, float volumeDb) => Buses[busIdx] = Buses[busIdx] with { VolumeDb = volumeDb };
	public static void SetBusMute(int busIdx, bool enable) => Buses[busIdx] = Buses[busIdx] with { Mute = enable };
}

public class AudioStream : Resource
{
	/// <summary>Seconds; 0 for a stream that does not end.</summary>
	public virtual double GetLength() => 0;
}

/// <summary>A RIFF WAVE sound: its length is read from its fmt and data chunks.</summary>
public class AudioStreamWav : AudioStream
{
	public byte[] Data { get; set; } = [];
	public int MixRate { get; set; } = 44100;
	public bool Stereo { get; set; }
	internal int Bits = 16;

	public static AudioStreamWav LoadFromBuffer(byte[] streamData)
	{
		var wav = new AudioStreamWav();
		var s = streamData.AsSpan();
		for (int at = 12; at + 8 <= s.Length;)
		{
			string id = System.Text.Encoding.ASCII.GetString(streamData, at, 4);
			int size = BinaryPrimitives.ReadInt32LittleEndian(s[(at + 4)..]);
			int body = at + 8, length = Math.Min(size, s.Length - body);
			if (id == "fmt " && length >= 16)
			{
				wav.Stereo = BinaryPrimitives.ReadUInt16LittleEndian(s[(body + 2)..]) == 2;
				wav.MixRate = BinaryPrimitives.ReadInt32LittleEndian(s[(body + 4)..]);
				wav.Bits = BinaryPrimitives.ReadUInt16LittleEndian(s[(body + 14)..]);
			}
			else if (id == "data") wav.Data = s.Slice(body, length).ToArray();
			at = body + size + (size & 1);
		}
		return wav;
	}

	public override double GetLength() => MixRate <= 0 ? 0 : Data.Length / (double)(MixRate * (Stereo ? 2 : 1) * Math.Max(1, Bits / 8));
}

public class AudioStreamGenerator : AudioStream
{
	public float MixRate { get; set; } = 44100;
	public float BufferLength { get; set; } = 0.5f;
}

public class AudioStreamPlayback : RefCounted { }

/// <summary>The frames pushed wait in a buffer of the generator's length, and are used up at its mix rate.</summary>
public class AudioStreamGeneratorPlayback : AudioStreamPlayback
{
	internal AudioStreamGenerator Generator;
	internal double Queued;
	public int GetFramesAvailable() => Math.Max(0, (int)(Generator.MixRate * Generator.BufferLength - Queued));
	/// <summary>
	/// Only the count of frames is kept and nothing is heard, where Godot mixes the pushed frames
	/// into its output.
	/// </summary>
	public bool PushBuffer(Vector2[] frames)
	{
		if (frames.Length > GetFramesAvailable()) return false;
		Queued += frames.Length;
		return true;
	}
}

public class AudioStreamPlayer : Node
{
	AudioStream _stream;
	AudioStreamGeneratorPlayback _playback;
	double _position;

	public event Action Finished;
	public StringName Bus { get; set; } = "Master";
	public bool Playing { get; private set; }
	public AudioStream Stream
	{
		get => _stream;
		set { _stream = value; Playing = false; _playback = null; }
	}

	public void Play(float fromPosition = 0f)
	{
		if (_stream == null) return;
		_position = fromPosition;
		Playing = true;
		if (_stream is AudioStreamGenerator g) _playback = new AudioStreamGeneratorPlayback { Generator = g };
	}
	public void Stop() => Playing = false;
	/// <summary>
	/// Only a generator stream gets a playback here, and any other stream gives null, where Godot
	/// gives the playback of whatever stream is playing.
	/// </summary>
	public AudioStreamPlayback GetStreamPlayback() => _playback;

	internal override void NativeProcess(double delta)
	{
		if (!Playing) return;
		_position += delta;
		if (_playback != null) _playback.Queued = Math.Max(0, _playback.Queued - delta * _playback.Generator.MixRate);
		if (_stream.GetLength() <= 0 || _position < _stream.GetLength()) return;
		Playing = false;
		Finished?.Invoke();
	}
}
