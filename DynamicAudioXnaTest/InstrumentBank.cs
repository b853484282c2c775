/*
 * Loads a set of instruments from a bank file and plays note-on and note-off requests through
 * them, with a cap on how many sounds play at once. The constructor reads the bank file, builds
 * one Instrument per tagged line and records the melodic and drum counts in static properties.
 * NoteOn creates and plays an instance, stealing the oldest one when the cap is reached. Each
 * instance is recorded both in a start-ordered list and in a per-instrument, per-note map. NoteOff
 * and NoteOffAll stop and dispose instances and remove them from both structures, which must stay
 * in step.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;

namespace DynamicAudioXnaTest
{
    public class InstrumentBank
    {
        /// <summary>
        /// Maps instrument index to note to the instances playing that note, oldest first, so
        /// NoteOff stops them first-in, first-out.
        /// </summary>
        private Dictionary<int, Dictionary<int, List<SoundEffectInstance>>> NoteOnList;
        /// <summary>
        /// Every live instance in start order. Its length is the polyphony count, and item 0 is the
        /// one stolen at the cap.
        /// </summary>
        private List<SoundEffectInstance> NoteOnRefList;

        private Instrument[] InstrumentList;
        private int MaxSoundInstances;

        // How many melodic (-Basic, -NoLoop) and drum (-Drum) instruments the bank loaded last holds.
        public static int InstrumentBankSize { get; private set; }
        /// <summary>
        /// Both counts are static, so each newly loaded bank overwrites them for every user.
        /// </summary>
        public static int DrumBankSize { get; private set; }

        public InstrumentBank(string BankFile, int maxpoly)
        {
            // Polyphony is clamped to 1..300; for example, 0 becomes 1 and 500 becomes 300.
            if (maxpoly < 1)
                maxpoly = 1;
            else if (maxpoly > 300)
                maxpoly = 300;
            MaxSoundInstances = maxpoly;

            // LoadBank
            string[] Set = File.ReadAllLines(BankFile).Where(line =>
                line.Contains("-Basic") || line.Contains("-Drum") || line.Contains("-NoLoop")).ToArray();
            // Set holds only lines containing -Basic, -Drum or -NoLoop, and an instrument's index
            // is its position among them. Each line, with its tag and trailing spaces removed,
            // names a folder beside the bank file that holds info.txt. If a line has several tags,
            // -Basic is checked first.
            InstrumentList = new Instrument[Set.Length];
            string FileDirectory = Path.GetDirectoryName(BankFile);
            for (int i = 0; i < Set.Length; i++)
            {
                if (Set[i].Contains("-Basic"))
                    InstrumentList[i] = new BasicInstrument(Path.Combine(FileDirectory,
                        Set[i].Replace("-Basic", "").TrimEnd(), "info.txt"));
                else if (Set[i].Contains("-Drum"))
                    InstrumentList[i] = new DrumInstrument(Path.Combine(FileDirectory,
                        Set[i].Replace("-Drum", "").TrimEnd(), "info.txt"));
                else if (Set[i].Contains("-NoLoop"))
                    InstrumentList[i] = new NonLoopingInstrument(Path.Combine(FileDirectory,
                        Set[i].Replace("-NoLoop", "").TrimEnd(), "info.txt"));
            }
            DrumBankSize = InstrumentList.Count(instrument => instrument is DrumInstrument);
            InstrumentBankSize = InstrumentList.Length - DrumBankSize;

            NoteOnList =
                new Dictionary<int, Dictionary<int, List<SoundEffectInstance>>>();
            NoteOnRefList = new List<SoundEffectInstance>();
        }

        public void NoteOn(int Instrument, int Note, int Velocity)
        {
            // At the cap, the oldest instance is stopped at once, disposed and removed from the
            // start-ordered list and from every note bucket. Non-looping sounds that have finished
            // on their own still count until they are stolen or turned off.
            if (NoteOnRefList.Count >= MaxSoundInstances)
            {
                SoundEffectInstance tmp = NoteOnRefList[0];
                tmp.Stop(true);
                tmp.Dispose();
                NoteOnRefList.Remove(tmp);
                foreach (Dictionary<int, List<SoundEffectInstance>> playing in NoteOnList.Values)
                    foreach (List<SoundEffectInstance> bank in playing.Values)
                        bank.Remove(tmp);
            }
            // MIDI velocity 0–127 becomes volume 0–1; for example, 100 gives about 0.79.
            // Instrument must be a valid index into the loaded bank.
            SoundEffectInstance note = InstrumentList[Instrument].CreateInstance(Note, (float)Velocity / CompactMidiFramework.Midi.MidiParameterConstants.Max_Velocity);
            NoteOnRefList.Add(note);
            // The instance is filed under its instrument and note, and the inner map or list is
            // created when missing. Emptied lists are kept and reused.
            if (NoteOnList.ContainsKey(Instrument))
            {
                Dictionary<int, List<SoundEffectInstance>> noteList;
                NoteOnList.TryGetValue(Instrument, out noteList);
                if (noteList.ContainsKey(Note))
                {
                    List<SoundEffectInstance> notebank;
                    noteList.TryGetValue(Note, out notebank);
                    notebank.Add(note);
                }
                else
                {
                    List<SoundEffectInstance> temp = new List<SoundEffectInstance>();
                    temp.Add(note);
                    noteList.Add(Note, temp);
                }
            }
            else
            {
                // else Create note bank then assign to the Note On List for ref.
                Dictionary<int, List<SoundEffectInstance>> noteList = new Dictionary<int, List<SoundEffectInstance>>();
                List<SoundEffectInstance> temp = new List<SoundEffectInstance>();
                temp.Add(note);
                noteList.Add(Note, temp);
                NoteOnList.Add(Instrument, noteList);
            }
            // Play comes last, after the instance is recorded in both structures.
            note.Play();
        }

        public void NoteOff(int Instrument, int Note)
        {
            // Stops only the oldest instance for this instrument and note, so repeated Note On
            // events on one note each need a NoteOff. Pairs that were never played are ignored.
            if (NoteOnList.ContainsKey(Instrument))
            {
                Dictionary<int, List<SoundEffectInstance>> noteList;
                NoteOnList.TryGetValue(Instrument, out noteList);
                if (noteList.ContainsKey(Note))
                {
                    List<SoundEffectInstance> notebank;
                    noteList.TryGetValue(Note, out notebank);
                    if (notebank.Count > 0)
                    {
                        notebank[0].Stop(true);
                        NoteOnRefList.Remove(notebank[0]);
                        notebank[0].Dispose();
                        notebank.RemoveAt(0);
                    }
                }
            }
        }

        /// <summary>
        /// Stops and disposes every tracked instance and empties both structures, so the next
        /// NoteOn starts with no buckets.
        /// </summary>
        public void NoteOffAll()
        {
            var all = NoteOnList.Values.ToArray();
            for (int i = 0; i < all.Length; i++)
            {
                var tmp = all[i].Values.ToArray();
                for (int x = 0; x < tmp.Length; x++)
                {
                    if (tmp[x].Count > 0)
                    {
                        for (int y = 0; y < tmp[x].Count; y++)
                        {
                            var se = tmp[x][y];
                            se.Stop(true);
                            se.Dispose();
                        }
                        tmp[x].Clear();
                    }
                }
                all[i].Clear();
            }
            NoteOnList.Clear();
            NoteOnRefList.Clear();
        }

        /// <summary>
        /// Pairs a channel with a note number.
        /// </summary>
        private class NoteEventIdentifier
        {
            public int Channel;
            public int Note;

            public NoteEventIdentifier(int Channel, int Note)
            {
                this.Channel = Channel;
                this.Note = Note;
            }
        }
    }
}
