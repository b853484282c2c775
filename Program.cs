using System;
using System.IO;
using System.Threading;
using YetAnotherXnaSynth.Sequencer;

namespace YetAnotherXnaSynth
{
    public static class Program
    {
        // Plays a MIDI file through an instrument bank: <bank file> <MIDI file>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: YetAnotherXnaSynth <bank file> <MIDI file>");
                return 1;
            }
            // XNA plays at most 256 voices here at once, and a voice that gives way is freed only at
            // the next note: 255 leaves room for the note that takes its place.
            MidiSequencer sequencer = new MidiSequencer(new Synthesizer.Synthesizer(args[0], 255));
            if (!sequencer.LoadMidiFile(File.OpenRead(args[1])))
            {
                Console.WriteLine(args[1] + " could not be read as MIDI.");
                return 1;
            }
            sequencer.Play();
            while (sequencer.isPlaying)
                Thread.Sleep(10);
            return 0;
        }
    }
}
