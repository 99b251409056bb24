/*
 * Turns a segmentation system record into a flat binary stream and rebuilds it from one. Write and
 * Read walk the same fields in the same order: first the system values, then a count and that many
 * segments, each segment holding counted id lists and counted partial pipe records. Nothing in the
 * stream marks the fields, so the two sides line up only while every write has a read of the same
 * type at the same place. Read fills the record object this instance was built with, which is the
 * same object SystemRecord returns.
 */
using System.IO;
using Syrofen.Support.Storage;
using Syrofen.Support.Support;

namespace Syrofen.Calculations.Segmentation.ResultsReader
{
    /// <summary>
    /// Writes a SegmentationSystemRecord with all its segment and pipe records to a storage file,
    /// and reads it back into the record. Null collections and arrays are written as empty ones,
    /// so they read back as empty, never null.
    /// </summary>
    public class SegmentationSystemRecordReaderWriter : IStorageReaderWriter
    {
        /// <summary>
        /// Shared with the caller: Read assigns this object's members in place instead of making a
        /// new record.
        /// </summary>
        private readonly SegmentationSystemRecord m_systemRecord;

        public SegmentationSystemRecordReaderWriter(SegmentationSystemRecord systemRecord)
        {
            m_systemRecord = systemRecord;
        }

        /// <summary>
        /// The record that Write writes and Read fills.
        /// </summary>
        public SegmentationSystemRecord SystemRecord
        {
            get { return m_systemRecord; }
        }

        /// <summary>
        /// Writes the system values, the critical valve ids and every segment record in order.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            // BinaryWriter picks the overload from each property's type, so the widths follow the
            // types: a bool takes one byte, an int four and a double eight. Each is read back by
            // the matching call in Read.
            writer.Write(m_systemRecord.ConsiderValves);
            writer.Write(m_systemRecord.NumberOfSegments);
            writer.Write(m_systemRecord.CriticalStudyType);
            writer.Write(m_systemRecord.MaximumSegmentLength);
            WriteIDs(writer, m_systemRecord.CriticalValveIDs);

            // The segment count goes ahead of the segments so that Read can size its array before
            // reading any of them.
            writer.Write(m_systemRecord.SegmentationSegmentRecords.Length);
            foreach (SegmentationSegmentRecord segmentRecord in m_systemRecord.SegmentationSegmentRecords)
            {
                WriteSegment(writer, segmentRecord);
            }
        }

        /// <summary>
        /// Reads what Write wrote into the system record, replacing its members.
        /// </summary>
        public void Read(BinaryReader reader)
        {
            // The reader must be positioned at the start of what Write wrote; a stream that ends
            // early makes BinaryReader throw EndOfStreamException.
            m_systemRecord.ConsiderValves = reader.ReadBoolean();
            m_systemRecord.NumberOfSegments = reader.ReadInt32();
            m_systemRecord.CriticalStudyType = reader.ReadInt32();
            m_systemRecord.MaximumSegmentLength = reader.ReadDouble();
            m_systemRecord.CriticalValveIDs = ReadIDs(reader);

            // Segments are collected in a new array that is assigned only at the end. If a read
            // throws partway, the system values above are already replaced but the old segment
            // array stays.
            SegmentationSegmentRecord[] segmentRecords = new SegmentationSegmentRecord[reader.ReadInt32()];
            for (int i = 0; i < segmentRecords.Length; i++)
            {
                segmentRecords[i] = ReadSegment(reader);
            }

            m_systemRecord.SegmentationSegmentRecords = segmentRecords;
        }

        /// <summary>
        /// Each id list is followed by its own stored count, and both are written as they stand.
        /// The count is not checked against the list, so a record holding three node ids and
        /// NumberOfNodesInSegment 2 writes 3, the three ids, then 2.
        /// </summary>
        private static void WriteSegment(BinaryWriter writer, SegmentationSegmentRecord record)
        {
            WriteIDs(writer, record.NodesInSegment);
            writer.Write(record.NumberOfNodesInSegment);
            WriteIDs(writer, record.PipesInSegment);
            writer.Write(record.NumberOfPipesInSegment);
            WriteIDs(writer, record.ClosableNodesInSegment);
            writer.Write(record.NumberOfClosableNodesInSegment);
            WriteIDs(writer, record.IsolationValvesInSegment);
            writer.Write(record.NumberOfIsolationValvesInSegment);
            writer.Write(record.ColorIdOfSegment);
            writer.Write(record.LengthOfSegment);
            writer.Write(record.LengthOfOutageSegment);
            writer.Write(record.FluidVolumeOfSegment);
            WriteIDs(writer, record.PipesWithCheckValvesInSegment);
            writer.Write(record.NumberOfPipesWithCheckValvesInSegment);
            WritePipeRecords(writer, record.PartialPipeRecords);
            writer.Write(record.NumberOfPartialPipesInSegment);
            writer.Write(record.IsolationSegmentId);
            WriteIDs(writer, record.OutageNodesInSegment);
            writer.Write(record.NumberOfOutageNodesInSegment);
            WriteIDs(writer, record.ClosableNodesInOutageSegment);
            writer.Write(record.NumberOfClosableNodesInOutageSegment);
            WriteIDs(writer, record.PumpsInOutageSegment);
            writer.Write(record.NumberOfPumpsInOutageSegment);
            WritePipeRecords(writer, record.OutagePartialPipeRecords);
            writer.Write(record.NumberOfOutagePartialPipesInSegment);
            WriteIDs(writer, record.PipesWithCheckValvesInOutageSegment);
            writer.Write(record.NumberOfPipesWithCheckValvesInOutageSegment);
        }

