using Syrofen.Support.Storage;

namespace Syrofen.Calculations.Segmentation.ResultsReader
{
    /// <summary>
    /// The isolation segment result file (.sgm).
    /// </summary>
    public class SegmentationBinaryStorageResultFile : BinaryStorageFileBase
    {
        public SegmentationBinaryStorageResultFile(string fileName)
            : base(fileName)
        {
        }
    }

    /// <summary>
    /// The outage segment result file (.osm); its layout is the same as the isolation file's.
    /// </summary>
    public class OutageSegmentationBinaryStorageResultFile : BinaryStorageFileBase
    {
        public OutageSegmentationBinaryStorageResultFile(string fileName)
            : base(fileName)
        {
        }
    }
}
