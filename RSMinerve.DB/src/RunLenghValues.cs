/*
 * Compresses a sequence of doubles or floats into run-length entries, each a value with the number
 * of consecutive times it repeats. It writes them as a count-prefixed binary block, reads them
 * back, and expands them into a flat list again. The constructors fill Entries, Write serializes
 * them, Read replaces them from a stream, and All rebuilds the sequence.
 */
using System.Collections.Generic;
using System.IO;
using System;

namespace RSMinerve.DB {
    class RunLenghDoubleEntry {
        public int Count{get;set;}
        public double Value{get;set;}
    }
    internal class RunLenghValues {
        public RunLenghValues(){
            Entries = new List<RunLenghDoubleEntry>();
        }
        public List<RunLenghDoubleEntry> Entries { get; }

        /// <summary>
        /// Each entry takes 12 bytes on disk (a 4-byte int plus an 8-byte double); the 4-byte count
        /// that Write puts first is not included.
        /// </summary>
        public int Size{
            get{
                return Entries.Count * 12;
            }
        }
        public RunLenghValues(IList<double> values) {
            Entries = new List<RunLenghDoubleEntry>();
            int count = values.Count;
            if (count == 0) {
                return;
            }

            if (count > 0) {
                for (int i = 0; i <= count - 1; ) {
                    RunLenghDoubleEntry entry = new RunLenghDoubleEntry { Count = 1, Value = values[i] };
                    i++;
                    while (i <= count - 1) {
                        // With this tiny tolerance, doubles merge only when practically equal, so
                        // [2, 2, 3] becomes entries (2, 2) and (3, 1).
                        if (Math.Abs(values[i] - entry.Value) < 1E-19) {
                            entry.Count = entry.Count + 1;
                            i++;
                        }
                        else {
                            break;
                        }
                    }
                    Entries.Add(entry);
                }
            }
        }
        public RunLenghValues(IList<float> values) {
            Entries = new List<RunLenghDoubleEntry>();
            int count = values.Count;
            if (count == 0) {
                return;
            }

            if (count > 0) {
                for (int i = 0; i <= count - 1; ) {
                    RunLenghDoubleEntry entry = new RunLenghDoubleEntry { Count = 1, Value = values[i] };
                    i++;
                    while (i < count) {
                        // The tolerance scales with the incoming value: 1000 followed by 1000.0005
                        // differ by about 0.0005, which is under 0.001, so both join one run.
                        if (Math.Abs(values[i] - entry.Value) < (values[i] * 1E-06)) {
                            entry.Count = entry.Count + 1;
                            i++;
                        }
                        else {
                            break;
                        }
                    }
                    Entries.Add(entry);
                }
            }
        }
        public void Write(BinaryWriter bw){
            // The layout is an int32 entry count, then an int32 run length and a double value for
            // each entry.
            bw.Write(Entries.Count);
            foreach(RunLenghDoubleEntry entry in Entries){
                bw.Write(entry.Count);
                bw.Write(entry.Value);
            }
        }
        public void Read(BinaryReader br){
            // Existing entries are discarded first, and an exception part-way through leaves only
            // the entries read so far.
            Entries.Clear();
            int count = br.ReadInt32();
            if (count < 0) {
                throw new InvalidDataException("Invalid run-length entry count.");
            }
            if (br.BaseStream.CanSeek) {
                // Each entry needs 12 bytes, so a count the remaining bytes can't hold is rejected
                // before Capacity is set from it.
                if (count > (br.BaseStream.Length - br.BaseStream.Position) / 12) {
                    throw new InvalidDataException("Run-length entry count exceeds the available data.");
                }
                Entries.Capacity = count;
            }
            for (int i = 0; i <= count - 1; i++) {
                RunLenghDoubleEntry entry = new RunLenghDoubleEntry { Count = br.ReadInt32(), Value = br.ReadDouble() };
                if (entry.Count < 0) {
                    throw new InvalidDataException("Invalid run length.");
                }
                Entries.Add(entry);
            }
        }
        /// <summary>
        /// Each entry is expanded to Count copies in order, so an entry with a count of zero adds
        /// nothing.
        /// </summary>
        public List<double> All(){
            List<double> values = new List<double>();
            if(Entries.Count > 0){
                foreach(RunLenghDoubleEntry entry in Entries){
                    for(int i = 0; i <= entry.Count - 1; i++){
                        values.Add(entry.Value);
                    }
                }
            }

            return values;
        }
    }
}
