/*
 * Runs each segmentation job (water, water outage, gas and gas outage) end to end on a small model
 * from TestModel, then reads the results back through the TestRun helpers and the engine's result
 * connection. The four factories below each build one engine kind from a data set, and Run takes
 * one of them plus an optional setUp callback that receives the engine before it runs. Each Fact
 * first varies a freshly requested model through chained calls such as Group, SelectionSet,
 * StudyOf and Set, then calls Run. Results are read back by segment id and field name.
 */
using System;
using System.Collections;
using System.IO;
using Syrofen.Calculations.Segmentation.Domain;
using Syrofen.Domain;
using Syrofen.Support.Support;
using Xunit;

namespace Syrofen.Calculations.Segmentation.Tests
{
    /// <summary>One test a job, each through a real engine run read back through the brokers.</summary>
    public class JobTests
    {
        /// <summary>
        /// The two water engines share the type name "SegmentationEngine" and the two gas engines
        /// share "GasSegmentationEngine"; only the engine class differs between a job and its
        /// outage variant.
        /// </summary>
        internal static SegmentationNumericalEngineBase Water(IDomainDataSet dataSet)
        {
            return new WaterSegmentationNumericalEngine(dataSet, "SegmentationEngine");
        }

        internal static SegmentationNumericalEngineBase WaterOutage(IDomainDataSet dataSet)
        {
            return new WaterOutageSegmentationNumericalEngine(dataSet, "SegmentationEngine");
        }

        internal static SegmentationNumericalEngineBase Gas(IDomainDataSet dataSet)
        {
            return new GasSegmentationNumericalEngine(dataSet, "GasSegmentationEngine");
        }

        internal static SegmentationNumericalEngineBase GasOutage(IDomainDataSet dataSet)
        {
            return new GasOutageSegmentationNumericalEngine(dataSet, "GasSegmentationEngine");
        }

        [Fact]
        public void WaterSegmentsAreBoundedByIsolationValvesAndClosableNodes()
        {
            TestRun run = TestModel.Water().Run(Water);

            // The default water model splits into 7 segments, and the system record shows that
            // valves were considered and that the maximum segment length was 150.
            Assert.Equal(7, run.Count);
            Assert.Equal(true, run.System("HmiScenarioResultRecord_ConsiderValves"));
            Assert.Equal(150.0, run.System("HmiScenarioResultRecord_SegMaxSegmentLength"));
            Assert.Equal(new[] { 2 }, run.Ids(2, "NodesCollection"));
            Assert.Equal(new[] { 20, 21 }, run.Ids(2, "IsolationValvesCollection"));
            // Segment 2 holds only junction 2 and is bounded by valves 20 and 21; the third fields
            // of its two pipe strings, 90 and 50, add up to the 140 expected as its length on the
            // next line.
            Assert.Equal(new[] { "10 20-2 90 partial", "11 2-21 50 partial" }, run.Pipes(2));
            Assert.Equal(140.0, run.Segment(2, "SegmentationResults_SegSegmentLength"));
            // The expected volume is the 140 length times π, compared to 9 decimal places because
            // the value is a computed double.
            Assert.Equal(140 * Math.PI, (double)run.Segment(2, "SegmentationResults_SegSegmentFluidVolume"), 9);
            Assert.Equal(1, run.Segment(2, "SegmentationResults_SegmentColorID"));
            // Segment 6 is bounded by closable node 4 and valve 23, so node 4 counts both as a
            // closable node and as an isolation valve; its two pipe strings match the pipe count
            // of 2.
            Assert.Equal(new[] { 4 }, run.Ids(6, "ClosableNodesCollection"));
            Assert.Equal(new[] { 4, 23 }, run.Ids(6, "IsolationValvesCollection"));
            Assert.Equal(new[] { "14 5-23 50 partial", "13 4-5 100 check" }, run.Pipes(6));
            Assert.Equal(2, run.Segment(6, "PipesCollectionCount"));
        }

        [Fact]
        public void ScopeSelectionSetLimitsTheSegments()
        {
            // Both runs use the same selection set and study; the second also adds Group(100,
            // false), the setting that WithoutValvesEachPipeIsASegment shows turns valves off.
            TestRun withValves = TestModel.Water().SelectionSet(300, 12, 2).StudyOf(TestModel.Study, 0, 300).Run(Water);
            TestRun withoutValves = TestModel.Water().SelectionSet(300, 12, 2).StudyOf(TestModel.Study, 0, 300).Group(100, false).Run(Water);

            // With valves the scope gives two segments, one each for junctions 2 and 3; without
            // valves it gives one segment made of pipe 12 alone.
            Assert.Equal(2, withValves.Count);
            Assert.Equal(new[] { 2 }, withValves.Ids(1, "NodesCollection"));
            Assert.Equal(new[] { 3 }, withValves.Ids(2, "NodesCollection"));
            Assert.Equal(1, withoutValves.Count);
            Assert.Equal(new[] { "12 3-4 100" }, withoutValves.Pipes(1));
        }

