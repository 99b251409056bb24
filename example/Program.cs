// The host's part, no more: opens a model file, runs one segmentation engine for the model's
// first scenario and prints the results through the engine's result connection and brokers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Syrofen.Calculations.Segmentation.Domain;
using Syrofen.Domain;
using Syrofen.Domain.ModelingObjects;
using Syrofen.Support.Support;

namespace Syrofen.Calculations.Segmentation.Example
{
    public static class Program
    {
        /// <summary>
        /// Printed, and Main returns 1, when the arguments fail the checks at the start of Main.
        /// </summary>
        private const string Usage = "usage: example MODEL.json water|water-outage|gas|gas-outage [--study ID] [--pipe ID --distance D]";

        /// <summary>
        /// Fields read from each segment's result record, printed in this order; the outage engines
        /// print these first and then OutageFields.
        /// </summary>
        private static readonly string[] SegmentFields =
        {
            "SegmentationResults_SegmentColorID", "SegmentationResults_SegSegmentLength", "SegmentationResults_SegSegmentFluidVolume",
            "NodesCollection", "ClosableNodesCollection", "IsolationValvesCollection", "PipesCollection"
        };

        private static readonly string[] OutageFields =
        {
            "OutageSegmentationResults_OutageSegmentSegmentLength", "OutageNodesCollection", "OutageCloseableNodesCollection",
            "OutageSegmentationResults_OutageSegNumberOfPumps", "OutageSegmentationResults_OutageSegNumberOfCheckValves", "OutagePipesCollection"
        };

        public static int Main(string[] args)
        {
            string[] engines = { "water", "water-outage", "gas", "gas-outage" };
            // Needs at least the model path and the engine name. A missing file or a name outside
            // the four engines prints the usage and exits with 1 before any data set is opened.
            if (args.Length < 2 || !File.Exists(args[0]) || !engines.Contains(args[1]))
            {
                Console.WriteLine(Usage);
                return 1;
            }

            DomainDataSet dataSet = new DomainDataSet(args[0]);
            SegmentationNumericalEngineBase engine = NewEngine(args[1], dataSet);
            // Options are read as name and value pairs from the third argument on. An unknown name
            // is skipped together with its value, and a last name with no value is dropped: for
            // gas --study 5 --pipe, i = 2 reads study 5, then at i = 4 the test 5 < 5 fails.
            for (int i = 2; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--study":
                        // Invariant culture, so numbers parse the same on every machine and
                        // --distance takes a period as the decimal point.
                        engine.CriticalityStudyId = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                        break;
                    case "--pipe":
                        engine.OPSPipeID = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                        break;
                    case "--distance":
                        engine.OPSDistanceFromStart = double.Parse(args[i + 1], CultureInfo.InvariantCulture);
                        break;
                }
            }

            // Only the first scenario id the model file lists is calculated.
            engine.Run(new ModelingElementCollection(dataSet.ScenarioIDs()[0]));

            // The study id is read back from the engine after Run rather than taken from the
            // --study argument, and every read below and the Close use it.
            int studyId = engine.CriticalityStudyId;
            IResultDataConnection connection = engine.ResultDataConnection;
            connection.Open(studyId);
            IResultRecordDataBroker system = connection.ResultRecordDataBroker("HmiScenarioResultRecord");
            // Record id 0 of the system broker holds the study's totals. Any value that is not an
            // int, null included, counts as no results and gives exit code 1.
            object count = system.GetValue(0, studyId, "SegSegmentsCollectionCount", 0);
            if (!(count is int))
            {
                Console.WriteLine("no results for study " + studyId);
                return 1;
            }

            Console.WriteLine("study {0}: {1} segments, consider valves {2}, maximum segment length {3}", studyId, count,
                system.GetValue(0, studyId, "HmiScenarioResultRecord_ConsiderValves", 0),
                Format(system.GetValue(0, studyId, "HmiScenarioResultRecord_SegMaxSegmentLength", 0)));

