using Syrofen.Support.Support;

namespace Syrofen.Calculations.Segmentation.ResultsReader
{
    /// <summary>
    /// The results of one segment. The outage members are filled only by the outage engines; an
    /// isolation engine leaves them null.
    /// </summary>
    public class SegmentationSegmentRecord
    {
        public HmIDCollection NodesInSegment { get; set; }

        public int NumberOfNodesInSegment { get; set; }

        public HmIDCollection PipesInSegment { get; set; }

        public int NumberOfPipesInSegment { get; set; }

        public HmIDCollection ClosableNodesInSegment { get; set; }

        public int NumberOfClosableNodesInSegment { get; set; }

        public HmIDCollection IsolationValvesInSegment { get; set; }

        public int NumberOfIsolationValvesInSegment { get; set; }

        public int ColorIdOfSegment { get; set; }

        public double LengthOfSegment { get; set; }

        public double LengthOfOutageSegment { get; set; }

        public double FluidVolumeOfSegment { get; set; }

        public HmIDCollection PipesWithCheckValvesInSegment { get; set; }

        public int NumberOfPipesWithCheckValvesInSegment { get; set; }

        /// <summary>Partial pipe records first, then one record per whole pipe.</summary>
        public SegmentationPartialPipeRecord[] PartialPipeRecords { get; set; }

        /// <summary>The length of PartialPipeRecords (partial and whole pipes).</summary>
        public int NumberOfPartialPipesInSegment { get; set; }

        public int IsolationSegmentId { get; set; }

        public HmIDCollection OutageNodesInSegment { get; set; }

        public int NumberOfOutageNodesInSegment { get; set; }

        public HmIDCollection ClosableNodesInOutageSegment { get; set; }

        public int NumberOfClosableNodesInOutageSegment { get; set; }

        public HmIDCollection PumpsInOutageSegment { get; set; }

        public int NumberOfPumpsInOutageSegment { get; set; }

        /// <summary>Outage partial pipe records first, then one record per whole outage pipe.</summary>
        public SegmentationPartialPipeRecord[] OutagePartialPipeRecords { get; set; }

        /// <summary>The length of OutagePartialPipeRecords (partial and whole pipes).</summary>
        public int NumberOfOutagePartialPipesInSegment { get; set; }

        public HmIDCollection PipesWithCheckValvesInOutageSegment { get; set; }

        public int NumberOfPipesWithCheckValvesInOutageSegment { get; set; }
    }
}