        [Fact]
        public void WithoutValvesEachPipeIsASegment()
        {
            TestRun run = TestModel.Water().Group(100, false).Run(Water);

            // With valves off, each of the 5 pipes becomes its own segment, so segment 3 is just
            // pipe 12, is bounded by closable node 4 and holds no plain nodes.
            Assert.Equal(5, run.Count);
            Assert.Equal(false, run.System("HmiScenarioResultRecord_ConsiderValves"));
            Assert.Equal(new[] { "12 3-4 100" }, run.Pipes(3));
            Assert.Equal(new[] { 4 }, run.Ids(3, "ClosableNodesCollection"));
            Assert.Empty(run.Ids(3, "NodesCollection"));
        }

        [Fact]
        public void SinglePipePointTracesTheSegmentAroundThePoint()
        {
            // Study type 2 reads the second study group, the one that considers valves.
            TestRun run = TestModel.Water().Group(100, false).Group(101, true).StudyOf(TestModel.Study, 2)
                .Run(Water, setUp: engine => { engine.OPSPipeID = 11; engine.OPSDistanceFromStart = 120; });

            // The setUp callback places the point 120 along pipe 11, so the trace returns one
            // segment: the part of pipe 11 between valves 24 and 22.
            Assert.Equal(1, run.Count);
            Assert.Equal(new[] { "11 24-22 50 partial" }, run.Pipes(1));
            Assert.Equal(new[] { 22, 24 }, run.Ids(1, "IsolationValvesCollection"));
        }

        [Fact]
        public void CriticalValveStudyGivesTheSegmentEachValveJoins()
        {
            TestRun run = TestModel.Water().StudyOf(TestModel.Study, 1).Run(Water);

            // The critical valve ids come back in ascending order and include closable node 4 next
            // to valves 20 to 24.
            Assert.Equal(new[] { 4, 20, 21, 22, 23, 24 }, run.Engine.GetSystemRecordLastWrittenToFile().CriticalValveIDs);
            Assert.Equal(new[] { 3, 4, 5 }, run.Ids(1, "NodesCollection"));
            Assert.Equal(new[] { 1, 2 }, run.Ids(2, "NodesCollection"));
            // Valve 21 shares pipe 11 with valves 24 and 22: without it, junction 2 reaches valve 24.
            Assert.Equal(new[] { "10 20-2 90 partial", "11 2-24 100 partial" }, run.Pipes(3));
            // Segment 4 joins the rest of pipe 11 beyond valve 24 to pipe 12, which ends at node
            // 4.
            Assert.Equal(new[] { "11 24-3 100 partial", "12 3-4 100" }, run.Pipes(4));
            // Segments 5 and 6 cover junctions 5 and 6, and the short part of pipe 11 between
            // valves 21 and 22.
            Assert.Equal(new[] { 5, 6 }, run.Ids(5, "NodesCollection"));
            Assert.Equal(new[] { "11 21-22 100 partial" }, run.Pipes(6));
        }

        [Fact]
        public void WaterOutageSetHoldsWhatNoSourceReaches()
        {
            // The tank becomes a junction and junction 5 a pump, so the reservoir is the only source.
            TestRun run = TestModel.Water().Set(6, "type", 55).Set(5, "type", 68).Run(WaterOutage);

            // Outage results go to a file ending in ".osm", while the segmentation test below
            // expects ".sgm".
            Assert.EndsWith(".osm", run.Connection.OutputFileName(run.Study));
            Assert.Equal(new[] { 2, 3, 4, 5, 6 }, run.Ids(2, "OutageNodesCollection"));
            Assert.Equal(new[] { 4 }, run.Ids(2, "OutageCloseableNodesCollection"));
            Assert.Equal(1, run.Segment(2, "OutageSegmentationResults_OutageSegNumberOfPumps"));
            Assert.Equal(1, run.Segment(2, "OutageSegmentationResults_OutageSegNumberOfCheckValves"));
            // The outage set of segment 2 measures 590, far more than the 140 of the segment
            // itself, because it holds everything that no source reaches once the segment is
            // closed.
            Assert.Equal(590.0, run.Segment(2, "OutageSegmentationResults_OutageSegmentSegmentLength"));
            Assert.Equal(140.0, run.Segment(2, "SegmentationResults_SegSegmentLength"));
            Assert.Equal(9, run.Segment(2, "OutagePipesCollectionCount"));
            // Pipes with true as the second argument reads the outage pipes rather than the
            // segment pipes.
            Assert.Contains("13 4-5 100 check", run.Pipes(2, true));
            Assert.Contains("11 22-3 50 partial", run.Pipes(2, true));
            HmIDCollection segments = new HmIDCollection();
            segments.Add(2);
            // The bulk read goes through the broker base, which calls GetValue once for each id;
            // HmIDCollection is an IEnumerable<int>, so Assert.Equal compares the value it returns
            // item by item.
            IDictionary bulk = run.Connection.ResultRecordDataBroker("OutageSegmentationResults").GetValuesForElementIDs(segments, run.Study, "OutageCloseableNodesCollection", 0);
            Assert.Equal(new[] { 4 }, (HmIDCollection)bulk[2]);

            // A valve without its reference end fails the isolation part of the save, so no outage file is written.
            TestRun failed = TestModel.Water().Set(23, "HMIGeometryReferenceNodeIsRefStartPoint", null).Set(23, "HMIGeometry", new { x = 350.0, y = 200.0 }).Run(WaterOutage);
            // In the failed run the connection reports no results for the study.
            Assert.False(failed.Connection.HasResults(failed.Study));
        }

