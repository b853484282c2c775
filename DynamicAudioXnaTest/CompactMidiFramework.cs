/*
 * Parses a Standard MIDI File from a stream into a header and one linked list of events per track,
 * and can merge all tracks into a single time-ordered track. The Midi constructor checks the MThd
 * chunk, then reads each MTrk chunk whole into a buffer and walks it event by event. For each
 * event, GetTime decodes the variable-length delta, GetChannel takes the channel from the status
 * byte, and a switch on the status type fills a MidiEvent whose Parameters slots depend on the
 * event kind. Running status is handled by remembering the last status byte within each track.
 * CombineTracks works on the parsed tracks: it converts deltas to absolute ticks, buckets events
 * by tick and writes them back as deltas in one Track. The tempo pair on Midi changes only through
 * its two setters, never from parsed tempo events.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace DynamicAudioXnaTest
{
    /// <summary>
    /// Serves only as a container for the nested Midi class.
    /// </summary>
    public class CompactMidiFramework
    {
        /// <summary>
        /// One parsed file: the header, the track array and a tempo pair that the two tempo setters
        /// keep in step.
        /// </summary>
        public class Midi
        {
            #region Constants

            /// <summary>
            /// Microseconds per minute (1 minute = 60,000,000 microseconds)
            /// </summary>
            private const ulong MPM = 60000000;

            #endregion

            #region Private Fields

            private MidiHeader mheader;

            /// <summary>
            /// The defaults describe 120 beats per minute, which is 60,000,000 / 120 = 500,000
            /// microseconds per quarter note.
            /// </summary>
            private ulong BPM = 120;
            private ulong MPQN = 500000;
            /// <summary>
            /// Holds one Track per MTrk chunk after construction, or a single merged Track once
            /// CombineTracks has run on two or more tracks.
            /// </summary>
            private Track[] tracks;

            #endregion

            #region Properties

            public Track[] Tracks
            {
                get { return tracks; }
            }

            public ulong BeatsPerMinute
            {
                get { return BPM; }
                // Integer division: 120 gives 500,000, and 0 throws DivideByZeroException. Setting
                // BPM always recomputes MPQN, so it overwrites any quarter-note length set
                // earlier.
                set { BPM = value; MPQN = MPM / BPM; }
            }

            public ulong MicoSecondsPerMinute
            {
                get { return MPM; }
            }

            public ulong MicroSecondsPerQuarterNote
            {
                get { return MPQN; }
                // The reverse conversion truncates. For example, 700,000 µs gives 60,000,000 /
                // 700,000 = 85 BPM, so the two values may not round-trip. A value of 0 throws
                // DivideByZeroException.
                set { MPQN = value; BPM = MPM / MPQN; }
            }

            public MidiHeader MidiInfo
            {
                get { return mheader; }
            }

            #endregion

            #region Constructors

            // Check to see if a file or stream represents a Valid Midi.
            public static bool isValidMidi(Stream stream)
            {
                // Only the first four bytes are compared with the ASCII tag MThd. The stream is
                // then closed, so the constructor needs a freshly opened stream.
                byte[] ByteArray = new Byte[4];
                stream.Read(ByteArray, 0, 4);
                stream.Close();
                if (Encoding.ASCII.GetString(ByteArray) == "MThd")
                    return true;
                else
                    return false;
            }

            /// <summary>
            /// Parses the whole file in one pass and closes the stream at the end. A bad header
            /// tag, a negative track count or a bad track tag or length throws Exception.
            /// </summary>
            public Midi(Stream stream)
            {
                Byte[] ByteArray = new Byte[4];
                stream.Read(ByteArray, 0, 4);
                if (Encoding.ASCII.GetString(ByteArray) != "MThd")
                    throw new Exception("Not a valid midi file!");
                mheader = new MidiHeader();
                // Chunk lengths and header words are big-endian in the file. Reversing the bytes
                // before calling BitConverter gives the numeric value on a little-endian host.
                stream.Read(ByteArray, 0, 4);
                Array.Reverse(ByteArray);
                mheader.Length = BitConverter.ToInt32(ByteArray, 0);
                ByteArray = new Byte[2];
                stream.Read(ByteArray, 0, 2);
                Array.Reverse(ByteArray);
                // The format word is expected to be 0, 1 or 2; SetFormat ignores any other value.
                mheader.SetFormat(BitConverter.ToInt16(ByteArray, 0));
                stream.Read(ByteArray, 0, 2);
                Array.Reverse(ByteArray);
                mheader.TrackCount = BitConverter.ToInt16(ByteArray, 0);
                // TrackCount is read as a signed Int16, so a count with the top bit set reads as
                // negative and is rejected before it sizes the track array.
                if (mheader.TrackCount < 0)
                    throw new Exception("Not a valid midi file!");
                tracks = new Track[mheader.TrackCount];
                stream.Read(ByteArray, 0, 2);
                Array.Reverse(ByteArray);
                // In the division word, bit 15 selects the time format and bits 0–14 give the
                // value. For example, 0x01E0 gives DeltaTiming 480 with TicksPerBeat, while any
                // word with bit 15 set gives FamesPerSecond.
                Int16 timing = BitConverter.ToInt16(ByteArray, 0);
                mheader.DeltaTiming = timing & 0x7fff;
                mheader.TimeFormat = (MidiTimeFormat)((timing & 0x8000) > 0 ? 1 : 0);
                // eventually toss the rest of the bits away.
                for (int i = 0; i < mheader.TrackCount; i++)
                {
                    tracks[i] = new Track();
                    ByteArray = new Byte[4];
                    stream.Read(ByteArray, 0, 4); // "MTrk"
                    if (Encoding.ASCII.GetString(ByteArray) != "MTrk")
                        throw new Exception("Not Valid Midi!");
                    // Length
                    stream.Read(ByteArray, 0, 4);
                    Array.Reverse(ByteArray);
                    Int32 length = BitConverter.ToInt32(ByteArray, 0);
                    // A negative length, or one that runs past the end of a seekable stream, is
                    // rejected before the buffer is allocated. Non-seekable streams get only the
                    // sign check.
                    if (length < 0 || (stream.CanSeek && length > stream.Length - stream.Position))
                        throw new Exception("Not Valid Midi!");
                    ByteArray = new Byte[length];
                    // The chunk body is parsed from this buffer, so index is an offset within one
                    // track.
                    stream.Read(ByteArray, 0, length);
                    int index = 0;
                    // This is reset for each track, so running status never carries over from one
                    // chunk to the next.
                    byte laststatusbyte = 0; // Track the Status Byte if it does not repeat
                    while (index < ByteArray.Length)
                    {
                        // Each loop makes a new event; any field its case does not set keeps its
                        // default (None, 0 or null).
                        MidiEvent mevent = new MidiEvent();
                        ushort timebytecount = 0;
                        // The four bytes at index are packed into a uint with BitConverter and
                        // unpacked again inside GetTime, so GetTime sees them in buffer order. It
                        // returns the decoded delta and how many bytes it used; for example, 0x81
                        // 0x00 gives 128 ticks and a count of 2.
                        mevent.DeltaTime = GetTime(BitConverter.ToUInt32(ByteArray, index), out timebytecount);
                        index += timebytecount;
                        byte statusbyte = ByteArray[index];
                        // A byte below 0x80 is a data byte under running status. The previous
                        // status byte is reused and index steps back one, so the ++index at the
                        // start of each case lands back on this data byte.
                        if (statusbyte < 0x80)
                        {
                            statusbyte = laststatusbyte;
                            index--;
                        }
                        int channel = GetChannel(statusbyte); // GET CHANNEL HERE
                        // The full status byte, channel included, is remembered for running status
                        // before the channel nibble is masked off below.
                        laststatusbyte = statusbyte;
                        // Masking keeps only the message type, so 0x93 becomes 0x90. 0xFF is kept
                        // whole so meta events reach their own case, and every other 0xF? byte
                        // becomes 0xF0 and goes to the sysex case.
                        if (statusbyte != 0xff) // skip for meta events
                            statusbyte = (byte)(statusbyte & 0xf0);
                        switch (statusbyte)
                        {
                            case 0x80: // Note Off
                                mevent.MidiChannelEvent = MidiEvents.Note_Off;
                                ++index;
                                mevent.Channel = (byte)channel;
                                // For channel events, Parameters mirrors the fields: [0] is the
                                // channel, [1] the first data byte (the note here) and [2] the
                                // second (the velocity).
                                mevent.Parameters[0] = mevent.Channel;
                                mevent.Parameter1 = ByteArray[index++];
                                mevent.Parameter2 = ByteArray[index++];
                                mevent.Parameters[1] = mevent.Parameter1;
                                mevent.Parameters[2] = mevent.Parameter2;
                                break;
                            case 0x90: // Note On
                                {
                                    mevent.MidiChannelEvent = MidiEvents.Note_On;
                                    ++index;
                                    mevent.Channel = (byte)channel;
                                    mevent.Parameters[0] = mevent.Channel;
                                    mevent.Parameter1 = ByteArray[index++];
                                    mevent.Parameter2 = ByteArray[index++];
                                    mevent.Parameters[1] = mevent.Parameter1;
                                    mevent.Parameters[2] = mevent.Parameter2;
                                    // A Note On with velocity 0 is stored as Note_Off. Only Note
                                    // On events with nonzero velocity add to NotesPlayed.
                                    if (mevent.Parameter2 == 0) // vel=0 = note off
                                        mevent.MidiChannelEvent = MidiEvents.Note_Off;
                                    else
                                        tracks[i].NotesPlayed++;
                                }
                                break;
                            case 0xa0: // Note Aftertouch (Key pressure)
                                mevent.MidiChannelEvent = MidiEvents.Note_Aftertouch;
                                ++index;
                                // Only the index moves past the two data bytes; nothing else is
                                // stored, and Channel stays 0.
                                index += 2; // Note number and pressure
                                break;
                            case 0xb0: // Controller
                                mevent.MidiChannelEvent = MidiEvents.Controller;
                                mevent.Channel = (byte)channel;
                                mevent.Parameters[0] = mevent.Channel;
                                ++index;
                                // Parameter1 is the controller number that GetControllerType maps,
                                // and Parameter2 is its value.
                                mevent.Parameter1 = ByteArray[index++];
                                mevent.Parameter2 = ByteArray[index++];
                                mevent.Parameters[1] = mevent.Parameter1;
                                mevent.Parameters[2] = mevent.Parameter2;
                                break;
                            case 0xc0: // Program Change
                                mevent.MidiChannelEvent = MidiEvents.Program_Change;
                                mevent.Channel = (byte)channel;
                                mevent.Parameters[0] = mevent.Channel;
                                // Program Change has one data byte, so besides the channel only
                                // Parameter1 and Parameters[1] are set.
                                ++index;
                                mevent.Parameter1 = ByteArray[index++];
                                mevent.Parameters[1] = mevent.Parameter1;
                                break;
                            case 0xd0: // Channel Aftertouch (Channel pressure)
                                mevent.MidiChannelEvent = MidiEvents.Channel_Aftertouch;
                                ++index;
                                // Only the index moves past the pressure byte; every other field
                                // keeps its default.
                                ++index; // Pressure
                                break;
                            case 0xe0: // Pitch Bend
                                {
                                    mevent.MidiChannelEvent = MidiEvents.Pitch_Bend;
                                    mevent.Channel = (byte)channel;
                                    mevent.Parameters[0] = mevent.Channel;
                                    // Both bend bytes are skipped; only the channel is recorded.
                                    ++index;
                                    ++index; // 1st Byte
                                    ++index; // 2nd Byte
                                }
                                break;
                            case 0xff: // MetaEvent and non standard events like sysex
                                // After this line index points at the meta type byte, and every
                                // case below treats the byte after it as the data length.
                                byte meta = ByteArray[++index]; // type of Meta Event by next byte
                                switch (meta)
                                {
                                    case 0x00: // Sequence Number
                                        mevent.MidiMetaEvent = MidiMetaEvents.Sequence_Number;
                                        // This is the skip pattern for meta events whose data is
                                        // not kept: type byte, length byte, then length data
                                        // bytes. For example, length 2 moves index forward by 4,
                                        // to the byte after the event.
                                        index += ByteArray[index + 1] + 2;
                                        break;
                                    case 0x01: // Text Event
                                        mevent.MidiMetaEvent = MidiMetaEvents.Text_Event;
                                        ++index;
                                        // Events 0x01 to 0x03 keep the length in Parameter1 and
                                        // Parameters[0], and the ASCII text in Parameters[1].
                                        mevent.Parameter1 = ByteArray[index++];
                                        mevent.Parameters[0] = mevent.Parameter1;
                                        mevent.Parameters[1] = Encoding.ASCII.GetString(ByteArray, index, ByteArray[index - 1]);
                                        index += ByteArray[index - 1];
                                        break;
                                    case 0x02: // Copyright Notice
                                        mevent.MidiMetaEvent = MidiMetaEvents.Copyright_Notice;
                                        ++index;
                                        mevent.Parameter1 = ByteArray[index++];
                                        mevent.Parameters[0] = mevent.Parameter1;
                                        mevent.Parameters[1] = Encoding.ASCII.GetString(ByteArray, index, ByteArray[index - 1]);
                                        index += ByteArray[index - 1];
                                        break;
                                    case 0x03: // Sequence or Track Name
                                        mevent.MidiMetaEvent = MidiMetaEvents.Sequence_Or_Track_Name;
                                        ++index;
                                        mevent.Parameter1 = ByteArray[index++];
                                        mevent.Parameters[0] = mevent.Parameter1;
                                        mevent.Parameters[1] = Encoding.ASCII.GetString(ByteArray, index, ByteArray[index - 1]);
                                        index += ByteArray[index - 1];
                                        break;
                                    case 0x04: // Instrument Name
                                        {
                                            mevent.MidiMetaEvent = MidiMetaEvents.Instrument_Name;
                                            ++index;
                                            // Events 0x04 to 0x06 keep only the ASCII text, in
                                            // Parameters[0], read from the byte after the length.
                                            // Index then jumps past the length byte and the text.
                                            String str = Encoding.ASCII.GetString(ByteArray, index + 1, ByteArray[index]);
                                            index += ByteArray[index] + 1;
                                            mevent.Parameters[0] = str;
                                        }
                                        break;
                                    case 0x05: // Lyric Text
                                        {
                                            mevent.MidiMetaEvent = MidiMetaEvents.Lyric_Text;
                                            ++index;
                                            String str = Encoding.ASCII.GetString(ByteArray, index + 1, ByteArray[index]);
                                            index += ByteArray[index] + 1;
                                            mevent.Parameters[0] = str;
                                        }
                                        break;
                                    case 0x06: // Marker Text
                                        {
                                            mevent.MidiMetaEvent = MidiMetaEvents.Marker_Text;
                                            ++index;
                                            String str = Encoding.ASCII.GetString(ByteArray, index + 1, ByteArray[index]);
                                            index += ByteArray[index] + 1;
                                            mevent.Parameters[0] = str;
                                        }
                                        break;
                                    case 0x07: // Cue Point
                                        mevent.MidiMetaEvent = MidiMetaEvents.Cue_Point;
                                        index += ByteArray[index + 1] + 2;
                                        break;
                                    case 0x20: // Midi Channel Prefix Assignment
                                        mevent.MidiMetaEvent = MidiMetaEvents.Midi_Channel_Prefix_Assignment;
                                        ++index;
                                        // Parameter1 and Parameters[0] hold the length byte, and
                                        // Parameters[1] holds the channel byte after it.
                                        mevent.Parameter1 = ByteArray[index++];
                                        mevent.Parameters[0] = mevent.Parameter1;
                                        mevent.Parameters[1] = ByteArray[index++];
                                        break;
                                    case 0x2f: // End of Track - more like End of File
                                        {
                                            mevent.MidiMetaEvent = MidiMetaEvents.End_of_Track;
                                            // Skips the type byte and the zero length byte. Any
                                            // bytes left after this event in the chunk are still
                                            // parsed by the loop.
                                            index += 2;
                                        }
                                        break;
                                    case 0x51: // Tempo
                                        mevent.MidiMetaEvent = MidiMetaEvents.Tempo;
                                        ++index;
                                        // Parameters[4] holds the meta length byte, here and in
                                        // the time-signature, key-signature and sequencer-specific
                                        // cases.
                                        mevent.Parameters[4] = ByteArray[index++];
                                        // The three big-endian tempo bytes go into slots 1–3 with
                                        // slot 0 left at zero, and the copy is reversed for
                                        // BitConverter. For example, 07 A1 20 gives 0x0007A120 =
                                        // 500,000 µs per quarter note, stored as a boxed uint in
                                        // Parameters[0].
                                        byte[] bytearray = new byte[4]; // holds tempo
                                        for (int j = 0; j < 3; j++)
                                            bytearray[j + 1] = ByteArray[j + index];
                                        index += 3;
                                        byte[] tmp = new byte[4];
                                        for (int j = 0; j < 4; j++)
                                            tmp[3 - j] = bytearray[j];
                                        mevent.Parameters[0] = BitConverter.ToUInt32(tmp, 0);
                                        break;
                                    case 0x54: // SMPTE Offset
                                        mevent.MidiMetaEvent = MidiMetaEvents.Smpte_Offset;
                                        index += ByteArray[index + 1] + 2;
                                        break;
                                    case 0x58: // Time Signature
                                        mevent.MidiMetaEvent = MidiMetaEvents.Time_Signature;
                                        ++index;
                                        mevent.Parameters[4] = ByteArray[index++];
                                        mevent.Parameters[0] = ByteArray[index++]; // Numerator
                                        // After the first data byte in Parameters[0], the next
                                        // three data bytes go into Parameters[1] to [3] in file
                                        // order.
                                        mevent.Parameters[1] = ByteArray[index++];
                                        mevent.Parameters[2] = ByteArray[index++];
                                        mevent.Parameters[3] = ByteArray[index++];
                                        break;
                                    case 0x59: // Key Signature
                                        mevent.MidiMetaEvent = MidiMetaEvents.Key_Signature;
                                        ++index;
                                        mevent.Parameters[4] = ByteArray[index++];
                                        // The two data bytes go into Parameters[0] and [1] in file
                                        // order.
                                        mevent.Parameters[0] = ByteArray[index++];
                                        mevent.Parameters[1] = ByteArray[index++];
                                        break;
                                    case 0x7f: // Sequencer-Specific Event
                                        {
                                            mevent.MidiMetaEvent = MidiMetaEvents.Sequencer_Specific_Event;
                                            ++index; // = 7f
                                            mevent.Parameters[4] = ByteArray[index++];
                                            // The data bytes are copied into a local array only so
                                            // that index passes them; the event keeps just the
                                            // length, in Parameters[4].
                                            byte[] data = new byte[ByteArray[index - 1]];
                                            for (int f = 0; f < data.Length; f++)
                                                data[f] = ByteArray[index++];
                                        }
                                        break;
                                    default: // any other meta event
                                        mevent.MidiMetaEvent = MidiMetaEvents.Unknown;
                                        // Meta types without their own case are skipped with the
                                        // same type, length and data pattern.
                                        index += ByteArray[index + 1] + 2;
                                        break;
                                }
                                break;
                            case 0xf0: // Sysex events
                                // Scans from the status byte to the first 0xF7 and steps past it;
                                // the sysex content is not stored.
                                while (ByteArray[index] != 0xf7) //Skip till hit Sysex EOX
                                    ++index;
                                ++index;
                                break;
                        }
                        // Every parsed event is appended, including meta and sysex events. Channel
                        // events keep MidiMetaEvent at None, meta events keep MidiChannelEvent at
                        // None, and sysex events keep both at None.
                        tracks[i].MidiEventList.AddLast(mevent);
                    }
                }
                // Closing here means the caller's stream cannot be read any further after
                // construction.
                stream.Close();
            }

            #endregion

            #region Methods

            /// <summary>
            /// Merges all tracks into one track ordered by absolute tick; with fewer than two
            /// tracks nothing changes.
            /// </summary>
            public void CombineTracks()
            {
                // If there is only one track pass
                if (tracks.Length < 2)
                    return;

                // Combine Tracks into One:
                // Get total events
                int total_events = 0;
                // The counts are summed first, so the sorted list can be sized once and the merged
                // track can report the total of NotesPlayed.
                ulong total_notes_played = 0;
                for (int i = 0; i < tracks.Length; i++)
                {
                    total_events += tracks[i].MidiEventList.Count;
                    total_notes_played += tracks[i].NotesPlayed;
                }

                // Create delta listing
                SortedList<uint, LinkedList<MidiEvent>> deltalisting =
                 new SortedList<uint, LinkedList<MidiEvent>>(total_events);
                for (int i = 0; i < tracks.Length; i++)
                {
                    // Deltas become absolute ticks in place. temp holds the same MidiEvent objects
                    // as the track's list, so the original events change too.
                    uint deltastart = 0;
                    var temp = new MidiEvent[tracks[i].MidiEventList.Count];
                    tracks[i].MidiEventList.CopyTo(temp, 0);
                    for (int x = 0; x < tracks[i].MidiEventList.Count; x++)
                    {
                        deltastart += temp[x].DeltaTime;
                        temp[x].DeltaTime = deltastart;

                        // Events that share an absolute tick go into one bucket in arrival order:
                        // earlier tracks first, then file order within a track.
                        if (deltalisting.Keys.Contains(temp[x].DeltaTime))
                        {
                            LinkedList<MidiEvent> bucket = null;
                            deltalisting.TryGetValue(temp[x].DeltaTime, out bucket);
                            bucket.AddLast(temp[x]);
                        }
                        else
                        {
                            var bucket = new LinkedList<MidiEvent>();
                            bucket.AddLast(temp[x]);
                            deltalisting.Add(temp[x].DeltaTime, bucket);
                        }
                    }
                }
                // The old track array is dropped here; the merged track starts with TotalTime 0
                // and a fresh event list.
                tracks = new Track[1];
                LinkedList<MidiEvent>[] deltatrack = new LinkedList<MidiEvent>[deltalisting.Values.Count];
                deltalisting.Values.CopyTo(deltatrack, 0);
                tracks[0] = new Track();
                tracks[0].MidiEventList = new LinkedList<MidiEvent>();
                // prevdelta holds the absolute tick of the previous event written out, so each
                // event's absolute time becomes a delta again. For example, track A at ticks 0 and
                // 96 and track B at 48 come out as deltas 0, 48, 48 with TotalTime 96.
                uint prevdelta = 0;
                for (int i = 0; i < deltatrack.Length; i++)
                {
                    for (LinkedListNode<MidiEvent> node = deltatrack[i].First;
                        node != null; node = node.Next)
                    {
                        // The absolute time is saved before the subtraction overwrites it. Every
                        // event after the first in a bucket gets delta 0.
                        uint prev = node.Value.DeltaTime;
                        node.Value.DeltaTime -= prevdelta;
                        prevdelta = prev;

                        tracks[0].MidiEventList.AddLast(node.Value);
                        tracks[0].TotalTime += node.Value.DeltaTime;

                    }
                }
                tracks[0].NotesPlayed = total_notes_played;
            }
            // Grabs the Channel Number form a status byte -> splits it in Binary Methodology
            // channel 10 (0x09) reserved for percussive instruments.
            private int GetChannel(byte statusbyte)
            {
                // The subtractions strip the four high bits and add up the low four, so the result
                // equals statusbyte & 0x0F; for example, 0x93 gives 3. Meta status 0xFF returns 23
                // instead.
                int channel = 0;
                if (statusbyte == 0xff)
                {
                    return 23; //24th Polyphonic Channel reserved for system events.
                }
                if (statusbyte >= 0x80) { statusbyte -= 0x80; }
                if (statusbyte >= 0x40) { statusbyte -= 0x40; }
                if (statusbyte >= 0x20) { statusbyte -= 0x20; }
                if (statusbyte >= 0x10) { statusbyte -= 0x10; }
                if (statusbyte >= 0x08) { statusbyte -= 0x08; channel += 8; }
                if (statusbyte >= 0x04) { statusbyte -= 0x04; channel += 4; }
                if (statusbyte >= 0x02) { statusbyte -= 0x02; channel += 2; }
                if (statusbyte >= 0x01) { statusbyte -= 0x01; channel += 1; }
                return channel;
            }

            /// <summary>
            /// Decodes a MIDI variable-length quantity from the leading bytes of data, in memory
            /// order, and reports how many bytes it used in numOfBytes.
            /// </summary>
            private uint GetTime(uint data, out ushort numOfBytes)
            {
                byte[] InputTime = BitConverter.GetBytes(data);
                numOfBytes = 1;
                // Counts the bytes that have the continuation bit 0x80 set, plus the final byte
                // without it; for example, 0x81 0x00 gives 2.
                for (int i = 0; i < InputTime.Length; i++)
                    if ((InputTime[i] & 0x80) <= 0)
                        { break; }
                    else
                        numOfBytes++;
                // Bytes past the quantity are zeroed. Reversing the array then makes the first
                // byte the most significant, and the shift drops the zero bytes, so 0x81 0x00
                // becomes 0x8100.
                for(int i=numOfBytes; i<4; i++)
                    InputTime[i] = 0;
                Array.Reverse(InputTime);
                data = BitConverter.ToUInt32(InputTime, 0);
                data = data >> (32 - numOfBytes*8);
                // The low seven bits of each byte are packed together, last byte lowest: 0x8100
                // gives 0x00 | (0x01 << 7) = 128.
                uint realtime = (data & 0x7f);
                for (int i = 1; (data >>= 8) != 0; i++)
                    realtime |= ((data & 0x7f) << (7 * i));
                return realtime;
            }

            #endregion

            #region Inner Types

            /// <summary>
            /// One parsed event. Which fields mean something depends on whether MidiChannelEvent or
            /// MidiMetaEvent is set.
            /// </summary>
            public class MidiEvent
            {
                #region Type Variables

                /// <summary>
                /// After parsing, this is ticks since the previous event in the same track.
                /// CombineTracks rewrites it relative to the previous event of the merged track.
                /// </summary>
                public UInt32 DeltaTime;
                public MidiMetaEvents MidiMetaEvent;
                public MidiEvents MidiChannelEvent;
                public byte Parameter1;
                public byte Parameter2;
                public byte Channel;

                #endregion

                /// <summary>
                /// Event-specific slots: channel events use [0] for the channel and [1], [2] for
                /// the data bytes; text metas put the text in [0] or [1]; tempo, time-signature,
                /// key-signature and sequencer events put the meta length in [4]. Unset slots stay
                /// null.
                /// </summary>
                public object[] Parameters = new object[5];
  
                /// <summary>
                /// Applies to Controller events, where Parameter1 holds the controller number. Only
                /// five numbers are mapped; any other value gives Unknown.
                /// </summary>
                public ControllerType GetControllerType()
                {
                    switch (Parameter1)
                    {
                        case 0x1: return ControllerType.Modulation;

                        case 0x40: return ControllerType.DamperPedal;

                        case 0x7b: return ControllerType.AllNotesOff;

                        case 0x7c: return ControllerType.OmniModeOff;

                        case 0x7d: return ControllerType.OmniModeOn;
                    }
                    return ControllerType.Unknown;
                }
            }

            public class MidiHeader
            {
                public int Length;
                public MidiFormat MidiFormat;
                public int TrackCount;
                public int DeltaTiming;
                public MidiTimeFormat TimeFormat;

                /// <summary>
                /// Maps 0, 1 and 2. Any other value leaves MidiFormat unchanged, which for a new
                /// header is SingleTrack.
                /// </summary>
                public void SetFormat(int format)
                {
                    if (format == 0)
                        this.MidiFormat = MidiFormat.SingleTrack;
                    else if (format == 1)
                        this.MidiFormat = MidiFormat.MultiTrack;
                    else if (format == 2)
                        this.MidiFormat = MidiFormat.MultiSong;
                }
            }

            /// <summary>
            /// Holds the events of one chunk, or of all chunks after CombineTracks.
            /// </summary>
            public class Track
            {
                #region Type Variables

                public LinkedList<MidiEvent> MidiEventList;
                /// <summary>
                /// Counts Note On events with nonzero velocity.
                /// </summary>
                public ulong NotesPlayed;
                /// <summary>
                /// Only CombineTracks sets this, to the sum of the merged deltas; tracks straight
                /// from the parser keep 0.
                /// </summary>
                public Int64 TotalTime;

                #endregion

                public Track()
                {
                    MidiEventList = new LinkedList<MidiEvent>();
                    NotesPlayed = 0;
                }

                public int EventCount
                {
                    get { return MidiEventList.Count; }
                }
            }

            /// <summary>
            /// GetControllerType returns only Modulation, DamperPedal, AllNotesOff, OmniModeOn,
            /// OmniModeOff or Unknown.
            /// </summary>
            public enum ControllerType
            {
                BankSelect,
                Modulation,
                BreathController,
                FootController,
                PortamentoTime,
                DataEntry,
                MainVolume,
                Balance,
                Pan,
                ExpressionController,
                EffectControl1,
                EffectControl2,
                GeneralPurposeController1,
                GeneralPurposeController2,
                GeneralPurposeController3,
                GeneralPurposeController4,
                LSB,
                DamperPedal,
                Portamento,
                Sostenuto,
                SoftPedal,
                LegatoFootswitch,
                Hold2,
                SoundController1,
                SoundController2,
                SoundController3,
                SoundController4,
                SoundController6,
                SoundController7,
                SoundController8,
                SoundController9,
                SoundController10,
                GeneralPurposeController5,
                GeneralPurposeController6,
                GeneralPurposeController7,
                GeneralPurposeController8,
                PortamentoControl,
                Effects1Depth,
                Effects2Depth,
                Effects3Depth,
                Effects4Depth,
                Effects5Depth,
                DataIncrement,
                DataDecrement,
                NonRegisteredParameter,
                RegisteredParameter,
                AllNotesOff,
                OmniModeOn,
                OmniModeOff,
                Unknown
            }

            /// <summary>
            /// None is the value left on meta and sysex events.
            /// </summary>
            public enum MidiEvents
            {
                None,
                Note_On,
                Note_Off,
                Note_Aftertouch,
                Controller,
                Program_Change,
                Channel_Aftertouch,
                Pitch_Bend,
                Unknown
            }

            public enum MidiFormat
            {
                SingleTrack,
                MultiTrack,
                MultiSong
            }

            /// <summary>
            /// None is the value left on channel and sysex events; Unknown marks meta types that
            /// have no case of their own.
            /// </summary>
            public enum MidiMetaEvents
            {
                None,
                Sequence_Number,
                Text_Event,
                Copyright_Notice,
                Sequence_Or_Track_Name,
                Instrument_Name,
                Lyric_Text,
                Marker_Text,
                Cue_Point,
                Midi_Channel_Prefix_Assignment,
                End_of_Track,
                Tempo,
                Smpte_Offset,
                Time_Signature,
                Key_Signature,
                Sequencer_Specific_Event,
                Unknown
            }

            /// <summary>
            /// Chosen from bit 15 of the header's division word: clear gives TicksPerBeat, set
            /// gives FamesPerSecond.
            /// </summary>
            public enum MidiTimeFormat
            {
                TicksPerBeat,
                FamesPerSecond
            }

            /// <summary>
            /// Value ranges for MIDI channels and data bytes; InstrumentBank divides velocity by
            /// Max_Velocity.
            /// </summary>
            public class MidiParameterConstants
            {
                public const int Max_MidiChannel = 15;
                public const int Min_MidiChannel = 0;
                public const byte Max_NoteNumber = 127;
                public const byte Min_NoteNumber = 0;
                public const byte Max_Velocity = 127;
                public const byte Min_Velocity = 0;
                public const byte Max_Controller = 127;
                public const byte Min_Controller = 0;
                public const byte Max_GenericParameter = 127;
                public const byte Min_GenericParameter = 0;
            }

            #endregion
        }
    }
}
