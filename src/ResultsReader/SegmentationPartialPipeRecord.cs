namespace Syrofen.Calculations.Segmentation.ResultsReader
{
    /// <summary>
    /// One pipe of a segment: a partial pipe (cut by a valve) or a whole pipe, with its ends, the
    /// length it contributes to the segment and whether it has a check valve.
    /// </summary>
    public class SegmentationPartialPipeRecord
    {
        public int PipeId { get; set; }

        public int StartNodeOrValveId { get; set; }

        public int StopNodeOrValveId { get; set; }

        public bool IsPartial { get; set; }

        public double ContributingPipeLength { get; set; }

        public bool HasCheckValve { get; set; }
    }
}