        [Fact]
        public void GasDiameterComesFromThePipeType()
        {
            TestRun run = TestModel.Gas().Run(Gas);

            // The gas model gives 3 segments, and segment 2's volume of 150π is checked the same
            // way as in the water test.
            Assert.Equal(3, run.Count);
            Assert.Equal(new[] { 3 }, run.Ids(2, "ClosableNodesCollection"));
            Assert.Equal(150 * Math.PI, (double)run.Segment(2, "SegmentationResults_SegSegmentFluidVolume"), 9);
        }

        [Fact]
        public void GasOutageSetCountsClosableGasNodes()
        {
            TestRun run = TestModel.Gas().Run(GasOutage);

            // The gas outage set of segment 1 holds nodes 1 to 4, with node 3 as its only closable
            // node, and counts one control valve.
            Assert.Equal(new[] { 1, 2, 3, 4 }, run.Ids(1, "OutageNodesCollection"));
            Assert.Equal(new[] { 3 }, run.Ids(1, "OutageCloseableNodesCollection"));
            Assert.Equal(1, run.Segment(1, "OutageSegmentationResults_OutageSegNumberOfControlValves"));
        }

        [Fact]
        public void ResultConnectionAnswersFromTheResultFile()
        {
            TestRun run = TestModel.Water().Run(Water);
            SegmentationResultDataConnection connection = run.Connection;
            string file = connection.OutputFileName(run.Study);
            HmIDCollection segments = new HmIDCollection();
            segments.Add(1);
            segments.Add(2);

            // The result file sits in the model file's folder, and the connection lists it among
            // the result files for that model path.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(run.ModelPath), "model_1_200.sgm"), file);
            Assert.True(connection.IsActive(run.Study));
            // The connection returns null time steps for these results.
            Assert.Null(connection.TimeStepsInSeconds(run.Study));
            Assert.Contains(file, connection.ResultPathAndFileNamesFor(run.ModelPath));
            IDictionary lengths = connection.ResultRecordDataBroker("SegmentationResults").GetValuesForElementIDs(segments, run.Study, "SegmentationResults_SegSegmentLength", 0);
            Assert.Equal(10.0, lengths[1]);
            Assert.Equal(140.0, lengths[2]);
            IDictionary nodes = connection.ResultRecordDataBroker("SegmentationResults").GetValuesForElementIDs(segments, run.Study, "NodesCollection", 0);
            Assert.Equal(new[] { 2 }, (HmIDCollection)nodes[2]);
            // A record type the connection does not know gives a NullResultRecordDataBroker that
            // answers NaN; the base keeps one broker per name, so asking for "Unknown" again
            // returns the same object.
            IResultRecordDataBroker unknown = connection.ResultRecordDataBroker("Unknown");
            Assert.IsType<NullResultRecordDataBroker>(unknown);
            Assert.Equal(double.NaN, unknown.GetValue(1, run.Study, "Any", 0));

            // The order of calls matters: Close ends the active state but keeps the file, so
            // HasResults stays true; only Deactivate deletes the file, after which HasResults is
            // false.
            connection.Close(run.Study);
            Assert.False(connection.IsActive(run.Study));
            Assert.True(connection.HasResults(run.Study));
            connection.Deactivate(run.Study);
            Assert.False(File.Exists(file));
            Assert.False(connection.HasResults(run.Study));
        }

        [Fact]
        public void CancelStopsTheTraceOrTheSave()
        {
            int progress = 0;
            // This handler sets Cancel on the first progress event, so progress stays at 1 and the
            // traced run ends with 0 segments.
            TestRun traceCancelled = TestModel.Water().Run(Water, setUp: engine => ((NumericalEngineBase)engine).CalculationStepProgress += (sender, e) => { progress++; e.Cancel = true; });
            // This handler cancels only the step whose Text is "hcsd.SavingResults", so tracing
            // runs but nothing is saved.
            TestRun saveCancelled = TestModel.Water().Run(Water, setUp: engine => ((NumericalEngineBase)engine).CalculationStepStarted += (sender, e) => e.Cancel = e.Text == "hcsd.SavingResults");

            Assert.Equal(1, progress);
            Assert.Equal(0, traceCancelled.Count);
            Assert.False(saveCancelled.Connection.HasResults(saveCancelled.Study));
            // With no saved results, the system segment count reads as NaN.
            Assert.Equal(double.NaN, saveCancelled.System("SegSegmentsCollectionCount"));
        }
    }
}
