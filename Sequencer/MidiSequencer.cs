/*
 * Plays a loaded MIDI file on a background thread by walking its merged event list, waiting out
 * each event's delta time and then passing note and program events to the synthesizer.
 * LoadMidiFile must succeed before Play, because the worker reads the first track, into which
 * CombineTracks has merged the others. The playing flag is shared by caller and worker: Play sets
 * it and starts the thread, Stop clears it and joins, and both waits poll it so a stop ends a
 * pending delay. Tempo meta events update BeatsPerMinute, which every later wait uses to turn
 * ticks into milliseconds.
 */
#define DEBUG

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using static DynamicAudioXnaTest.CompactMidiFramework;
using DynamicAudioXnaTest;
using YetAnotherXnaSynth.Synthesizer;


namespace YetAnotherXnaSynth.Sequencer
{
    public class MidiSequencer
    {
        
        Midi _MidiFile;

        bool playing = false;
        bool usePrecision = false;
        public bool PreciseTimingEnabled
        {
            get
            {
                return usePrecision;
            }
            set
            {
                usePrecision = value;
            }
        }

        Thread SequenceThread;
        Synthesizer.Synthesizer synth;
        Stopwatch STimer;
        /// <summary>
        /// Indexed by MIDI channel. Play allocates a fresh array, so every channel starts at
        /// program 0 on each playback.
        /// </summary>
        byte[] currentPrograms;//current instrument in each channel

        public MidiSequencer(Synthesizer.Synthesizer synth)
        {
            STimer = new Stopwatch();
            this.synth = synth;
        }
        /// <summary>
        /// Any exception while parsing or merging tracks is logged and reported as false instead of
        /// being thrown.
        /// </summary>
        public bool LoadMidiFile(Stream midifile)
        {
            try
            {
                _MidiFile = new Midi(midifile);
                _MidiFile.CombineTracks();
            }
            catch (Exception e)
            {
                Debug.WriteLine("Error Loading Midi:\n"+e.Message);
                return false;
            }
            return true;
        }
        public bool isPlaying
        {
            get { return playing; }
        }

        public void Play()
        {
            // A second Play while running is ignored, so only one worker thread exists at a time.
            if (playing) return;
            currentPrograms = new byte[256];
            synth.Start();
            playing = true;
            SequenceThread = new Thread(new ThreadStart(SequencingThreadWorker));
            SequenceThread.IsBackground = true;
            SequenceThread.Name = "SequencerThread";
            SequenceThread.Start();
        }
        public void Stop()
        {
            playing = false;
            // The null check covers Stop before any Play. Join blocks until the worker has
            // silenced its notes and returned.
            SequenceThread?.Join();
        }

        void SequencingThreadWorker()
        {
            LinkedListNode<Midi.MidiEvent> E = _MidiFile.Tracks[0].MidiEventList.First;
            // Tempo is reset to 120 at the start of each playback and holds until the file's first
            // tempo event.
            _MidiFile.BeatsPerMinute = 120;
            
            while (E != null)
            {
                // Stop clears the flag, which also ends a pending wait, and waits for this thread
                // to silence all notes.
                if (!playing)
                {
                    synth.NoteOffAll();
                    return;
                }
                proccesMidiEvent(E.Value);
                E = E.Next;
            }
            // A natural end clears the flag too, so isPlaying reports false and Play can start
            // again.
            playing = false;
            synth.NoteOffAll();
        }

        void proccesMidiEvent(Midi.MidiEvent Event)
        {
            // The wait comes before the event is handled because a delta time counts ticks since
            // the previous event.
            if (usePrecision)
                PreciseWait(Event.DeltaTime);
            else
                Wait(Event.DeltaTime);

            if (Event.MidiChannelEvent != Midi.MidiEvents.None)
            {//Midi Channel Event
                switch (Event.MidiChannelEvent)
                {
                    case Midi.MidiEvents.Program_Change:
                        #region program change event
                        // Channel 9 is checked against the drum bank size instead. An out-of-range
                        // program number leaves the channel's current program unchanged.
                        if (Event.Channel == 9)
                        {
                            if (Event.Parameter1 < InstrumentBank.DrumBankSize)
                                currentPrograms[Event.Channel] = Event.Parameter1;
                        }
                        else if (Event.Parameter1 < InstrumentBank.InstrumentBankSize)
                            currentPrograms[Event.Channel] = Event.Parameter1;
                        #endregion
                        break;

                    case Midi.MidiEvents.Note_On:
                        #region note on event
                        // Velocity is scaled to a fraction of Max_Velocity, so the maximum
                        // velocity gives 1.0.
                        synth.NoteOn(Event.Parameter1, (float)Event.Parameter2 / Midi.MidiParameterConstants.Max_Velocity, 0, currentPrograms[Event.Channel], Event.Channel);
                        #endregion
                        break;
                    case Midi.MidiEvents.Note_Off:
                        #region note off event
                        synth.NoteOff(Event.Parameter1, Event.Channel);
                        #endregion
                        break;
                }
            }
            else
            {//Midi Meta Event
                switch (Event.MidiMetaEvent)
                {
                    case Midi.MidiMetaEvents.Tempo:
                        #region set tempo event
                        // Integer division of MicoSecondsPerMinute by the event's first parameter.
                        // A zero parameter would throw here on the worker thread.
                        _MidiFile.BeatsPerMinute = _MidiFile.MicoSecondsPerMinute / Convert.ToUInt64(Event.Parameters[0]);
                        #endregion
                        break;
                }
            }
        }

        /// <param name="DeltaTime">amount to delta ticks to wait</param>
        private void Wait(uint DeltaTime)
        {
            if (DeltaTime == 0) return;
            // Milliseconds = ticks × 60000 / (BPM × DeltaTiming). For example, 240 ticks at 120
            // BPM with DeltaTiming 480 gives 14400000 / 57600 = 250 ms. The cast drops any
            // fractional millisecond.
            int m_secs = (int)(DeltaTime * (1000.0 * (60.0 / ((int)_MidiFile.BeatsPerMinute * _MidiFile.MidiInfo.DeltaTiming))));

            STimer.Start();

            // Sleeping 1 ms per pass keeps CPU use low, but timing depends on the scheduler's
            // sleep granularity. A cleared flag ends the wait early.
            while (playing && STimer.ElapsedMilliseconds < m_secs)
            {
                Thread.Sleep(1);
            }

            // The one stopwatch is shared by both waits, so it must be reset each time for the
            // next Start to count from zero.
            STimer.Reset();
        }

        private void PreciseWait(uint DeltaTime)
        {
            if (DeltaTime == 0) return;
            int m_secs = (int)(DeltaTime * (1000.0 * (60.0 / ((int)_MidiFile.BeatsPerMinute * _MidiFile.MidiInfo.DeltaTiming))));

            STimer.Start();

           

            // This spins without sleeping for tighter timing, keeping one core busy for the whole
            // delay.
            while (playing && STimer.ElapsedMilliseconds < m_secs)
            {
               
            }

            STimer.Reset();
        }

    }
}
