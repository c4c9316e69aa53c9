using RSMinerve.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RSMinerve.DB
{
    /// <summary>
    /// Provides method to read or write date series using run lengh encoding
    /// </summary>
    internal class RunLenghDates
    {
        /// <summary>
        /// All run lengh entries
        /// </summary>
        public List<RunLenghDateEntry> Entries { get; }

        /// <summary>
        /// Start date
        /// </summary>
        public DateTime StartDate { get; private set; }

        /// <summary>
        /// Get the size in byte of encoded collection
        /// </summary>
        public int Size { get { return 8 + Entries.Count * 12; } }

        /// <summary>
        /// Initializes a new instance of the RunLenghDates class using specified date series
        /// </summary>
        /// <param name="dates">Date series</param>
        public RunLenghDates(IList<DateTime> dates)
        {
            Entries = new List<RunLenghDateEntry>();
            int n = dates.Count;
            switch (n)
            {
                case 0:
                    StartDate = DateTime.MinValue;
                    break;
                case 1:
                    StartDate = dates[0];
                    Entries.Add(new RunLenghDateEntry() { Count = 0, Duration = TimeSpan.Zero });
                    break;
                default:
                    if (n > 1)
                    {
                        StartDate = dates[0];
                        int i = 0;
                        while (i <= n - 2)
                        {
                            RunLenghDateEntry entry = new RunLenghDateEntry()
                            {
                                Count = 1,
                                Duration = dates[i + 1] - dates[i],
                            };
                            i++;

                            while (i <= n - 2 && dates[i + 1] - dates[i] == entry.Duration)
                            {
                                entry.Count += 1;
                                i++;
                            }
                            Entries.Add(entry);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Initializes a new instance of the RunLenghDates class
        /// </summary>
        public RunLenghDates()
        {
            Entries = new List<RunLenghDateEntry>();
        }

        /// <summary>
        /// Writes the values from the property Entries in the specified binary writer
        /// </summary>
        /// <param name="bw">The binary writer</param>
        public void Write(BinaryWriter bw)
        {
            bw.Write(StartDate.ToBinary());

            bw.Write(Entries.Count);
            foreach (var item in Entries)
            {
                bw.Write(item.Count);
                bw.Write(item.Duration.Ticks);
            }
        }

        /// <summary>
        /// Reads the values to the property Entries from the specified binary reader
        /// </summary>
        /// <param name="br">The binary reader</param>
        public void Read(BinaryReader br)
        {
            Entries.Clear();
            StartDate = DateTime.FromBinary(br.ReadInt64());
            int count = br.ReadInt32();
            if (count < 0)
            {
                throw new InvalidDataException("Invalid entry count.");
            }
            Stream stream = br.BaseStream;
            if (stream.CanSeek)
            {
                if (count > (stream.Length - stream.Position) / 12)
                {
                    throw new EndOfStreamException();
                }
                Entries.Capacity = count;
            }

            for (int i = 0; i <= count - 1; i++)
            {
                RunLenghDateEntry entry = new RunLenghDateEntry()
                {
                    Count = br.ReadInt32(),
                    Duration = TimeSpan.FromTicks(br.ReadInt64()),
                };
                Entries.Add(entry);
            }
        }

        /// <summary>
        /// Creates a time series from encoded data
        /// </summary>
        /// <returns>Date series</returns>
        public List<DateTime> All()
        {
            List<DateTime> dates = new List<DateTime>();

            if (Entries.Count > 0)
            {
                DateTime current = StartDate;
                dates.Add(current);
                foreach (var entry in Entries)
                {
                    for (int i = 0; i <= entry.Count - 1; i++)
                    {
                        current = current.Add(entry.Duration);
                        dates.Add(current);
                    }
                }
            }

            return dates;
        }

    }

    /// <summary>
    /// Represents the implementation of the run lengh decoding used for date
    /// </summary>
    internal class RunLenghDateEntry
    {
        /// <summary>
        /// Number of times that a duration is repeted
        /// </summary>
        private int mCount;

        /// <summary>
        /// Duration
        /// </summary>
        private TimeSpan mDuration;

        /// <summary>
        /// Number of times that a duration is repeted
        /// </summary>
        public int Count
        {
            get { return mCount; }
            set { mCount = value; }
        }

        /// <summary>
        /// Duration to add to the previous date to generate a new date
        /// </summary>
        public TimeSpan Duration
        {
            get { return mDuration; }
            set { mDuration = value; }
        }

        /// <summary>
        /// Writes the values from properties Count and Duration in the specified binary writer
        /// </summary>
        /// <param name="bw">The binary writer</param>
        public void Write(BinaryWriter bw)
        {
            bw.Write(mCount);
            bw.Write(mDuration.Ticks);
        }

        /// <summary>
        /// Reads the values to the properties Count and Duration from the specified binary reader
        /// </summary>
        /// <param name="br">The binary reader</param>
        public void Read(BinaryReader br)
        {
            mCount = br.ReadInt32();
            mDuration = TimeSpan.FromTicks(br.ReadInt64());
        }
    }
}
