using RSMinerve.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RSMinerve.DB
{
    /// <summary>
    /// Provides methods to read or write a TimeSeriesData using a compact format
    /// </summary>
    internal class TimeSeriesCompactor
    {
        /// <summary>
        /// Timeseries to compact
        /// </summary>
        private readonly TimeSeriesData pts;

        /// <summary>
        /// Initializes a new instance of the TimeSeriesCompactor class using specified timeseries
        /// </summary>
        /// <param name="points">Timeseries to compact</param>
        public TimeSeriesCompactor(TimeSeriesData points)
        {
            pts = points;
        }

        /// <summary>
        /// Used to determine the property format writing 
        /// </summary>
        public enum WriteFormatEnum
        {
            /// <summary>
            /// Use compact format method
            /// </summary>
            Compact = 0,
            /// <summary>
            /// Use legacy format method
            /// </summary>
            Normal = 1,
        }

        /// <summary>
        /// Writes the values of the timeseries in the specified binary writer using a compact format
        /// </summary>
        /// <param name="bw">The binary writer</param>
        public void Write(BinaryWriter bw)
        {
            RunLenghDates datesCompactor = new RunLenghDates(pts.Keys);
            RunLenghValues valuesCompactor = new RunLenghValues(pts.Values);
            // The budget is the raw size of 8 bytes per point. For 1000 points it is 8000 bytes,
            // and a compact block is used only if it is strictly smaller.
            long budget = pts.Count * 8;

            if (datesCompactor.Size < budget)
            {
                // Each block starts with an Int32 format tag. Read expects the dates block first,
                // then the values block.
                bw.Write((int)WriteFormatEnum.Compact);
                datesCompactor.Write(bw);
            }
            else
            {
                bw.Write((int)WriteFormatEnum.Normal);
                bw.Write(pts.Count);
                foreach (var date in pts.Keys)
                {
                    // ToBinary keeps the DateTime Kind, and Read restores it with FromBinary.
                    bw.Write(date.ToBinary());
                }
            }

            if (valuesCompactor.Size < budget)
            {
                bw.Write((int)WriteFormatEnum.Compact);
                valuesCompactor.Write(bw);
            }
            else
            {
                bw.Write((int)WriteFormatEnum.Normal);
                bw.Write(pts.Count);
                foreach (var value in pts.Values)
                {
                    // Values are stored as doubles and narrowed back to float when read.
                    bw.Write((double)value);
                }
            }
        }

        /// <summary>
        /// Reads the values of the timeseries from the specified binary reader using a compact format
        /// </summary>
        /// <param name="br">The binary reader</param>
        public void Read(BinaryReader br)
        {
            // The series is emptied first, so a failed read leaves it partly filled or empty.
            pts.Clear();

            List<DateTime> keys = new List<DateTime>();
            // An unrecognized tag matches no case. The list stays empty and no further bytes of
            // that block are read.
            switch (((WriteFormatEnum)br.ReadInt32()))
            {
                case WriteFormatEnum.Compact:
                    RunLenghDates datesCompactor = new RunLenghDates();
                    datesCompactor.Read(br);
                    keys = datesCompactor.All();
                    break;
                case WriteFormatEnum.Normal:
                    keys = new List<DateTime>();
                    int count = br.ReadInt32();
                    // The stored count is checked against the bytes left before any capacity is
                    // reserved.
                    keys.Capacity = InitialCapacity(br, count, 8);
                    for (int i = 0; i <= count - 1; i++)
                    {
                        keys.Add(DateTime.FromBinary(br.ReadInt64()));
                    }
                    break;
            }

            List<double> values = new List<double>();
            switch (((WriteFormatEnum)br.ReadInt32()))
            {
                case WriteFormatEnum.Compact:
                    RunLenghValues valuesCompactor = new RunLenghValues();
                    valuesCompactor.Read(br);
                    values = valuesCompactor.All();
                    break;
                case WriteFormatEnum.Normal:
                    values = new List<double>();
                    int count = br.ReadInt32();
                    values.Capacity = InitialCapacity(br, count, 8);
                    for (int i = 0; i <= count - 1; i++)
                    {
                        values.Add(br.ReadDouble());
                    }
                    break;
            }

            // Keys and values are paired by index, so values must hold at least as many entries as
            // keys.
            for (int i = 0; i <= keys.Count - 1; i++)
            {
                pts.Add(keys[i], (float)values[i]);
            }
        }

        /// <summary>
        /// Checks a stored item count against the data left in the reader and returns the capacity to reserve
        /// </summary>
        /// <param name="br">The binary reader</param>
        /// <param name="count">Stored item count</param>
        /// <param name="itemSize">Size in bytes of one item</param>
        /// <returns>The capacity to reserve</returns>
        private static int InitialCapacity(BinaryReader br, int count, int itemSize)
        {
            // A negative count can only come from corrupt data.
            if (count < 0)
            {
                throw new InvalidDataException("Invalid item count.");
            }
            Stream stream = br.BaseStream;
            // The remaining length cannot be known on a non-seekable stream, so no capacity is
            // reserved and the list grows as items are read.
            if (!stream.CanSeek)
            {
                return 0;
            }
            // With 80 bytes left and 8-byte items, at most 10 items fit. A larger count throws
            // before any allocation.
            if (count > (stream.Length - stream.Position) / itemSize)
            {
                throw new EndOfStreamException();
            }
            return count;
        }

    }
}
