/*
 * Builds small Standard MIDI Files in memory and checks how Midi parses them: the header, each
 * track's channel and meta events, running status and variable-length deltas. It also checks
 * merging tracks by absolute time and tempo conversion. Each test makes its own stream, so the
 * tests share no state.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Midi = DynamicAudioXnaTest.CompactMidiFramework.Midi;

public class MidiTests
{
    /// <summary>
    /// Writes a header chunk of length 6, with format 1, the track count and a division of 0x01E0 =
    /// 480 ticks per quarter, then one track chunk per array. The count and length fields are one
    /// byte each, so a track must stay under 256 bytes.
    /// </summary>
    static MemoryStream MidiFile(params byte[][] tracks)
    {
        var bytes = new byte[] { 0x4D, 0x54, 0x68, 0x64, 0, 0, 0, 6, 0, 1, 0, (byte)tracks.Length, 0x01, 0xE0 }.AsEnumerable();
        foreach (byte[] track in tracks)
            bytes = bytes.Concat(new byte[] { 0x4D, 0x54, 0x72, 0x6B, 0, 0, 0, (byte)track.Length }).Concat(track);
        return new MemoryStream(bytes.ToArray());
    }

    /// <summary>
    /// A tempo of 0x07A120 = 500000 microseconds per quarter, a two-byte text event, then end of
    /// track, all at delta 0.
    /// </summary>
    static readonly byte[] Conductor = { 0x00, 0xFF, 0x51, 0x03, 0x07, 0xA1, 0x20, 0x00, 0xFF, 0x01, 0x02, 0x48, 0x69, 0x00, 0xFF, 0x2F, 0x00 };
    /// <summary>
    /// On channel 3: program 5, controller 7 set to 100, note 60 on at delta 96, the two-byte delta
    /// 0x81 0x00 = 128, then a velocity-zero note on, and a note off for 62.
    /// </summary>
    static readonly byte[] Notes = { 0x00, 0xC3, 0x05, 0x00, 0xB3, 0x07, 0x64, 0x60, 0x93, 0x3C, 0x50,
        0x81, 0x00, 0x93, 0x3C, 0x00, 0x00, 0x83, 0x3E, 0x40, 0x00, 0xFF, 0x2F, 0x00 };

    [Fact]
    public void ReadsHeaderAndEveryTracksEvents()
    {
        var midi = new Midi(MidiFile(Conductor, Notes));
        Assert.Equal(Midi.MidiFormat.MultiTrack, midi.MidiInfo.MidiFormat);
        Assert.Equal(2, midi.MidiInfo.TrackCount);
        Assert.Equal(480, midi.MidiInfo.DeltaTiming);

        var meta = midi.Tracks[0].MidiEventList.ToArray();
        Assert.Equal(new[] { Midi.MidiMetaEvents.Tempo, Midi.MidiMetaEvents.Text_Event, Midi.MidiMetaEvents.End_of_Track },
            meta.Select(e => e.MidiMetaEvent));
        Assert.Equal(500000u, meta[0].Parameters[0]);
        Assert.Equal("Hi", meta[1].Parameters[1]);

        var events = midi.Tracks[1].MidiEventList.ToArray();
        // The velocity-zero Note_On comes back as Note_Off, and the End_of_Track meta event has
        // channel event None.
        Assert.Equal(new[] { Midi.MidiEvents.Program_Change, Midi.MidiEvents.Controller, Midi.MidiEvents.Note_On,
            Midi.MidiEvents.Note_Off, Midi.MidiEvents.Note_Off, Midi.MidiEvents.None }, events.Select(e => e.MidiChannelEvent));
        Assert.All(events.Take(5), e => Assert.Equal(3, e.Channel));
        Assert.Equal(new uint[] { 0, 0, 96, 128, 0, 0 }, events.Select(e => e.DeltaTime));
        Assert.Equal(new byte[] { 5, 7, 60, 60, 62 }, events.Take(5).Select(e => e.Parameter1));
        Assert.Equal(new byte[] { 100, 80, 0, 64 }, events.Skip(1).Take(4).Select(e => e.Parameter2));
    }

    [Fact]
    public void TellsMidiFromAStreamThatIsNot()
    {
        Assert.True(Midi.isValidMidi(MidiFile(Conductor)));
        // The check rejects a short stream without the header tag, and the constructor throws on
        // it.
        Assert.False(Midi.isValidMidi(new MemoryStream(new byte[] { 0x52, 0x49, 0x46, 0x46, 0, 0 })));
        Assert.ThrowsAny<Exception>(() => new Midi(new MemoryStream(new byte[] { 0x52, 0x49, 0x46, 0x46, 0, 0 })));
    }

    [Fact]
    public void CombineTracksMergesAllTracksInTimeOrder()
    {
        var midi = new Midi(MidiFile(Conductor, Notes));
        midi.CombineTracks();
        Assert.Single(midi.Tracks);
        var events = midi.Tracks[0].MidiEventList.ToArray();
        // The five events at tick 0 come first and the note on comes at 96. The rest fall at 96 +
        // 128 = 224, which is also TotalTime. NotesPlayed is 1 for one note on with velocity 80
        // and one with velocity 0.
        Assert.Equal(new uint[] { 0, 0, 0, 0, 0, 96, 128, 0, 0 }, events.Select(e => e.DeltaTime));
        Assert.Equal(Midi.MidiMetaEvents.Tempo, events[0].MidiMetaEvent);
        Assert.Equal(Midi.MidiEvents.Note_On, events[5].MidiChannelEvent);
        Assert.Equal(1ul, midi.Tracks[0].NotesPlayed);
        Assert.Equal(224, midi.Tracks[0].TotalTime);
    }

    [Fact]
    public void TempoConvertsBothWays()
    {
        var midi = new Midi(MidiFile(Conductor));
        // Tempo converts as 60,000,000 / BPM: 150 BPM gives 400000, and 600000 gives back 100.
        midi.BeatsPerMinute = 150;
        Assert.Equal(400000ul, midi.MicroSecondsPerQuarterNote);
        midi.MicroSecondsPerQuarterNote = 600000;
        Assert.Equal(100ul, midi.BeatsPerMinute);
    }

    [Fact]
    public void NamesControllers()
    {
        Assert.Equal(Midi.ControllerType.DamperPedal, new Midi.MidiEvent { Parameter1 = 0x40 }.GetControllerType());
        // 0x40 has its own name, while controller 7 is expected as Unknown.
        Assert.Equal(Midi.ControllerType.Unknown, new Midi.MidiEvent { Parameter1 = 0x07 }.GetControllerType());
    }

    [Fact]
    public void RunningStatusKeepsTheChannel()
    {
        // After a single 0x99 status byte, the next three events give only delta, note and
        // velocity. They keep channel 9, and velocity 0 turns into Note_Off.
        var midi = new Midi(MidiFile(new byte[] { 0x00, 0x99, 0x24, 0x64, 0x60, 0x26, 0x64, 0x60, 0x24, 0x00, 0x00, 0x26, 0x00, 0x00, 0xFF, 0x2F, 0x00 }));
        var events = midi.Tracks[0].MidiEventList.Take(4).ToArray();
        Assert.All(events, e => Assert.Equal(9, e.Channel));
        Assert.Equal(new byte[] { 36, 38, 36, 38 }, events.Select(e => e.Parameter1));
        Assert.Equal(new[] { Midi.MidiEvents.Note_On, Midi.MidiEvents.Note_On, Midi.MidiEvents.Note_Off, Midi.MidiEvents.Note_Off },
            events.Select(e => e.MidiChannelEvent));
    }

    [Fact]
    public void StepsOverMetaEventsByTheirLength()
    {
        // Meta events of lengths 2, 3, 1 and 5, one of them type 0x21 which maps to Unknown. The
        // channel-0 note on parses only if each meta event is stepped over by its declared length.
        var midi = new Midi(MidiFile(new byte[] { 0x00, 0xFF, 0x00, 0x02, 0x00, 0x01, 0x00, 0xFF, 0x07, 0x03, 0x41, 0x42, 0x43,
            0x00, 0xFF, 0x21, 0x01, 0x00, 0x00, 0xFF, 0x54, 0x05, 1, 2, 3, 4, 5, 0x00, 0x90, 0x3C, 0x40, 0x00, 0xFF, 0x2F, 0x00 }));
        var events = midi.Tracks[0].MidiEventList.ToArray();
        Assert.Equal(new[] { Midi.MidiMetaEvents.Sequence_Number, Midi.MidiMetaEvents.Cue_Point, Midi.MidiMetaEvents.Unknown,
            Midi.MidiMetaEvents.Smpte_Offset, Midi.MidiMetaEvents.None, Midi.MidiMetaEvents.End_of_Track }, events.Select(e => e.MidiMetaEvent));
        Assert.Equal(60, events[4].Parameter1);
    }
}
