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
            // 256 voices, the most that XNA plays here at once.
            MidiSequencer sequencer = new MidiSequencer(new Synthesizer.Synthesizer(args[0], 256));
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
