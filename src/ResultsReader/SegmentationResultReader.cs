using System;
using System.Collections;
using Syrofen.Support.Storage;
using Syrofen.Support.Support;

namespace Syrofen.Calculations.Segmentation.ResultsReader
{
    /// <summary>
    /// Reads a whole segmentation result file (.sgm or .osm) into memory and answers the result
    /// fields from it. Segment ids are the 1-based positions of the segment records.
    /// </summary>
    public class SegmentationResultReader
    {
        private SegmentationSystemRecord m_systemRecord;

        /// <summary>
        /// Nothing is read until Open is given the file.
        /// </summary>
        public SegmentationResultReader(string fileName)
        {
        }

        /// <summary>
        /// Reads the whole system record from the file and closes the file again, so the file is
        /// not held open while the reader is in use.
        /// </summary>
        public void Open(string fileName)
        {
            SegmentationSystemRecordReaderWriter readerWriter = new SegmentationSystemRecordReaderWriter(new SegmentationSystemRecord());
            IStorageManager storageManager = new StorageManagerBase(new SegmentationBinaryStorageResultFile(fileName));
            try
            {
                storageManager.Register(readerWriter);
                storageManager.Read();
            }
            finally
            {
                storageManager.Close();
            }

            m_systemRecord = readerWriter.SystemRecord;
        }

        /// <summary>
        /// Drops the results read by Open.
        /// </summary>
        public void Close()
        {
            m_systemRecord = null;
        }

        #region System values

        public bool GetConsiderValves()
        {
            return m_systemRecord.ConsiderValves;
        }

        public double GetMaximumSegmentLength()
        {
            return m_systemRecord.MaximumSegmentLength;
        }

        public int GetNumberOfSegments()
        {
            return m_systemRecord.NumberOfSegments;
        }

        #endregion

        #region Segment collections

        public HmIDCollection GetNodesInSegment(int segmentID)
        {
            return Segment(segmentID).NodesInSegment;
        }

        /// <summary>
        /// Maps each segment id (boxed int) to its nodes.
        /// </summary>
        public IDictionary GetNodesInSegment(HmIDCollection segmentIDs)
        {
            return CollectionsBySegment(segmentIDs, record => record.NodesInSegment);
        }

        public HmIDCollection GetClosableNodesInSegment(int segmentID)
        {
            return Segment(segmentID).ClosableNodesInSegment;
        }

        /// <summary>
        /// Maps each segment id (boxed int) to its closable nodes.
        /// </summary>
        public IDictionary GetClosableNodesInSegment(HmIDCollection segmentIDs)
        {
            return CollectionsBySegment(segmentIDs, record => record.ClosableNodesInSegment);
        }

        public HmIDCollection GetIsolationValvesInSegment(int segmentID)
        {
            return Segment(segmentID).IsolationValvesInSegment;
        }

        /// <summary>
        /// Maps each segment id (boxed int) to its isolation valves.
        /// </summary>
        public IDictionary GetIsolationValvesInSegment(HmIDCollection segmentIDs)
        {
            return CollectionsBySegment(segmentIDs, record => record.IsolationValvesInSegment);
        }

        public HmIDCollection GetOutageNodesInSegment(int segmentID)
        {
            return Segment(segmentID).OutageNodesInSegment;
        }

        /// <summary>
        /// Maps each segment id (boxed int) to its outage nodes.
        /// </summary>
        public IDictionary GetOutageNodesInSegment(HmIDCollection segmentIDs)
        {
            return CollectionsBySegment(segmentIDs, record => record.OutageNodesInSegment);
        }

        public HmIDCollection GetClosableNodesInOutageSegment(int segmentID)
        {
            return Segment(segmentID).ClosableNodesInOutageSegment;
        }

