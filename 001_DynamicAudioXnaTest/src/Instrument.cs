using System;
using Microsoft.Xna.Framework.Audio;

namespace DynamicAudioXnaTest
{
    public abstract class Instrument
    {
        public abstract SoundEffectInstance CreateInstance(int note, float velocity);

        private float pan_;
        public Instrument()
        {
            pan_ = 0.0f;
        }

        public float Pan
        {
            set { pan_ = value; }
            get { return pan_; }
        }

        private SoundEffect[] samples;
        public SoundEffect[] SampleList
        {
            set { samples = value; }
            get { return samples; }
        }
    }

    public class DrumInstrument : Instrument
    {
        public DrumInstrument(string InstrumentFile)
        {

        }

        public override SoundEffectInstance CreateInstance(int note, float velocity)
        {
            throw new NotSupportedException();
        }
    }
}