            // The suffix chooses both the broker and the field list, so water-outage and
            // gas-outage read OutageSegmentationResults.
            bool outage = args[1].EndsWith("-outage");
            IResultRecordDataBroker segments = connection.ResultRecordDataBroker(outage ? "OutageSegmentationResults" : "SegmentationResults");
            IEnumerable<string> fields = outage ? SegmentFields.Concat(OutageFields) : SegmentFields;
            // Segment ids run from 1 to the count, so a count of 3 prints segments 1, 2 and 3.
            for (int segmentId = 1; segmentId <= (int)count; segmentId++)
            {
                Console.WriteLine("segment " + segmentId);
                foreach (string field in fields)
                {
                    // The field name is passed to Format so that collection rows can build their
                    // column names from it.
                    Console.WriteLine("  {0}: {1}", field, Format(segments.GetValue(segmentId, studyId, field, 0), field));
                }
            }

            // Critical valves come from the system record the engine last wrote, not from the
            // brokers, and are printed only when there is at least one.
            HmIDCollection criticalValveIDs = engine.GetSystemRecordLastWrittenToFile().CriticalValveIDs;
            if (criticalValveIDs != null && criticalValveIDs.Count > 0)
            {
                Console.WriteLine("critical valves: " + Format(criticalValveIDs));
            }
            connection.Close(studyId);
            return 0;
        }

        /// <summary>
        /// Main has already limited the name to the four engines, so the default branch can only be
        /// gas-outage. Both water engines are built with the name SegmentationEngine, and both gas
        /// engines with GasSegmentationEngine.
        /// </summary>
        private static SegmentationNumericalEngineBase NewEngine(string name, IDomainDataSet dataSet)
        {
            switch (name)
            {
                case "water":
                    return new WaterSegmentationNumericalEngine(dataSet, "SegmentationEngine");
                case "water-outage":
                    return new WaterOutageSegmentationNumericalEngine(dataSet, "SegmentationEngine");
                case "gas":
                    return new GasSegmentationNumericalEngine(dataSet, "GasSegmentationEngine");
                default:
                    return new GasOutageSegmentationNumericalEngine(dataSet, "GasSegmentationEngine");
            }
        }

        /// <summary>Ids as a list, pipe rows one a line (their columns named after the field), else the value.</summary>
        private static string Format(object value, string field = null)
        {
            // Id collections are tested first, then row lists. Anything else, null included, falls
            // through to Convert.ToString, which gives an empty string for null.
            HmIDCollection ids = value as HmIDCollection;
            ICollectionFieldListManager rows = value as ICollectionFieldListManager;
            if (ids != null)
            {
                return "[" + string.Join(", ", ids) + "]";
            }
            if (rows != null)
            {
                // A column name is the field name, an underscore and a prefix. PipesCollection
                // gives PipesCollection_Seg, so its pipe id column is PipesCollection_SegPipeID;
                // every other collection field uses OutageSeg, as in
                // OutagePipesCollection_OutageSegPipeID.
                string column = field + "_" + (field == "PipesCollection" ? "Seg" : "OutageSeg");
                string text = rows.Count + " rows";
                for (int row = 0; row < rows.Count; row++)
                {
                    // Rows are read by index, from 0 to Count - 1. The partial flag column puts
                    // IsPartial after the underscore, as in PipesCollection_IsPartialSegPipe, and
                    // the length goes back through Format so it prints in invariant form.
                    text += string.Format("\n    pipe {0} from {1} to {2}, partial {3}, check valve {4}, length {5}",
                        rows.Field(column + "PipeID").GetValue(row),
                        rows.Field(column + "PartialPipeStartNodeID").GetValue(row),
                        rows.Field(column + "PartialPipeStopNodeID").GetValue(row),
                        rows.Field(column.Replace("_", "_IsPartial") + "Pipe").GetValue(row),
                        rows.Field(column + "PipeHasCheckValve").GetValue(row),
                        Format(rows.Field(column + "PipeLength").GetValue(row)));
                }
                return text;
            }
            // Invariant culture, so doubles print with a period whatever the machine's culture.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
