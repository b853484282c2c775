/*
 * Turns MIDI note numbers into playable XNA sound instances built from recorded samples. The
 * path-taking constructor loads each sample listed in an info.txt file, together with the note it
 * sounds at. The protected CreateInstance picks the nearest sample and sets pitch, volume, pan and
 * looping. The three subclasses differ only in the pitched and looped flags they pass, and
 * InstrumentBank calls their public CreateInstance.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework.Audio;

namespace DynamicAudioXnaTest
{
    public abstract class Instrument
    {
        public abstract SoundEffectInstance CreateInstance(int note, float velocity);

        private float pan_;
        /// <summary>
        /// Leaves samples and sampleNotes unset; CreateInstance needs both.
        /// </summary>
        public Instrument()
        {
            pan_ = 0.0f;
        }

        // info.txt holds one sample a line: <MIDI note it sounds at> <wav file beside info.txt>
        public Instrument(string InstrumentFile) : this()
        {
            // No line is skipped, so every line, blank ones included, needs a number, a space and
            // a file name. Split with a count of 2 keeps any spaces inside the file name.
            string[] lines = File.ReadAllLines(InstrumentFile);
            samples = new SoundEffect[lines.Length];
            sampleNotes = new int[lines.Length];
            for (int i = 0; i < lines.Length; i++)
            {
                string[] sample = lines[i].Split(' ', 2);
                sampleNotes[i] = int.Parse(sample[0]);
                using (Stream wav = File.OpenRead(Path.Combine(Path.GetDirectoryName(InstrumentFile), sample[1].Trim())))
                    samples[i] = SoundEffect.FromStream(wav);
            }
        }

        /// <summary>
        /// Runs parallel to samples: sampleNotes[i] is the note that samples[i] sounds at.
        /// </summary>
        private int[] sampleNotes;

        // Plays the sample whose note is nearest, shifted by the difference when pitched.
        protected SoundEffectInstance CreateInstance(int note, float velocity, bool pitched, bool looped)
        {
            // Ties keep the earlier sample because the comparison is strict. An empty sample list
            // makes samples[0] throw.
            int nearest = 0;
            for (int i = 1; i < sampleNotes.Length; i++)
                if (Math.Abs(sampleNotes[i] - note) < Math.Abs(sampleNotes[nearest] - note))
                    nearest = i;
            SoundEffectInstance instance = samples[nearest].CreateInstance();
            if (pitched)
                instance.Pitch = Math.Clamp((note - sampleNotes[nearest]) / 12.0f, -1.0f, 1.0f);
            // velocity is used as given; InstrumentBank passes a value from 0 to 1.
            instance.Volume = velocity;
            instance.Pan = Pan;
            instance.IsLooped = looped;
            return instance;
        }

        public float Pan
        {
            set { pan_ = value; }
            get { return pan_; }
        }

        private SoundEffect[] samples;
        /// <summary>
        /// Replacing this array leaves sampleNotes unchanged, so the new array needs the same order
        /// and length.
        /// </summary>
        public SoundEffect[] SampleList
        {
            set { samples = value; }
            get { return samples; }
        }
    }

    public class BasicInstrument : Instrument
    {
        public BasicInstrument(string InstrumentFile) : base(InstrumentFile)
        {
        }

        public override SoundEffectInstance CreateInstance(int note, float velocity)
        {
            return CreateInstance(note, velocity, true, true);
        }
    }

    public class NonLoopingInstrument : Instrument
    {
        public NonLoopingInstrument(string InstrumentFile) : base(InstrumentFile)
        {
        }

        public override SoundEffectInstance CreateInstance(int note, float velocity)
        {
            return CreateInstance(note, velocity, true, false);
        }
    }

    public class DrumInstrument : Instrument
    {
        public DrumInstrument(string InstrumentFile) : base(InstrumentFile)
        {

        }

        public override SoundEffectInstance CreateInstance(int note, float velocity)
        {
            return CreateInstance(note, velocity, false, false);
        }
    }
}
