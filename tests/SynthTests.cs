/*
 * Plays the shipped bank and example file through the real synthesizer and sequencer. It checks
 * bank counts, per-note pitch and looping, and voice stealing past the polyphony limit. It also
 * checks that Main, precise timing and a stop-then-restart each take about the file's length. The
 * timing tests measure wall-clock time around a polling loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DynamicAudioXnaTest;
using YetAnotherXnaSynth;
using YetAnotherXnaSynth.Sequencer;
using Xunit;

// Runs with ALSOFT_DRIVERS=null: OpenAL plays to no sound card.
public class SynthTests
{
    /// <summary>
    /// Four levels above the test output directory, where the bank folder and example.mid are
    /// expected.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Bank = Path.Combine(Root, "bank", "bank.txt");
    static readonly string Example = Path.Combine(Root, "example.mid");
    // example.mid: 2880 ticks at 480 ticks per beat and 150 BPM.
    const double Seconds = 2.4;

    static double Play(MidiSequencer sequencer)
    {
        var clock = Stopwatch.StartNew();
        sequencer.Play();
        while (sequencer.isPlaying)
            Thread.Sleep(5);
        return clock.Elapsed.TotalSeconds;
    }

    static void AssertTempo(double seconds)
    {
        // Allows 50 ms early and up to half a second late, to cover start-up and the polling
        // interval.
        Assert.InRange(seconds, Seconds - 0.05, Seconds + 0.5);
    }

    [Fact]
    public void LoadsTheShippedBank()
    {
        new InstrumentBank(Bank, 16);
        // These counts are static and are set by loading the bank: two melodic instruments and one
        // drum kit.
        Assert.Equal(2, InstrumentBank.InstrumentBankSize);
        Assert.Equal(1, InstrumentBank.DrumBankSize);
    }

    [Fact]
    public void InstrumentsSoundFromTheNearestSample()
    {
        // basic holds A3 (57) and A4 (69); noloop C4 (60); drums 36, 38 and 42.
        var basic = new BasicInstrument(Path.Combine(Root, "bank", "basic", "info.txt"));
        // 60 is three semitones above the 57 sample, and Pitch is in octaves, so 3 / 12 = 0.25.
        // The requested volume passes through unchanged.
        var low = basic.CreateInstance(60, 0.5f);
        Assert.Equal(0.25f, low.Pitch, 3);
        Assert.Equal(0.5f, low.Volume);
        Assert.True(low.IsLooped);
        // 66 is nearer 69 than 57, giving -3 / 12. 90 is 21 semitones above 69, which is 1.75
        // octaves, held at 1.
        Assert.Equal(-0.25f, basic.CreateInstance(66, 1).Pitch, 3);
        Assert.Equal(1f, basic.CreateInstance(90, 1).Pitch);

        var noLoop = new NonLoopingInstrument(Path.Combine(Root, "bank", "noloop", "info.txt")).CreateInstance(62, 1);
        Assert.Equal(2 / 12f, noLoop.Pitch, 3);
        Assert.False(noLoop.IsLooped);

        // Drums play unpitched and unlooped, even for note 41, which no drum sample holds.
        var drum = new DrumInstrument(Path.Combine(Root, "bank", "drums", "info.txt")).CreateInstance(41, 1);
        Assert.Equal(0f, drum.Pitch);
        Assert.False(drum.IsLooped);
    }

    [Fact]
    public void OldestVoiceGivesWayPastThePolyphony()
    {
        // Past 256 voices at once XNA throws InstancePlayLimitException.
        var synth = new YetAnotherXnaSynth.Synthesizer.Synthesizer(Bank, 255);
        synth.Start();
        // Notes spread over channels 0 to 2 on program 0. The test passes if no note throws once
        // 255 voices are in use.
        for (int note = 0; note < 300; note++)
            synth.NoteOn(note % 128, 1, 0, 0, note / 128);
        synth.NoteOffAll();
    }

    [Fact]
    public void MainPlaysTheFileToItsEnd()
    {
        Assert.Equal(1, Program.Main(new string[0]));
        // No arguments, and a bank file passed as the MIDI file, both return 1.
        Assert.Equal(1, Program.Main(new[] { Bank, Bank }));
        var clock = Stopwatch.StartNew();
        Assert.Equal(0, Program.Main(new[] { Bank, Example }));
        AssertTempo(clock.Elapsed.TotalSeconds);
    }

    [Fact]
    public void PreciseTimingPlaysTheFileToItsEnd()
    {
        var sequencer = new MidiSequencer(new YetAnotherXnaSynth.Synthesizer.Synthesizer(Bank, 255));
        Assert.True(sequencer.LoadMidiFile(File.OpenRead(Example)));
        sequencer.PreciseTimingEnabled = true;
        AssertTempo(Play(sequencer));
    }

    [Fact]
    public void StopThenPlayPlaysTheWholeFileAgain()
    {
        var sequencer = new MidiSequencer(new YetAnotherXnaSynth.Synthesizer.Synthesizer(Bank, 255));
        Assert.True(sequencer.LoadMidiFile(File.OpenRead(Example)));
        sequencer.Play();
        Thread.Sleep(500);
        // After Stop, the replay must again take the full length, starting over from the
        // beginning.
        sequencer.Stop();
        Assert.False(sequencer.isPlaying);
        AssertTempo(Play(sequencer));
    }
}