        /// <summary>
        /// Reads in exactly the order WriteSegment writes. The Number fields come back as stored,
        /// not recounted from the lists read just before them.
        /// </summary>
        private static SegmentationSegmentRecord ReadSegment(BinaryReader reader)
        {
            SegmentationSegmentRecord record = new SegmentationSegmentRecord();
            record.NodesInSegment = ReadIDs(reader);
            record.NumberOfNodesInSegment = reader.ReadInt32();
            record.PipesInSegment = ReadIDs(reader);
            record.NumberOfPipesInSegment = reader.ReadInt32();
            record.ClosableNodesInSegment = ReadIDs(reader);
            record.NumberOfClosableNodesInSegment = reader.ReadInt32();
            record.IsolationValvesInSegment = ReadIDs(reader);
            record.NumberOfIsolationValvesInSegment = reader.ReadInt32();
            record.ColorIdOfSegment = reader.ReadInt32();
            record.LengthOfSegment = reader.ReadDouble();
            record.LengthOfOutageSegment = reader.ReadDouble();
            record.FluidVolumeOfSegment = reader.ReadDouble();
            record.PipesWithCheckValvesInSegment = ReadIDs(reader);
            record.NumberOfPipesWithCheckValvesInSegment = reader.ReadInt32();
            record.PartialPipeRecords = ReadPipeRecords(reader);
            record.NumberOfPartialPipesInSegment = reader.ReadInt32();
            record.IsolationSegmentId = reader.ReadInt32();
            record.OutageNodesInSegment = ReadIDs(reader);
            record.NumberOfOutageNodesInSegment = reader.ReadInt32();
            record.ClosableNodesInOutageSegment = ReadIDs(reader);
            record.NumberOfClosableNodesInOutageSegment = reader.ReadInt32();
            record.PumpsInOutageSegment = ReadIDs(reader);
            record.NumberOfPumpsInOutageSegment = reader.ReadInt32();
            record.OutagePartialPipeRecords = ReadPipeRecords(reader);
            record.NumberOfOutagePartialPipesInSegment = reader.ReadInt32();
            record.PipesWithCheckValvesInOutageSegment = ReadIDs(reader);
            record.NumberOfPipesWithCheckValvesInOutageSegment = reader.ReadInt32();
            return record;
        }

        /// <summary>
        /// Writes the count and the records; a null array is written as empty.
        /// </summary>
        private static void WritePipeRecords(BinaryWriter writer, SegmentationPartialPipeRecord[] records)
        {
            // A null array and an empty one both leave only a zero count, which ReadPipeRecords
            // turns into a zero-length array.
            if (records == null)
            {
                writer.Write(0);
                return;
            }

            writer.Write(records.Length);
            // With the types ReadPipeRecords expects (three ints, a bool, a double and a bool),
            // each record takes 22 bytes, so two records after the 4-byte count take 48 bytes.
            foreach (SegmentationPartialPipeRecord pipeRecord in records)
            {
                writer.Write(pipeRecord.PipeId);
                writer.Write(pipeRecord.StartNodeOrValveId);
                writer.Write(pipeRecord.StopNodeOrValveId);
                writer.Write(pipeRecord.IsPartial);
                writer.Write(pipeRecord.ContributingPipeLength);
                writer.Write(pipeRecord.HasCheckValve);
            }
        }

        private static SegmentationPartialPipeRecord[] ReadPipeRecords(BinaryReader reader)
        {
            // The count sizes the array; a negative count from a damaged stream makes the
            // allocation throw OverflowException.
            SegmentationPartialPipeRecord[] records = new SegmentationPartialPipeRecord[reader.ReadInt32()];
            for (int i = 0; i < records.Length; i++)
            {
                // Each slot gets a new record, so no two slots share an object.
                SegmentationPartialPipeRecord record = new SegmentationPartialPipeRecord();
                record.PipeId = reader.ReadInt32();
                record.StartNodeOrValveId = reader.ReadInt32();
                record.StopNodeOrValveId = reader.ReadInt32();
                record.IsPartial = reader.ReadBoolean();
                record.ContributingPipeLength = reader.ReadDouble();
                record.HasCheckValve = reader.ReadBoolean();
                records[i] = record;
            }

            return records;
        }

        /// <summary>
        /// Writes the count and the ids; a null collection is written as empty.
        /// </summary>
        private static void WriteIDs(BinaryWriter writer, HmIDCollection ids)
        {
            // A null collection writes the same zero count as an empty one, so the two cannot be
            // told apart on reading.
            if (ids == null)
            {
                writer.Write(0);
                return;
            }

            writer.Write(ids.Count);
            // Ids follow the count as 4-byte ints, in the collection's enumeration order: the ids
            // 7 and 9 write 2, 7, 9, twelve bytes in all.
            foreach (int id in ids)
            {
                writer.Write(id);
            }
        }

        private static HmIDCollection ReadIDs(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            // Ids are added in the order they were written, so the order Write saw is kept.
            HmIDCollection ids = new HmIDCollection(count);
            for (int i = 0; i < count; i++)
            {
                ids.Add(reader.ReadInt32());
            }

            return ids;
        }
    }
}
