using Syrofen.Support.Support;

namespace Syrofen.Calculations.Segmentation.ResultsReader
{
    /// <summary>
    /// The results of one run: the scenario wide values and one record per segment. Segment ids
    /// are the 1-based positions in SegmentationSegmentRecords.
    /// </summary>
    public class SegmentationSystemRecord
    {
        public bool ConsiderValves { get; set; }

        public SegmentationSegmentRecord[] SegmentationSegmentRecords { get; set; }

        public int NumberOfSegments { get; set; }

        /// <summary>1 for a critical valve result, otherwise 0.</summary>
        public int CriticalStudyType { get; set; }

        public HmIDCollection CriticalValveIDs { get; set; }

        public double MaximumSegmentLength { get; set; }
    }
}
