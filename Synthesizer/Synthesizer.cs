using DynamicAudioXnaTest;
using Microsoft.Xna.Framework;

namespace YetAnotherXnaSynth.Synthesizer
{
    /// <summary>
    /// Plays the sequencer's notes on an InstrumentBank: melodic channels on instrument program,
    /// the drum channel (index 9) on drum kit program, which follows the melodic instruments.
    /// </summary>
    public class Synthesizer
    {
        InstrumentBank bank;
        int[,] noteInstruments = new int[256, 128]; // instrument each channel's note went to

        public Synthesizer(string BankFile, int maxpoly)
        {
            bank = new InstrumentBank(BankFile, maxpoly);
        }

        public void Start()
        {
            // Outside a Game XNA needs this; MonoGame frees finished voices only here.
            FrameworkDispatcher.Update();
        }

        public void NoteOn(int note, float volume, int reserved, int program, int channel)
        {
            FrameworkDispatcher.Update();
            int instrument = channel == 9 ? InstrumentBank.InstrumentBankSize + program : program;
            noteInstruments[channel, note] = instrument;
            bank.NoteOn(instrument, note, (int)(volume * CompactMidiFramework.Midi.MidiParameterConstants.Max_Velocity));
        }

        public void NoteOff(int note, int channel)
        {
            bank.NoteOff(noteInstruments[channel, note], note);
        }

        public void NoteOffAll()
        {
            bank.NoteOffAll();
        }
    }
}