        /// <summary>
        /// Maps each segment id (boxed int) to the closable nodes of its outage set.
        /// </summary>
        public IDictionary GetClosableNodesInOutageSegment(HmIDCollection segmentIDs)
        {
            return CollectionsBySegment(segmentIDs, record => record.ClosableNodesInOutageSegment);
        }

        /// <summary>
        /// The pipe records of a segment (partial pipes first, then whole pipes), or of its outage
        /// set when isOutagePipes is true.
        /// </summary>
        public SegmentationPartialPipeRecord[] GetPipeRecordsForSegment(int segmentID, bool isOutagePipes)
        {
            SegmentationSegmentRecord record = Segment(segmentID);
            return isOutagePipes ? record.OutagePartialPipeRecords : record.PartialPipeRecords;
        }

        #endregion

        #region Segment values

        public int GetColorIdOfSegment(int segmentID)
        {
            return Segment(segmentID).ColorIdOfSegment;
        }

        public double GetLengthOfSegment(int segmentID)
        {
            return Segment(segmentID).LengthOfSegment;
        }

        public double GetLengthOfOutageSegment(int segmentID)
        {
            return Segment(segmentID).LengthOfOutageSegment;
        }

        public double GetFluidVolumeOfSegment(int segmentID)
        {
            return Segment(segmentID).FluidVolumeOfSegment;
        }

        public int GetIsolationSegmentId(int segmentID)
        {
            return Segment(segmentID).IsolationSegmentId;
        }

        #endregion

        #region Segment counts

        public int GetNumberOfNodesInSegment(int segmentID)
        {
            return Segment(segmentID).NumberOfNodesInSegment;
        }

        public int GetNumberOfClosableNodesInSegment(int segmentID)
        {
            return Segment(segmentID).NumberOfClosableNodesInSegment;
        }

        public int GetNumberOfIsolationValvesInSegment(int segmentID)
        {
            return Segment(segmentID).NumberOfIsolationValvesInSegment;
        }

        public int GetNumberOfOutageNodesInSegment(int segmentID)
        {
            return Segment(segmentID).NumberOfOutageNodesInSegment;
        }

        public int GetNumberOfClosableNodesInOutageSegment(int segmentID)
        {
            return Segment(segmentID).NumberOfClosableNodesInOutageSegment;
        }

        /// <summary>
        /// The number of pipe records (partial and whole pipes), which is the row count of the
        /// segment's pipe collection.
        /// </summary>
        public int GetNumberOfPipesInSegment(int segmentID)
        {
            return Segment(segmentID).NumberOfPartialPipesInSegment;
        }

        /// <summary>
        /// The number of outage pipe records (partial and whole pipes), which is the row count of
        /// the segment's outage pipe collection.
        /// </summary>
        public int GetNumberOfOutagePipesInSegment(int segmentID)
        {
            return Segment(segmentID).NumberOfOutagePartialPipesInSegment;
        }

        public int GetNumberOfPumpsInOutageSegment(int segmentID)
        {
            return Segment(segmentID).NumberOfPumpsInOutageSegment;
        }

        public int GetNumberOfPipesWithCheckValvesInOutageSegment(int segmentID)
        {
            return Segment(segmentID).NumberOfPipesWithCheckValvesInOutageSegment;
        }

        #endregion

        #region Privates

        private SegmentationSegmentRecord Segment(int segmentID)
        {
            return m_systemRecord.SegmentationSegmentRecords[segmentID - 1];
        }

        /// <summary>
        /// Maps each given segment id (boxed int) to the collection the selector takes from its
        /// record.
        /// </summary>
        private IDictionary CollectionsBySegment(HmIDCollection segmentIDs, Func<SegmentationSegmentRecord, HmIDCollection> selector)
        {
            Hashtable collectionsBySegment = new Hashtable(segmentIDs.Count);
            foreach (int segmentID in segmentIDs)
            {
                collectionsBySegment[segmentID] = selector(Segment(segmentID));
            }

            return collectionsBySegment;
        }

        #endregion
    }
}
